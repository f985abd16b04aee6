/*
 * Builds and runs a right-to-left WPF home dashboard that sits inside a host shell. It holds a
 * hero band (greeting, live clock, company, fiscal year), a sector-specific KPI section, a
 * start-up checklist, quick-action tiles, notifications and recent items, arranged from the
 * viewport size by ComputeLayout and AssignPageSections. The constructor builds the whole element
 * tree and fills in what needs no database; the first Loaded queues the database load at
 * Background priority so the first frame renders before it. Database-backed parts run in Task.Run
 * and come back through PostWork onto the dispatcher, where generation counters and a
 * refreshing/pending pair stop older or overlapping results from overwriting newer ones. Host
 * events, a static company-saved event, the clock timer and size handlers are attached during
 * construction and loading and released by Shutdown, after which the volatile _shutdown flag turns
 * queued steps into no-ops.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Performance;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using AppSettings2 = global::App.AppSettings2;
using MessageTexts = global::Messages.MessageTexts;
using UiStrings = global::Localization2.UiStrings;
using WinForms = System.Windows.Forms;

namespace RalveDor.AppForms.Home.Modern
{
    /// <summary>
    /// Sealed UserControl whose Content is one ScrollViewer built in the constructor. The instance
    /// keeps a field for every text block, pill and panel it later changes, so refreshes mostly
    /// mutate existing elements rather than rebuilding the tree. The step list, tile grid,
    /// notification list and recent list are the exceptions: they are cleared and repopulated.
    /// </summary>
    public sealed class ModernHomeSurface : UserControl
    {
        private const string SourceForm = "FrmModernHome";

        // Max fluid page width before centering (ultrawide displays).
        private const double MaxPageWidth = 1680;

        // At or above this page width the bottom section uses three columns.
        private const double ThreeColumnMinPageWidth = 1100;

        // At or above this page width notifications and recents move into a
        // permanent reading rail beside the main column.
        private const double SideRailMinPageWidth = 1150;
        /// <summary>
        /// The side rail takes SideRailShare of the page width, clamped to 340–430 pixels.
        /// ComputeLayout uses the same three numbers to estimate the main column width, and
        /// AssignPageSections uses them for the rail's column definition. Example: page 1200 gives
        /// 0.3 × 1200 = 360, inside the clamp; page 1680 gives 504, clamped to 430.
        /// </summary>
        private const double SideRailMinWidth = 340;
        private const double SideRailMaxWidth = 430;
        private const double SideRailShare = 0.3;

        // Below this page width the bottom section shows exactly two columns.
        private const double TwoColumnMinPageWidth = 700;

        /// <summary>
        /// A viewport narrower than 1280 or shorter than 700 switches to the compact class, with
        /// 12-pixel margins and gaps instead of 20 and 16, smaller hero fonts and tighter card
        /// padding. A reported height of 0 is ignored, so an unmeasured height never forces compact
        /// mode.
        /// </summary>
        private const double ComfortableMinWidth = 1280;
        private const double ComfortableMinHeight = 700;

        // Below this main-column width the hero identity and clock stack
        // vertically so neither can be clipped.
        private const double HeroStackMaxPageWidth = 760;
        /// <summary>
        /// Subtracted from the viewport width before the margins, so the computed page width still
        /// fits once the vertical scroll bar appears and takes its share.
        /// </summary>
        private const double ScrollBarAllowance = 10;

        private const string CompanyInfoNavKey = "navBarItemCompanyInfo";

        private const string CompanySetupHintText =
            "لم تُعرَّف بيانات شركتك بعد - اضغط هنا لإدخال الاسم والعنوان والهاتف والشعار.";

        /// <summary>
        /// Each KPI card gets this horizontal margin, and the KPI grid gets the same amount as a
        /// negative margin. The outer cards therefore line up with the section edges while
        /// neighbours stay 12 pixels apart.
        /// </summary>
        private const double KpiGutter = 6;
        private const string OpeningBalancesDismissKey = "OpeningBalances";

        private const string QuickActionsCustomPrefix = "custom:";
        /// <summary>
        /// Cell bounds for quick tiles. UpdateTileColumns adds twice TileGutter to each bound, so a
        /// column needs between 98 and 200 pixels of grid width; TileHeight fixes every tile at 112
        /// pixels tall.
        /// </summary>
        private const double TileMinWidth = 88;
        private const double TileMaxWidth = 190;
        private const double TileHeight = 112;
        private const double TileGutter = 5;

        /// <summary>
        /// Row caps for RefreshNotificationList and RefreshRecentTiles. The notification count pill
        /// is computed from the whole snapshot, not from the capped rows.
        /// </summary>
        private const int MaxNotificationRows = 5;
        private const int MaxRecentRows = 6;

        /// <summary>
        /// Glyph font for quick tiles and recent rows, built once from a UiStrings family name and
        /// shared by every instance.
        /// </summary>
        private static readonly FontFamily EmojiFont = new(UiStrings.GMo());

        // Hero-band text roles on the deep-navy surface.
        private static readonly Brush HeroSoftText = ModernShellTheme.Frozen(219, 234, 254);
        /// <summary>
        /// Translucent white fill and border (four-argument colours) for the currency and fiscal
        /// pills, which sit on top of the hero gradient.
        /// </summary>
        private static readonly Brush HeroChipBackground = ModernShellTheme.Frozen(38, 255, 255, 255);
        private static readonly Brush HeroChipBorder = ModernShellTheme.Frozen(64, 255, 255, 255);
        private static readonly Brush HeroLinkText = ModernShellTheme.Frozen(253, 230, 138);

        // Subtitles and reasons shown over the pale amber warning surface need a
        // darker amber than the shell AmberText so they clear AA on WarningSoft.
        private static readonly Brush AmberText = ModernShellTheme.Frozen(146, 64, 14);
        /// <summary>
        /// Used for the unavailable KPI value, the unavailable-notification accent and its row dot,
        /// so every "service unavailable" state shares one colour.
        /// </summary>
        private static readonly Brush AmberStrong = ModernShellTheme.Frozen(180, 83, 9);

        // Defaults used when a user has no saved choice and when every saved key
        // becomes unavailable.
        private static readonly string[] DefaultQuickKeys =
        {
            UiStrings.aQL(),
            UiStrings.aql(),
            UiStrings.aqo(),
            UiStrings.aQn(),
            UiStrings.aqu(),
            UiStrings.aSG(),
            UiStrings.ape(),
            UiStrings.asK()
        };

        // Per-tile accent: a saturated glyph over a ~10 % tint of the same hue.
        private static readonly Brush AccentSales = ModernShellTheme.Frozen(37, 99, 235);
        private static readonly Brush AccentPurchase = ModernShellTheme.Frozen(124, 58, 237);
        private static readonly Brush AccentMoney = ModernShellTheme.Frozen(5, 150, 105);
        private static readonly Brush AccentStock = ModernShellTheme.Frozen(234, 88, 12);
        private static readonly Brush AccentLedger = ModernShellTheme.Frozen(14, 116, 144);
        private static readonly Brush AccentReport = ModernShellTheme.Frozen(79, 70, 229);
        private static readonly Brush AccentDefault = ModernShellTheme.Frozen(59, 130, 246);
        /// <summary>
        /// Tint brushes keyed by accent colour, filled lazily by TintOf. The cache is static, so
        /// the same frozen brush is reused for every tile that shares an accent.
        /// </summary>
        private static readonly Dictionary<Color, Brush> _tints = new();

        /// <summary>
        /// Pale chip backgrounds. ApplyNotifications picks one from the highest severity present:
        /// critical first, then warning, then info.
        /// </summary>
        private static readonly Brush NotificationCriticalSoft = ModernShellTheme.Frozen(254, 226, 226);
        private static readonly Brush NotificationWarningSoft = ModernShellTheme.Frozen(254, 243, 199);
        private static readonly Brush NotificationInfoSoft = ModernShellTheme.Frozen(219, 234, 254);

        /// <summary>
        /// Parts of the quick-tile style. TileStyle builds them on first use and then returns the
        /// cached style. The transform and shadow are frozen so one instance can serve every tile.
        /// </summary>
        private static Style? _tileStyle;
        private static TranslateTransform? _liftTransform;
        private static DropShadowEffect? _tileHoverShadow;

        /// <summary>
        /// Supplies current notifications, recent items, navigation and the notification centre.
        /// The constructor rejects null, so the rest of the class never checks it.
        /// </summary>
        private readonly IModernHomeHost _host;
        /// <summary>
        /// Culture from CreateGregorianCulture, used only to format the date line so it always
        /// shows a Gregorian date.
        /// </summary>
        private readonly CultureInfo _dateCulture;
        /// <summary>
        /// Volatile because background continuations read it off the UI thread before posting work.
        /// Once set, Marshal and PostWork drop every further step and the queued delegates skip
        /// their action.
        /// </summary>
        private volatile bool _shutdown;
        /// <summary>
        /// _loadedOnce separates the first Loaded, which schedules the database load, from later
        /// ones. _initialLoadDone is set when that load actually starts, and OnBecameVisible and
        /// RefreshAll return early until then.
        /// </summary>
        private bool _loadedOnce;
        private bool _initialLoadDone;
        /// <summary>
        /// Guards against attaching the host and static handlers twice, because Loaded can fire
        /// more than once for the same instance.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// _attached, _hostVisible and IsVisible must all be true for UpdateRuntimeState to run the
        /// clock timer.
        /// </summary>
        private bool _attached;
        private bool _hostVisible = true;
        private ScrollViewer? _rootScroll;
        private Grid? _pageGrid;
        private Grid? _bottomGrid;
        private readonly List<Border> _cards = new();
        private Grid? _mainColumn;
        private Grid? _sideRail;
        private bool _sideMode;
        /// <summary>
        /// Card columns for the narrow bottom grid (1 to 3), set from each SurfaceLayout and read
        /// by AssignPageSections.
        /// </summary>
        private int _bottomColumns = 3;
        /// <summary>
        /// Signature of the last applied SurfaceLayout. OnLayoutSizeChanged skips ApplyLayout while
        /// the signature is unchanged, and null means no layout has been applied yet, which
        /// ApplyLayout treats as a class change.
        /// </summary>
        private string? _layoutSignature;
        /// <summary>
        /// Compact flag of the applied layout. ApplyKpiCardState reads it, so ApplyLayout sets it
        /// before re-styling the KPI cards.
        /// </summary>
        private bool _compact;
        private double _gap = 16;
        /// <summary>
        /// Limits logging of layout exceptions to the first one, since SizeChanged can fire many
        /// times in a row while a window is resized.
        /// </summary>
        private bool _layoutFailureLogged;

        // Live clock: 1-second cadence on the UI thread, gated by
        // Loaded/Unloaded, host visibility and IsVisibleChanged.
        private DispatcherTimer? _clockTimer;
        /// <summary>
        /// Starts at MinValue so the first RefreshClock writes the date line. After that the date
        /// is reformatted only when the calendar day changes, not on every tick.
        /// </summary>
        private DateTime _lastClockDate = DateTime.MinValue;

        private Border? _heroCard;
        private StackPanel? _heroIdentityStack;
        private StackPanel? _heroClockStack;
        private TextBlock? _heroSubtitleText;
        private TextBlock? _greetingText;
        private TextBlock? _heroNameText;

        private StackPanel? _heroCompanyRow;
        private TextBlock? _heroCompanyText;
        private TextBlock? _heroActivityText;
        private Button? _heroCompanyLink;
        private TextBlock? _heroCompanyLinkText;
        private TextBlock? _timeText;
        private TextBlock? _dateText;
        private Border? _fiscalPill;
        private TextBlock? _fiscalText;
        /// <summary>
        /// Incremented by each RefreshFiscalYear call. A finished lookup applies its text only if
        /// its captured number still matches, so a slow older lookup cannot overwrite a newer one.
        /// </summary>
        private int _fiscalGeneration;
        private Border? _heroCurrencyPill;
        private TextBlock? _heroCurrencyText;
        private Button? _heroEditButton;
        private TextBlock? _heroFailureText;
        /// <summary>
        /// Same generation rule as _fiscalGeneration, for the company snapshot started by
        /// RefreshHeroCompany.
        /// </summary>
        private int _companyGeneration;
        /// <summary>
        /// Copied from the last applied company snapshot. UpdateCompanyAction shows the setup link
        /// only when the company is undefined and the lookup did not fail; the initial true keeps
        /// the link hidden until a snapshot arrives.
        /// </summary>
        private bool _heroCompanyDefined = true;
        private bool _heroCompanyFailed;

        private StackPanel? _numbersSection;
        private TextBlock? _numbersTitleText;
        private Border? _invoicesPill;
        private TextBlock? _invoicesText;
        /// <summary>
        /// Navigation targets for the two header pills. ApplySectorQuickFact sets them only when
        /// the target is in the visible catalog, and the click handlers check availability again
        /// before navigating.
        /// </summary>
        private string? _primaryPillNavKey;
        private Border? _secondaryPill;
        private TextBlock? _secondaryPillText;
        private string? _secondaryPillNavKey;

        // Today's invoice count for the primary pill. Null = not yet delivered.
        private int? _lastTodaySalesCount;

        /// <summary>
        /// Unknown mode keeps the header's first pill as the today-invoices count fed by
        /// notifications. Any other mode uses the sector's own pills.
        /// </summary>
        private HomeSectorMode _currentSectorMode;

        private Button? _numbersRefreshButton;
        private UniformGrid? _kpiGrid;
        private KpiCard? _salesCard;
        private KpiCard? _expensesCard;
        private KpiCard? _cashCard;
        private KpiCard? _receivablesCard;
        /// <summary>
        /// The four KPI cards in grid order. Sector items are applied by index; cards beyond a
        /// sector's list keep whatever ShowSectorCalculating last put on them.
        /// </summary>
        private readonly List<KpiCard> _kpiCards = new();
        private Border? _numbersReasonBorder;
        private TextBlock? _numbersReasonText;
        private TextBlock? _numbersNoteText;

        // True only when the resolved role is measured to deny company totals.
        private bool _numbersHiddenByPermission;

        // ===== Start-up checklist.
        private Border? _startCard;
        private TextBlock? _startTitleText;
        private TextBlock? _startSubtitleText;
        private Button? _startRefreshIcon;
        private StackPanel? _startProgressPanel;
        private TextBlock? _startProgressText;
        private ColumnDefinition? _progressDoneColumn;
        private ColumnDefinition? _progressRestColumn;
        private StackPanel? _startStepsPanel;
        private Button? _startHiddenStepsButton;
        /// <summary>
        /// In-session hide/show choices keyed by dismiss key, case-insensitive. They take
        /// precedence over the Dismissed flag stored in the snapshot, so a click changes the
        /// checklist at once, before the setting write finishes or the next reload.
        /// </summary>
        private readonly Dictionary<string, bool> _startStepHiddenOverrides = new(StringComparer.OrdinalIgnoreCase);

        // A refresh requested while one is running is coalesced into one rerun.
        private bool _startRefreshing;
        private bool _startRefreshPending;
        /// <summary>
        /// Last checklist result. It is re-rendered when overrides, the catalog or the summary
        /// setting change, without a new database pass.
        /// </summary>
        private StartSnapshot? _lastStartSnapshot;
        /// <summary>
        /// Fiscal year and database epoch captured by the last RefreshStartupGuide; OnBecameVisible
        /// compares current values against them. The MinValue seeds do not match real values before
        /// the first capture.
        /// </summary>
        private int _contextFiscalYearId = int.MinValue;
        private long _contextEpoch = long.MinValue;

        // ===== Quick Actions.
        private Border? _quickCard;
        private TextBlock? _quickSubtitleText;
        private UniformGrid? _tilesGrid;
        /// <summary>
        /// Nav names chosen by the user, or defaults, already filtered to available targets when
        /// loaded. RenderQuickTiles filters them again against the current catalog.
        /// </summary>
        private List<string> _currentQuickKeys = new();

        /// <summary>
        /// Visible navigation catalog keyed by name, case-insensitive. It is null before the first
        /// catalog pass: IsNavVisible then treats every target as reachable, while
        /// IsQuickTargetAvailable treats none as available. After a failed pass it is empty, not
        /// null.
        /// </summary>
        private Dictionary<string, NavItem>? _visibleItems;

        // Explains why _visibleItems is empty when the catalog pass failed.
        private string? _visibleItemsFailureText;

        // ===== Notifications + recent activity.
        private Border? _notificationsCard;
        private Border? _notificationChip;
        private TextBlock? _notificationChipIcon;
        private Border? _notificationCountPill;
        private TextBlock? _notificationCountText;
        private TextBlock? _notificationStatusText;
        private TextBlock? _notificationDetailsText;
        private StackPanel? _notificationList;
        /// <summary>
        /// Last snapshot given to ApplyNotifications, kept so RefreshNotificationList can rebuild
        /// the rows when catalog visibility changes.
        /// </summary>
        private NotificationSnapshot? _lastNotifications;
        private Border? _recentCard;
        private StackPanel? _recentList;
        private TextBlock? _recentEmptyText;

        /// <summary>
        /// Builds and seeds everything that needs no database: hero text from settings, the clock,
        /// the saved company name, the host's current notifications and recent items, and
        /// calculating KPI placeholders. Database work waits for the first Loaded.
        /// </summary>
        public ModernHomeSurface(IModernHomeHost host)
        {
            _host = host ?? throw new ArgumentNullException(UiStrings.GLv());
            _dateCulture = CreateGregorianCulture();
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = ModernShellTheme.UiFont;
            Background = ModernShellTheme.Page;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            Focusable = false;

            MelroliaShellWarmup.Start();
            // Evaluates ClsMain.Instance once during construction; GC.KeepAlive makes the read
            // count as a use.
            GC.KeepAlive(ClsMain.Instance);

            // Content must be built before the refresh calls below, because they write into the
            // fields BuildContent assigns. ApplyText and ApplyVisibility would silently skip
            // still-null targets.
            Content = BuildContent();

            RefreshHeroContext();
            RefreshClock();
            ApplySettingsCompanyName();
            ApplyNotifications(_host.CurrentNotifications);
            RefreshRecentTiles();
            ShowSectorCalculating();

            // These three events drive the clock and host subscriptions. Shutdown removes all
            // three.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// Called by the host when the page is shown again, and by OnLoaded on later loads. It does
        /// nothing until the initial load has started. Example: switching fiscal year reloads only
        /// the checklist/KPIs and the fiscal chip, while a new database epoch also reloads the
        /// company and the navigation catalog.
        /// </summary>
        public void OnBecameVisible()
        {
            if (_shutdown || !_initialLoadDone)
            {
                return;
            }

            // A revisit revalidates SQL-derived cards only when the fiscal year
            // or the database context changed since the last load.
            int fiscalYearId = ActiveFiscalYearId();
            long dataEpoch = MelroliaDatabaseContext.Epoch;
            if (fiscalYearId == _contextFiscalYearId && dataEpoch == _contextEpoch)
            {
                return;
            }

            // Computed before the fields are overwritten, so it still compares against the
            // previous epoch.
            bool databaseTargetChanged = dataEpoch != _contextEpoch;
            _contextFiscalYearId = fiscalYearId;
            _contextEpoch = dataEpoch;

            // Runs first; it also captures the current fiscal year and epoch as the new context.
            RefreshStartupGuide(false);
            RefreshFiscalYear();

            if (databaseTargetChanged)
            {
                RefreshHeroCompany();
                RefreshQuickActionTargets(true);
            }
        }

        /// <summary>
        /// Full reload requested by the host. Order: hero text, notifications, catalog plus quick
        /// keys, company, fiscal chip, and last the checklist and KPIs with ForceRefresh false. The
        /// catalog comes before the later steps so their navigation buttons see current visibility.
        /// </summary>
        public void RefreshAll()
        {
            if (_shutdown || !_initialLoadDone)
            {
                return;
            }

            RefreshHeroContext();
            ApplyNotifications(_host.CurrentNotifications);
            RefreshQuickActionTargets(true);
            RefreshHeroCompany();
            RefreshFiscalYear();
            RefreshStartupGuide(false);
        }

        /// <summary>
        /// Lets the host pause the clock while the page is hidden behind other content, even though
        /// the control stays loaded and visible in WPF terms.
        /// </summary>
        public void SetHostVisible(bool visible)
        {
            _hostVisible = visible;
            UpdateRuntimeState();
        }

        /// <summary>
        /// Teardown that can safely be called twice. It sets the flag first, so queued dispatcher
        /// steps and background continuations stop; then it unhooks the host and the static
        /// company-saved event, stops and drops the timer, and detaches the size and lifecycle
        /// handlers. A static event would otherwise keep this instance reachable.
        /// </summary>
        public void Shutdown()
        {
            if (_shutdown)
            {
                return;
            }

            _shutdown = true;
            UnsubscribeFromHost();

            if (_clockTimer != null)
            {
                _clockTimer.Stop();
                _clockTimer.Tick -= OnClockTimerTick;
                _clockTimer = null;
            }

            if (_rootScroll != null)
            {
                _rootScroll.SizeChanged -= OnLayoutSizeChanged;
            }

            Loaded -= OnLoaded;
            Unloaded -= OnUnloaded;
            IsVisibleChanged -= OnIsVisibleChanged;
        }

        /// <summary>
        /// On the first Loaded, BeginInitialDatabaseLoad is queued at Background priority, so the
        /// first frame renders before any database call. Later Loaded events refresh notifications
        /// and recents from the host and let OnBecameVisible decide whether database-backed parts
        /// are stale.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_shutdown)
            {
                return;
            }

            // Must be set before UpdateRuntimeState, which needs it to start the clock.
            _attached = true;
            SubscribeToHost();
            UpdateRuntimeState();

            if (!_loadedOnce)
            {
                _loadedOnce = true;

                // Database work starts only after the first render pass.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(BeginInitialDatabaseLoad));
                return;
            }

            ApplyNotifications(_host.CurrentNotifications);
            RefreshRecentTiles();
            OnBecameVisible();
        }

        /// <summary>
        /// Only the clock stops. Host subscriptions stay in place until Shutdown, and
        /// SubscribeToHost ignores repeat calls on the next Loaded.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _attached = false;
            UpdateRuntimeState();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateRuntimeState();
        }

        /// <summary>
        /// The guard stops a second queued call from starting the load twice. The load itself goes
        /// through PostWork, so each step runs at Normal priority inside RunUiStep's error
        /// reporting.
        /// </summary>
        private void BeginInitialDatabaseLoad()
        {
            if (_shutdown || _initialLoadDone)
            {
                return;
            }

            _initialLoadDone = true;
            PostWork(RunInitialDatabaseLoad);
        }

        /// <summary>
        /// Order matters. The catalog pass comes first, so quick tiles, notification actions, the
        /// company edit button and checklist action buttons see real visibility. Then the
        /// checklist, fiscal chip and company lookups each start their own background task.
        /// </summary>
        private void RunInitialDatabaseLoad()
        {
            RefreshQuickActionTargets(true);
            ApplyNotifications(_host.CurrentNotifications);
            RefreshStartupGuide(false);
            RefreshFiscalYear();
            RefreshHeroCompany();
        }

        // ======================================================================
        // Host subscriptions
        // ======================================================================

        private void SubscribeToHost()
        {
            // Subscribes once per instance. After Shutdown it refuses, so a late Loaded cannot
            // re-attach handlers.
            if (_subscribed || _shutdown)
            {
                return;
            }

            _subscribed = true;
            _host.NotificationsChanged += OnNotificationsChanged;
            _host.RecentItemsChanged += OnRecentItemsChanged;
            _host.NavVisibilityChanged += OnNavVisibilityChanged;
            FrmComInFo.CompanyInfoSaved += OnCompanyInfoSaved;
        }

        /// <summary>
        /// Detaches exactly the four handlers attached by SubscribeToHost; does nothing when not
        /// subscribed.
        /// </summary>
        private void UnsubscribeFromHost()
        {
            if (!_subscribed)
            {
                return;
            }

            _subscribed = false;
            _host.NotificationsChanged -= OnNotificationsChanged;
            _host.RecentItemsChanged -= OnRecentItemsChanged;
            _host.NavVisibilityChanged -= OnNavVisibilityChanged;
            FrmComInFo.CompanyInfoSaved -= OnCompanyInfoSaved;
        }

        private void OnNotificationsChanged(NotificationSnapshot? snapshot)
        {
            // Host events may arrive on any thread; Marshal runs the update directly on the UI
            // thread or queues it there.
            Marshal(() => ApplyNotifications(snapshot));
        }

        private void OnRecentItemsChanged()
        {
            Marshal(RefreshRecentTiles);
        }

        private void OnNavVisibilityChanged()
        {
            Marshal(ApplyPostSecurityTargets);
        }

        private void OnCompanyInfoSaved()
        {
            Marshal(ReloadCompanyInfo);
        }

        /// <summary>
        /// A change in navigation visibility only needs the catalog-dependent parts redrawn, along
        /// with a reload of the quick keys.
        /// </summary>
        private void ApplyPostSecurityTargets()
        {
            RefreshQuickActionTargets(true);
        }

        /// <summary>
        /// A saved company record can change the company row, the visibility of the edit action and
        /// the checklist's identity step. The checklist refresh passes forceRefresh true.
        /// </summary>
        private void ReloadCompanyInfo()
        {
            RefreshHeroCompany();
            RefreshQuickActionTargets(true);
            RefreshStartupGuide(true);
        }

        // ===== Marshalling helpers =================================================

        private void Marshal(Action action)
        {
            // Runs an action on the UI thread. A null action, shutdown, or a dispatcher that is
            // gone or stopping drops it.
            if (_shutdown || action == null)
            {
                return;
            }

            // The dispatcher is read once into a local, so the checks and the call below use the
            // same object.
            Dispatcher? dispatcher = Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            // Already on the UI thread: run now, synchronously, so the caller sees the change at
            // once. Otherwise the action is queued through PostWork.
            if (dispatcher.CheckAccess())
            {
                RunUiStep(action);
                return;
            }

            PostWork(action);
        }

        /// <summary>
        /// Runs one UI step and reports any exception through the UI guard instead of rethrowing. A
        /// failing refresh therefore cannot escape as an unhandled dispatcher exception and take
        /// down later steps.
        /// </summary>
        private void RunUiStep(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(
                    ex,
                    UiStrings.GLy(),
                    UiStrings.GLW(),
                    UiStrings.GLZ(),
                    MelroliaErrorCategory.Ui,
                    MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Queues an action at Normal priority. Returns false when the action is dropped (shutdown,
        /// null, or a dispatcher that is missing or stopping) and true once it is queued.
        /// </summary>
        private bool PostWork(Action action)
        {
            if (_shutdown || action == null)
            {
                return false;
            }

            Dispatcher? dispatcher = Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return false;
            }

            try
            {
                // The queued delegate checks _shutdown again, because Shutdown may run between
                // queueing and execution.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (!_shutdown)
                    {
                        RunUiStep(action);
                    }
                }));
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        // ======================================================================
        // Content tree
        // ======================================================================

        private UIElement BuildContent()
        {
            // The root scroller scrolls vertically only; horizontal scrolling is disabled so the
            // responsive layout, not a scroll bar, absorbs width changes.
            ScrollViewer root = new()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = ModernShellTheme.Page,
                Focusable = false,
                PanningMode = PanningMode.VerticalOnly
            };
            ModernShellTheme.ApplyThinScrollBars(root);
            // The layout is recomputed from the scroller's own size, which is the viewport the
            // page must fit.
            root.SizeChanged += OnLayoutSizeChanged;
            _rootScroll = root;

            // MaxWidth caps the page on very wide screens; a Stretch alignment below the cap lets
            // it fill the viewport.
            Grid page = new()
            {
                MaxWidth = MaxPageWidth,
                Margin = new Thickness(20),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Tab cycles within the page, while arrow keys and Ctrl+Tab do not move focus between
            // its elements.
            KeyboardNavigation.SetDirectionalNavigation(page, KeyboardNavigationMode.None);
            KeyboardNavigation.SetTabNavigation(page, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(page, KeyboardNavigationMode.None);
            _pageGrid = page;

            Grid mainColumn = new() { VerticalAlignment = VerticalAlignment.Top };
            // Four auto-height rows: hero, numbers, quick actions and the bottom grid, in that
            // order.
            for (int row = 0; row < 4; row++)
            {
                mainColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            _mainColumn = mainColumn;
            page.Children.Add(mainColumn);

            Border hero = BuildHero();
            Grid.SetRow(hero, 0);
            mainColumn.Children.Add(hero);

            FrameworkElement numbers = BuildNumbersSection();
            Grid.SetRow(numbers, 1);
            mainColumn.Children.Add(numbers);

            Border quick = BuildQuickActions();
            Grid.SetRow(quick, 2);
            mainColumn.Children.Add(quick);

            Grid bottom = new();
            _bottomGrid = bottom;
            Grid.SetRow(bottom, 3);
            mainColumn.Children.Add(bottom);

            // The rail occupies page column 2 (column 1 is the gap) and stays collapsed until
            // AssignPageSections switches to side mode.
            _sideRail = new Grid { Visibility = Visibility.Collapsed };
            Grid.SetColumn(_sideRail, 2);
            page.Children.Add(_sideRail);

            // These three cards are built here but not placed; AssignPageSections puts them in the
            // bottom grid or the rail.
            BuildSetupChecklist();
            BuildNotificationsCard();
            BuildRecentCard();

            root.Content = page;
            // Applies a 1366×768 layout up front so the tree has valid columns before the first
            // SizeChanged replaces it with the real viewport.
            ApplyLayout(ComputeLayout(1366, 768));
            return root;
        }

        // ===== Responsive layout (viewport → layout class, never the reverse).

        private static SurfaceLayout ComputeLayout(double viewportWidth, double viewportHeight)
        {
            // Maps the viewport to a discrete layout class. Example 1366×768: not compact, margin
            // 20, page = 1366 − 10 − 40 = 1316, gap 16; the rail is on (1316 ≥ 1150) and 394.8
            // wide, so main = 1316 − 16 − 394.8 = 905.2, giving 3 bottom columns, a side-by-side
            // hero and 4 KPI columns.
            bool height = viewportHeight > 0
                && viewportHeight < ComfortableMinHeight;
            // Example 1024×700: compact because 1024 < 1280, margin 12, page = 1024 − 10 − 24 =
            // 990. There is no rail, main is 990, the bottom has 2 columns and the KPI grid 4.
            bool constrained = viewportWidth < ComfortableMinWidth || height;
            double margin = constrained ? 12 : 20;

            // Clamped at 0 so a tiny viewport never produces a negative width, and at MaxPageWidth
            // to match the page grid's own cap.
            double page = Math.Min(MaxPageWidth, Math.Max(0, viewportWidth - ScrollBarAllowance - 2 * margin));
            double gap = constrained ? 12 : 16;
            bool sideRail = page >= SideRailMinPageWidth;
            // The rail's share is estimated with the same clamp AssignPageSections applies, so
            // HeroStacked and KpiColumns follow the width the main column will actually have.
            double mainWidth = sideRail
                ? page - gap - Math.Max(
                    SideRailMinWidth,
                    Math.Min(SideRailMaxWidth, page * SideRailShare))
                : page;

            return new SurfaceLayout
            {
                Compact = constrained,
                SideRail = sideRail,
                BottomColumns = page >= ThreeColumnMinPageWidth ? 3 : page >= TwoColumnMinPageWidth ? 2 : 1,
                HeroStacked = mainWidth < HeroStackMaxPageWidth,
                KpiColumns = mainWidth >= 780 ? 4 : mainWidth >= 440 ? 2 : 1,
                Margin = margin,
                Gap = gap
            };
        }

        /// <summary>
        /// Runs ApplyLayout only when the layout class changes. Pure resizes inside one class cost
        /// a single ComputeLayout and a string comparison.
        /// </summary>
        private void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_shutdown || _rootScroll == null)
            {
                return;
            }

            try
            {
                SurfaceLayout state = ComputeLayout(_rootScroll.ActualWidth, _rootScroll.ActualHeight);
                // Same signature means nothing visible would change, so the cards are not
                // rearranged.
                if (string.Equals(state.Signature, _layoutSignature, StringComparison.Ordinal))
                {
                    return;
                }

                ApplyLayout(state);
            }
            catch (Exception ex)
            {
                if (_layoutFailureLogged)
                {
                    return;
                }

                _layoutFailureLogged = true;
                MelroliaErrorHandling.LogNonCritical(
                    ex,
                    UiStrings.GLz(),
                    MelroliaErrorCategory.Ui,
                    UiStrings.GLW(),
                    null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Pushes a layout class into the tree: margins, card padding and spacing, section
        /// placement, KPI columns and hero arrangement. KPI fonts are re-styled only when the
        /// compact class flips or on the first apply.
        /// </summary>
        private void ApplyLayout(SurfaceLayout? state)
        {
            if (state == null)
            {
                return;
            }

            // A null signature means the first apply, which must style the KPI cards even though
            // _compact has its default value.
            bool classChanged = _layoutSignature == null
                || _compact != state.Compact;

            _layoutSignature = state.Signature;
            // Set before the KPI loop, because ApplyKpiCardState reads _compact.
            _compact = state.Compact;

            if (_pageGrid != null)
            {
                _pageGrid.Margin = new Thickness(state.Margin);
            }

            _bottomColumns = state.BottomColumns;
            _sideMode = state.SideRail;
            _gap = state.Gap;

            // Reads _bottomColumns, _sideMode and _gap, so those fields are set just above.
            AssignPageSections();

            Thickness padding = new(state.Compact ? 14 : 18);
            Thickness marginBetweenCards = new(0, 0, 0, state.Gap);
            // _cards holds only the cards made by BuildCard; the hero and KPI cards get their
            // spacing elsewhere.
            foreach (Border card in _cards)
            {
                card.Padding = padding;
                card.Margin = marginBetweenCards;
            }

            if (_numbersSection != null)
            {
                _numbersSection.Margin = new Thickness(0, 0, 0, state.Gap);
            }

            // Setting Columns only when it differs avoids a needless re-layout of the KPI grid.
            if (_kpiGrid != null && _kpiGrid.Columns != state.KpiColumns)
            {
                _kpiGrid.Columns = state.KpiColumns;
            }

            ApplyHeroLayout(state);

            if (classChanged)
            {
                foreach (KpiCard kpiCard in _kpiCards)
                {
                    ApplyKpiCardState(kpiCard);
                }
            }
        }

        /// <summary>
        /// Places the checklist, notifications and recent cards. In side mode notifications and
        /// recents go into the rail and the checklist stays alone in the bottom grid; otherwise all
        /// visible cards flow through the bottom grid. It is rerun on every layout change and after
        /// every checklist render.
        /// </summary>
        private void AssignPageSections()
        {
            Grid? bottom = _bottomGrid;
            Grid? rail = _sideRail;
            Grid? page = _pageGrid;
            // Does nothing until all grids and cards exist; BuildContent first calls it through
            // ApplyLayout only after building them.
            if (bottom == null || rail == null || page == null
                || _notificationsCard == null || _recentCard == null || _startCard == null)
            {
                return;
            }

            // Read before detaching. RenderStartChecklist sets this visibility and then calls back
            // here, so it decides whether the checklist takes a grid slot.
            bool startChecklistVisible = _startCard.Visibility == Visibility.Visible;

            // The same card instances move between panels, and WPF does not allow an element to be
            // a child of two panels, so each card is removed from its current parent first.
            DetachFromParent(_startCard);
            DetachFromParent(_notificationsCard);
            DetachFromParent(_recentCard);

            // All row and column definitions are rebuilt from scratch; children keep their
            // attached Grid positions until SetChildRow overwrites them.
            bottom.ColumnDefinitions.Clear();
            bottom.RowDefinitions.Clear();
            rail.RowDefinitions.Clear();
            page.ColumnDefinitions.Clear();

            // Main column. In narrow mode it is the only column, so its star value does not
            // matter; in side mode it shares the width with the rail 0.7 to 0.3.
            page.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0.7, GridUnitType.Star)
            });

            if (_sideMode)
            {
                page.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(_gap)
                });
                // The rail column's MinWidth and MaxWidth match the clamp in ComputeLayout.
                page.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(SideRailShare, GridUnitType.Star),
                    MinWidth = SideRailMinWidth,
                    MaxWidth = SideRailMaxWidth
                });

                // Notifications take their natural height and recents fill the remaining rail
                // height.
                rail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                rail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                rail.Children.Add(_notificationsCard);
                SetChildRow(_notificationsCard, row: 0, column: 0, columnSpan: 1);
                rail.Children.Add(_recentCard);
                SetChildRow(_recentCard, row: 1, column: 0, columnSpan: 1);
                rail.Visibility = Visibility.Visible;

                // In side mode the checklist sits alone in the bottom grid whether visible or not;
                // its own Visibility decides whether it shows.
                bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                bottom.Children.Add(_startCard);
                SetChildRow(_startCard, row: 0, column: 0, columnSpan: 1);
                return;
            }

            // Narrow viewport: the sections flow through the bottom grid in
            // order (Setup Checklist, notifications, recents).
            rail.Visibility = Visibility.Collapsed;
            List<Border> activeCards = new();
            if (startChecklistVisible)
            {
                activeCards.Add(_startCard);
            }

            activeCards.Add(_notificationsCard);
            activeCards.Add(_recentCard);
            foreach (Border card in activeCards)
            {
                bottom.Children.Add(card);
            }

            // Never more columns than cards, and at least one. Example: 3 allowed columns with the
            // checklist hidden gives min(3, 2) = 2.
            int visibleColumns = Math.Max(1, Math.Min(_bottomColumns, activeCards.Count));
            for (int col = 0; col < visibleColumns; col++)
            {
                if (col > 0)
                {
                    // Fixed gap columns sit between star columns, so card column c maps to grid
                    // column c × 2.
                    bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_gap) });
                }

                bottom.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // Span that covers every star and gap column. Example: 2 columns give grid columns
            // star, gap, star, so the span is 3.
            int spanTotal = visibleColumns * 2 - 1;
            int gridRow = 0;
            int itemCursor = 0;
            // Example: two columns and three cards. The checklist spans row 0, then notifications
            // go to row 1 column 0 and recents to row 1 column 2.
            if (visibleColumns == 2 && activeCards.Count == 3)
            {
                // Two columns and three cards: the first card spans the full
                // width and the other two share the next row.
                bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                SetChildRow(activeCards[0], row: 0, column: 0, columnSpan: spanTotal);
                gridRow = 1;
                itemCursor = 1;
            }

            while (itemCursor < activeCards.Count)
            {
                bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Fills each row left to right in logical order, moving on to a new row when the
                // columns run out. Example with one column: three cards land in rows 0, 1 and 2.
                for (int col = 0; col < visibleColumns && itemCursor < activeCards.Count; col++, itemCursor++)
                {
                    SetChildRow(activeCards[itemCursor], gridRow, col * 2, 1);
                }

                gridRow++;
            }

            // A hidden checklist still stays in the grid at row 0 so the next render can show it
            // without reparenting; collapsed, it takes no space.
            if (!startChecklistVisible)
            {
                bottom.Children.Add(_startCard);
                SetChildRow(_startCard, row: 0, column: 0, columnSpan: 1);
            }
        }

        /// <summary>
        /// Removes the element from a parent Panel. An element that is not in a Panel is left
        /// alone.
        /// </summary>
        private static void DetachFromParent(FrameworkElement element)
        {
            if (element?.Parent is Panel panel)
            {
                panel.Children.Remove(element);
            }
        }

        // ======================================================================
        // Clock / runtime state
        // ======================================================================

        private void UpdateRuntimeState()
        {
            // The timer runs only while the instance is live, attached, visible in WPF terms and
            // not hidden by the host; any other combination stops it.
            if (!_shutdown && _hostVisible && _attached && IsVisible)
            {
                // Created lazily at Background priority, so ticks yield to input and rendering.
                if (_clockTimer == null)
                {
                    _clockTimer = new DispatcherTimer(
                        DispatcherPriority.Background,
                        Dispatcher)
                    {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                    _clockTimer.Tick += OnClockTimerTick;
                }

                // Refreshes at once on becoming visible, so the shown time is not up to a second
                // stale before the first tick.
                RefreshClock();
                if (!_clockTimer.IsEnabled)
                {
                    _clockTimer.Start();
                }
            }
            else
            {
                // Stopped rather than disposed; the same timer restarts on the next visible state.
                // Only Shutdown drops it.
                if (_clockTimer != null && _clockTimer.IsEnabled)
                {
                    _clockTimer.Stop();
                }
            }
        }

        private void OnClockTimerTick(object? sender, EventArgs e)
        {
            if (_shutdown)
            {
                return;
            }

            RefreshClock();
        }

        /// <summary>
        /// Runs every second. The greeting is recomputed on each tick so it follows the time of
        /// day; the time string is formatted with the invariant culture and then has two UiStrings
        /// substitutions applied.
        /// </summary>
        private void RefreshClock()
        {
            DateTime now = DateTime.Now;
            ApplyText(_greetingText, ModernShellTheme.Greeting(now));
            ApplyText(
                _timeText,
                now.ToString(UiStrings.Gfz(), CultureInfo.InvariantCulture)
                    .Replace(UiStrings.Ghe(), UiStrings.GhF())
                    .Replace(UiStrings.Ghf(), UiStrings.xu()));
            // The date line depends only on the day, so it is formatted once per day with the
            // Gregorian culture.
            if (now.Date != _lastClockDate)
            {
                _lastClockDate = now.Date;
                ApplyText(
                    _dateText,
                    now.ToString(UiStrings.GhE(), _dateCulture));
            }
        }

        /// <summary>
        /// Returns a culture whose calendar is Gregorian. It tries two named cultures in turn; if
        /// the chosen culture's default calendar is not Gregorian, it switches to a Gregorian
        /// optional calendar, and it falls back to the invariant culture when neither culture
        /// exists or no Gregorian calendar is offered.
        /// </summary>
        private static CultureInfo CreateGregorianCulture()
        {
            CultureInfo culture;
            try
            {
                culture = new CultureInfo(UiStrings.qJ());
            }
            catch (CultureNotFoundException)
            {
                try
                {
                    culture = new CultureInfo(UiStrings.Ghg());
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }

            // Already Gregorian: no change needed.
            if (culture.DateTimeFormat.Calendar is GregorianCalendar)
            {
                return culture;
            }

            GregorianCalendar? gregorian = null;
            // DateTimeFormat.Calendar accepts only calendars from OptionalCalendars, so the
            // replacement is taken from that list. A Localized Gregorian type replaces any earlier
            // Gregorian candidate; otherwise the first one found is kept.
            foreach (System.Globalization.Calendar calendar in culture.OptionalCalendars)
            {
                if (calendar is GregorianCalendar candidate
                    && (gregorian == null || candidate.CalendarType == GregorianCalendarTypes.Localized))
                {
                    gregorian = candidate;
                }
            }

            if (gregorian == null)
            {
                return CultureInfo.InvariantCulture;
            }

            // Allowed because a culture created with new CultureInfo is writable, unlike the
            // cached read-only instances.
            culture.DateTimeFormat.Calendar = gregorian;
            return culture;
        }

        // ======================================================================
        // Settings readers
        // ======================================================================

        private static string ResolveGreetingUserName()
        {
            // Prefers the full user name, then the login name, each trimmed. Unreadable settings
            // or blank values give a fixed UiStrings fallback.
            try
            {
                AppSettings2 settings = AppSettings2.Default;
                if (settings != null)
                {
                    if (!string.IsNullOrWhiteSpace(settings.CurrUserFullName))
                    {
                        return settings.CurrUserFullName.Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(settings.CurrUserName))
                    {
                        return settings.CurrUserName.Trim();
                    }
                }
            }
            catch (ConfigurationErrorsException)
            {
            }

            return UiStrings.aXN();
        }

        /// <summary>
        /// These settings readers return 0 when the configuration cannot be read. Callers treat 0
        /// as "no fiscal year" or "no user/cost centre", so a broken config degrades to empty
        /// states rather than throwing.
        /// </summary>
        private static int ActiveFiscalYearId()
        {
            try
            {
                return AppSettings2.Default.ActiveFiscalYearID;
            }
            catch (ConfigurationErrorsException)
            {
                return 0;
            }
        }

        private static int CurrentUserId()
        {
            try
            {
                return AppSettings2.Default.CurrentUserID;
            }
            catch (ConfigurationErrorsException)
            {
                return 0;
            }
        }

        private static int ActiveCostCenterId()
        {
            try
            {
                return AppSettings2.Default.CurrentCostCenterID;
            }
            catch (ConfigurationErrorsException)
            {
                return 0;
            }
        }

        // ======================================================================
        // Navigation
        // ======================================================================

        private void TryOpenNavKey(string? navKey)
        {
            // Blank keys and calls after shutdown are ignored. Navigation failures appear as an
            // error dialog carrying a diagnostic code, with the key passed as details.
            if (_shutdown || string.IsNullOrWhiteSpace(navKey))
            {
                return;
            }

            try
            {
                // The null-forgiving operator is safe because the blank check above rules out
                // null.
                _host.OpenNav(navKey!);
            }
            catch (Exception ex)
            {
                HandleActionError(ex, MelroliaErrorCategory.Ui, UiStrings.GlA(), UiStrings.aeb(), UiStrings.Gla(), UiStrings.GlB(), navKey);
            }
        }

        private void OpenNotificationCenter()
        {
            if (_shutdown)
            {
                return;
            }

            try
            {
                // Failures are reported through HandleActionError like navigation failures, so the
                // user sees a dialog rather than an unhandled exception.
                _host.OpenNotificationCenter();
            }
            catch (Exception ex)
            {
                HandleActionError(ex, MelroliaErrorCategory.Ui, UiStrings.Glb(), UiStrings.FQk(), UiStrings.GlC(), UiStrings.GlB());
            }
        }

        private bool IsNavVisible(string? navName)
        {
            // Before the first catalog pass every target is treated as reachable.
            if (string.IsNullOrWhiteSpace(navName))
            {
                return false;
            }

            // A blank name is never visible. Example: before the first catalog pass, a
            // notification action for any non-blank name still gets its button.
            return _visibleItems == null || _visibleItems.ContainsKey(navName!);
        }

        private bool IsQuickTargetAvailable(string? navName)
        {
            // Stricter than IsNavVisible: true only once the catalog has loaded and contains the
            // name. Quick tiles, KPI and pill clicks, checklist actions and the company edit
            // button all use it, so none of them shows before the catalog is known.
            return !string.IsNullOrWhiteSpace(navName)
                && _visibleItems != null
                && _visibleItems.ContainsKey(navName!);
        }

        // ======================================================================
        // Element helpers
        // ======================================================================

        private static void SetChildRow(UIElement? child, int row, int column, int columnSpan)
        {
            // Sets row, column and span together so every placement overwrites all three and
            // leaves no stale span from an earlier layout.
            if (child == null)
            {
                return;
            }

            Grid.SetRow(child, row);
            Grid.SetColumn(child, column);
            Grid.SetColumnSpan(child, columnSpan);
        }

        /// <summary>
        /// Null text becomes empty, and the assignment is skipped when the text is already the
        /// same. That keeps the per-second clock and repeated refreshes from touching unchanged
        /// blocks.
        /// </summary>
        private static void ApplyText(TextBlock? block, string? text)
        {
            if (block == null)
            {
                return;
            }

            string value = text ?? string.Empty;
            if (!string.Equals(block.Text, value, StringComparison.Ordinal))
            {
                block.Text = value;
            }
        }

        /// <summary>
        /// Maps a bool to Visible or Collapsed (never Hidden, so hidden parts take no space) and
        /// skips no-op assignments.
        /// </summary>
        private static void ApplyVisibility(UIElement? element, bool visible)
        {
            if (element == null)
            {
                return;
            }

            Visibility target = visible ? Visibility.Visible : Visibility.Collapsed;
            if (element.Visibility != target)
            {
                element.Visibility = target;
            }
        }

        /// <summary>
        /// Text blocks either wrap or trim with an ellipsis, never both; the wrap flag chooses
        /// which.
        /// </summary>
        private static TextBlock MakeText(string? text, double size, Brush foreground, FontWeight weight, bool wrap = false)
        {
            TextBlock block = new()
            {
                Text = text ?? string.Empty,
                FontFamily = ModernShellTheme.UiFont,
                FontSize = size,
                FontWeight = weight,
                Foreground = foreground,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (wrap)
            {
                block.TextWrapping = TextWrapping.Wrap;
            }
            else
            {
                block.TextTrimming = TextTrimming.CharacterEllipsis;
            }

            return block;
        }

        /// <summary>
        /// Square icon tile; 40 pixels and larger get a 13-pixel corner radius, smaller ones 10.
        /// </summary>
        private static Border IconTile(string glyph, Brush background, Brush foreground, double size, double glyphSize)
        {
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size >= 40 ? 13 : 10),
                Background = background,
                VerticalAlignment = VerticalAlignment.Center,
                Child = ModernShellTheme.Glyph(glyph, glyphSize, foreground)
            };
        }

        /// <summary>
        /// Three-column header row: optional icon, stretching title/subtitle stack, optional
        /// trailing element. The text stack's leading margin is 12 only when an icon is present.
        /// </summary>
        private static Grid LeadingIconRow(Border? icon, TextBlock title, TextBlock? subtitle, UIElement? trailing)
        {
            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            if (icon != null)
            {
                Grid.SetColumn(icon, 0);
                row.Children.Add(icon);
            }

            StackPanel textStack = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(icon == null ? 0 : 12, 0, 8, 0)
            };
            textStack.Children.Add(title);
            if (subtitle != null)
            {
                subtitle.Margin = new Thickness(0, 2, 0, 0);
                textStack.Children.Add(subtitle);
            }

            Grid.SetColumn(textStack, 1);
            row.Children.Add(textStack);

            if (trailing != null)
            {
                Grid.SetColumn(trailing, 2);
                row.Children.Add(trailing);
            }

            return row;
        }

        /// <summary>
        /// Every card built here joins _cards, so ApplyLayout can update its padding and spacing
        /// with the layout class.
        /// </summary>
        private Border BuildCard(UIElement content)
        {
            Border card = ModernShellTheme.Card(content, new Thickness(18), true);
            card.Margin = new Thickness(0, 0, 0, 16);
            card.SnapsToDevicePixels = true;
            _cards.Add(card);
            return card;
        }

        /// <summary>
        /// Finds a native owner handle for the modal picker. For a WinForms owner it takes the
        /// top-level control's handle, or zero if that handle does not exist yet, since reading
        /// Handle would create it; other owners give their Handle; no owner gives zero.
        /// </summary>
        private IntPtr ResolveOwnerHandle()
        {
            WinForms.IWin32Window? owner = MelroliaDialogs.ResolveOwner(this);
            if (owner is WinForms.Control control)
            {
                WinForms.Control topLevel = control.TopLevelControl ?? control;
                if (!topLevel.IsHandleCreated)
                {
                    return IntPtr.Zero;
                }

                return topLevel.Handle;
            }

            if (owner == null)
            {
                return IntPtr.Zero;
            }

            return owner.Handle;
        }

        /// <summary>
        /// Button style for quick tiles: a rounded Border template with hover, pressed,
        /// keyboard-focus and disabled triggers. It is built on first use and cached in a static
        /// field.
        /// </summary>
        private static Style TileStyle
        {
            get
            {
                if (_tileStyle != null)
                {
                    return _tileStyle;
                }

                if (_liftTransform == null)
                {
                    TranslateTransform lift = new(0, -2);
                    lift.Freeze();
                    _liftTransform = lift;
                }

                if (_tileHoverShadow == null)
                {
                    DropShadowEffect shadow = new()
                    {
                        Color = Color.FromRgb(30, 64, 175),
                        BlurRadius = 16,
                        ShadowDepth = 3,
                        Direction = 270,
                        Opacity = 0.12
                    };
                    shadow.Freeze();
                    _tileHoverShadow = shadow;
                }

                Style style = new(typeof(Button))
                {
                    Setters =
                    {
                        new Setter(Control.BackgroundProperty, ModernShellTheme.Surface),
                        new Setter(Control.BorderBrushProperty, ModernShellTheme.Line),
                        new Setter(Control.BorderThicknessProperty, new Thickness(1)),
                        new Setter(Control.ForegroundProperty, ModernShellTheme.Text),
                        new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)),
                        new Setter(Control.FontFamilyProperty, ModernShellTheme.UiFont),
                        new Setter(FrameworkElement.CursorProperty, Cursors.Hand),
                        new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                        new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                        new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                    }
                };

                ControlTemplate template = new(typeof(Button));
                // The template's Border is named so triggers can target it by TargetName; setters
                // without a name act on the button itself.
                FrameworkElementFactory chrome = new(typeof(Border), UiStrings.GLu());
                chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
                chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                chrome.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                chrome.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

                FrameworkElementFactory presenter = new(typeof(ContentPresenter));
                presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
                presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
                presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
                // Access-key processing is off, so an underscore in a nav caption shows as a
                // literal character.
                presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
                chrome.AppendChild(presenter);
                template.VisualTree = chrome;

                // Hover tints the border and lifts the button by 2 pixels with a soft shadow.
                template.Triggers.Add(new Trigger
                {
                    Property = UIElement.IsMouseOverProperty,
                    Value = true,
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, ModernShellTheme.PrimarySoft, UiStrings.GLu()),
                        new Setter(Border.BorderBrushProperty, ModernShellTheme.PrimaryBorder, UiStrings.GLu()),
                        new Setter(UIElement.EffectProperty, _tileHoverShadow, UiStrings.GLu()),
                        new Setter(UIElement.RenderTransformProperty, _liftTransform)
                    }
                });
                // Listed after hover, so when both apply the pressed background wins and the
                // identity transform cancels the lift.
                template.Triggers.Add(new Trigger
                {
                    Property = ButtonBase.IsPressedProperty,
                    Value = true,
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, ModernShellTheme.Pressed, UiStrings.GLu()),
                        new Setter(UIElement.RenderTransformProperty, Transform.Identity)
                    }
                });
                // Keyboard focus draws a 2-pixel primary border in place of the removed focus
                // visual; being later in the list, it overrides the hover border colour.
                template.Triggers.Add(new Trigger
                {
                    Property = UIElement.IsKeyboardFocusedProperty,
                    Value = true,
                    Setters =
                    {
                        new Setter(Border.BorderBrushProperty, ModernShellTheme.Primary, UiStrings.GLu()),
                        new Setter(Border.BorderThicknessProperty, new Thickness(2), UiStrings.GLu())
                    }
                });
                template.Triggers.Add(new Trigger
                {
                    Property = UIElement.IsEnabledProperty,
                    Value = false,
                    Setters =
                    {
                        new Setter(UIElement.OpacityProperty, 0.5)
                    }
                });

                style.Setters.Add(new Setter(Control.TemplateProperty, template));
                _tileStyle = style;
                return style;
            }
        }

        // ======================================================================
        // Hero band
        // ======================================================================

        private static string ResolveBrandSubtitle()
        {
            // Hero subtitle chosen by business type; the pure-accounting-office case gets its own
            // text.
            if (!MelroliaBusinessTypeService.IsPureAccountingOffice())
            {
                return UiStrings.th();
            }

            return UiStrings.Glc();
        }

        private static string ResolveCompanySetupHintText()
        {
            if (!MelroliaBusinessTypeService.IsPureAccountingOffice())
            {
                return UiStrings.GIa();
            }

            return UiStrings.GlD();
        }

        private Border BuildHero()
        {
            Grid heroContent = new();

            // Column 0 stretches for identity text and column 1 sizes to the clock. Row 1 is used
            // only when ApplyHeroLayout stacks the clock under the identity.
            heroContent.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            heroContent.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            heroContent.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
            heroContent.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });

            StackPanel heroIdentity = new() { VerticalAlignment = VerticalAlignment.Center };
            _heroIdentityStack = heroIdentity;
            _heroSubtitleText = MakeText(
                ResolveBrandSubtitle(),
                12,
                ModernShellTheme.OnNavySoft,
                FontWeights.SemiBold);
            heroIdentity.Children.Add(_heroSubtitleText);

            _greetingText = MakeText(
                ModernShellTheme.Greeting(DateTime.Now),
                14,
                HeroSoftText,
                FontWeights.SemiBold);
            _greetingText.Margin = new Thickness(0, 6, 0, 0);
            heroIdentity.Children.Add(_greetingText);

            _heroNameText = MakeText(UiStrings.Ghs(), 24, ModernShellTheme.OnNavy, FontWeights.Bold);
            _heroNameText.Margin = new Thickness(0, 2, 0, 0);
            heroIdentity.Children.Add(_heroNameText);

            // The company row stays collapsed until a company name is known from settings or from
            // the database snapshot.
            _heroCompanyRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed
            };
            _heroCompanyRow.Children.Add(new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(8),
                Background = HeroChipBackground,
                VerticalAlignment = VerticalAlignment.Center,
                Child = ModernShellTheme.Glyph(UiStrings.fqS(), 13, ModernShellTheme.OnNavy)
            });

            _heroCompanyText = MakeText(
                string.Empty,
                14.5,
                ModernShellTheme.OnNavy,
                FontWeights.SemiBold);
            _heroCompanyText.Margin = new Thickness(8, 0, 0, 0);
            _heroCompanyRow.Children.Add(_heroCompanyText);

            _heroActivityText = MakeText(
                string.Empty,
                13,
                ModernShellTheme.OnNavySoft,
                FontWeights.Normal);
            _heroActivityText.Margin = new Thickness(10, 0, 0, 0);
            _heroActivityText.Visibility = Visibility.Collapsed;
            _heroCompanyRow.Children.Add(_heroActivityText);

            // Base-currency pill beside the company name.
            _heroCurrencyText = MakeText(
                string.Empty,
                12,
                ModernShellTheme.OnNavy,
                FontWeights.SemiBold);
            StackPanel currencyInner = new()
            {
                Orientation = Orientation.Horizontal
            };
            currencyInner.Children.Add(ModernShellTheme.Glyph(UiStrings.iH(), 11, ModernShellTheme.OnNavy));
            _heroCurrencyText.Margin = new Thickness(6, 0, 0, 0);
            currencyInner.Children.Add(_heroCurrencyText);
            _heroCurrencyPill = new Border
            {
                Background = HeroChipBackground,
                BorderBrush = HeroChipBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 2, 10, 2),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                ToolTip = UiStrings.iI(),
                Child = currencyInner
            };
            _heroCompanyRow.Children.Add(_heroCurrencyPill);

            _heroEditButton = ModernShellTheme.IconButton(
                UiStrings.fNc(),
                UiStrings.Ght(),
                ModernShellTheme.NavyGhostButtonStyle,
                ModernShellTheme.OnNavySoft,
                28,
                12);
            _heroEditButton.Margin = new Thickness(6, 0, 0, 0);
            _heroEditButton.Visibility = Visibility.Collapsed;
            _heroEditButton.Click += OnEditCompanyClicked;
            _heroCompanyRow.Children.Add(_heroEditButton);

            heroIdentity.Children.Add(_heroCompanyRow);

            _heroFailureText = MakeText(
                string.Empty,
                12,
                HeroLinkText,
                FontWeights.SemiBold,
                wrap: true);
            _heroFailureText.Margin = new Thickness(0, 8, 0, 0);
            _heroFailureText.Visibility = Visibility.Collapsed;
            heroIdentity.Children.Add(_heroFailureText);

            _heroCompanyLinkText = MakeText(
                ResolveCompanySetupHintText(),
                13,
                HeroLinkText,
                FontWeights.SemiBold,
                wrap: true);
            _heroCompanyLinkText.TextDecorations = TextDecorations.Underline;
            _heroCompanyLink = new Button
            {
                Style = ModernShellTheme.NavyGhostButtonStyle,
                Content = _heroCompanyLinkText,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-8, 8, 0, 0),
                Visibility = Visibility.Collapsed,
                ToolTip = UiStrings.Ght()
            };

            _heroCompanyLink.Click += OnCompanyLinkClicked;
            heroIdentity.Children.Add(_heroCompanyLink);

            SetChildRow(heroIdentity, 0, 0, 1);
            heroContent.Children.Add(heroIdentity);

            StackPanel clockStack = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(24, 0, 0, 0)
            };
            _heroClockStack = clockStack;

            // Set to LeftToRight so the digits and separators of the time do not reorder inside
            // the right-to-left page.
            _timeText = new TextBlock
            {
                Text = UiStrings.GhG(),
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                Foreground = ModernShellTheme.OnNavy,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            clockStack.Children.Add(_timeText);

            _dateText = MakeText(
                UiStrings.EmptyMarker(),
                13.5,
                HeroSoftText,
                FontWeights.SemiBold);
            _dateText.HorizontalAlignment = HorizontalAlignment.Center;
            _dateText.Margin = new Thickness(0, 2, 0, 0);
            clockStack.Children.Add(_dateText);

            StackPanel fiscalInner = new()
            {
                Orientation = Orientation.Horizontal
            };
            fiscalInner.Children.Add(
                ModernShellTheme.Glyph(UiStrings.ecT(), 12, ModernShellTheme.OnNavy));
            _fiscalText = MakeText(
                string.Empty,
                12,
                ModernShellTheme.OnNavy,
                FontWeights.SemiBold);
            _fiscalText.Margin = new Thickness(6, 0, 0, 0);
            fiscalInner.Children.Add(_fiscalText);

            // Hidden until RefreshFiscalYear or ApplyFiscalYear supplies non-blank text.
            _fiscalPill = new Border
            {
                Background = HeroChipBackground,
                BorderBrush = HeroChipBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(12, 3, 12, 3),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = fiscalInner
            };
            clockStack.Children.Add(_fiscalPill);

            SetChildRow(clockStack, 0, 1, 1);
            heroContent.Children.Add(clockStack);

            _heroCard = new Border
            {
                Background = ModernShellTheme.HeroGradient,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(28, 22, 28, 22),
                Margin = new Thickness(0, 0, 0, 16),
                Effect = ModernShellTheme.CardShadow,
                SnapsToDevicePixels = true,
                Child = heroContent
            };
            return _heroCard;
        }

        /// <summary>
        /// Applies the layout class to the hero: padding, font sizes and whether the clock sits
        /// beside the identity or under it. The null-forgiving fields are all created by BuildHero,
        /// which BuildContent runs before the first ApplyLayout.
        /// </summary>
        private void ApplyHeroLayout(SurfaceLayout state)
        {
            if (_heroCard == null)
            {
                return;
            }

            _heroCard.Padding = state.Compact
                ? new Thickness(20, 16, 20, 16)
                : new Thickness(28, 22, 28, 22);
            _heroCard.Margin = new Thickness(0, 0, 0, state.Gap);
            _heroNameText!.FontSize = state.Compact ? 19 : 24;
            _greetingText!.FontSize = state.Compact ? 13 : 14;
            _timeText!.FontSize = state.Compact ? 26 : 34;

            // Identity and clock stack into two rows when the column is narrow.
            SetChildRow(_heroIdentityStack, row: 0, column: 0, columnSpan: state.HeroStacked ? 2 : 1);

            HorizontalAlignment clockAlignment;
            // Stacked: the clock moves to row 1 spanning both columns and aligns left. Side by
            // side: it sits right in column 1 with its lines centred.
            if (state.HeroStacked)
            {
                SetChildRow(_heroClockStack, row: 1, column: 0, columnSpan: 2);
                _heroClockStack!.HorizontalAlignment = HorizontalAlignment.Left;
                _heroClockStack.Margin = new Thickness(0, 14, 0, 0);
                clockAlignment = HorizontalAlignment.Left;
            }
            else
            {
                SetChildRow(_heroClockStack, row: 0, column: 1, columnSpan: 1);
                _heroClockStack!.HorizontalAlignment = HorizontalAlignment.Right;
                _heroClockStack.Margin = new Thickness(24, 0, 0, 0);
                clockAlignment = HorizontalAlignment.Center;
            }

            _timeText.HorizontalAlignment = clockAlignment;
            _dateText!.HorizontalAlignment = clockAlignment;
            _fiscalPill!.HorizontalAlignment = clockAlignment;
        }

        /// <summary>
        /// Text that depends only on settings and business type, so it is cheap enough to recompute
        /// on every RefreshAll.
        /// </summary>
        private void RefreshHeroContext()
        {
            ApplyText(_heroSubtitleText, ResolveBrandSubtitle());
            ApplyText(_heroCompanyLinkText, ResolveCompanySetupHintText());
            ApplyText(_heroNameText, UiStrings.Ghd() + ResolveGreetingUserName());
        }

        // Fiscal-year chip: loaded off the UI thread; a newer request retires
        // the result of an older one through the generation counter.
        private void RefreshFiscalYear()
        {
            // Loads the fiscal year's display name off the UI thread. It shows a fixed text when
            // no year is active and hides the chip when no database is applied.
            if (_shutdown)
            {
                return;
            }

            // Incremented before the database check, so an in-flight lookup's result is discarded
            // even when this call only hides the chip.
            int generation = ++_fiscalGeneration;
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                ApplyVisibility(_fiscalPill, false);
                return;
            }

            int fiscalYearId = ActiveFiscalYearId();
            // Zero or negative (including the 0 from an unreadable config) means no active year; a
            // fixed text is shown without a query.
            if (fiscalYearId <= 0)
            {
                ApplyFiscalYear(UiStrings.Gld());
                return;
            }

            // The continuation runs on the default scheduler, off the UI thread, and only builds
            // text; the UI is touched inside PostWork.
            Task.Run(() =>
                new FiscalYear().GetFiscalYearNameById(fiscalYearId))
                .ContinueWith(task =>
                {
                    string text;
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        // A blank name counts like no year; otherwise the name is trimmed and
                        // appended to a prefix.
                        text = string.IsNullOrWhiteSpace(task.Result)
                            ? UiStrings.Gld()
                            : UiStrings.bEe() + task.Result.Trim();
                    }
                    else
                    {
                        Exception? failure = task.Exception?.GetBaseException();
                        if (failure != null)
                        {
                            MelroliaErrorHandling.LogNonCritical(
                                failure,
                                MessageTexts.HN(),
                                MelroliaErrorCategory.Database,
                                UiStrings.GLW(),
                                null,
                                MelroliaErrorSeverity.Warning);
                        }

                        text = MessageTexts.Hn();
                    }

                    PostWork(() =>
                    {
                        // Applied only if no newer RefreshFiscalYear started in the meantime.
                        if (generation == _fiscalGeneration)
                        {
                            ApplyFiscalYear(text);
                        }
                    });
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Blank text hides the chip instead of showing an empty pill.
        /// </summary>
        private void ApplyFiscalYear(string? text)
        {
            ApplyText(_fiscalText, text);
            ApplyVisibility(_fiscalPill, !string.IsNullOrWhiteSpace(text));
        }

        // Seeds the company row from the saved settings before the database
        // identity arrives.
        private void ApplySettingsCompanyName()
        {
            // Shows the company name saved in settings before the database snapshot arrives. A
            // blank name leaves the row as it is; this method never hides it.
            string companyName = string.Empty;
            try
            {
                companyName = (AppSettings2.Default?.ComName ?? string.Empty).Trim();
            }
            catch (ConfigurationErrorsException)
            {
                companyName = string.Empty;
            }

            if (companyName.Length > 0)
            {
                ApplyText(_heroCompanyText, companyName);
                ApplyVisibility(_heroCompanyRow, true);
            }
        }

        private void RefreshHeroCompany()
        {
            // Loads company identity and base currency in the background. Without an applied
            // database it does nothing, leaving any settings-seeded name in place.
            if (_shutdown)
            {
                return;
            }

            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return;
            }

            int generation = ++_companyGeneration;
            Task.Run(() => BuildCompanySnapshot())
                .ContinueWith(task =>
                {
                    CompanySnapshot snapshot;
                    // A faulted task or a null result becomes a snapshot holding only failure
                    // text. Defined stays false, so ApplyCompanySnapshot hides the company row and
                    // shows the failure line.
                    if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                    {
                        snapshot = task.Result;
                    }
                    else
                    {
                        Exception? failure = task.Exception?.GetBaseException();
                        snapshot = new CompanySnapshot
                        {
                            FailureText = BuildCompanyFailureText(failure)
                        };
                    }

                    PostWork(() =>
                    {
                        // A newer request (for example after a save) wins over an older one still
                        // finishing.
                        if (generation == _companyGeneration)
                        {
                            ApplyCompanySnapshot(snapshot);
                        }
                    });
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs on the thread pool. An exception while reading identity properties faults the whole
        /// task and is handled by the continuation; a currency failure is caught here, so identity
        /// still shows alongside the failure text.
        /// </summary>
        private static CompanySnapshot BuildCompanySnapshot()
        {
            CompanySnapshot snapshot = new()
            {
                Defined = MelroliaCompanyIdentity.IsDefined,
                Name = MelroliaCompanyIdentity.NameOrEmpty,
                Activity = MelroliaCompanyIdentity.Activity,
                Address = MelroliaCompanyIdentity.Address,
                Phone = MelroliaCompanyIdentity.Phone,
                Email = MelroliaCompanyIdentity.Email
            };

            try
            {
                CompanyInfo companyInfo = new();
                companyInfo.Data_Get_Light();
                snapshot.Currency = ResolveBaseCurrencySymbol(companyInfo);
            }
            catch (Exception ex)
            {
                snapshot.FailureText = BuildCompanyFailureText(ex);
            }

            return snapshot;
        }

        private static string BuildCompanyFailureText(Exception? ex)
        {
            // Logs the exception and gets a diagnostic code, then appends it to a fixed message; a
            // null exception gives the message without a code.
            string trace = BuildDiagnosticCode(
                ex,
                MelroliaErrorCategory.Ui,
                UiStrings.GlE(),
                UiStrings.Ghc());
            return AppendTrace(
                UiStrings.GhD(),
                trace);
        }

        /// <summary>
        /// Applies a snapshot: failure line, currency pill, then either the company row (defined)
        /// or no row (undefined). The edit and setup actions are updated last because they depend
        /// on the flags stored here.
        /// </summary>
        private void ApplyCompanySnapshot(CompanySnapshot? snapshot)
        {
            if (_shutdown || snapshot == null)
            {
                return;
            }

            bool hasFailure = !string.IsNullOrWhiteSpace(snapshot.FailureText);
            ApplyText(_heroFailureText, snapshot.FailureText);
            ApplyVisibility(_heroFailureText, hasFailure);

            // A blank currency hides the pill.
            string currency = (snapshot.Currency ?? string.Empty).Trim();
            ApplyText(_heroCurrencyText, currency);
            ApplyVisibility(_heroCurrencyPill, currency.Length > 0);

            _heroCompanyDefined = snapshot.Defined;
            _heroCompanyFailed = hasFailure;
            // Defined company: trimmed name, optional activity suffix, row shown and setup link
            // hidden. The link stays off even if UpdateCompanyAction would also hide it.
            if (snapshot.Defined)
            {
                ApplyText(_heroCompanyText, snapshot.Name.Trim());
                string activity = (snapshot.Activity ?? string.Empty).Trim();
                ApplyText(
                    _heroActivityText,
                    activity.Length > 0 ? UiStrings.Gle() + activity : string.Empty);
                ApplyVisibility(_heroActivityText, activity.Length > 0);

                ApplyVisibility(_heroCompanyRow, true);
                ApplyVisibility(_heroCompanyLink, false);
            }
            else
            {
                // Undefined or failed: the row is hidden, including any name seeded from settings.
                ApplyVisibility(_heroCompanyRow, false);
            }

            UpdateCompanyAction();
        }

        // The edit affordance and setup link follow the live menu permissions.
        private void UpdateCompanyAction()
        {
            // Re-resolves subtitle and hint because the business type may have changed since they
            // were set.
            ApplyText(_heroSubtitleText, ResolveBrandSubtitle());
            ApplyText(_heroCompanyLinkText, ResolveCompanySetupHintText());
            // False until the catalog has loaded, so neither the edit button nor the setup link
            // appears before permissions are known.
            bool canOpenEditor = IsQuickTargetAvailable(UiStrings.aNJ());
            ApplyVisibility(_heroEditButton, canOpenEditor);
            ApplyVisibility(
                _heroCompanyLink,
                canOpenEditor && !_heroCompanyDefined && !_heroCompanyFailed);
        }

        // Base currency symbol for the company; falls back to the stored
        // currency name when the currency tables or columns are missing.
        private static string ResolveBaseCurrencySymbol(CompanyInfo? companyInfo)
        {
            // Returns the base currency's symbol, or the currency name stored on the company
            // record when any needed table, column, id or symbol is missing. Only MySqlException
            // is caught here; other exceptions reach BuildCompanySnapshot's handler.
            if (companyInfo == null)
            {
                return string.Empty;
            }

            // The trimmed stored name is the answer for every early exit.
            string fallback = (companyInfo.CurrName ?? string.Empty).Trim();
            try
            {
                using (DatabaseAccess db = new())
                {
                    if (!db.CheckConn())
                    {
                        return fallback;
                    }

                    MultiCurrencyDbCompat compat = new(db);
                    // Without the currency table there is nothing to look up.
                    if (!compat.TableExists(UiStrings.BBS()))
                    {
                        return fallback;
                    }

                    // A null id becomes 0, which triggers the two fallback id lookups below, each
                    // guarded by schema checks so older schemas do not fail.
                    int currencyId = companyInfo.BaseCurrencyID.GetValueOrDefault();
                    if (currencyId <= 0
                        && compat.TableExists(UiStrings.iR())
                        && compat.ColumnExists(UiStrings.iR(), UiStrings.io()))
                    {
                        currencyId = ToInt32OrDefault(db.ExecuteScalar(UiStrings.Ghk(), null), 0);
                    }

                    // Second fallback: an id found through a column of the currency table itself,
                    // tried only when the first lookup still gave nothing.
                    if (currencyId <= 0 && compat.ColumnExists(UiStrings.BBS(), UiStrings.bPU()))
                    {
                        currencyId = ToInt32OrDefault(db.ExecuteScalar(UiStrings.GhL(), null), 0);
                    }

                    if (currencyId <= 0)
                    {
                        return fallback;
                    }

                    // Both the key and symbol columns must exist before the final parameterised
                    // query.
                    if (!compat.ColumnExists(UiStrings.BBS(), UiStrings.mu())
                        || !compat.ColumnExists(UiStrings.BBS(), UiStrings.nG()))
                    {
                        return fallback;
                    }

                    // The id goes in as an Int32 parameter, not as concatenated SQL text.
                    string? symbol = Convert.ToString(db.ExecuteScalar(
                        UiStrings.Ghl(),
                        new[]
                        {
                            new MySqlParameter(UiStrings.bEp(), MySqlDbType.Int32) { Value = currencyId }
                        }))?.Trim();
                    return string.IsNullOrWhiteSpace(symbol) ? fallback : symbol!;
                }
            }
            catch (MySqlException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Turns a scalar into an int. Null, DBNull and values that cannot convert (for example
        /// text "abc" or a number out of Int32 range) give the fallback; a decimal 3.7 converts to
        /// 4 through Convert's rounding.
        /// </summary>
        private static int ToInt32OrDefault(object? value, int fallback)
        {
            if (value == null || value == DBNull.Value)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Appends the trace code between two fixed UiStrings pieces only when a code exists;
        /// otherwise the text is returned unchanged.
        /// </summary>
        private static string AppendTrace(string text, string? trace)
        {
            if (!string.IsNullOrWhiteSpace(trace))
            {
                return text + UiStrings.CKd() + trace + UiStrings.EU();
            }

            return text;
        }

        /// <summary>
        /// Logs the exception with its context and shows an error dialog whose message carries the
        /// diagnostic code, so the user's report can be matched to the log entry.
        /// </summary>
        private void HandleActionError(Exception ex, MelroliaErrorCategory category, string operation, string title, string message, string userAction, string? details = null)
        {
            string trace = BuildDiagnosticCode(ex, category, operation, message, details);
            MelroliaDialogs.ErrorFromException(
                this,
                title,
                AppendTrace(message, trace),
                userAction,
                ex);
        }

        /// <summary>
        /// Logs an exception and returns its diagnostic code, trimmed, or empty for a null
        /// exception. If logging itself throws, the failure is written to Trace and empty is
        /// returned, so error paths never throw from their own logging.
        /// </summary>
        private static string BuildDiagnosticCode(Exception? ex, MelroliaErrorCategory category, string operation, string userMessage, string? details = null)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            try
            {
                return (MelroliaErrorHandling.LogException(
                    ex,
                    category,
                    operation,
                    UiStrings.GLW(),
                    null,
                    userMessage,
                    null,
                    null,
                    details,
                    MelroliaErrorSeverity.Error) ?? string.Empty).Trim();
            }
            catch (Exception logFailure)
            {
                Trace.WriteLine(UiStrings.GlF() + operation + UiStrings.Glf() + logFailure.Message);
                return string.Empty;
            }
        }

        // ======================================================================
        // KPI cards
        // ======================================================================

        private FrameworkElement BuildNumbersSection()
        {
            // Builds the numbers section: a header with title, two pills and a refresh button; the
            // four-card KPI grid; an amber reason box; and a note line. Which of these show is
            // decided by ShowSectorCalculating and ApplyNumbers.
            StackPanel section = new() { Margin = new Thickness(0, 0, 0, 16) };
            _numbersSection = section;

            Grid header = new() { Margin = new Thickness(2, 0, 2, 0) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titleRow = new()
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _numbersTitleText = MakeText(UiStrings.CjB(), 17, ModernShellTheme.Text, FontWeights.Bold);
            titleRow.Children.Add(_numbersTitleText);

            _invoicesPill = ModernShellTheme.Pill(string.Empty, ModernShellTheme.PrimarySoft, ModernShellTheme.Primary, 11.5);
            _invoicesPill.Margin = new Thickness(12, 0, 0, 0);
            _invoicesPill.Visibility = Visibility.Collapsed;
            // The cast assumes the pill's Child is its TextBlock; later updates write this text
            // directly.
            _invoicesText = (TextBlock)_invoicesPill.Child;
            _invoicesPill.MouseLeftButtonUp += OnPrimaryPillClicked;
            titleRow.Children.Add(_invoicesPill);

            _secondaryPill = ModernShellTheme.Pill(string.Empty, ModernShellTheme.WarningSoft, AmberText, 11.5);
            _secondaryPill.Margin = new Thickness(8, 0, 0, 0);
            _secondaryPill.Visibility = Visibility.Collapsed;
            _secondaryPillText = (TextBlock)_secondaryPill.Child;
            _secondaryPill.MouseLeftButtonUp += OnSecondaryPillClicked;
            titleRow.Children.Add(_secondaryPill);

            SetChildRow(titleRow, 0, 0, 1);
            header.Children.Add(titleRow);

            _numbersRefreshButton = ModernShellTheme.GhostButton(UiStrings.GJd(), UiStrings.ecW());
            _numbersRefreshButton.ToolTip = UiStrings.GlG();
            _numbersRefreshButton.VerticalAlignment = VerticalAlignment.Center;
            _numbersRefreshButton.Click += OnRefreshNumbersClicked;
            SetChildRow(_numbersRefreshButton, 0, 1, 1);
            header.Children.Add(_numbersRefreshButton);
            section.Children.Add(header);

            // _kpiGrid is assigned before the BuildKpiCard calls, which add each card to it.
            _kpiGrid = new UniformGrid
            {
                Columns = 4,
                Margin = new Thickness(-KpiGutter, 10, -KpiGutter, 0)
            };
            _salesCard = BuildKpiCard(UiStrings.Cjh(), UiStrings.CjI(), ModernShellTheme.Success, ModernShellTheme.SuccessSoft);
            _expensesCard = BuildKpiCard(UiStrings.Cji(), UiStrings.IL(), ModernShellTheme.Warning, ModernShellTheme.WarningSoft);
            _cashCard = BuildKpiCard(UiStrings.CjJ(), UiStrings.CjD(), ModernShellTheme.Primary, ModernShellTheme.PrimarySoft);
            _receivablesCard = BuildKpiCard(UiStrings.Cjj(), UiStrings.iE(), ModernShellTheme.Purple, ModernShellTheme.PurpleSoft);
            section.Children.Add(_kpiGrid);

            Grid reasonGrid = new();
            reasonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            reasonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock reasonIcon = ModernShellTheme.Glyph(UiStrings.uJ(), 15, ModernShellTheme.Warning);
            reasonIcon.VerticalAlignment = VerticalAlignment.Top;
            reasonIcon.Margin = new Thickness(0, 2, 0, 0);
            SetChildRow(reasonIcon, 0, 0, 1);
            reasonGrid.Children.Add(reasonIcon);

            _numbersReasonText = MakeText(string.Empty, 12.5, AmberText, FontWeights.SemiBold, wrap: true);
            _numbersReasonText.Margin = new Thickness(10, 0, 0, 0);
            SetChildRow(_numbersReasonText, 0, 1, 1);
            reasonGrid.Children.Add(_numbersReasonText);

            _numbersReasonBorder = new Border
            {
                Background = ModernShellTheme.WarningSoft,
                BorderBrush = ModernShellTheme.WarningBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = reasonGrid
            };
            section.Children.Add(_numbersReasonBorder);

            _numbersNoteText = MakeText(string.Empty, 11.5, ModernShellTheme.Muted, FontWeights.Normal, wrap: true);
            _numbersNoteText.Margin = new Thickness(2, 2, 2, 0);
            _numbersNoteText.Visibility = Visibility.Collapsed;
            section.Children.Add(_numbersNoteText);
            return section;
        }

        /// <summary>
        /// Builds one KPI card, adds it to the grid and _kpiCards, and starts it in the calculating
        /// state. Hover highlight and click navigate only while the card has an available target.
        /// </summary>
        private KpiCard BuildKpiCard(string caption, string glyph, Brush accent, Brush accentSoft)
        {
            KpiCard card = new()
            {
                Accent = accent,
                AccentSoft = accentSoft,
                State = KpiState.Calculating
            };

            card.Icon = ModernShellTheme.Glyph(glyph, 20, accent);
            card.Chip = new Border
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(14),
                Background = accentSoft,
                VerticalAlignment = VerticalAlignment.Center,
                Child = card.Icon
            };

            Grid content = new();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            SetChildRow(card.Chip, 0, 0, 1);
            content.Children.Add(card.Chip);

            StackPanel textStack = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            };
            card.Caption = MakeText(caption, 13, ModernShellTheme.Muted, FontWeights.SemiBold);
            textStack.Children.Add(card.Caption);
            card.Value = new TextBlock
            {
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = ModernShellTheme.Text
            };
            // The value sits in a DownOnly Viewbox, so a long amount shrinks to fit the card width
            // instead of being clipped, and a short one is never enlarged.
            textStack.Children.Add(new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0),
                Child = card.Value
            });
            card.SubText = MakeText(string.Empty, 11.2, ModernShellTheme.Muted, FontWeights.Normal, wrap: true);
            card.SubText.Margin = new Thickness(0, 3, 0, 0);
            card.SubText.Visibility = Visibility.Collapsed;
            textStack.Children.Add(card.SubText);
            SetChildRow(textStack, 0, 1, 1);
            content.Children.Add(textStack);

            card.Root = ModernShellTheme.Card(content, new Thickness(16), true);
            card.Root.Margin = new Thickness(KpiGutter, 0, KpiGutter, 12);
            AutomationProperties.SetName(card.Root, caption);
            // TargetNavKey is read at event time, so a later ApplySectorKpiCard changes where a
            // click goes without re-wiring handlers.
            card.Root.MouseEnter += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(card.TargetNavKey)
                    && IsQuickTargetAvailable(card.TargetNavKey))
                {
                    card.Root.BorderBrush = ModernShellTheme.PrimaryBorder;
                }
            };
            card.Root.MouseLeave += (sender, e) =>
            {
                card.Root.BorderBrush = ModernShellTheme.Line;
            };
            card.Root.MouseLeftButtonUp += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(card.TargetNavKey)
                    && IsQuickTargetAvailable(card.TargetNavKey))
                {
                    TryOpenNavKey(card.TargetNavKey);
                }
            };

            _kpiGrid!.Children.Add(card.Root);
            _kpiCards.Add(card);
            ShowKpiCalculating(card);
            return card;
        }

        /// <summary>
        /// Maps a sector tone to accent and soft brushes; an unrecognised tone gets muted grey.
        /// </summary>
        private static void ResolveToneBrushes(HomeSectorCardTone tone, out Brush accent, out Brush accentSoft)
        {
            switch (tone)
            {
                case HomeSectorCardTone.Emerald:
                    accent = ModernShellTheme.Success;
                    accentSoft = ModernShellTheme.SuccessSoft;
                    return;
                case HomeSectorCardTone.Amber:
                    accent = ModernShellTheme.Warning;
                    accentSoft = ModernShellTheme.WarningSoft;
                    return;
                case HomeSectorCardTone.Blue:
                    accent = ModernShellTheme.Primary;
                    accentSoft = ModernShellTheme.PrimarySoft;
                    return;
                case HomeSectorCardTone.Violet:
                    accent = ModernShellTheme.Purple;
                    accentSoft = ModernShellTheme.PurpleSoft;
                    return;
                case HomeSectorCardTone.Danger:
                    accent = ModernShellTheme.Danger;
                    accentSoft = ModernShellTheme.DangerSoft;
                    return;
                default:
                    accent = ModernShellTheme.Muted;
                    accentSoft = ModernShellTheme.SurfaceAlt;
                    return;
            }
        }

        /// <summary>
        /// Applies one sector item to a card: colours, caption, glyph (kept when the item has
        /// none), accessible name, target, note, then the calculating, unavailable or amount state.
        /// </summary>
        private void ApplySectorKpiCard(
            KpiCard? card,
            HomeSectorKpiItem? item)
        {
            if (card == null || item == null)
            {
                return;
            }

            ResolveToneBrushes(item.Tone, out Brush accent, out Brush accentSoft);
            card.Accent = accent;
            card.AccentSoft = accentSoft;
            if (card.Caption != null)
            {
                card.Caption.Text = item.Caption ?? string.Empty;
            }

            if (card.Icon != null && !string.IsNullOrWhiteSpace(item.Glyph))
            {
                card.Icon.Text = item.Glyph;
            }

            AutomationProperties.SetName(card.Root, item.Caption ?? string.Empty);
            // A target outside the visible catalog is dropped, so the card shows no hand cursor or
            // tooltip and clicks do nothing.
            bool targetAvailable = !string.IsNullOrWhiteSpace(item.TargetNavKey)
                && IsQuickTargetAvailable(item.TargetNavKey);
            card.TargetNavKey = targetAvailable ? item.TargetNavKey : null;
            card.Root.Cursor = targetAvailable
                ? Cursors.Hand
                : Cursors.Arrow;
            card.Root.ToolTip = targetAvailable
                ? UiStrings.Glg() + (item.Caption ?? string.Empty)
                : null;

            // The note is set before the state branch. ShowKpiCalculating then collapses it, while
            // the unavailable and amount states keep it.
            if (card.SubText != null)
            {
                bool hasNote = !string.IsNullOrWhiteSpace(item.SubText);
                card.SubText.Text = hasNote ? item.SubText : string.Empty;
                card.SubText.Foreground = item.Tone == HomeSectorCardTone.Danger
                    ? ModernShellTheme.Danger
                    : ModernShellTheme.Muted;
                card.SubText.Visibility = hasNote
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (item.IsCalculating)
            {
                ShowKpiCalculating(card);
                return;
            }

            if (item.IsUnavailable)
            {
                ShowKpiUnavailable(card);
                return;
            }

            // Amounts are shown LeftToRight so signs and digits keep their order in the
            // right-to-left page; the placeholder states use RightToLeft because they hold text.
            card.State = KpiState.Amount;
            card.Value.Text = item.ValueText ?? UiStrings.RP();
            card.Value.FlowDirection = FlowDirection.LeftToRight;
            card.Value.Foreground = item.Tone == HomeSectorCardTone.Danger
                ? ModernShellTheme.Danger
                : ModernShellTheme.Text;

            card.Chip.Background = card.AccentSoft;
            card.Icon.Foreground = card.Accent;
            ApplyKpiCardState(card);
        }

        /// <summary>
        /// Placeholder state: faint value text, grey chip and a hidden note.
        /// </summary>
        private void ShowKpiCalculating(KpiCard card)
        {
            card.State = KpiState.Calculating;
            card.Value.Text = UiStrings.CjK();
            card.Value.FlowDirection = FlowDirection.RightToLeft;
            card.Value.Foreground = ModernShellTheme.Faint;
            card.Chip.Background = ModernShellTheme.SurfaceAlt;
            card.Icon.Foreground = ModernShellTheme.Faint;
            if (card.SubText != null)
            {
                card.SubText.Visibility = Visibility.Collapsed;
            }

            ApplyKpiCardState(card);
        }

        private void ShowKpiUnavailable(KpiCard card)
        {
            card.State = KpiState.Unavailable;
            card.Value.Text = UiStrings.buw();
            card.Value.FlowDirection = FlowDirection.RightToLeft;
            card.Value.Foreground = AmberStrong;
            card.Chip.Background = ModernShellTheme.WarningSoft;
            card.Icon.Foreground = ModernShellTheme.Warning;
            ApplyKpiCardState(card);
        }

        /// <summary>
        /// Font and padding depend on state and layout class. Amounts are 24 (20 when compact)
        /// bold; placeholder texts are 15 semibold.
        /// </summary>
        private void ApplyKpiCardState(KpiCard? card)
        {
            if (card == null)
            {
                return;
            }

            bool isAmount = card.State == KpiState.Amount;
            card.Value.FontSize = isAmount
                ? (_compact ? 20 : 24)
                : 15;
            card.Value.FontWeight = isAmount
                ? FontWeights.Bold
                : FontWeights.SemiBold;
            card.Root.Padding = new Thickness(_compact ? 14 : 16);
        }

        /// <summary>
        /// Puts the section into its calculating look for the current business type. It is skipped
        /// when numbers are hidden by permission, so the section does not reappear as placeholders
        /// on each refresh.
        /// </summary>
        private void ShowSectorCalculating()
        {
            if (_numbersHiddenByPermission)
            {
                return;
            }

            MelroliaBusinessType businessType = MelroliaBusinessTypeService.Current;
            _currentSectorMode = HomeSectorKpiService.ResolveMode(businessType);
            ApplyText(
                _numbersTitleText,
                HomeSectorKpiService.GetSectionTitle(businessType));
            // Known sector modes hide both pills until new data arrives; Unknown mode keeps the
            // invoices pill, which notifications drive.
            if (_currentSectorMode != HomeSectorMode.Unknown)
            {
                ApplyVisibility(_invoicesPill, false);
                ApplyVisibility(_secondaryPill, false);
            }

            ApplyVisibility(_numbersSection, true);
            ApplyVisibility(_kpiGrid, true);
            ApplyVisibility(_numbersReasonBorder, false);
            ApplyVisibility(_numbersNoteText, false);
            List<HomeSectorKpiItem> calculating =
                HomeSectorKpiService.GetCalculatingCards(businessType);
            for (int index = 0; index < _kpiCards.Count; index++)
            {
                // The service's calculating items set captions and glyphs by index; cards with no
                // matching item fall back to the generic placeholder.
                if (calculating != null && index < calculating.Count)
                {
                    ApplySectorKpiCard(_kpiCards[index], calculating[index]);
                }
                else
                {
                    ShowKpiCalculating(_kpiCards[index]);
                }
            }

            UpdateSectionRefreshControls();
        }

        /// <summary>
        /// Shows a header pill for a sector fact, or hides it when the fact or its text is missing.
        /// clickKey gets the target only when it is available, which the click handler checks
        /// again.
        /// </summary>
        private void ApplySectorQuickFact(
            Border? pill,
            TextBlock? text,
            HomeSectorPill? fact,
            out string? clickKey)
        {
            clickKey = null;
            if (pill == null || text == null || fact == null
                || string.IsNullOrWhiteSpace(fact.Text))
            {
                ApplyVisibility(pill, false);
                return;
            }

            bool targetAvailable = !string.IsNullOrWhiteSpace(fact.TargetNavKey)
                && IsQuickTargetAvailable(fact.TargetNavKey);
            clickKey = targetAvailable ? fact.TargetNavKey : null;
            pill.Background = fact.IsWarning ? ModernShellTheme.WarningSoft : ModernShellTheme.PrimarySoft;
            text.Foreground = fact.IsWarning ? AmberText : ModernShellTheme.Primary;
            text.Text = fact.Text;
            pill.Cursor = targetAvailable ? Cursors.Hand : Cursors.Arrow;
            ApplyVisibility(pill, true);
        }

        /// <summary>
        /// Applies the numbers part of a checklist snapshot. There are three outcomes: sector KPIs
        /// shown, an amber reason instead of the grid, or the whole section hidden when numbers are
        /// withheld without any reason to show.
        /// </summary>
        private void ApplyNumbers(StartSnapshot result)
        {
            if (result.NumbersAvailable && result.SectorNumbers != null)
            {
                _numbersHiddenByPermission = false;
                HomeSectorSnapshot sector = result.SectorNumbers;
                _currentSectorMode = sector.Mode;
                ApplyText(_numbersTitleText, sector.SectionTitle ?? UiStrings.CjB());
                ApplyVisibility(_numbersSection, true);
                ApplyVisibility(_kpiGrid, true);
                ApplyVisibility(_numbersReasonBorder, false);
                // Unknown mode clears both click targets and lets ApplyInvoicesPill show the
                // notification-fed invoice count.
                if (sector.Mode == HomeSectorMode.Unknown)
                {
                    _primaryPillNavKey = null;
                    _secondaryPillNavKey = null;
                    ApplyVisibility(_secondaryPill, false);
                    ApplyInvoicesPill();
                }
                else
                {
                    ApplySectorQuickFact(
                        _invoicesPill,
                        _invoicesText,
                        sector.PrimaryPill,
                        out _primaryPillNavKey);
                    ApplySectorQuickFact(
                        _secondaryPill,
                        _secondaryPillText,
                        sector.SecondaryPill,
                        out _secondaryPillNavKey);
                }

                // Applies only as many cards as both lists hold; extra grid cards keep their
                // previous look.
                for (int index = 0; index < _kpiCards.Count && index < sector.Cards.Count; index++)
                {
                    ApplySectorKpiCard(_kpiCards[index], sector.Cards[index]);
                }

                ApplyHomeSectorNote(sector);
            }
            else
            {
                // Example: permission denied gives no flags and no reason, so the section hides;
                // an unknown permission, missing fiscal year or failed load gives a reason shown
                // in the amber box.
                string? failureReason = ResolveNumbersNoticeReason(result);
                if (failureReason != null)
                {
                    // Explicit amber reason card instead of the KPI grid.
                    _numbersHiddenByPermission = false;
                    ApplyVisibility(_numbersSection, true);
                    ApplyVisibility(_kpiGrid, false);
                    ApplyText(_numbersReasonText, failureReason);
                    ApplyVisibility(_numbersReasonBorder, true);
                    ApplyVisibility(_numbersNoteText, false);
                }
                else
                {
                    // Remembered so ShowSectorCalculating leaves the section hidden on the next
                    // refresh.
                    _numbersHiddenByPermission = true;
                    ApplyVisibility(_numbersSection, false);
                }
            }

            UpdateSectionRefreshControls();
        }

        /// <summary>
        /// Picks the first reason that applies: an unknown permission (with its trace code when
        /// present), then no active fiscal year, then a failed load (its text or a fixed one). Null
        /// means nothing to explain.
        /// </summary>
        private static string? ResolveNumbersNoticeReason(StartSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                return null;
            }

            if (snapshot.PermissionUnknown)
            {
                if (!string.IsNullOrWhiteSpace(snapshot.PermissionTraceCode))
                {
                    return UiStrings.GlH() + snapshot.PermissionTraceCode!.Trim() + UiStrings.EU();
                }

                return UiStrings.Glh();
            }

            if (snapshot.NoActiveFiscalYear)
            {
                return UiStrings.GlI();
            }

            if (snapshot.NumbersFailed)
            {
                if (!string.IsNullOrWhiteSpace(snapshot.NumbersFailureText))
                {
                    return snapshot.NumbersFailureText;
                }

                return UiStrings.Gli();
            }

            return null;
        }

        /// <summary>
        /// Joins the non-blank note parts with a separator. A warning note is amber and semibold; a
        /// missing or empty note hides the line.
        /// </summary>
        private void ApplyHomeSectorNote(HomeSectorSnapshot? sector)
        {
            if (sector == null || sector.NoteParts == null
                || sector.NoteParts.Count == 0)
            {
                ApplyVisibility(_numbersNoteText, false);
                return;
            }

            _numbersNoteText!.Foreground = sector.IsWarningNote ? AmberText : ModernShellTheme.Muted;
            _numbersNoteText.FontWeight = sector.IsWarningNote ? FontWeights.SemiBold : FontWeights.Normal;
            ApplyText(_numbersNoteText,
                string.Join(
                    UiStrings.ArabicWordsSeparator(),
                    sector.NoteParts
                        .Where(part => !string.IsNullOrWhiteSpace(part))
                        .ToArray()));
            ApplyVisibility(_numbersNoteText, true);
        }

        /// <summary>
        /// Shows today's invoice count, but only in Unknown sector mode, only when inventory is
        /// visible, and only once a count has been delivered. The pill has no click target in this
        /// mode, hence the arrow cursor.
        /// </summary>
        private void ApplyInvoicesPill()
        {
            if (_invoicesPill == null || _invoicesText == null)
            {
                return;
            }

            if (_currentSectorMode != HomeSectorMode.Unknown)
            {
                return;
            }

            if (!MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
            {
                ApplyVisibility(_invoicesPill, false);
                return;
            }

            // A not-yet-delivered count keeps the pill hidden.
            if (!_lastTodaySalesCount.HasValue)
            {
                ApplyVisibility(_invoicesPill, false);
                return;
            }

            _invoicesPill.Background = ModernShellTheme.PrimarySoft;
            _invoicesText.Foreground = ModernShellTheme.Primary;
            _invoicesPill.Cursor = Cursors.Arrow;
            // Clamped at 0 as well as in ApplyTodaySalesCount, so a negative count never shows.
            ApplyText(_invoicesText,
                UiStrings.GjH() + Math.Max(0, _lastTodaySalesCount.Value).ToString());
            ApplyVisibility(_invoicesPill, true);
        }

        /// <summary>
        /// Takes today's invoice count from the notification item with a fixed key, matched
        /// case-insensitively. A snapshot without that item clears the count and hides the pill; a
        /// null snapshot never reaches here, so the last count stays.
        /// </summary>
        private void ApplyTodaySalesCount(NotificationSnapshot? snapshot)
        {
            if (snapshot == null || snapshot.Items == null || _invoicesPill == null)
            {
                return;
            }

            NotificationItem? daily = snapshot.Items.FirstOrDefault(item =>
                item != null
                && string.Equals(item.Key, UiStrings.JtF(), StringComparison.OrdinalIgnoreCase));
            _lastTodaySalesCount = daily != null ? Math.Max(0, daily.Count) : (int?)null;
            ApplyInvoicesPill();
        }

        // ======================================================================
        // Start-up checklist
        // ======================================================================

        private Border BuildSetupChecklist()
        {
            // Builds the checklist card, collapsed until RenderStartChecklist decides it has
            // something to show.
            StackPanel stack = new();

            _startTitleText = MakeText(
                UiStrings.GJS(),
                15.5, ModernShellTheme.Text, FontWeights.Bold);
            _startSubtitleText = MakeText(
                UiStrings.GJF(),
                12, ModernShellTheme.Muted, FontWeights.Normal, wrap: true);

            _startRefreshIcon = ModernShellTheme.IconButton(
                UiStrings.ecW(),
                UiStrings.GJE(),
                ModernShellTheme.GhostButtonStyle,
                ModernShellTheme.Primary,
                32,
                14);
            _startRefreshIcon.VerticalAlignment = VerticalAlignment.Top;
            _startRefreshIcon.Visibility = Visibility.Collapsed;
            // The checklist's own refresh re-measures without forcing a sector cache bypass,
            // unlike the numbers refresh button.
            _startRefreshIcon.Click += OnRefreshStartClicked;

            stack.Children.Add(LeadingIconRow(
                IconTile(UiStrings.EjD(), ModernShellTheme.WarningSoft, ModernShellTheme.Warning, 36, 16),
                _startTitleText,
                _startSubtitleText,
                _startRefreshIcon));

            _startProgressPanel = new StackPanel
            {
                Margin = new Thickness(0, 14, 0, 0),
                Visibility = Visibility.Collapsed
            };
            _startProgressText = MakeText(string.Empty, 12, ModernShellTheme.TextSoft, FontWeights.SemiBold);
            _startProgressPanel.Children.Add(_startProgressText);

            Grid progress = new()
            {
                Height = 6,
                Margin = new Thickness(0, 6, 0, 0),
                SnapsToDevicePixels = true
            };
            // A two-column progress bar. RenderStartChecklist sets the star widths to the done and
            // remaining counts; example 3 of 4 done gives 3* and 1*, so the fill covers 75% of the
            // track.
            _progressDoneColumn = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            _progressRestColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            progress.ColumnDefinitions.Add(_progressDoneColumn);
            progress.ColumnDefinitions.Add(_progressRestColumn);

            Border track = new()
            {
                Background = ModernShellTheme.Line,
                CornerRadius = new CornerRadius(3)
            };
            // The track spans both columns while the fill stays in column 0, so the fill's width
            // follows the done column.
            SetChildRow(track, 0, 0, 2);
            progress.Children.Add(track);

            Border fill = new()
            {
                Background = ModernShellTheme.Success,
                CornerRadius = new CornerRadius(3)
            };
            SetChildRow(fill, 0, 0, 1);
            progress.Children.Add(fill);
            _startProgressPanel.Children.Add(progress);
            stack.Children.Add(_startProgressPanel);

            _startStepsPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            stack.Children.Add(_startStepsPanel);

            _startHiddenStepsButton = ModernShellTheme.GhostButton(
                UiStrings.GJf(), null);
            _startHiddenStepsButton.HorizontalAlignment = HorizontalAlignment.Left;
            _startHiddenStepsButton.Margin = new Thickness(0, 2, 0, 0);
            _startHiddenStepsButton.ToolTip = UiStrings.GJG();
            _startHiddenStepsButton.Visibility = Visibility.Collapsed;
            _startHiddenStepsButton.Click += OnRestoreHiddenStepsClicked;
            stack.Children.Add(_startHiddenStepsButton);

            _startCard = BuildCard(stack);
            _startCard.Visibility = Visibility.Collapsed;
            return _startCard;
        }

        /// <summary>
        /// Both refresh controls are disabled while a checklist refresh runs, so clicks cannot pile
        /// up requests.
        /// </summary>
        private void SetRefreshControlsEnabled(bool enabled)
        {
            if (_numbersRefreshButton != null)
            {
                _numbersRefreshButton.IsEnabled = enabled;
            }

            if (_startRefreshIcon != null)
            {
                _startRefreshIcon.IsEnabled = enabled;
            }
        }

        // The checklist's own refresh icon shows only while the numbers section
        // (which has its own refresh button) is hidden.
        private void UpdateSectionRefreshControls()
        {
            // The checklist icon appears only when the numbers section, and with it the main
            // refresh button, is not visible.
            ApplyVisibility(
                _startRefreshIcon,
                _numbersSection == null || _numbersSection.Visibility != Visibility.Visible);
        }

        /// <summary>
        /// Starts one background pass that measures the checklist and loads sector numbers. While
        /// one is running, further calls only set a pending flag, and CompleteStartRefresh then
        /// runs a single rerun with forceRefresh false, even if a coalesced call asked for true.
        /// </summary>
        private void RefreshStartupGuide(bool forceRefresh = false)
        {
            if (_shutdown)
            {
                return;
            }

            if (_startRefreshing)
            {
                _startRefreshPending = true;
                return;
            }

            _startRefreshing = true;
            _startRefreshPending = false;
            SetRefreshControlsEnabled(false);
            // Placeholders go up before the work starts, so stale numbers are not shown while the
            // new ones load.
            ShowSectorCalculating();

            // Settings and the permission check are read here on the UI thread; the pool task
            // works only from this captured request.
            StartRequest context = CaptureStartRequest(forceRefresh);
            // Recorded now, not on completion, so OnBecameVisible does not start a duplicate
            // refresh for the same context while this one runs.
            _contextFiscalYearId = context.FiscalYearId;
            _contextEpoch = context.Epoch;

            Task.Run(() => BuildStartSnapshot(context))
                .ContinueWith(task =>
                {
                    StartSnapshot snapshot;
                    if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                    {
                        snapshot = task.Result;
                    }
                    else
                    {
                        Exception? failure = task.Exception?.GetBaseException();
                        // A faulted task becomes a snapshot with no steps and a failed-numbers
                        // text carrying a trace code. The checklist then hides and the amber
                        // reason shows.
                        string? trace = failure == null
                            ? null
                            : BuildDiagnosticCode(
                                failure,
                                MelroliaErrorCategory.Ui,
                                MessageTexts.HO(),
                                MessageTexts.Ho());
                        snapshot = new StartSnapshot
                        {
                            Steps = new List<SetupStep>(),
                            ActiveFiscalYearId = context.FiscalYearId,
                            Epoch = context.Epoch,
                            NumbersFailed = true,
                            NumbersFailureText = AppendTrace(UiStrings.GjI(), trace)
                        };
                    }

                    // If PostWork refuses (shutdown), the busy flag is never cleared, which no
                    // longer matters once the surface is shut down.
                    PostWork(() => CompleteStartRefresh(snapshot));
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Captures everything the background pass needs. The permission check runs only with an
        /// applied database; if it throws, PermissionUnknown is set with a trace code, and
        /// CanSeeNumbers keeps its default false.
        /// </summary>
        private StartRequest CaptureStartRequest(bool forceRefresh = false)
        {
            StartRequest request = new()
            {
                FiscalYearId = ActiveFiscalYearId(),
                Epoch = MelroliaDatabaseContext.Epoch,
                UserId = CurrentUserId(),
                CostCenterId = ActiveCostCenterId(),
                BusinessType = MelroliaBusinessTypeService.Current,
                ForceRefresh = forceRefresh
            };
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return request;
            }

            try
            {
                request.CanSeeNumbers = MelroliaCompanyFinancialPrivacyService.CanViewCompanyFinancialTotals((int?)request.UserId);
            }
            catch (Exception ex)
            {
                request.PermissionUnknown = true;
                request.PermissionTraceCode = BuildDiagnosticCode(
                    ex,
                    MelroliaErrorCategory.Security,
                    UiStrings.GlJ(),
                    UiStrings.Glj());
            }

            return request;
        }

        /// <summary>
        /// Runs on the thread pool. Without a database it returns a failed-numbers snapshot with no
        /// steps. Otherwise it always builds four steps (company identity, fiscal year, base
        /// currency, opening balances) and then tries the sector numbers only when the permission
        /// is known and granted and a fiscal year is active.
        /// </summary>
        private static StartSnapshot BuildStartSnapshot(StartRequest request)
        {
            StartSnapshot snapshot = new()
            {
                Steps = new List<SetupStep>(),
                Epoch = request.Epoch,
                ActiveFiscalYearId = request.FiscalYearId,
                PermissionUnknown = request.PermissionUnknown,
                PermissionTraceCode = request.PermissionTraceCode
            };
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                snapshot.NumbersFailed = true;
                snapshot.NumbersFailureText = UiStrings.GJi();
                return snapshot;
            }

            bool hasCompanyIdentity = false;
            bool hasFiscalYear = false;
            bool hasBaseCurrency = false;
            try
            {
                MelroliaFirstRunStatus status = MelroliaFirstRunService.GetStatus();
                // A status with a blocking reason is not trusted, so the three setup steps stay
                // unmeasured and are neither pending nor done.
                if (status != null && string.IsNullOrWhiteSpace(status.BlockingReason))
                {
                    hasCompanyIdentity = status.HasCompanyIdentity;
                    hasFiscalYear = status.HasFiscalYear;
                    hasBaseCurrency = status.HasBaseCurrency;
                    snapshot.SetupMeasured = true;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogNonCritical(
                    ex,
                    UiStrings.GlK(),
                    MelroliaErrorCategory.Database,
                    UiStrings.GLW(),
                    null,
                    MelroliaErrorSeverity.Warning);
                snapshot.SetupMeasured = false;
            }

            // Steps word their titles and hints differently when inventory features are hidden.
            bool noInventory = !MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            snapshot.Steps.Add(new SetupStep
            {
                Title = noInventory ? UiStrings.Glk() : UiStrings.GJJ(),
                Hint = noInventory ? UiStrings.GlL() : UiStrings.GJj(),
                Done = hasCompanyIdentity,
                Measured = snapshot.SetupMeasured,
                NavKey = UiStrings.aNJ(),
                ActionText = UiStrings.GJK()
            });
            snapshot.Steps.Add(new SetupStep
            {
                Title = UiStrings.GJk(),
                Hint = noInventory ? UiStrings.Gll() : UiStrings.GJL(),
                Done = hasFiscalYear,
                Measured = snapshot.SetupMeasured,
                NavKey = UiStrings.aNR(),
                ActionText = UiStrings.GJl()
            });
            snapshot.Steps.Add(new SetupStep
            {
                Title = UiStrings.GJM(),
                Hint = UiStrings.GJm(),
                Done = hasBaseCurrency,
                Measured = snapshot.SetupMeasured,
                NavKey = UiStrings.aNs(),
                ActionText = UiStrings.GJN()
            });

            bool hasOpeningBalances = false;
            bool openingMeasured = false;
            int fiscalYearId = request.FiscalYearId;
            try
            {
                // Opening balances can be measured only for a real fiscal year; without one the
                // step stays unmeasured.
                if (fiscalYearId > 0)
                {
                    hasOpeningBalances = new OpeningBalanceJournalService()
                        .HasOpeningBalancesOrOperationalActivity(fiscalYearId, request.CostCenterId, out string _);
                    openingMeasured = true;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogNonCritical(
                    ex,
                    UiStrings.GlM(),
                    MelroliaErrorCategory.Database,
                    UiStrings.GLW(),
                    null,
                    MelroliaErrorSeverity.Warning);
                openingMeasured = false;
            }

            // Dismissed only when the step was measured, is not done and the user's saved setting
            // says hidden, so a completed step never counts as dismissed.
            snapshot.Steps.Add(new SetupStep
            {
                Title = UiStrings.GJn(),
                Hint = noInventory ? UiStrings.Glm() : UiStrings.GJO(),
                Done = hasOpeningBalances,
                Measured = openingMeasured,
                NavKey = UiStrings.anU(),
                ActionText = UiStrings.GJo(),
                DismissKey = UiStrings.GJP(),
                Dismissed = openingMeasured && !hasOpeningBalances && IsStepHiddenSetting(UiStrings.GJP(), request.UserId)
            });

            // Denied or unknown permission ends here with no number flags set; ApplyNumbers hides
            // the section or explains the unknown permission.
            if (request.PermissionUnknown || !request.CanSeeNumbers)
            {
                return snapshot;
            }

            if (fiscalYearId <= 0)
            {
                snapshot.NoActiveFiscalYear = true;
                return snapshot;
            }

            try
            {
                // ForceRefresh comes from the numbers refresh button; the other refreshes pass
                // false.
                HomeSectorSnapshot sector = HomeSectorKpiService.LoadSnapshot(request.BusinessType, fiscalYearId, request.ForceRefresh);
                snapshot.SectorNumbers = sector;
                // A null sector snapshot counts as a failure with a fixed text, so the amber box
                // explains it rather than the section vanishing.
                snapshot.NumbersAvailable = sector != null;
                if (sector == null)
                {
                    snapshot.NumbersFailed = true;
                    snapshot.NumbersFailureText = UiStrings.GJp();
                }
            }
            catch (Exception ex)
            {
                snapshot.NumbersFailed = true;
                snapshot.NumbersFailureText = BuildNumbersFailureText(ex);
            }

            return snapshot;
        }

        /// <summary>
        /// Builds the numbers failure text: a fixed frame around a user-friendly version of the
        /// exception, plus the logged diagnostic code.
        /// </summary>
        private static string BuildNumbersFailureText(Exception ex)
        {
            string trace = BuildDiagnosticCode(ex, MelroliaErrorCategory.Database, UiStrings.GlN(), UiStrings.Gjc());
            string text = UiStrings.GjD()
                + MelroliaErrorHandling.ToUserFriendlyMessage(ex, UiStrings.Gjd(), MelroliaErrorCategory.Database)
                + UiStrings.GjE();
            return AppendTrace(text, trace);
        }

        /// <summary>
        /// Finishes a checklist refresh on the UI thread. It clears the busy state, stores and
        /// renders the snapshot, applies numbers, then runs one pending rerun if requests arrived
        /// meanwhile.
        /// </summary>
        private void CompleteStartRefresh(StartSnapshot? snapshot)
        {
            _startRefreshing = false;
            SetRefreshControlsEnabled(true);
            // Defensive: a null snapshot renders as an empty checklist.
            if (snapshot == null)
            {
                snapshot = new StartSnapshot { Steps = new List<SetupStep>() };
            }

            _lastStartSnapshot = snapshot;
            // The checklist is rendered first; its AssignPageSections call places the card before
            // ApplyNumbers updates the section refresh icon.
            RenderStartChecklist(snapshot);
            ApplyNumbers(snapshot);
            if (_startRefreshPending)
            {
                _startRefreshPending = false;
                RefreshStartupGuide(false);
            }
        }

        /// <summary>
        /// Renders the checklist from a snapshot plus the in-session overrides. It decides the
        /// title and subtitle, the step rows, the restore-hidden button, the progress bar and
        /// whether the card shows at all, then re-places the cards.
        /// </summary>
        private void RenderStartChecklist(StartSnapshot? snapshot)
        {
            if (snapshot == null || _startCard == null)
            {
                return;
            }

            _startStepsPanel!.Children.Clear();
            List<SetupStep> steps = snapshot.Steps ?? new List<SetupStep>();
            // Pending means measured and not done; unmeasured steps are neither pending nor
            // counted as done.
            List<SetupStep> pending = steps.Where(step => step.Measured && !step.Done).ToList();
            bool unmeasured = steps.Any(step => !step.Measured);
            List<SetupStep> shown = pending.Where(IsStepShown).ToList();
            int hiddenCount = pending.Count - shown.Count;
            // All done needs at least one step, nothing pending and nothing unmeasured. An empty
            // step list (no database) therefore never counts as complete.
            bool allDone = steps.Count > 0 && pending.Count == 0 && !unmeasured;
            // The hidden-summary setting is read synchronously on the UI thread.
            bool summaryHidden = allDone && IsCompleteSummaryHidden(CurrentUserId());

            // Example: 4 steps where the company and fiscal year are done, the currency is pending
            // and the opening balances are pending but dismissed. That gives 2 pending, 1 shown
            // and 1 hidden: a title with count 1, one step row, a restore button and progress 2 of
            // 4.
            if (shown.Count > 0)
            {
                ApplyText(_startTitleText, UiStrings.GJQ() + shown.Count.ToString() + UiStrings.GJq());
                ApplyText(_startSubtitleText, UiStrings.GJR() + (unmeasured ? UiStrings.GJr() : string.Empty));
                foreach (SetupStep step in shown)
                {
                    _startStepsPanel.Children.Add(BuildStepRow(step));
                }
            }
            else if (unmeasured)
            {
                // Nothing to show but some checks failed: a neutral title explaining the checklist
                // could not be measured.
                ApplyText(_startTitleText, UiStrings.GJS());
                ApplyText(_startSubtitleText, UiStrings.GJs());
            }
            else if (hiddenCount > 0)
            {
                // Every pending step is hidden; the card stays so the user can restore them.
                ApplyText(_startTitleText, UiStrings.GJT());
                ApplyText(_startSubtitleText, UiStrings.GJt());
            }
            else if (allDone && !summaryHidden)
            {
                bool noInventory = !MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
                ApplyText(_startTitleText, UiStrings.Gln());
                ApplyText(_startSubtitleText, noInventory ? UiStrings.Glo() : UiStrings.GlO());
                _startStepsPanel.Children.Add(BuildSetupCompleteSummary(steps));
            }

            // && binds tighter than ||: the panel shows when there are rows, or when everything is
            // done and the summary is not hidden.
            ApplyVisibility(_startStepsPanel, shown.Count > 0 || allDone && !summaryHidden);
            // The button label includes the count only when more than one step is hidden.
            _startHiddenStepsButton!.Content = hiddenCount > 1
                ? UiStrings.GJV() + hiddenCount.ToString() + UiStrings.EU()
                : UiStrings.GJf();
            ApplyVisibility(_startHiddenStepsButton, hiddenCount > 0);

            // Progress appears only with a complete measurement, since counts from unmeasured
            // steps would be misleading.
            bool showProgress = steps.Count > 0 && !unmeasured;
            if (showProgress)
            {
                int done = steps.Count(step => step.Done);
                ApplyText(
                    _startProgressText,
                    allDone
                        ? UiStrings.Glp()
                        : done.ToString() + UiStrings.CYS() + steps.Count.ToString() + UiStrings.GlP());
                _progressDoneColumn!.Width = new GridLength(done, GridUnitType.Star);
                _progressRestColumn!.Width = new GridLength(Math.Max(0, steps.Count - done), GridUnitType.Star);
            }

            // Also hidden once everything is done and the summary has been dismissed, so a
            // finished checklist leaves no progress bar behind.
            ApplyVisibility(_startProgressPanel, showProgress && (!allDone || !summaryHidden));
            // Empty step lists with no hidden steps leave the card collapsed; AssignPageSections
            // below then gives its slot to the other cards.
            ApplyVisibility(_startCard, shown.Count > 0 || unmeasured || hiddenCount > 0 || allDone && !summaryHidden);
            AssignPageSections();
        }

        /// <summary>
        /// Builds the all-done summary: four fixed tiles (chosen by inventory visibility) in a 2×2
        /// grid, plus a button that hides the summary for the current user.
        /// </summary>
        private UIElement BuildSetupCompleteSummary(List<SetupStep> steps)
        {
            Grid grid = new() { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            (string Title, string Hint)[] items = !MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible()
                ? new[]
                {
                    (UiStrings.GlU(), UiStrings.Glu()),
                    (UiStrings.GlV(), UiStrings.Glv()),
                    (UiStrings.GlW(), UiStrings.Glw()),
                    (UiStrings.GlX(), UiStrings.Glx())
                }
                : new[]
                {
                    (UiStrings.GlQ(), UiStrings.Glq()),
                    (UiStrings.GlR(), UiStrings.Glr()),
                    (UiStrings.GlS(), UiStrings.Gls()),
                    (UiStrings.GlT(), UiStrings.Glt())
                };

            for (int index = 0; index < items.Length; index++)
            {
                // Tile index to grid cell: example index 3 gives row 1, column 1; the 4-pixel
                // inner margins form the gutter between the two columns.
                int row = index / 2;
                int column = index % 2;

                Grid content = new();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                TextBlock check = ModernShellTheme.Glyph(UiStrings.egP(), 16, ModernShellTheme.Success);
                check.VerticalAlignment = VerticalAlignment.Center;
                check.Margin = new Thickness(0, 0, 8, 0);
                SetChildRow(check, 0, 0, 1);
                content.Children.Add(check);

                StackPanel textStack = new() { VerticalAlignment = VerticalAlignment.Center };
                textStack.Children.Add(MakeText(items[index].Title, 12.5, ModernShellTheme.Text, FontWeights.Bold));
                textStack.Children.Add(MakeText(items[index].Hint, 11, ModernShellTheme.Muted, FontWeights.Normal, wrap: true));
                SetChildRow(textStack, 0, 1, 1);
                content.Children.Add(textStack);

                Border tile = new()
                {
                    Background = ModernShellTheme.SuccessSoft,
                    BorderBrush = ModernShellTheme.Line,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(column == 0 ? 0 : 4, 0, column == 0 ? 4 : 0, 6),
                    Child = content
                };
                SetChildRow(tile, row, column, 1);
                grid.Children.Add(tile);
            }

            StackPanel summary = new() { Children = { grid } };
            Button hideButton = ModernShellTheme.GhostButton(UiStrings.GlY(), null);
            hideButton.FontSize = 11.5;
            hideButton.HorizontalAlignment = HorizontalAlignment.Left;
            hideButton.Margin = new Thickness(0, 4, 0, 0);
            hideButton.ToolTip = UiStrings.Gly();
            hideButton.Click += OnHideCompleteSummaryClicked;
            summary.Children.Add(hideButton);
            return summary;
        }

        /// <summary>
        /// Builds one pending-step row with five columns: icon, text, an action button when the
        /// step's target is available, a confirm button for the opening-balance step, and a hide
        /// button for any dismissable step.
        /// </summary>
        private Border BuildStepRow(SetupStep step)
        {
            Grid grid = new();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock icon = ModernShellTheme.Glyph(UiStrings.GlZ(), 16, ModernShellTheme.Warning);
            icon.Width = 26;
            SetChildRow(icon, 0, 0, 1);
            grid.Children.Add(icon);

            StackPanel textStack = new()
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            textStack.Children.Add(MakeText(step.Title, 13, ModernShellTheme.Text, FontWeights.Bold));
            TextBlock hint = MakeText(step.Hint, 11.5, ModernShellTheme.Muted, FontWeights.Normal, wrap: true);
            hint.Margin = new Thickness(0, 2, 0, 0);
            textStack.Children.Add(hint);
            SetChildRow(textStack, 0, 1, 1);
            grid.Children.Add(textStack);

            if (IsQuickTargetAvailable(step.NavKey))
            {
                // Copied into a local so each row's click handler keeps its own key.
                string? navKey = step.NavKey;
                Button actionButton = ModernShellTheme.SecondaryButton(step.ActionText, null);
                actionButton.FontSize = 12;
                actionButton.MinHeight = 30;
                actionButton.VerticalAlignment = VerticalAlignment.Center;
                actionButton.Click += (sender, e) => TryOpenNavKey(navKey);
                SetChildRow(actionButton, 0, 2, 1);
                grid.Children.Add(actionButton);
            }

            // The confirm button appears only for the opening-balance dismiss key, matched
            // case-insensitively.
            if (string.Equals(step.DismissKey, UiStrings.GJP(), StringComparison.OrdinalIgnoreCase))
            {
                Button confirmButton = ModernShellTheme.GhostButton(UiStrings.Gjf(), null);
                confirmButton.FontSize = 11.5;
                confirmButton.MinHeight = 30;
                confirmButton.VerticalAlignment = VerticalAlignment.Center;
                confirmButton.Margin = new Thickness(4, 0, 4, 0);
                confirmButton.ToolTip = UiStrings.Glz();
                confirmButton.Click += OnConfirmOpeningBalancesClicked;
                SetChildRow(confirmButton, 0, 3, 1);
                grid.Children.Add(confirmButton);
            }

            if (!string.IsNullOrWhiteSpace(step.DismissKey))
            {
                // Captured for the handler; the hide takes effect at once through SetStepHidden's
                // override.
                string dismissKey = step.DismissKey!;
                Button hideButton = ModernShellTheme.GhostButton(UiStrings.egh(), null);
                hideButton.FontSize = 12;
                hideButton.MinHeight = 30;
                hideButton.VerticalAlignment = VerticalAlignment.Center;
                hideButton.Margin = new Thickness(6, 0, 0, 0);
                hideButton.ToolTip = UiStrings.Gjg();
                hideButton.Click += (sender, e) => SetStepHidden(dismissKey, true);
                SetChildRow(hideButton, 0, 4, 1);
                grid.Children.Add(hideButton);
            }

            return new Border
            {
                Background = ModernShellTheme.WarningSoft,
                BorderBrush = ModernShellTheme.WarningBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid
            };
        }

        /// <summary>
        /// Per-user setting key for a hidden step. The user id is formatted with the invariant
        /// culture, so the key is the same under every culture.
        /// </summary>
        private static string StepHiddenKey(string dismissKey, int userId)
        {
            return UiStrings.GJv() + dismissKey + UiStrings.GJW()
                + userId.ToString(CultureInfo.InvariantCulture) + UiStrings.ayW();
        }

        /// <summary>
        /// Per-user setting key for the hidden all-done summary, built the same way as
        /// StepHiddenKey.
        /// </summary>
        private static string CompleteSummaryKey(int userId)
        {
            return UiStrings.GMA() + userId.ToString(CultureInfo.InvariantCulture) + UiStrings.ayW();
        }

        /// <summary>
        /// True when the stored value, trimmed, equals the hidden marker ignoring case; an unset
        /// value falls back to the non-hidden marker.
        /// </summary>
        private static bool IsCompleteSummaryHidden(int userId)
        {
            return string.Equals(
                (MelroliaSettingsService.GetString(CompleteSummaryKey(userId), UiStrings.Eiz()) ?? string.Empty).Trim(),
                UiStrings.GJw(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the summary setting on the thread pool, then re-renders from the last snapshot
        /// whatever the task outcome. The summary disappears only if the re-read finds the saved
        /// value.
        /// </summary>
        private void SaveCompleteSummaryHidden(int userId, bool hidden)
        {
            string key = CompleteSummaryKey(userId);
            string value = hidden ? UiStrings.GJw() : UiStrings.Eiz();
            Task.Run(() => MelroliaSettingsService.Set(key, value, userId, MessageTexts.HP()))
                .ContinueWith(task => PostWork(() =>
                {
                    if (_lastStartSnapshot != null)
                    {
                        RenderStartChecklist(_lastStartSnapshot);
                    }
                }), TaskScheduler.Default);
        }

        /// <summary>
        /// Reads the saved hidden flag for a dismiss key; a blank key is never hidden.
        /// </summary>
        private static bool IsStepHiddenSetting(string? dismissKey, int userId)
        {
            if (string.IsNullOrWhiteSpace(dismissKey))
            {
                return false;
            }

            return string.Equals(
                (MelroliaSettingsService.GetString(StepHiddenKey(dismissKey!, userId), UiStrings.Eiz()) ?? string.Empty).Trim(),
                UiStrings.GJw(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The in-session override wins over the Dismissed flag captured when the snapshot was
        /// built.
        /// </summary>
        private bool IsStepDismissed(SetupStep? step)
        {
            if (step == null || string.IsNullOrWhiteSpace(step.DismissKey))
            {
                return false;
            }

            if (_startStepHiddenOverrides.TryGetValue(step.DismissKey!, out bool hidden))
            {
                return hidden;
            }

            return step.Dismissed;
        }

        private bool IsStepShown(SetupStep step)
        {
            return !IsStepDismissed(step);
        }

        /// <summary>
        /// Pending and dismissed: the steps the restore button brings back.
        /// </summary>
        private bool IsHiddenPendingStep(SetupStep step)
        {
            return step.Measured && !step.Done && IsStepDismissed(step);
        }

        /// <summary>
        /// Un-hides every pending step the user dismissed, using the last snapshot.
        /// </summary>
        private void RestoreHiddenSteps()
        {
            StartSnapshot? snapshot = _lastStartSnapshot;
            if (snapshot == null || snapshot.Steps == null)
            {
                return;
            }

            // Materialised first because SetStepHidden changes the overrides that
            // IsHiddenPendingStep reads and re-renders during the loop.
            foreach (SetupStep step in snapshot.Steps.Where(IsHiddenPendingStep).ToList())
            {
                SetStepHidden(step.DismissKey, false);
            }
        }

        /// <summary>
        /// Hides or restores a step at once through the override and a re-render, then saves the
        /// choice in the background. A failed save shows an error dialog, while the override keeps
        /// the on-screen state for the session.
        /// </summary>
        private void SetStepHidden(string? dismissKey, bool hidden)
        {
            if (_shutdown || string.IsNullOrWhiteSpace(dismissKey))
            {
                return;
            }

            _startStepHiddenOverrides[dismissKey!] = hidden;
            if (_lastStartSnapshot != null)
            {
                RenderStartChecklist(_lastStartSnapshot);
            }

            // The user id is read on the UI thread before the pool task, so the key matches the
            // user who clicked.
            int userId = CurrentUserId();
            string key = StepHiddenKey(dismissKey!, userId);
            string value = hidden ? UiStrings.GJw() : UiStrings.Eiz();
            string reason = hidden ? UiStrings.GJx() : UiStrings.GJX();
            Task.Run(() => MelroliaSettingsService.Set(key, value, userId, reason))
                .ContinueWith(task =>
                {
                    // Only a faulted save needs attention; a successful or cancelled one returns
                    // quietly.
                    if (!task.IsFaulted)
                    {
                        return;
                    }

                    Exception? failure = task.Exception?.GetBaseException();
                    string code = BuildDiagnosticCode(
                        failure,
                        MelroliaErrorCategory.Database,
                        MessageTexts.Hp(),
                        UiStrings.GJy());
                    // The diagnostic code is built off the UI thread and the dialog shown on it.
                    PostWork(() => ShowStepHideFailure(failure, hidden, code));
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// The dialog text depends on whether the failed save was a hide or a restore, and carries
        /// the diagnostic code.
        /// </summary>
        private void ShowStepHideFailure(Exception? failure, bool hidden, string code)
        {
            MelroliaDialogs.ErrorFromException(
                this,
                UiStrings.GJT(),
                AppendTrace(hidden ? UiStrings.GJz() : UiStrings.GJZ(), code),
                UiStrings.GMa(),
                failure);
        }

        // ======================================================================
        // Quick Actions
        // ======================================================================

        private Border BuildQuickActions()
        {
            // Builds the quick-actions card: a header with a customise button, then a tile grid
            // whose column count follows its width.
            StackPanel stack = new();
            Button customizeButton = ModernShellTheme.SecondaryButton(UiStrings.GMB(), UiStrings.fNc());
            customizeButton.ToolTip = UiStrings.GIC();
            customizeButton.VerticalAlignment = VerticalAlignment.Center;
            customizeButton.Click += OnPickQuickActionsClicked;

            _quickSubtitleText = MakeText(UiStrings.GIA(), 12, ModernShellTheme.Muted, FontWeights.Normal, wrap: true);
            stack.Children.Add(LeadingIconRow(
                IconTile(UiStrings.GMb(), ModernShellTheme.PrimarySoft, ModernShellTheme.Primary, 36, 16),
                MakeText(UiStrings.ako(), 15, ModernShellTheme.Text, FontWeights.Bold),
                _quickSubtitleText,
                customizeButton));

            _tilesGrid = new UniformGrid
            {
                Columns = 1,
                Margin = new Thickness(-TileGutter, 14, -TileGutter, 0)
            };
            // Tile columns depend on the grid's own width, which changes with the layout class and
            // the side rail, not only with the window.
            _tilesGrid.SizeChanged += OnTilesGridSizeChanged;
            stack.Children.Add(_tilesGrid);

            _quickCard = BuildCard(stack);
            return _quickCard;
        }

        /// <summary>
        /// Reloads the navigation catalog synchronously and optionally the quick keys, then redraws
        /// every part whose visibility depends on it: tiles, recents, notification rows, company
        /// actions and checklist action buttons.
        /// </summary>
        private void RefreshQuickActionTargets(bool reloadQuickKeys)
        {
            if (_shutdown)
            {
                return;
            }

            // Replaces the catalog wholesale; a failed pass leaves an empty map and a failure text
            // for the subtitle.
            _visibleItems = LoadVisibleItems(out string? failureText);
            _visibleItemsFailureText = failureText;
            if (reloadQuickKeys)
            {
                _currentQuickKeys = LoadQuickKeys();
            }

            RenderQuickTiles();
            RefreshRecentTiles();
            RefreshNotificationList();
            UpdateCompanyAction();
            // Re-rendering the stored snapshot adds or removes step action buttons without a new
            // database pass.
            if (_lastStartSnapshot != null)
            {
                RenderStartChecklist(_lastStartSnapshot);
            }
        }

        /// <summary>
        /// Builds the case-insensitive visible catalog; the first item with a given non-blank name
        /// wins. On failure it returns an empty map (not null) and a failure text with the
        /// diagnostic code.
        /// </summary>
        private static Dictionary<string, NavItem> LoadVisibleItems(out string? failureText)
        {
            failureText = null;
            Dictionary<string, NavItem> items = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (NavItem item in MelroliaNavCatalog.GetVisibleItems())
                {
                    // Duplicates are skipped rather than overwritten, so catalog order decides
                    // which item represents a name.
                    if (item != null && !string.IsNullOrWhiteSpace(item.Name) && !items.ContainsKey(item.Name))
                    {
                        items[item.Name] = item;
                    }
                }
            }
            catch (Exception ex)
            {
                items.Clear();
                string trace = BuildDiagnosticCode(ex, MelroliaErrorCategory.Ui, UiStrings.GMC(), UiStrings.GMc());
                failureText = UiStrings.GMD()
                    + (string.IsNullOrWhiteSpace(trace) ? string.Empty : UiStrings.CKd() + trace + UiStrings.EU());
            }

            return items;
        }

        /// <summary>
        /// Loads the user's quick keys: the per-user setting, else the application setting. Keys
        /// are filtered to available targets and deduplicated; a saved list without the custom
        /// prefix that ends up empty falls back to the sector defaults, or to DefaultQuickKeys when
        /// the sector gives none.
        /// </summary>
        private List<string> LoadQuickKeys()
        {
            string? saved = ReadSavedQuickKeys();
            if (string.IsNullOrWhiteSpace(saved))
            {
                try
                {
                    saved = AppSettings2.Default.QuickActions ?? string.Empty;
                }
                catch (ConfigurationErrorsException)
                {
                    saved = string.Empty;
                }
            }

            // The prefix marks an explicit user choice. Example: a saved prefix with no keys stays
            // an empty list and shows the empty-state subtitle, instead of silently bringing back
            // the defaults.
            bool custom = IsCustomQuickKeys(saved);
            List<string> keys = ParseQuickKeys(saved).Where(IsQuickTargetAvailable).ToList();
            if (!custom && keys.Count == 0)
            {
                keys = (HomeSectorKpiService.GetDefaultQuickAccessKeys(MelroliaBusinessTypeService.Current) ?? DefaultQuickKeys)
                    .Where(IsQuickTargetAvailable)
                    .ToList();
            }

            // Final deduplication, ignoring case, keeps the first occurrence and its order.
            return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string QuickKeysSettingKey()
        {
            // Per-user key built from the current user id with invariant digits.
            return UiStrings.GMd() + AppSettings2.Default.CurrentUserID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the per-user quick keys. Only invalid-operation, MySQL and timeout failures become
        /// null, which LoadQuickKeys treats as "not saved"; other exceptions propagate.
        /// </summary>
        private static string? ReadSavedQuickKeys()
        {
            try
            {
                return MelroliaSettingsService.GetString(QuickKeysSettingKey(), null);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is MySqlException || ex is TimeoutException)
            {
                return null;
            }
        }

        /// <summary>
        /// True when the value, after leading whitespace, starts with the prefix SerializeQuickKeys
        /// writes, ignoring case.
        /// </summary>
        private static bool IsCustomQuickKeys(string? value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value!.TrimStart().StartsWith(UiStrings.GhM(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saves keys trimmed and deduplicated, ignoring case, behind the custom prefix. An empty
        /// selection still writes the bare prefix, which LoadQuickKeys reads as an explicit empty
        /// choice.
        /// </summary>
        private static string SerializeQuickKeys(IEnumerable<string>? keys)
        {
            List<string> cleaned = (keys ?? Enumerable.Empty<string>())
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(key => key.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return UiStrings.GhM() + string.Join(UiStrings.ld(), cleaned);
        }

        /// <summary>
        /// Inverse of SerializeQuickKeys. It strips the optional prefix, splits on commas, trims
        /// and drops blanks and case-insensitive duplicates. Example: prefix + " a, b ,A" gives
        /// ["a", "b"].
        /// </summary>
        private static List<string> ParseQuickKeys(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new List<string>();
            }

            string body = value!.Trim();
            if (body.StartsWith(UiStrings.GhM(), StringComparison.OrdinalIgnoreCase))
            {
                body = body.Substring(UiStrings.GhM().Length);
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                return new List<string>();
            }

            return body.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Rebuilds the tiles from the current keys in saved order, skipping names missing from the
        /// catalog, then resizes columns and sets the subtitle: catalog failure text in danger
        /// colour, otherwise a has-tiles or empty text.
        /// </summary>
        private void RenderQuickTiles()
        {
            if (_tilesGrid == null)
            {
                return;
            }

            _tilesGrid.Children.Clear();
            // Filtered again because the catalog may have changed since the keys were loaded or
            // picked.
            List<string> keys = (_currentQuickKeys ?? new List<string>())
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(IsQuickTargetAvailable)
                .ToList();
            foreach (string key in keys)
            {
                if (_visibleItems != null && _visibleItems.TryGetValue(key, out NavItem item))
                {
                    _tilesGrid.Children.Add(BuildQuickTile(item));
                }
            }

            // Columns are recomputed here as well as on SizeChanged, because the tile count
            // changed without any width change.
            UpdateTileColumns();
            // An empty grid is collapsed so its top margin does not leave a gap under the header.
            ApplyVisibility(_tilesGrid, _tilesGrid.Children.Count > 0);
            bool failed = !string.IsNullOrWhiteSpace(_visibleItemsFailureText);
            ApplyText(
                _quickSubtitleText,
                failed
                    ? _visibleItemsFailureText
                    : _tilesGrid.Children.Count > 0 ? UiStrings.GIb() : UiStrings.GIB());
            _quickSubtitleText!.Foreground = failed ? ModernShellTheme.Danger : ModernShellTheme.Muted;
        }

        /// <summary>
        /// Builds a tile: tinted glyph chip, caption clipped at two lines, tooltip with the full
        /// title. The nav name is stored in Tag for OnNavButtonClicked.
        /// </summary>
        private Button BuildQuickTile(NavItem item)
        {
            // Prefers the short title for the caption, falling back to the nav name.
            string caption = string.IsNullOrWhiteSpace(item.DisplayShortTitle) ? item.Name : item.DisplayShortTitle.Trim();
            StackPanel content = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Brush accent = ResolveAccent(item.Name, caption);
            content.Children.Add(new Border
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(13),
                Background = TintOf(accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock
                {
                    Text = ResolveGlyph(item),
                    FontFamily = EmojiFont,
                    FontSize = 22,
                    Foreground = accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                }
            });
            // Line height 17 with MaxHeight 34 allows two caption lines; longer captions end in an
            // ellipsis.
            content.Children.Add(new TextBlock
            {
                Text = caption,
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ModernShellTheme.Text,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = 17,
                MaxHeight = 34,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            Button tile = new()
            {
                Style = TileStyle,
                Content = content,
                Tag = item.Name,
                Height = TileHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(TileGutter, 0, TileGutter, 10)
            };
            tile.ToolTip = string.IsNullOrWhiteSpace(item.Title) ? caption : item.Title;
            AutomationProperties.SetName(tile, caption);
            tile.Click += OnNavButtonClicked;
            return tile;
        }

        /// <summary>
        /// Returns a cached, frozen brush with alpha 26 (about 10%) of the accent colour. Non-solid
        /// accents fall back to the primary soft brush.
        /// </summary>
        private static Brush TintOf(Brush accent)
        {
            if (accent is not SolidColorBrush solid)
            {
                return ModernShellTheme.PrimarySoft;
            }

            if (!_tints.TryGetValue(solid.Color, out Brush tint))
            {
                SolidColorBrush created = new(Color.FromArgb(26, solid.Color.R, solid.Color.G, solid.Color.B));
                created.Freeze();
                tint = created;
                _tints[solid.Color] = tint;
            }

            return tint;
        }

        /// <summary>
        /// Shared by quick tiles, recent rows and notification action buttons; each stores its nav
        /// name in Tag.
        /// </summary>
        private void OnNavButtonClicked(object? sender, RoutedEventArgs e)
        {
            TryOpenNavKey((sender as FrameworkElement)?.Tag as string);
        }

        /// <summary>
        /// Recomputes tile columns from the grid's current width and tile count, assigning only on
        /// change.
        /// </summary>
        private void UpdateTileColumns()
        {
            if (_tilesGrid == null)
            {
                return;
            }

            int columns = ComputeTileColumns(
                _tilesGrid.ActualWidth,
                _tilesGrid.Children.Count,
                TileMinWidth + 2 * TileGutter,
                TileMaxWidth + 2 * TileGutter);
            if (_tilesGrid.Columns != columns)
            {
                _tilesGrid.Columns = columns;
            }
        }

        /// <summary>
        /// Chooses a column count that fits width / minCell, balances rows, and uses enough columns
        /// that cells stay under maxCell. Example: width 600, 8 tiles, cells 98–200 give max 6 and
        /// min 3 columns and 2 rows, so 4 columns of 2 rows.
        /// </summary>
        private static int ComputeTileColumns(double width, int count, double minCell, double maxCell)
        {
            if (count <= 0)
            {
                return 1;
            }

            // Before the first layout the width is 0, so up to 4 columns are used as a provisional
            // count.
            if (width <= 0 || minCell <= 0)
            {
                return Math.Min(count, 4);
            }

            int maxColumns = Math.Max(1, (int)Math.Floor(width / minCell));
            int minColumns = maxCell > 0 ? Math.Max(1, (int)Math.Ceiling(width / maxCell)) : 1;
            int rows = (int)Math.Ceiling((double)count / maxColumns);
            // Example: width 1000 with 3 tiles gives a balanced 3, raised to the minimum 5 so
            // cells stay within 200 pixels; three tiles then sit in a 5-column row.
            return Math.Min(
                Math.Max((int)Math.Ceiling((double)count / rows), Math.Min(minColumns, maxColumns)),
                maxColumns);
        }

        /// <summary>
        /// Opens the quick-action picker modally with permitted actions and current keys. A cancel
        /// keeps everything; a confirmed selection replaces the keys, is saved per user and
        /// re-rendered. Each phase has its own error handling, so a failed save still updates the
        /// tiles.
        /// </summary>
        private void PickQuickActions()
        {
            if (_shutdown)
            {
                return;
            }

            List<string> selectedKeys;
            try
            {
                List<FrmHomeTab.QuickActionDef> actions = FilterPermittedQuickActions(NavigationRouter.GetQuickActions());
                List<string> currentKeys = _currentQuickKeys ?? new List<string>();
                using (WpfQuickAccessPickerWindow picker = new(actions, currentKeys))
                {
                    // Owning the WPF picker by the host's native window keeps it above that
                    // window; without a handle it opens unowned.
                    IntPtr owner = ResolveOwnerHandle();
                    if (owner != IntPtr.Zero)
                    {
                        new WindowInteropHelper(picker).Owner = owner;
                    }

                    if (picker.ShowDialog() != true)
                    {
                        return;
                    }

                    // A null selection becomes an empty list, which SerializeQuickKeys saves as an
                    // explicit empty choice.
                    selectedKeys = picker.SelectedKeys ?? new List<string>();
                }
            }
            catch (Exception ex)
            {
                HandleActionError(ex, MelroliaErrorCategory.Ui, UiStrings.GME(), UiStrings.ako(), UiStrings.GIF(), UiStrings.GlB());
                return;
            }

            // Applied in memory before saving, so the tiles follow the user's choice even if the
            // write fails.
            _currentQuickKeys = selectedKeys;
            try
            {
                MelroliaSettingsService.Set(
                    QuickKeysSettingKey(),
                    SerializeQuickKeys(_currentQuickKeys),
                    AppSettings2.Default.CurrentUserID,
                    UiStrings.GMe());
            }
            catch (Exception ex)
            {
                HandleActionError(ex, MelroliaErrorCategory.Ui, UiStrings.GMF(), UiStrings.ako(), UiStrings.GIg(), UiStrings.GMf());
            }

            try
            {
                RenderQuickTiles();
            }
            catch (Exception ex)
            {
                HandleActionError(ex, MelroliaErrorCategory.Ui, UiStrings.GMG(), UiStrings.ako(), UiStrings.GII(), UiStrings.GMg());
            }
        }

        /// <summary>
        /// Drops null actions and keeps those whose permission key is blank or granted. A failure
        /// of the permission check is logged and shown as an alert.
        /// </summary>
        private static List<FrmHomeTab.QuickActionDef> FilterPermittedQuickActions(IEnumerable<FrmHomeTab.QuickActionDef>? actions)
        {
            List<FrmHomeTab.QuickActionDef> present = (actions ?? Enumerable.Empty<FrmHomeTab.QuickActionDef>())
                .Where(action => action != null)
                .ToList();
            try
            {
                return present
                    .Where(action => string.IsNullOrWhiteSpace(action.PermissionKey)
                        || PermissionUI.CheckUserPermission(action.PermissionKey))
                    .ToList();
            }
            catch (Exception ex)
            {
                string trace = BuildDiagnosticCode(ex, MelroliaErrorCategory.Security, UiStrings.GMH(), UiStrings.GIj());
                ClsMain.Instance.ShowErrorAlert(AppendTrace(UiStrings.GIK(), trace));
                return present;
            }
        }

        /// <summary>
        /// Picks a tile glyph: the item's own glyph, else keyword checks against the lowercased
        /// name and the caption in a fixed order (the first match wins), else an exact-name table.
        /// </summary>
        private static string ResolveGlyph(NavItem? item)
        {
            if (item == null)
            {
                return UiStrings.etP();
            }

            if (!string.IsNullOrWhiteSpace(item.Glyph))
            {
                return item.Glyph;
            }

            // Only the name is lowercased; caption keywords are matched as written,
            // case-sensitively.
            string name = (item.Name ?? string.Empty).ToLowerInvariant();
            string title = item.DisplayShortTitle ?? string.Empty;
            if (name.Contains(UiStrings.GIk()) || title.Contains(UiStrings.MN()) || title.Contains(UiStrings.MP()))
            {
                return UiStrings.aOQ();
            }

            if (name.Contains(UiStrings.GIL()) || title.Contains(UiStrings.TaxInvoiceKeyword()) || title.Contains(UiStrings.FtV()))
            {
                return UiStrings.aQP();
            }

            if (name.Contains(UiStrings.CuQ()) || title.Contains(UiStrings.bUl()))
            {
                return UiStrings.aoa();
            }

            if (name.Contains(UiStrings.GIl()) || title.Contains(UiStrings.aVn()))
            {
                return UiStrings.GIm();
            }

            if (name.Contains(UiStrings.bWd()) || title.Contains(UiStrings.cHt()) || title.Contains(UiStrings.cYA()))
            {
                return UiStrings.aoo();
            }

            if (name.Contains(UiStrings.bWf()) || title.Contains(UiStrings.aVk()) || title.Contains(UiStrings.GN()))
            {
                return UiStrings.aNo();
            }

            if (name.Contains(UiStrings.bWD()) || title.Contains(UiStrings.cHW()) || title.Contains(UiStrings.GIN()))
            {
                return UiStrings.aRH();
            }

            if (name.Contains(UiStrings.DeX()) || title.Contains(UiStrings.Dma()))
            {
                return UiStrings.aNx();
            }

            if (name.Contains(UiStrings.cYa()) || title.Contains(UiStrings.aVi()))
            {
                return UiStrings.aQJ();
            }

            if (name.Contains(UiStrings.cJS()) || title.Contains(UiStrings.aji()) || title.Contains(UiStrings.dey()))
            {
                return UiStrings.aNI();
            }

            if (name.Contains(UiStrings.Uo()) || title.Contains(UiStrings.aVR()) || title.Contains(UiStrings.FnT()) || title.Contains(UiStrings.ML()))
            {
                return UiStrings.aoQ();
            }

            if (name.Contains(UiStrings.FZm()) || title.Contains(UiStrings.ETc()) || title.Contains(UiStrings.cHQ()))
            {
                return UiStrings.aqL();
            }

            if (name.Contains(UiStrings.GIn()) || title.Contains(UiStrings.GIO()) || title.Contains(UiStrings.GIo()) || title.Contains(UiStrings.GIP()))
            {
                return UiStrings.aPH();
            }

            if (title.Contains(UiStrings.FCy()) || title.Contains(UiStrings.aLy()))
            {
                return UiStrings.aQx();
            }

            if (title.Contains(UiStrings.GIp()))
            {
                return UiStrings.atE();
            }

            return ResolveGlyphByName(item.Name);
        }

        /// <summary>
        /// Exact, case-sensitive name matches to glyphs; null or unmatched names get the default
        /// glyph.
        /// </summary>
        private static string ResolveGlyphByName(string? name)
        {
            if (name == null)
            {
                return UiStrings.etP();
            }

            if (name == UiStrings.apD() || name == UiStrings.ape())
            {
                return UiStrings.GhO();
            }

            if (name == UiStrings.asK())
            {
                return UiStrings.ett();
            }

            if (name == UiStrings.aQL())
            {
                return UiStrings.Gho();
            }

            if (name == UiStrings.aQf())
            {
                return UiStrings.GhP();
            }

            if (name == UiStrings.aqu())
            {
                return UiStrings.ftP();
            }

            if (name == UiStrings.aqW())
            {
                return UiStrings.anA();
            }

            if (name == UiStrings.aSG())
            {
                return UiStrings.aNI();
            }

            if (name == UiStrings.aqN())
            {
                return UiStrings.Ghp();
            }

            if (name == UiStrings.aql())
            {
                return UiStrings.GhQ();
            }

            if (name == UiStrings.anU() || name == UiStrings.arh() || name == UiStrings.aqx())
            {
                return UiStrings.aNx();
            }

            return UiStrings.etP();
        }

        /// <summary>
        /// Picks a tile accent with the same first-match keyword approach as ResolveGlyph, grouped
        /// into sales, purchase, money, stock, ledger and report colours, with a default blue.
        /// </summary>
        private static Brush ResolveAccent(string? navName, string? caption)
        {
            string name = (navName ?? string.Empty).ToLowerInvariant();
            string title = caption ?? string.Empty;
            if (name.Contains(UiStrings.GIk()) || name.Contains(UiStrings.aEG()) || title.Contains(UiStrings.MN()) || title.Contains(UiStrings.MP()))
            {
                return AccentSales;
            }

            if (name.Contains(UiStrings.GIL()) || title.Contains(UiStrings.TaxInvoiceKeyword()) || title.Contains(UiStrings.FtV()))
            {
                return AccentPurchase;
            }

            if (name.Contains(UiStrings.CuQ()) || name.Contains(UiStrings.GIl()) || name.Contains(UiStrings.bXB())
                || title.Contains(UiStrings.avI()) || title.Contains(UiStrings.bUl()) || title.Contains(UiStrings.aVn()) || title.Contains(UiStrings.diN()))
            {
                return AccentMoney;
            }

            if (name.Contains(UiStrings.bWd()) || name.Contains(UiStrings.bWf())
                || title.Contains(UiStrings.cHt()) || title.Contains(UiStrings.aVk()) || title.Contains(UiStrings.GN()) || title.Contains(UiStrings.cYA()))
            {
                return AccentStock;
            }

            if (name.Contains(UiStrings.bWD()) || name.Contains(UiStrings.DeX()) || name.Contains(UiStrings.cYa())
                || title.Contains(UiStrings.cHW()) || title.Contains(UiStrings.aVi()) || title.Contains(UiStrings.Dma()))
            {
                return AccentLedger;
            }

            if (name.Contains(UiStrings.cJS()) || title.Contains(UiStrings.aji()) || title.Contains(UiStrings.dey()))
            {
                return AccentReport;
            }

            return AccentDefault;
        }

        // ======================================================================
        // Notifications
        // ======================================================================

        private Border BuildNotificationsCard()
        {
            // Builds the notifications card: a severity-coloured chip, a count pill, status and
            // detail lines, up to five rows, and a button opening the notification centre.
            StackPanel stack = new();
            _notificationChipIcon = ModernShellTheme.Glyph(UiStrings.GMh(), 16, ModernShellTheme.Primary);
            _notificationChip = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(11),
                Background = NotificationInfoSoft,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _notificationChipIcon
            };
            // The count text is LeftToRight so numbers and the capped label keep their order
            // inside the pill.
            _notificationCountText = new TextBlock
            {
                FontFamily = ModernShellTheme.UiFont,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = ModernShellTheme.Surface,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _notificationCountPill = new Border
            {
                MinWidth = 28,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 0, 8, 0),
                Background = ModernShellTheme.Primary,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = _notificationCountText
            };
            stack.Children.Add(LeadingIconRow(
                _notificationChip,
                MakeText(UiStrings.FQk(), 15, ModernShellTheme.Text, FontWeights.Bold),
                null,
                _notificationCountPill));

            _notificationStatusText = MakeText(UiStrings.FQk(), 13.5, ModernShellTheme.Text, FontWeights.Bold, wrap: true);
            _notificationStatusText.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(_notificationStatusText);

            _notificationDetailsText = MakeText(UiStrings.GhZ(), 12, ModernShellTheme.Muted, FontWeights.Normal, wrap: true);
            _notificationDetailsText.Margin = new Thickness(0, 3, 0, 0);
            stack.Children.Add(_notificationDetailsText);

            _notificationList = new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed
            };
            stack.Children.Add(_notificationList);

            Button openCenter = ModernShellTheme.PrimaryButton(UiStrings.Ghz(), UiStrings.GMh());
            openCenter.HorizontalAlignment = HorizontalAlignment.Stretch;
            openCenter.MinHeight = 38;
            openCenter.Margin = new Thickness(0, 14, 0, 0);
            openCenter.Click += OnOpenNotificationCenterClicked;
            stack.Children.Add(openCenter);

            _notificationsCard = BuildCard(stack);
            return _notificationsCard;
        }

        /// <summary>
        /// Summarises a notification snapshot: severity-weighted counts, the chip colours, status
        /// and detail texts, then the row list and the today-invoices pill. A null snapshot shows
        /// the neutral info state and keeps the last invoice count.
        /// </summary>
        private void ApplyNotifications(NotificationSnapshot? snapshot)
        {
            if (_shutdown || _notificationStatusText == null)
            {
                return;
            }

            // Stored before anything else so RefreshNotificationList works from this snapshot.
            _lastNotifications = snapshot;
            if (snapshot == null)
            {
                ApplyVisibility(_notificationCountPill, false);
                ApplyText(_notificationStatusText, UiStrings.FQk());
                ApplyText(_notificationDetailsText, UiStrings.GhZ());
                ApplyNotificationChrome(ModernShellTheme.Primary, NotificationInfoSoft);
                RefreshNotificationList();
                return;
            }

            List<NotificationItem> active = (snapshot.Items ?? new List<NotificationItem>())
                .Where(delegate(NotificationItem item){ return item != null; })
                .ToList();
            // Each item weighs at least 1 even when its Count is 0. Example: critical Count 3,
            // warning Count 0, info Count 2 give critical 3, warning 1, info 2.
            int critical = active
                .Where(delegate(NotificationItem item){ return item.Severity == NotificationSeverity.Critical; })
                .Sum(delegate(NotificationItem item){ return Math.Max(1, item.Count); });
            int warning = active
                .Where(delegate(NotificationItem item){ return item.Severity == NotificationSeverity.Warning; })
                .Sum(delegate(NotificationItem item){ return Math.Max(1, item.Count); });
            int notificationInformation = active
                .Where(delegate(NotificationItem item){ return item.Severity == NotificationSeverity.Info; })
                .Sum(delegate(NotificationItem item){ return Math.Max(1, item.Count); });
            // The pill counts items, not summed counts, and ignores None severity. The example
            // above gives 3.
            int visibleItems = active.Count(delegate(NotificationItem item){ return item.Severity != NotificationSeverity.None; });
            bool hasProblems = visibleItems > 0;
            bool unavailable = active.Any(IsUnavailableNotificationItem);
            // Colour follows the worst severity present: danger, then warning, then primary.
            Brush accent = critical > 0
                ? ModernShellTheme.Danger
                : warning > 0 ? ModernShellTheme.Warning : ModernShellTheme.Primary;
            Brush soft = critical > 0
                ? NotificationCriticalSoft
                : warning > 0 ? NotificationWarningSoft : NotificationInfoSoft;
            // An unavailable-service item overrides severity colours with amber, and the texts
            // below switch to the unavailable wording.
            if (unavailable)
            {
                accent = AmberStrong;
                soft = NotificationWarningSoft;
            }

            // More than 99 items shows a capped label instead of the number; an unavailable state
            // shows a fixed marker.
            ApplyText(_notificationCountText, unavailable ? UiStrings.EIx() : visibleItems > 99 ? UiStrings.GMI() : visibleItems.ToString(CultureInfo.InvariantCulture));
            ApplyVisibility(_notificationCountPill, true);
            ApplyNotificationChrome(accent, soft);
            ApplyText(_notificationStatusText, unavailable ? UiStrings.GMj() : hasProblems ? UiStrings.GMJ() : UiStrings.GMi());
            ApplyText(_notificationDetailsText, unavailable
                ? UiStrings.GMl()
                : hasProblems
                    ? string.Format(UiStrings.GML(), critical, warning, notificationInformation)
                    : notificationInformation > 0 ? string.Format(UiStrings.GMk(), notificationInformation) : UiStrings.GMK());

            RefreshNotificationList();
            // Runs after every non-null snapshot, so the invoice pill follows the latest
            // notification data.
            ApplyTodaySalesCount(snapshot);
        }

        // Internal service failure items count as "unavailable", never as an
        // operational problem.
        private static bool IsUnavailableNotificationItem(NotificationItem? item)
        {
            // Two fixed keys, matched case-insensitively, mark these items.
            return item != null
                && (string.Equals(item.Key, UiStrings.GMM(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Key, UiStrings.GMm(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The null-forgiving fields are created by BuildNotificationsCard, which the constructor
        /// runs before ApplyNotifications.
        /// </summary>
        private void ApplyNotificationChrome(Brush accent, Brush soft)
        {
            _notificationCountPill!.Background = accent;
            _notificationChip!.Background = soft;
            _notificationChipIcon!.Foreground = accent;
        }

        /// <summary>
        /// Rebuilds the rows from the last snapshot: highest severity first (by enum value), then
        /// by count, capped at five, with the last row drawn without a divider.
        /// </summary>
        private void RefreshNotificationList()
        {
            if (_notificationList == null)
            {
                return;
            }

            _notificationList.Children.Clear();
            NotificationSnapshot? snapshot = _lastNotifications;
            // No snapshot or no items: hide the list rather than leave old rows.
            if (snapshot?.Items == null)
            {
                ApplyVisibility(_notificationList, false);
                return;
            }

            List<NotificationItem> rows = snapshot.Items
                .Where(item => item != null)
                .OrderByDescending(item => (int)item.Severity)
                .ThenByDescending(item => item.Count)
                .Take(MaxNotificationRows)
                .ToList();
            for (int index = 0; index < rows.Count; index++)
            {
                _notificationList.Children.Add(
                    BuildNotificationRow(rows[index], index == rows.Count - 1));
            }

            ApplyVisibility(_notificationList, rows.Count > 0);
        }

        /// <summary>
        /// Builds one notification row: a severity dot, the title, a message clamped to two lines
        /// with the full text as tooltip, and an action button when the target is visible.
        /// </summary>
        private Border BuildNotificationRow(NotificationItem item, bool last)
        {
            Grid grid = new();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Ellipse dot = new()
            {
                Width = 8,
                Height = 8,
                Fill = GetNotificationDotBrush(item),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0)
            };
            SetChildRow(dot, 0, 0, 1);
            grid.Children.Add(dot);

            StackPanel textStack = new()
            {
                Margin = new Thickness(10, 0, 0, 0)
            };
            textStack.Children.Add(MakeText(
                string.IsNullOrWhiteSpace(item.Title)
                    ? UiStrings.EmptyMarker()
                    : item.Title.Trim(),
                12.5,
                ModernShellTheme.Text,
                FontWeights.SemiBold));
            if (!string.IsNullOrWhiteSpace(item.Message))
            {
                TextBlock message = MakeText(
                    item.Message.Trim(), 11.5, ModernShellTheme.Muted,
                    FontWeights.Normal, wrap: true);
                message.TextTrimming = TextTrimming.CharacterEllipsis;
                message.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                message.LineHeight = 17;
                message.MaxHeight = 34;
                message.Margin = new Thickness(0, 2, 0, 0);
                message.ToolTip = item.Message.Trim();
                textStack.Children.Add(message);
            }

            // Uses IsNavVisible, so before the first catalog pass action buttons still appear for
            // any non-blank target.
            if (!string.IsNullOrWhiteSpace(item.ActionNavName)
                && IsNavVisible(item.ActionNavName))
            {
                Button actionHop = ModernShellTheme.GhostButton(
                    string.IsNullOrWhiteSpace(item.ActionTitle)
                        ? UiStrings.EUz()
                        : item.ActionTitle.Trim(),
                    null);
                actionHop.FontSize = 12;
                actionHop.MinHeight = 28;
                actionHop.HorizontalAlignment = HorizontalAlignment.Left;
                actionHop.Margin = new Thickness(-8, 4, 0, 0);
                // Routed through OnNavButtonClicked, so failures surface like any other navigation
                // error.
                actionHop.Tag = item.ActionNavName;
                actionHop.Click += OnNavButtonClicked;
                textStack.Children.Add(actionHop);
            }

            SetChildRow(textStack, 0, 1, 1);
            grid.Children.Add(textStack);

            return new Border
            {
                Padding = new Thickness(0, 10, 0, 10),
                BorderBrush = ModernShellTheme.Line,
                BorderThickness = last ? new Thickness(0) : new Thickness(0, 0, 0, 1),
                Child = grid
            };
        }

        /// <summary>
        /// Unavailable items get the amber dot whatever their severity; otherwise critical is red,
        /// warning amber and anything else primary.
        /// </summary>
        private static Brush GetNotificationDotBrush(NotificationItem item)
        {
            if (IsUnavailableNotificationItem(item))
            {
                return AmberStrong;
            }

            switch (item.Severity)
            {
                case NotificationSeverity.Critical:
                    return ModernShellTheme.Danger;
                case NotificationSeverity.Warning:
                    return ModernShellTheme.Warning;
                default:
                    return ModernShellTheme.Primary;
            }
        }

        // ======================================================================
        // Recent activity
        // ======================================================================

        private Border BuildRecentCard()
        {
            // Builds the recent-activity card: header, list of up to six rows, and an empty-state
            // line shown when nothing qualifies.
            StackPanel stack = new();
            stack.Children.Add(LeadingIconRow(
                IconTile(UiStrings.ect(), ModernShellTheme.PrimarySoft, ModernShellTheme.Primary, 36, 16),
                MakeText(UiStrings.GMN(), 15, ModernShellTheme.Text, FontWeights.Bold),
                null,
                null));

            _recentList = new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed
            };
            stack.Children.Add(_recentList);

            _recentEmptyText = MakeText(UiStrings.GMn(), 12, ModernShellTheme.Muted, FontWeights.Normal, wrap: true);
            _recentEmptyText.Margin = new Thickness(0, 12, 0, 2);
            stack.Children.Add(_recentEmptyText);

            _recentCard = BuildCard(stack);
            return _recentCard;
        }

        /// <summary>
        /// Rebuilds the recent rows from the host's list, keeping host order.
        /// </summary>
        private void RefreshRecentTiles()
        {
            if (_shutdown || _recentList == null)
            {
                return;
            }

            _recentList.Children.Clear();
            IReadOnlyList<NavItem>? recentItems = _host.RecentItems;
            int shown = 0;
            if (recentItems != null)
            {
                // Case-insensitive, so the same target recorded with different casing shows once.
                HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
                foreach (NavItem recent in recentItems)
                {
                    // The cap counts rows shown, not entries scanned, so skipped duplicates or
                    // hidden targets do not use up slots.
                    if (shown >= MaxRecentRows)
                    {
                        break;
                    }

                    // seen.Add runs before the visibility check, so a name whose first entry is
                    // hidden is not retried from a later duplicate.
                    if (recent != null
                        && !string.IsNullOrWhiteSpace(recent.Name)
                        && seen.Add(recent.Name)
                        && IsNavVisible(recent.Name))
                    {
                        // The catalog's copy is preferred, so captions and glyphs follow the
                        // current catalog; the recorded item is used when the catalog lacks the
                        // name or has not loaded.
                        if (_visibleItems == null || !_visibleItems.TryGetValue(recent.Name, out NavItem current))
                        {
                            current = recent;
                        }

                        _recentList.Children.Add(BuildRecentRow(current));
                        shown++;
                    }
                }
            }

            ApplyVisibility(_recentList, shown > 0);
            ApplyVisibility(_recentEmptyText, shown == 0);
        }

        /// <summary>
        /// Builds a recent row as a ghost button: glyph chip, caption and chevron, with the nav
        /// name in Tag. The caption prefers the full title, then the short title, then the name.
        /// </summary>
        private Button BuildRecentRow(NavItem item)
        {
            string caption = string.IsNullOrWhiteSpace(item.Title) ? item.DisplayShortTitle : item.Title;
            caption = string.IsNullOrWhiteSpace(caption) ? item.Name : caption.Trim();

            Grid grid = new();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border icon = new()
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(9),
                Background = ModernShellTheme.SurfaceAlt,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = ResolveGlyph(item),
                    FontFamily = EmojiFont,
                    FontSize = 15,
                    Foreground = ResolveAccent(item.Name, caption),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            SetChildRow(icon, 0, 0, 1);
            grid.Children.Add(icon);

            TextBlock label = MakeText(caption, 12.5, ModernShellTheme.TextSoft, FontWeights.SemiBold);
            label.Margin = new Thickness(10, 0, 8, 0);
            SetChildRow(label, 0, 1, 1);
            grid.Children.Add(label);

            TextBlock chevron = ModernShellTheme.Glyph(UiStrings.GMO(), 11, ModernShellTheme.Faint);
            SetChildRow(chevron, 0, 2, 1);
            grid.Children.Add(chevron);

            Button row = new()
            {
                Style = ModernShellTheme.GhostButtonStyle,
                Content = grid,
                Tag = item.Name,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 2),
                ToolTip = caption
            };
            AutomationProperties.SetName(row, caption);
            row.Click += OnNavButtonClicked;
            return row;
        }

        // ======================================================================
        // Event handlers
        // ======================================================================

        private void OnEditCompanyClicked(object sender, RoutedEventArgs e)
        {
            // Both the edit button and the setup link open the same company editor target.
            TryOpenNavKey(UiStrings.aNJ());
        }

        private void OnCompanyLinkClicked(object sender, RoutedEventArgs e)
        {
            TryOpenNavKey(UiStrings.aNJ());
        }

        private void OnPrimaryPillClicked(object sender, MouseButtonEventArgs e)
        {
            // Navigates only while the target is still in the catalog, since the catalog may have
            // changed after the pill was set.
            if (!string.IsNullOrWhiteSpace(_primaryPillNavKey) && IsQuickTargetAvailable(_primaryPillNavKey))
            {
                TryOpenNavKey(_primaryPillNavKey);
            }
        }

        private void OnSecondaryPillClicked(object sender, MouseButtonEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_secondaryPillNavKey) && IsQuickTargetAvailable(_secondaryPillNavKey))
            {
                TryOpenNavKey(_secondaryPillNavKey);
            }
        }

        private void OnRefreshNumbersClicked(object sender, RoutedEventArgs e)
        {
            // The numbers refresh passes forceRefresh true to the sector snapshot load; the
            // checklist icon below does not.
            RefreshStartupGuide(true);
        }

        private void OnRefreshStartClicked(object sender, RoutedEventArgs e)
        {
            RefreshStartupGuide(false);
        }

        private void OnRestoreHiddenStepsClicked(object sender, RoutedEventArgs e)
        {
            RestoreHiddenSteps();
        }

        private void OnHideCompleteSummaryClicked(object sender, RoutedEventArgs e)
        {
            // SaveCompleteSummaryHidden re-renders once the setting is written.
            SaveCompleteSummaryHidden(CurrentUserId(), true);
        }

        private void OnConfirmOpeningBalancesClicked(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation, then writes a fixed setting synchronously on the UI thread
            // and re-measures the checklist without forcing the numbers.
            if (RalveDor.MessageBox.Show(
                    UiStrings.Gji(),
                    UiStrings.GjJ(),
                    WinForms.MessageBoxButtons.YesNo,
                    WinForms.MessageBoxIcon.Question) == WinForms.DialogResult.Yes)
            {
                MelroliaSettingsService.Set(UiStrings.bBN(), UiStrings.BIx(), CurrentUserId(), UiStrings.Gjj());
                RefreshStartupGuide(false);
            }
        }

        private void OnPickQuickActionsClicked(object sender, RoutedEventArgs e)
        {
            PickQuickActions();
        }

        private void OnTilesGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height-only changes do not affect tile columns.
            if (e.WidthChanged)
            {
                UpdateTileColumns();
            }
        }

        private void OnOpenNotificationCenterClicked(object sender, RoutedEventArgs e)
        {
            // Errors are handled inside OpenNotificationCenter.
            OpenNotificationCenter();
        }

        // ======================================================================
        // Nested types
        // ======================================================================

        private sealed class SurfaceLayout
        {
            /// <summary>
            /// Discrete layout class from ComputeLayout. Margin and Gap are left out of Signature
            /// because both follow from Compact.
            /// </summary>
            public bool Compact;
            public bool SideRail;
            public int BottomColumns;
            public bool HeroStacked;
            public int KpiColumns;
            public double Margin;
            public double Gap;

            /// <summary>
            /// Concatenates every field that changes element placement; two layouts with the same
            /// signature arrange the tree identically.
            /// </summary>
            public string Signature
            {
                get
                {
                    return (Compact ? UiStrings.CIM() : UiStrings.cJK())
                        + (SideRail ? UiStrings.byt() : UiStrings.bSA())
                        + BottomColumns.ToString(CultureInfo.InvariantCulture)
                        + (HeroStacked ? UiStrings.CrR() : UiStrings.DLQ())
                        + KpiColumns.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        private sealed class CompanySnapshot
        {
            /// <summary>
            /// Company data read off the UI thread by BuildCompanySnapshot. A non-blank FailureText
            /// shows the hero failure line, and Defined decides whether the company row shows at
            /// all.
            /// </summary>
            public bool Defined;
            public string? FailureText;
            public string Name = string.Empty;
            public string Activity = string.Empty;
            public string Address = string.Empty;
            public string Phone = string.Empty;
            public string Email = string.Empty;
            public string Currency = string.Empty;
        }

        private sealed class KpiCard
        {
            /// <summary>
            /// Elements and state of one KPI card. The null-forgiving fields are all assigned by
            /// BuildKpiCard before the card is used.
            /// </summary>
            public Border Root = null!;
            public Border Chip = null!;
            public TextBlock Caption = null!;
            public TextBlock Icon = null!;
            public TextBlock Value = null!;
            public TextBlock? SubText;
            public Brush Accent = null!;
            public Brush AccentSoft = null!;
            public string? TargetNavKey;
            public KpiState State;
        }

        private sealed class SetupStep
        {
            /// <summary>
            /// One checklist step. Measured false means the check itself failed, so the step is
            /// neither pending nor done; Dismissed is the saved hidden flag as read when the
            /// snapshot was built.
            /// </summary>
            public string? Title { get; set; }
            public string? Hint { get; set; }
            public bool Done { get; set; }
            public bool Measured { get; set; }
            public string? NavKey { get; set; }
            public string? ActionText { get; set; }
            public string? DismissKey { get; set; }
            public bool Dismissed { get; set; }
        }

        private sealed class StartSnapshot
        {
            /// <summary>
            /// Result of one checklist pass, holding the steps and the numbers outcome. Number
            /// flags are read in order by ResolveNumbersNoticeReason; NumbersAvailable with
            /// SectorNumbers means KPIs are shown.
            /// </summary>
            public List<SetupStep>? Steps { get; set; }
            public bool SetupMeasured { get; set; }
            public bool NumbersAvailable { get; set; }
            public bool NumbersFailed { get; set; }
            public string? NumbersFailureText { get; set; }
            public bool PermissionUnknown { get; set; }
            public string? PermissionTraceCode { get; set; }
            public bool NoActiveFiscalYear { get; set; }
            public HomeSectorSnapshot? SectorNumbers { get; set; }
            public int ActiveFiscalYearId { get; set; }
            public long Epoch { get; set; }
        }

        private sealed class StartRequest
        {
            /// <summary>
            /// Captured on the UI thread by CaptureStartRequest and only read by BuildStartSnapshot
            /// on the pool thread.
            /// </summary>
            public int FiscalYearId;
            public long Epoch;
            public int UserId;
            public int CostCenterId;
            public MelroliaBusinessType BusinessType;
            public bool ForceRefresh;
            public bool CanSeeNumbers;
            public bool PermissionUnknown;
            public string? PermissionTraceCode;
        }

        private enum KpiState
        {
            /// <summary>
            /// Controls value font and weight in ApplyKpiCardState: only Amount gets the large bold
            /// style.
            /// </summary>
            Calculating,
            Amount,
            Unavailable
        }
    }
}
