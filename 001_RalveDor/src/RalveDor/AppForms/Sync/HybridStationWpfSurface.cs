/*
 * Lets an operator configure hybrid sync for one station, test and provision the cloud MySQL
 * database, run a sync cycle by hand, and inspect the sync queue. BuildShell builds the whole
 * layout in code during construction. InitializeSurface then loads the saved settings into the
 * fields and fills the status labels and the grid. Edit and delete rights are fixed at
 * construction: they enable or disable controls, and the handlers check them again. One DataGrid
 * switches between the pending queue, the station registry and a negative local stock report, and
 * two mode flags record which view is shown so row actions can refuse in the wrong one. Slow
 * database work runs through Task.Run, and its result returns to the UI thread through the
 * Dispatcher to be shown on the shared status label.
 */
using System;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ItemEditor;
using RalveDor.AppClasses.Sync;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using App;
using MySql_Data = MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Sync
{
    /// <summary>
    /// Hybrid sync WPF screen: station identity, cloud connection, sync queue and station list.
    /// </summary>
    public sealed class HybridStationWpfSurface : UserControl
    {
        /// <summary>
        /// Edit right given at construction. It enables Save, Sync Now, Provision and Retry, and
        /// LoadConfig uses it to make the input fields writable or read-only.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Delete right given at construction. It alone enables deleting a station record, and
        /// either it or _canEdit enables cancelling a queued item.
        /// </summary>
        private readonly bool _canDelete;

        // Config fields
        private TextBox _txtStationId;
        private TextBox _txtStationName;
        private TextBox _txtPrefix;
        private TextBox _txtInterval;
        private TextBox _txtCloudServer;
        private TextBox _txtCloudPort;
        private TextBox _txtCloudDatabase;
        private TextBox _txtCloudUser;
        private PasswordBox _pwdCloudPassword;
        private System.Windows.Controls.Primitives.ToggleButton _chkEnabled;
        private System.Windows.Controls.Primitives.ToggleButton _chkIsMaster;
        private System.Windows.Controls.Primitives.ToggleButton _chkCloudSsl;
        private ComboBox _cboCloudProfile;
        private Button _btnTestCloud;
        private Button _btnProvisionCloud;
        // The saved setting (CloudProfileName) stays a stable Latin machine token;
        // only the Arabic display text is shown in the picker.
        private const string CloudProfileRemoteText = "ملف الخادم البعيد (السحابي)";
        private const string CloudProfileLocalText = "ملف هذا الجهاز (المحلي)";

        // Status
        private TextBlock _lblStatus;
        private TextBlock _lblCounts;
        private TextBlock _lblCloud;
        private TextBlock _lblGridTitle;
        // Pull loop-guard skip banner
        private TextBlock _lblPullSkips;

        private Button _btnSave;
        private Button _btnSyncNow;
        private Button _btnRefresh;
        private Button _btnGenerateId;
        private Button _btnNegativeStock;
        private Button _btnStations;
        private Button _btnDeleteStation;
        private Button _btnRetryPending;
        private Button _btnCancelPending;

        /// <summary>
        /// The single grid shared by the pending, stations and negative stock views; each view
        /// clears and rebuilds its columns before setting ItemsSource.
        /// </summary>
        private DataGrid _gridPending;
        /// <summary>
        /// True only after LoadStations. ShowPendingDetails ignores double-clicks while it is set,
        /// and DeleteStationRecord refuses while it is clear.
        /// </summary>
        private bool _stationsModeActive;
        /// <summary>
        /// True only after LoadCloudPending. RetrySelectedPending and CancelSelectedPendingItem
        /// return without action when it is false, so they never act on rows from another view.
        /// </summary>
        private bool _pendingModeActive;
        /// <summary>
        /// Form name passed to every error log call made from this surface.
        /// </summary>
        private const string ThisForm = "FrmHybridStation";
        /// <summary>
        /// Marker that LoadCloudPending's SQL prepends to a pull-conflict reason.
        /// NormalizeSyncLabel looks for this same text, so the literal inside that SQL and this
        /// constant must stay identical.
        /// </summary>
        private const string DeferredPrefix = "تأجيل:";

        /// <summary>
        /// Sets right-to-left layout, font and background, then builds the controls; no
        /// configuration or database data is loaded until InitializeSurface is called.
        /// </summary>
        public HybridStationWpfSurface(bool canEdit, bool canDelete = false)
        {
            _canEdit = canEdit;
            _canDelete = canDelete;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            BuildShell();
        }

        /// <summary>
        /// Loads the configuration, the status and the pending queue once the surface is shown.
        /// </summary>
        public void InitializeSurface()
        {
            // A load failure is logged and shown in a message box; the controls stay in place so
            // the operator can still use the surface.
            RunNonFatal(LoadData, "FrmHybridStation.วการ_تحميل_بيانات_node.db", "تعذر تحميل بيانات المزامنة الهجينة.");
        }

        private void BuildShell()
        {
            // Under the right-to-left flow set in the constructor, column 0 (the 390-pixel config
            // card) sits on the right and the star column with the queue cards fills the rest.
            var root = new Grid { Margin = new Thickness(10) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Col 0: config card — station toggles, cloud connection fields, status band and Save/Sync buttons.
            var configStack = new Grid();
            // Row 0 takes the remaining height and scrolls; row 1 sizes to its content, so Save,
            // Sync Now and the status band stay visible while the fields scroll.
            configStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            configStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var scroll = new StackPanel { Margin = new Thickness(0, 0, 4, 4) };
            scroll.Children.Add(FormKit.SectionTitle("المزامنة الهجينة — هذا المحطة"));
            // The out parameter assigns the toggle to its field, and _canEdit is passed so the
            // toggle follows the edit right from the start.
            scroll.Children.Add(ControlFactory.CreateSettingRowWithToggle("تفعيل المزامنة الهجينة", "يسحب ويرفع التغييرات الوظيفية اللغوية واللاحقة عند الإقلاع وطوال اليوم.", false, null, out _chkEnabled, AppearanceLayout.Machine, _canEdit, true, null));
            scroll.Children.Add(ControlFactory.CreateSettingRowWithToggle("هذه المحطة هي المصدر الرئيسي", "الفرعي يقرأ فقط جداول الأرصدة والبيانات المالية ولوحة التحكم والأغذية من السحابة، يعرض المحلي والسحابي، ويحسب الاختلاف فقط كمراقبة. لا يتم خلط لوحة مالك الرئيسي مع محلي الفرع.", true, null, out _chkIsMaster, AppearanceLayout.Machine, _canEdit, false, null));
            // Station name is the only identity field left visible; an empty name is replaced with
            // the machine name on load and on save.
            var sl = FormKit.Field("اسم المحطة", out _txtStationName); sl.Margin = new Thickness(0, 0, 0, 4);
            scroll.Children.Add(sl);
            // Station id/prefix, cloud profile and push interval are kept together in a collapsed group.
            var midRow = new StackPanel { Visibility = Visibility.Collapsed };
            midRow.Children.Add(FormKit.Field("معرف المحطة", out _txtStationId));
            _btnGenerateId = FormKit.OutlineActionButton("إنشاء معرف جديد", 0, false);
            // Generated ids are "STN-" plus the first 12 hex digits of a GUID in "N" format,
            // uppercased, for example STN-3F2A9C0B7D1E; LoadConfig and RunSave build ids with the
            // same expression.
            _btnGenerateId.Click += (_, __) => RunSafely(() => { _txtStationId.Text = "STN-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(); }, "FrmHybridStation.Bتوليد_معرف_node.db", "تعذر توليد معرف المحطة.");
            midRow.Children.Add(_btnGenerateId);
            midRow.Children.Add(FormKit.Field("بادئة التشغيل", out _txtPrefix));
            midRow.Children.Add(FormKit.ComboField("موقع حفظ ملف السحابة", out _cboCloudProfile));
            // The picker holds display strings only; index 0 (remote) is the default until
            // LoadConfig selects the saved profile.
            _cboCloudProfile.ItemsSource = new[] { CloudProfileRemoteText, CloudProfileLocalText };
            _cboCloudProfile.SelectedIndex = 0;
            // The 5–3600 range in the label is the range RunSave clamps the value into.
            midRow.Children.Add(FormKit.NumberField("حجم الدفعة (5-3600 ثانية)", out _txtInterval));
            scroll.Children.Add(midRow);

            var cloudHeading = FormKit.SectionTitle("اتصال ملف السحابة — معلمات ملف الخادم البعيد");
            cloudHeading.Margin = new Thickness(0, 8, 0, 4);
            scroll.Children.Add(cloudHeading);
            // Server and port share one row at a 2.2 : 1 width ratio with an 8-pixel gutter column
            // between them.
            var srvRow = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            srvRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
            srvRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            srvRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var shostF = FormKit.Field("الخادم", out _txtCloudServer)
                ;
            // Host, port, database and user hold Latin technical values, so they are switched to
            // left-to-right inside the right-to-left layout.
            _txtCloudServer.FlowDirection = FlowDirection.LeftToRight;
            var sportF = FormKit.NumberField("منفذ الخادم", out _txtCloudPort)
                ;
            _txtCloudPort.FlowDirection = FlowDirection.LeftToRight;
            Grid.SetColumn(shostF, 0); Grid.SetColumn(sportF, 2);
            srvRow.Children.Add(shostF); srvRow.Children.Add(sportF);
            scroll.Children.Add(srvRow);
            var sdbF = FormKit.Field("قاعدة البيانات", out _txtCloudDatabase)
                ; _txtCloudDatabase.FlowDirection = FlowDirection.LeftToRight;
            sdbF.Margin = new Thickness(0, 0, 0, 2);
            scroll.Children.Add(sdbF);
            var suRow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            suRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            suRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            suRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var suF = FormKit.Field("اسم المستخدم", out _txtCloudUser)
                ; _txtCloudUser.FlowDirection = FlowDirection.LeftToRight;
            Grid.SetColumn(suF, 0); suRow.Children.Add(suF);
            // FieldBase supplies the labelled container so the PasswordBox matches the other
            // fields; its text is read through Password, not Text.
            var spwdB = FormKit.FieldBase("كلمة المرور");
            _pwdCloudPassword = new PasswordBox { Height = 36, Padding = new Thickness(10, 6, 10, 6), BorderBrush = FormKit.LineBrush(), BorderThickness = new Thickness(1), Background = Brushes.White, FlowDirection = FlowDirection.LeftToRight };
            spwdB.Children.Add(_pwdCloudPassword);
            Grid.SetColumn(spwdB, 2); suRow.Children.Add(spwdB);
            scroll.Children.Add(suRow);
            scroll.Children.Add(ControlFactory.CreateSettingRowWithToggle("تم الاتصال بصيغة SSL", null, false, null, out _chkCloudSsl, null, _canEdit, false, null));
            var testRow = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            testRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            testRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            testRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            _btnTestCloud = FormKit.OutlineActionButton("اختبار اتصال الخادم البعيد", 0, false);
            _btnTestCloud.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Testing only reads the fields; it saves nothing to the configuration.
            _btnTestCloud.Click += (_, __) => RunSafely(() => RunTestCloudConnection(), "FrmHybridStation.اختبار_node.db", "تعذر اختبار الاتصال السحابي.");
            Grid.SetColumn(_btnTestCloud, 0);
            testRow.Children.Add(_btnTestCloud);
            _btnProvisionCloud = FormKit.OutlineActionButton("إنشاء ملف السحابة وتطبيق مواصفاته", 0, false);
            _btnProvisionCloud.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Set here and set again by LoadConfig from the same edit right;
            // RunProvisionCloudDatabase also checks the right before doing anything.
            _btnProvisionCloud.IsEnabled = _canEdit;
            _btnProvisionCloud.Click += (_, __) => RunSafely(() => RunProvisionCloudDatabase(), "FrmHybridStation.kLXg_node.db", "تعذر تهيئة ملف قاعدة البيانات السحابي.");
            Grid.SetColumn(_btnProvisionCloud, 2);
            testRow.Children.Add(_btnProvisionCloud);
            scroll.Children.Add(testRow);

            // Horizontal scrolling is disabled so the panel takes the card's width and wrapping
            // text wraps instead of widening the column.
            var configScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = scroll
            };
            Grid.SetRow(configScroll, 0);
            configStack.Children.Add(configScroll);

            var configBottom = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var actionGrid = new Grid();
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _btnSave = FormKit.ActionButton("حفظ إعدادات المزامنة الهجينة", FormKit.PrimaryBrush(), Brushes.White, 0);
            _btnSave.HorizontalAlignment = HorizontalAlignment.Stretch;
            // RunNonFatal turns unexpected exceptions into a message box; refusals and validation
            // errors are written by RunSave to the status label.
            _btnSave.Click += (_, __) => RunNonFatal(() => RunSave(), "FrmHybridStation.nVcV_node.db", "تعذر حفظ إعدادات المزامنة الهجينة.");
            Grid.SetColumn(_btnSave, 0);
            actionGrid.Children.Add(_btnSave);
            _btnSyncNow = FormKit.ActionButton("المزامنة الآن", FormKit.SuccessBrush(), Brushes.White, 0);
            _btnSyncNow.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnSyncNow.IsEnabled = _canEdit;
            // Not wrapped in RunSafely: RunSyncNowAsync catches the cycle's exceptions itself on
            // the background thread and reports them on the UI thread.
            _btnSyncNow.Click += (_, __) => RunSyncNowAsync();
            Grid.SetColumn(_btnSyncNow, 2);
            actionGrid.Children.Add(_btnSyncNow);
            configBottom.Children.Add(actionGrid);

            // Shared result line for test, provision, save, sync, cancel and RunSafely failures;
            // the latest action overwrites the previous text and colour.
            _lblStatus = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0)
            };
            var statusBand = new Border
            {
                Background = FormKit.SoftBackgroundBrush(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 8, 0, 0),
                Child = _lblStatus
            };
            configBottom.Children.Add(statusBand);
            Grid.SetRow(configBottom, 1);
            configStack.Children.Add(configBottom);

            // The config card wraps the scrolling fields and the pinned bottom band, with 14-pixel
            // padding and corner radius.
            var configCardBorder = FormKit.Card(new Thickness(14), 14, configStack);
            Grid.SetColumn(configCardBorder, 0);
            root.Children.Add(configCardBorder);

            // Col 1: stacked cards — queue status + grid.
            var rightStack = new Grid { Margin = new Thickness(10, 0, 0, 0) };
            rightStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });


            // Star column for the status text, auto column for the refresh button, so the button
            // keeps its size beside wrapping text.
            var statusInner = new Grid();
            statusInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var statusStack = new StackPanel();
            statusStack.Children.Add(FormKit.SectionTitle("حالة الطابور السحابي"));
            _lblCloud = new TextBlock { FontSize = 13, Foreground = FormKit.TextBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 4) };
            statusStack.Children.Add(_lblCloud);
            _lblCounts = new TextBlock { FontSize = 13, Foreground = FormKit.TextBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 4) };
            statusStack.Children.Add(_lblCounts);
            // Operator-visible heads-up for pull-skip loop-guard skips.
            _lblPullSkips = new TextBlock { FontSize = 12.5, Foreground = FormKit.DangerBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 4), Visibility = Visibility.Collapsed };
            statusStack.Children.Add(_lblPullSkips);
            Grid.SetColumn(statusStack, 0);
            statusInner.Children.Add(statusStack);
            _btnRefresh = FormKit.OutlineActionButton("تحديث الحالة", 0, false);
            _btnRefresh.VerticalAlignment = VerticalAlignment.Top;
            // Refresh also calls LoadCloudPending, so it switches the grid back to the pending
            // view whatever view was shown.
            _btnRefresh.Click += (_, __) => RunSafely(() => { RefreshStatus(); LoadCloudPending(); }, "FrmHybridStation.TavR_node.db", "تعذر تحديث حالة المزامنة.");
            Grid.SetColumn(_btnRefresh, 1);
            statusInner.Children.Add(_btnRefresh);
            var statusCard = FormKit.Card(new Thickness(14), 14, statusInner);
            statusCard.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(statusCard, 0);
            rightStack.Children.Add(statusCard);

            var gridInner = new Grid();
            gridInner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            gridInner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var gridHead = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            gridHead.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _lblGridTitle = FormKit.SectionTitle("الطابور المعلق");
            _lblGridTitle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_lblGridTitle, 0);
            gridHead.Children.Add(_lblGridTitle);
            var toolbarHost = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The three view buttons choose which dataset the shared grid shows; each loader also
            // sets the mode flags and the enabled state of the row-action buttons.
            var pendingModeBtn = FormKit.OutlineActionButton("طابور معلق", 0, false); pendingModeBtn.Margin = new Thickness(0, 0, 6, 0);
            pendingModeBtn.Click += (_, __) => RunSafely(LoadCloudPending, "FrmHybridStation.item_node.db", "تعذر تحميل الطابور المعلق.");
            toolbarHost.Children.Add(pendingModeBtn);
            _btnStations = FormKit.OutlineActionButton("جميع المحطات", 0, false); _btnStations.Margin = new Thickness(0, 0, 6, 0);
            _btnStations.Click += (_, __) => RunSafely(() => LoadStations(), "FrmHybridStation.Item_node.db", "تعذر تحميل المحطات.");
            toolbarHost.Children.Add(_btnStations);
            _btnNegativeStock = FormKit.OutlineActionButton("المخزون المحلي السالب", 0, false);
            _btnNegativeStock.Margin = new Thickness(0, 0, 6, 0);
            _btnNegativeStock.Click += (_, __) => RunSafely(LoadNegativeStock, "FrmHybridStation.ItemQ3p_node.db", "تعذر فتح تقرير المخزون المحلي السالب.");
            toolbarHost.Children.Add(_btnNegativeStock);
            _btnRetryPending = FormKit.OutlineActionButton("إعادة تحويل للسحاب", 0, false); _btnRetryPending.Margin = new Thickness(0, 0, 6, 0);
            // These initial enabled states match the pending view; LoadNegativeStock, LoadStations
            // and LoadCloudPending set them again whenever the view changes.
            _btnRetryPending.IsEnabled = _canEdit; _btnRetryPending.Click += (_, __) => RunSafely(() => RetrySelectedPending(), "FrmHybridStation.youlzv_node.db", "تعذر إعادة العنصر المختار للطابور.");
            toolbarHost.Children.Add(_btnRetryPending);
            _btnCancelPending = FormKit.OutlineActionButton("إلغاء عنصر معلق", 0, true); _btnCancelPending.Margin = new Thickness(0, 0, 6, 0);
            _btnCancelPending.IsEnabled = _canEdit || _canDelete; _btnCancelPending.Click += (_, __) => RunSafely(CancelSelectedPendingItem, "FrmHybridStation.g_node.db", "تعذر إلغاء العنصر المعلق المختار.");
            toolbarHost.Children.Add(_btnCancelPending);
            _btnDeleteStation = FormKit.OutlineActionButton("حذف محطة من الخريطة", 0, true);
            // Disabled at start; only LoadStations enables it, and only when _canDelete is true.
            _btnDeleteStation.IsEnabled = false;
            _btnDeleteStation.Click += (_, __) => RunSafely(() => DeleteStationRecord(), "FrmHybridStation.ItemI_node.db", "تعذر حذف سجل المحطة.");
            toolbarHost.Children.Add(_btnDeleteStation);
            Grid.SetColumn(toolbarHost, 1);
            gridHead.Children.Add(toolbarHost);
            Grid.SetRow(gridHead, 0);
            gridInner.Children.Add(gridHead);

            _gridPending = FormKit.MakeGrid();
            // Read-only because all changes go through the toolbar actions, which update the
            // database and then reload the grid.
            _gridPending.IsReadOnly = true;
            BuildPendingColumns();
            // The event's OriginalSource is passed on so ShowPendingDetails can tell a row click
            // from a click on scrollbars or blank space.
            _gridPending.MouseDoubleClick += (_, e) => RunSafely(() => ShowPendingDetails(e.OriginalSource as DependencyObject), "FrmHybridStation.Ncel_node.db", "تعذر عرض تفاصيل العنصر المعلق.");
            Grid.SetRow(_gridPending, 1);
            gridInner.Children.Add(_gridPending);
            var gridCard = FormKit.Card(new Thickness(10), 14, gridInner);
            Grid.SetRow(gridCard, 1);
            rightStack.Children.Add(gridCard);
            Grid.SetColumn(rightStack, 1);
            root.Children.Add(rightStack);

            Content = root;
        }

        /// <summary>
        /// Order matters: LoadConfig fills the fields and applies permissions, RefreshStatus reads
        /// the saved config and queue counts, and LoadCloudPending switches the grid to the pending
        /// view last.
        /// </summary>
        private void LoadData()
        {
            LoadConfig();
            RefreshStatus();
            LoadCloudPending();
        }

        private void LoadConfig()
        {
            // Reads the saved hybrid settings and the cloud profile from the application config,
            // chooses a cloud database name for this station, and applies the edit right to every
            // input.
            var cfg = HybridSyncConfig.Load();
            // Full guided setup: on an unconfigured device the master role is
            // pre-selected without an extra click.
            bool fullGuidedSetup = !cfg.Enabled
                && string.IsNullOrWhiteSpace(cfg.StationID);

            // Field values come straight from the saved config; nothing is written back until
            // RunSave.
            _chkEnabled.IsChecked = cfg.Enabled;
            // When no station id is saved, a new one is generated and shown, but it is persisted
            // only if the operator saves.
            _txtStationId.Text = string.IsNullOrWhiteSpace(cfg.StationID)
                ? "STN-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant()
                : cfg.StationID;
            _txtStationName.Text = string.IsNullOrWhiteSpace(cfg.StationName) ? Environment.MachineName : cfg.StationName;
            _txtPrefix.Text = cfg.StationPrefix ?? string.Empty;
            // Worked case: saved Enabled=false and an empty StationID gives fullGuidedSetup=true,
            // so the master toggle is checked even when cfg.IsMaster is false; once an id exists
            // or sync is enabled, the saved IsMaster value is shown.
            _chkIsMaster.IsChecked = fullGuidedSetup || cfg.IsMaster;
            _cboCloudProfile.SelectedItem = string.Equals(cfg.CloudProfileName, AppConfigService.LocalProfileName, StringComparison.OrdinalIgnoreCase)
                ? CloudProfileLocalText : CloudProfileRemoteText;
            // A saved interval of 0 or below is shown as 20, the same value RunSave uses when the
            // text does not parse.
            _txtInterval.Text = (cfg.PushIntervalSeconds <= 0 ? 20 : cfg.PushIntervalSeconds).ToString(CultureInfo.InvariantCulture);

            var cfgRoot = AppConfigService.LoadSafe();
            // Multi-database handling applies only when the profiles section exists and
            // LicenseManager2 allows the AllowMultiDatabase setting.
            bool multi = cfgRoot?.DatabaseProfiles != null && LicenseManager2.IsMultiDatabaseAllowed(cfgRoot.DatabaseProfiles.AllowMultiDatabase);
            string callingDb = HybridSyncConfig.GetCurrentDatabaseName();
            // When the cloud profile is missing, the cloud fields keep whatever they already
            // contain.
            var host = AppConfigService.GetProfile(cfgRoot, AppConfigService.CloudProfileName);
            if (host != null)
            {
                _txtCloudServer.Text = host.Server ?? string.Empty;
                // A stored port of 0 is shown as 3306, the usual MySQL port.
                _txtCloudPort.Text   = (host.Port == 0U ? 3306U : host.Port).ToString(CultureInfo.InvariantCulture);
                // Per-branch-office cloud database resolution: persisted mapping first, then
                // the suggested name for a multi-database layout or the profile's database.
                string persisted = !string.IsNullOrWhiteSpace(callingDb)
                    ? cfg.GetMappedCloudDatabase(callingDb) : null;
                // The profile's last used database wins over its configured Database; both empty
                // give an empty string.
                string cloudDb = !string.IsNullOrWhiteSpace(host.LastDatabase)
                    ? host.LastDatabase : host.Database ?? string.Empty;
                // Order of choice: a mapping saved for this local database; then, with multiple
                // databases allowed, the suggested name unless the profile already names a
                // different real database; otherwise the profile's database.
                if (!string.IsNullOrWhiteSpace(persisted))
                    _txtCloudDatabase.Text = persisted;
                else if (multi && !string.IsNullOrWhiteSpace(callingDb))
                {
                    // Worked case: local database "shopA" and profile database empty, equal to
                    // EmptyDatabaseName or equal to "shopA" all show
                    // HybridPushEngine.SuggestCloudDatabaseName("shopA", host), so one local name
                    // never becomes the cloud name by default.
                    if (string.IsNullOrWhiteSpace(cloudDb)
                        || string.Equals(cloudDb, AppConfigService.EmptyDatabaseName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cloudDb, callingDb, StringComparison.OrdinalIgnoreCase))
                    {
                        _txtCloudDatabase.Text = HybridPushEngine.SuggestCloudDatabaseName(callingDb, host);
                    }
                    else
                    {
                        // True as soon as any company-to-cloud mapping exists, even one for a
                        // different local database.
                        bool explicitForDb = cfg.CompanyCloudDatabases != null
                            && cfg.CompanyCloudDatabases.Count > 0;
                        // The profile's own database is kept only when no mappings exist at all
                        // and this is the default local database; every other local database gets
                        // the suggested name.
                        if (!explicitForDb &&
                            string.Equals(callingDb, HybridPushEngine.DefaultDatabaseName,
                                         StringComparison.OrdinalIgnoreCase))
                        {
                            _txtCloudDatabase.Text = cloudDb;
                        }
                        else
                        {
                            _txtCloudDatabase.Text = HybridPushEngine.SuggestCloudDatabaseName(callingDb, host);
                        }
                    }
                }
                else
                    _txtCloudDatabase.Text = cloudDb;
                _txtCloudUser.Text   = host.UserID ?? string.Empty;
                _pwdCloudPassword.Password = host.Password ?? string.Empty;
                _chkCloudSsl.IsChecked = host.UseSsl;
            }
            // The placeholder is written only while the label is empty, so when RunSave reloads
            // the config after a refusal, its error text stays visible.
            if (_lblStatus != null && string.IsNullOrWhiteSpace(_lblStatus.Text))
            {
                _lblStatus.Text = "ستظهر الحالة هنا عند تحديثها.";
                _lblStatus.Foreground = FormKit.MutedBrush();
            }
            // Permissions are applied again on every load; read-only text boxes still allow
            // selecting and copying, while the toggles, picker and password box are disabled.
            bool en = _canEdit;
            _btnSave.IsEnabled = en;
            if (_btnProvisionCloud != null) _btnProvisionCloud.IsEnabled = en;
            if (_btnSyncNow != null) _btnSyncNow.IsEnabled = en;
            _btnGenerateId.IsEnabled = en;
            _chkEnabled.IsEnabled = en;
            _chkIsMaster.IsEnabled = en;
            _txtStationId.IsReadOnly = !en;
            _txtStationName.IsReadOnly = !en;
            _txtPrefix.IsReadOnly = !en;
            _txtInterval.IsReadOnly = !en;
            _cboCloudProfile.IsEnabled = en;
            _txtCloudServer.IsReadOnly = !en;
            _txtCloudPort.IsReadOnly = !en;
            _txtCloudDatabase.IsReadOnly = !en;
            _txtCloudUser.IsReadOnly = !en;
            _pwdCloudPassword.IsEnabled = en;
            _chkCloudSsl.IsEnabled = en;
        }

        /// <summary>
        /// Returns true without touching the config when host, database and user are all blank.
        /// When any one is filled, all three are required, and the cloud profile in the application
        /// config is then overwritten with the entered values and saved.
        /// </summary>
        private bool ApplyCloudFields(out string error)
        {
            error = null;
            string host  = (_txtCloudServer ?.Text ?? string.Empty).Trim();
            string db    = (_txtCloudDatabase ?.Text ?? string.Empty).Trim();
            string user  = (_txtCloudUser ?.Text ?? string.Empty).Trim();
            string pwd   = _pwdCloudPassword ?.Password ?? string.Empty;
            // Port text that does not parse or falls outside 1–65535 becomes 3306; for example
            // "70000", "0" and "abc" all give 3306, while "3307" is kept.
            uint    port  = uint.TryParse((_txtCloudPort?.Text ?? string.Empty).Trim(), out uint p)
                            && p >= 1U && p <= 65535U
                            ? p : 3306U;
            bool    ssl = _chkCloudSsl?.IsChecked == true;
            // A single non-blank field among host, database and user is enough to require the
            // other two, so a partly filled form is refused rather than saved as a partial
            // profile.
            if (!string.IsNullOrWhiteSpace(host) || !string.IsNullOrWhiteSpace(db) || !string.IsNullOrWhiteSpace(user))
            {
                if (string.IsNullOrWhiteSpace(host)) { error = "يجب إدخال الخادم البعيد."; return false; }
                if (string.IsNullOrWhiteSpace(db))  { error = "يجب إدخال قاعدة بيانات السحاب."; return false; }
                if (string.IsNullOrWhiteSpace(user)){ error = "يجب إدخال مستخدم السحاب."; return false; }
                // The whole config is loaded, the cloud profile is edited in place and the whole
                // config is saved, so other profiles and settings are kept.
                var cfgRoot = AppConfigService.LoadSafe();
                var prof = AppConfigService.GetProfile(cfgRoot, AppConfigService.CloudProfileName);
                prof.Server       = host;
                prof.Port         = port;
                prof.Database     = db;
                prof.LastDatabase = db;
                prof.UserID       = user;
                prof.Password     = pwd;
                prof.UseSsl       = ssl;
                // The character set is filled only when empty, so one already chosen is kept.
                if (string.IsNullOrWhiteSpace(prof.CharacterSet)) prof.CharacterSet = AppConfigService.LegacyCharacterSet;
                // An empty default profile is set to the local profile, so saving cloud settings
                // never leaves the application without a default.
                if (string.IsNullOrWhiteSpace(cfgRoot.DatabaseProfiles.DefaultProfile))
                    cfgRoot.DatabaseProfiles.DefaultProfile = AppConfigService.LocalProfileName;
                if (!AppConfigService.SaveSafe(cfgRoot)) { error = "تعذر حفظ إعدادات الخادم البعيد."; return false; }
            }
            return true;
        }

        /// <summary>
        /// Checks the entered connection without saving it: a temporary profile is built from the
        /// fields, a connection opens on the thread pool and runs SELECT 1, and the outcome is
        /// shown on the status label.
        /// </summary>
        private void RunTestCloudConnection()
        {
            string host  = (_txtCloudServer ?.Text ?? string.Empty).Trim();
            string db    = (_txtCloudDatabase ?.Text ?? string.Empty).Trim();
            string user  = (_txtCloudUser ?.Text ?? string.Empty).Trim();
            string pwd   = _pwdCloudPassword ?.Password ?? string.Empty;
            uint    port  = uint.TryParse((_txtCloudPort?.Text ?? string.Empty).Trim(), out uint p)
                            && p >= 1U && p <= 65535U
                            ? p : 3306U;
            bool    ssl = _chkCloudSsl?.IsChecked == true;
            // All three values are required; the password may be empty.
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(db) || string.IsNullOrWhiteSpace(user))
            {
                _lblStatus.Text = "يجب إدخال الخادم البعيد وقاعدة البيانات والمستخدم للاختبار.";
                _lblStatus.Foreground = FormKit.DangerBrush(); return;
            }
            // The button stays disabled until the continuation re-enables it, so two tests never
            // overlap.
            _btnTestCloud.IsEnabled = false;
            _lblStatus.Text = "جارٍ اختبار اتصال " + host + " على المنفذ " + port + " ...";
            _lblStatus.Foreground = FormKit.PrimaryBrush();
            var tempProf = new AppConfigService.DbProfile
            { Server = host, Port = port, Database = db, LastDatabase = db,
              UserID = user, Password = pwd, UseSsl = ssl, CharacterSet = AppConfigService.LegacyCharacterSet };
            string cs = tempProf.ToConnectionString(db);
            // Pooling is off so each test opens a new physical connection instead of taking one
            // from the pool; the connect timeout is 15 seconds and the query timeout 10.
            var csb = new MySql_Data.MySqlConnectionStringBuilder(cs) { Pooling = false, MinimumPoolSize = 0, ConnectionTimeout = 15 };
            csb.SslMode = MySql_Data.MySqlSslMode.Preferred;
            cs = csb.ConnectionString;
            // Exceptions are caught inside the task and returned as an (ok, msg) tuple, so the
            // task normally completes; the IsFaulted branch below covers anything that still
            // escapes.
            Task.Run(() =>
            {
                try
                {
                    using (var conn = new MySql_Data.MySqlConnection(cs))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandTimeout = 10;
                            cmd.CommandText    = "SELECT 1";
                            cmd.ExecuteScalar();
                        }
                    }
                    return (ok: true, msg: "تم الاتصال بقاعدة البيانات " + db + " في الخادم " + host + " على المنفذ " + port + ". الاتصال يعمل.");
                }
                catch (Exception ex)
                {
                    return (ok: false, msg: "فشل الاتصال بقاعدة " + db + " — " + MelroliaErrorHandling.ToUserFriendlyMessage(ex, ex.Message, MelroliaErrorCategory.Database));
                }
            }).ContinueWith(t =>
            {
                // ContinueWith runs on a thread-pool thread, so control updates are posted to the
                // UI thread through Dispatcher.BeginInvoke.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _btnTestCloud.IsEnabled = true;
                    // A faulted task shows the innermost exception's message; otherwise the tuple
                    // returned by the task is used as is.
                    var (ok, msg) = t.IsFaulted ? (false, "فشل الاختبار: " + t.Exception?.GetBaseException().Message) : t.Result;
                    _lblStatus.Text = msg;
                    _lblStatus.Foreground = ok ? FormKit.SuccessBrush() : FormKit.DangerBrush();
                }));
            });
        }

        /// <summary>
        /// Setup helper: creates the configured cloud database when it is missing, imports the
        /// packaged schema into a new or empty database, or upgrades an existing one; then stores
        /// the cloud database mapping and the cloud profile. Reachable only from its button.
        /// </summary>
        private void RunProvisionCloudDatabase()
        {
            // The button is already disabled without the edit right; this check also covers any
            // other caller.
            if (!_canEdit)
            {
                _lblStatus.Text = "ليس لديك صلاحية تعديل هذا الإعداد.";
                _lblStatus.Foreground = FormKit.DangerBrush();
                return;
            }
            string host  = (_txtCloudServer ?.Text ?? string.Empty).Trim();
            string db    = (_txtCloudDatabase ?.Text ?? string.Empty).Trim();
            string user  = (_txtCloudUser ?.Text ?? string.Empty).Trim();
            string pwd   = _pwdCloudPassword ?.Password ?? string.Empty;
            uint port    = uint.TryParse((_txtCloudPort?.Text ?? string.Empty).Trim(), out uint p)
                            && p >= 1U && p <= 65535U ? p : 3306U;
            bool ssl = _chkCloudSsl?.IsChecked == true;
            // Read on the UI thread before the task starts, so the background work uses a fixed
            // value.
            string currentLocalDb = HybridSyncConfig.GetCurrentDatabaseName();
            // Same requirement as the connection test: host, database and user must be present.
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(db) || string.IsNullOrWhiteSpace(user))
            {
                _lblStatus.Text = "يجب إدخال الخادم البعيد وقاعدة البيانات والمستخدم للاختبار.";
                _lblStatus.Foreground = FormKit.DangerBrush();
                return;
            }
            // Test and Provision both stay disabled until the continuation runs, so neither can
            // start against the same server during provisioning.
            if (_btnProvisionCloud != null) _btnProvisionCloud.IsEnabled = false;
            if (_btnTestCloud != null) _btnTestCloud.IsEnabled = false;
            _lblStatus.Text = "جارٍ تهيئة قاعدة البيانات السحابية «" + db + "» ...";
            _lblStatus.Foreground = FormKit.PrimaryBrush();
            // Captured here so the background task never reaches back into WPF control state.
            var tempProf = new AppConfigService.DbProfile
            { Server = host, Port = port, Database = db, LastDatabase = db,
              UserID = user, Password = pwd, UseSsl = ssl, CharacterSet = AppConfigService.LegacyCharacterSet };
            Task.Run(() =>
            {
                try
                {
                    // The first connection string targets AppConfigService.EmptyDatabaseName, not
                    // the new database, so information_schema can be queried even when the target
                    // does not exist; the 300-second command timeout leaves room for schema
                    // import, and AllowUserVariables lets script statements that use @variables
                    // run.
                    var csb = new MySql_Data.MySqlConnectionStringBuilder(tempProf.ToConnectionString(AppConfigService.EmptyDatabaseName), false) { ConnectionTimeout = 15, DefaultCommandTimeout = 300, AllowUserVariables = true };
                    // With SSL checked the connection requires TLS; without it, TLS is used when
                    // the server offers it.
                    csb.SslMode = ssl ? MySql_Data.MySqlSslMode.Required : MySql_Data.MySqlSslMode.Preferred;
                    bool dbExists = false;
                    bool emptyCloudDb = false;
                    // Probe on the server-level connection first; if that is refused,
                    // fall back to opening the target database itself.
                    try
                    {
                        using (var conn = new MySql_Data.MySqlConnection(csb.ConnectionString))
                        {
                            conn.Open();
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=@0";
                                cmd.Parameters.AddWithValue("@0", db);
                                // The database counts as existing when SCHEMATA has a row for its
                                // name; it counts as empty only when it exists and has zero
                                // tables.
                                dbExists = Convert.ToInt64(cmd.ExecuteScalar() ?? 0) > 0;
                            }
                            if (dbExists)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandText = "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@0";
                                    cmd.Parameters.AddWithValue("@0", db);
                                    emptyCloudDb = Convert.ToInt64(cmd.ExecuteScalar() ?? 0) == 0;
                                }
                            }
                        }
                    }
                    catch
                    {
                        var probeB = new MySql_Data.MySqlConnectionStringBuilder(tempProf.ToConnectionString(db), false) { ConnectionTimeout = 15, DefaultCommandTimeout = 300, AllowUserVariables = true };
                        probeB.SslMode = ssl ? MySql_Data.MySqlSslMode.Required : MySql_Data.MySqlSslMode.Preferred;
                        using (var conn = new MySql_Data.MySqlConnection(probeB.ConnectionString))
                        {
                            conn.Open();
                            dbExists = true;
                            using (var cmd = conn.CreateCommand())
                            {
                                // DATABASE() names the database this connection opened, so the
                                // table count is for the target.
                                cmd.CommandText = "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE()";
                                emptyCloudDb = Convert.ToInt64(cmd.ExecuteScalar() ?? 0) == 0;
                            }
                        }
                    }
                    // The first packaged schema file is preferred and the second is the fallback;
                    // when neither resolves, a new or empty database is left without tables.
                    string schemaPath = DbProvisioner.ResolveOfficialSqlPath(DbProvisioner.FileMelroliaDaqSql);
                    if (string.IsNullOrWhiteSpace(schemaPath))
                        schemaPath = DbProvisioner.ResolveOfficialSqlPath(DbProvisioner.FileSynDaqDaqSqlDump);

                    var csbCloud = new MySql_Data.MySqlConnectionStringBuilder(tempProf.ToConnectionString(db), false) { ConnectionTimeout = 15, DefaultCommandTimeout = 300, AllowUserVariables = true };
                    csbCloud.SslMode = ssl ? MySql_Data.MySqlSslMode.Required : MySql_Data.MySqlSslMode.Preferred;

                    // Three outcomes: a missing database is created and then filled from the
                    // schema; an existing empty one is only filled; one that already has tables is
                    // upgraded in place with no import. A database that already has 120 tables
                    // therefore goes through the upgrade path only.
                    if (!dbExists)
                    {
                        try
                        {
                            var adminDb = new DbProvisioner(csb.ConnectionString);
                            adminDb.CreateDatabase(db, AppConfigService.LegacyCharacterSet, AppConfigService.LocalLaneFileAdminCsvMask, null);
                        }
                        catch (Exception exCreate)
                        {
                            // A failed create returns at once, so neither the mapping nor the
                            // cloud profile is saved.
                            return (ok: false, msg: "تعذر إنشاء قاعدة البيانات السحابية «" + db + "» — " + MelroliaErrorHandling.ToUserFriendlyMessage(exCreate, "قاعدة البيانات موجودة مسبقاً.", MelroliaErrorCategory.Database));
                        }
                        if (!string.IsNullOrWhiteSpace(schemaPath))
                        {
                            var provisioner = new DbProvisioner(csbCloud.ConnectionString);
                            // The template goes through MelroliaSqlViewDefinerCleaner before
                            // import rather than being imported as read from disk.
                            string importableSql = MelroliaSqlViewDefinerCleaner.PrepareTemplateForImport(schemaPath);
                            provisioner.ImportTemplateSqlInto(db, importableSql, null);
                        }
                    }
                    else if (emptyCloudDb)
                    {
                        if (!string.IsNullOrWhiteSpace(schemaPath))
                        {
                            var provisioner = new DbProvisioner(csbCloud.ConnectionString);
                            string importableSql = MelroliaSqlViewDefinerCleaner.PrepareTemplateForImport(schemaPath);
                            provisioner.ImportTemplateSqlInto(db, importableSql, null);
                        }
                    }
                    else
                    {
                        DbProvisioner.UpgradeDatabaseToCurrentRelease(
                            csbCloud.ConnectionString, db, null);
                    }

                    // Persist the cloud database for the current calling database
                    // (per-branch-office cloud database resolution).
                    var cfgCloudMap = HybridSyncConfig.Load() ?? new HybridSyncConfig();
                    // The mapping is stored only when the current local database name is known;
                    // otherwise just the cloud profile is updated.
                    if (!string.IsNullOrWhiteSpace(currentLocalDb))
                    {
                        cfgCloudMap.SetMappedCloudDatabase(currentLocalDb, db, out _);
                        HybridSyncConfig.Save(cfgCloudMap);
                    }
                    var cfgRoot = AppConfigService.LoadSafe();
                    var prof = AppConfigService.GetProfile(cfgRoot, AppConfigService.CloudProfileName);
                    // The profile is saved only when GetProfile returns one; unlike
                    // ApplyCloudFields, this path does not set the character set or the default
                    // profile.
                    if (prof != null)
                    {
                        prof.Server       = host;
                        prof.Port         = port;
                        prof.Database     = db;
                        prof.LastDatabase = db;
                        prof.UserID       = user;
                        prof.Password     = pwd;
                        prof.UseSsl       = ssl;
                        AppConfigService.SaveSafe(cfgRoot);
                    }
                    // Success means the database exists with the schema applied; no business data
                    // has been pushed yet.
                    return (ok: true, msg: "تم إنشاء قاعدة البيانات السحابية «" + db + "». فحص الاتصال تم. إلى الآن لا يتم رفع أي بيانات.");
                }
                catch (Exception ex)
                {
                    return (ok: false, msg: "فشلت تهيئة قاعدة البيانات السحابية «" + db + "» — " + MelroliaErrorHandling.ToUserFriendlyMessage(ex, ex.Message, MelroliaErrorCategory.Database));
                }
            }).ContinueWith(t =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_btnProvisionCloud != null) _btnProvisionCloud.IsEnabled = true;
                    if (_btnTestCloud != null) _btnTestCloud.IsEnabled = true;
                    // A faulted task shows the innermost exception's message; otherwise the tuple
                    // returned by the task is used.
                    var (ok, msg) = t.IsFaulted ? (false, "فشلت التهيئة: " + t.Exception?.GetBaseException().Message) : t.Result;
                    _lblStatus.Text = msg;
                    _lblStatus.Foreground = ok ? FormKit.SuccessBrush() : FormKit.DangerBrush();
                }));
            });
        }

        /// <summary>
        /// Saves the station and cloud settings in a fixed order: permission, cloud profile,
        /// interval, identity-change guard, optional local backup, master-role cloud check, save,
        /// then starting or stopping the push engine.
        /// </summary>
        private void RunSave()
        {
            if (!_canEdit) { _lblStatus.Text = "ليس لديك صلاحية تعديل هذا الإعداد."; _lblStatus.Foreground = FormKit.DangerBrush(); return; }
            // The cloud profile is written to the application config first; a refusal further down
            // returns without restoring the earlier profile.
            if (!ApplyCloudFields(out string cloudErr)) { _lblStatus.Text = "الخطأ: " + cloudErr; _lblStatus.Foreground = FormKit.DangerBrush(); return; }

            bool selectedEnabled = _chkEnabled.IsChecked == true;
            string stationId = (_txtStationId.Text ?? string.Empty).Trim();
            // An empty id is replaced with a new generated id, which is also written back to the
            // field so the saved value is visible.
            if (string.IsNullOrWhiteSpace(stationId)) { stationId = "STN-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(); _txtStationId.Text = stationId; }

            // Parsed with the invariant culture, with 20 when parsing fails, then clamped: "2"
            // gives 5, "9999" gives 3600, "abc" gives 20 and "45" stays 45.
            int pushInterval = int.TryParse((_txtInterval.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pi) ? pi : 20;
            if (pushInterval < 5) pushInterval = 5;
            if (pushInterval > 3600) pushInterval = 3600;

            // Capture the current (old) config BEFORE mutating anything, so the station-change guard can compare.
            var oldCfg = HybridSyncConfig.Load();

            var newCfg = HybridSyncConfig.Load(); // start from current: preserves StationLocalDatabase + Server + CompanyCloudDatabases
            newCfg.Enabled         = selectedEnabled;
            newCfg.StationID       = stationId;
            newCfg.StationName     = string.IsNullOrWhiteSpace(_txtStationName.Text) ? Environment.MachineName : _txtStationName.Text.Trim();
            newCfg.StationPrefix   = (_txtPrefix.Text ?? string.Empty).Trim();
            newCfg.IsMaster        = _chkIsMaster.IsChecked == true;
            // Only the local display text maps to the local profile; anything else, including no
            // selection, maps to the cloud profile.
            newCfg.CloudProfileName = Convert.ToString(_cboCloudProfile.SelectedItem) == CloudProfileLocalText
                ? AppConfigService.LocalProfileName : AppConfigService.CloudProfileName;
            newCfg.PushIntervalSeconds = pushInterval;

            // Per-branch-office cloud database resolution: persist the entered cloud
            // database name under the current calling database's entry.
            string callingDb = HybridSyncConfig.GetCurrentDatabaseName();
            string enteredCloudDb = (_txtCloudDatabase ?.Text ?? string.Empty).Trim();
            // A mapping is recorded only when both names are known; if SetMappedCloudDatabase
            // refuses, nothing of the hybrid config has been saved yet, and its message is shown.
            if (!string.IsNullOrWhiteSpace(callingDb) && !string.IsNullOrWhiteSpace(enteredCloudDb)
                && !newCfg.SetMappedCloudDatabase(callingDb, enteredCloudDb, out string mapErr))
            {
                _lblStatus.Text = "الخطأ: " + mapErr; _lblStatus.Foreground = FormKit.DangerBrush(); return;
            }

            // Station-identity-change guard.
            var check = HybridStationChangeGuard.Evaluate(oldCfg, newCfg);
            // On refusal the fields are reloaded from the saved config, so the operator's entries
            // are discarded and the refusal text stays on the status label.
            if (check.IsRefused)
            {
                _lblStatus.Text = "الخطأ: " + check.RefusalMessage; _lblStatus.Foreground = FormKit.DangerBrush();
                LoadConfig();
                return;
            }

            // Stays empty unless a local backup is taken; when filled it adds the backup path and
            // SHA-256 to the audit text written after saving.
            string backupAudit = string.Empty;
            // Giving up the master role needs confirmation and a local backup; cancelling returns
            // without changing the status label, and a failed backup stops the save with its
            // error.
            if (check.MasterRoleRemoved)
            {
                if (!MelroliaDialogs.Confirm(this, "استعادة النسخة الاحتياطية المحلية ودفع التغييرات المنفصلة إلى السحابة", "ستحتفظ هذه المحطة بإعداد المزامنة الهجينة وتعمل كمحطة قياسية (مستقلة مؤقتاً)، ولا يتم حذف محلية المتجر، وسيتم دفع التغييرات إلى السحابة عند استعادة الاتصال.", "متابعة", "Cancel", false, false)) return;
                var bak = HybridStationChangeGuard.BackupLocalBeforeMasterRoleChange(out string bErr);
                if (bak == null) { _lblStatus.Text = "الخطأ: " + bErr; _lblStatus.Foreground = FormKit.DangerBrush(); return; }
                backupAudit = "; بدء النسخ الاحتياطي المحليّ: " + bak.FilePath + " (بصمة: " + bak.Sha256 + ")";
            }

            // When the master role is enabled, check the separate cloud database before saving.
            var wasMasterEnabled = oldCfg != null && oldCfg.Enabled && oldCfg.IsMaster && newCfg.IsMaster;
            if (newCfg.Enabled && newCfg.IsMaster && !EnsureCloudDatabaseReady(newCfg, wasMasterEnabled)) return;

            // The policy cache is cleared right after saving so HybridMasterDataPolicy reads the
            // new role rather than a cached one.
            HybridSyncConfig.Save(newCfg);
            HybridMasterDataPolicy.InvalidateConfigCache();
            // An audit row is written only when the guard reported changes; it names the station
            // and appends the backup details, if any.
            if (check.Changes.Count > 0)
                HybridStationChangeGuard.Audit(new DatabaseAccess(), newCfg.StationID,
                    "تمت معالجة: تغيير هوية المحطة " + (string.IsNullOrWhiteSpace(newCfg.StationName) ? newCfg.StationID : newCfg.StationName) + " — " + string.Join("; ", check.Changes) + backupAudit, AppSettings2.Default.CurrentUserID);

            // Enabling switches the global sync mode to hybrid, stores the station id and starts
            // the push engine. Disabling resets the mode to standalone offline only when it is
            // currently hybrid, then stops the engine.
            if (newCfg.Enabled)
            {
                MelroliaSyncSettings.CurrentSyncMode = SystemSyncMode.HybridSync;
                MelroliaSyncSettings.StationId = newCfg.StationID;
                MelroliaSyncSettings.Save();
                HybridPushEngine.Start();
            }
            else
            {
                if (MelroliaSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync)
                {
                    MelroliaSyncSettings.CurrentSyncMode = SystemSyncMode.StandaloneOffline;
                    MelroliaSyncSettings.Save();
                }
                HybridPushEngine.Stop();
            }
            _lblStatus.Text = newCfg.Enabled ? "تم حفظ الإعداد وتطبيقه — الدورة تعمل الآن." : "تم حفظ الإعدادات — الدورة متوقفة.";
            _lblStatus.Foreground = newCfg.Enabled ? FormKit.SuccessBrush() : FormKit.MutedBrush();
            // Refreshes the run state and counts so the status card matches the engine just
            // started or stopped.
            RefreshStatus();
        }

        /// <summary>
        /// Runs one sync cycle on the thread pool. The button stays disabled until the result is
        /// posted back to the UI thread, where it is shown and the status and queue are reloaded.
        /// </summary>
        private void RunSyncNowAsync()
        {
            _btnSyncNow.IsEnabled = false;
            _lblStatus.Text = "جارٍ تنفيذ دورة المزامنة على الخلفية ...";
            _lblStatus.Foreground = FormKit.MutedBrush();
            Task.Run(() =>
            {
                HybridPushCycleResult result = null;
                Exception failure = null;
                // An exception from the cycle is kept rather than rethrown, so it reaches the UI
                // thread as a value and is logged and shown there.
                try { result = HybridPushEngine.RunCycle(null, true); }
                catch (Exception ex) { failure = ex; }
                var dispatcher = Dispatcher;
                // The Dispatcher property can be read from this thread; the result is not posted
                // once the dispatcher is shutting down or has shut down.
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;
                // The UI update is wrapped in RunSafely so an exception while showing the result
                // is logged and written to the status label.
                dispatcher.BeginInvoke(new Action(() => RunSafely(() =>
                {
                    _btnSyncNow.IsEnabled = true;
                    if (failure != null)
                    {
                        MelroliaErrorHandling.TryLogException(failure, MelroliaErrorCategory.General, "FrmHybridStation.نتشغيل_node.db", ThisForm, null, "فشلت دورة المزامنة اليدوية.", null, null, null, MelroliaErrorSeverity.Error);
                        _lblStatus.Text = MelroliaErrorHandling.ToUserFriendlyMessage(failure, "حدث خطأ غير متوقع.", MelroliaErrorCategory.Integration);
                        _lblStatus.Foreground = FormKit.DangerBrush();
                        return;
                    }
                    // Ran=false means the cycle did not start; SkipReason explains why, with a
                    // fallback text when it is null.
                    if (!result.Ran)
                    {
                        _lblStatus.Text = "لا يمكن بدء الدورة: " + (result.SkipReason ?? "غير معروف.");
                        _lblStatus.Foreground = FormKit.DangerBrush();
                    }
                    else
                    {
                        _lblStatus.Text = "تم تجهيز " + result.Enqueued + " — رُفع: " + result.Pushed + "؛ مُؤجَّل: " + result.Deferred + "؛ فشل:٪. " + result.Failed + " — تم السحب: " + result.Pulled + (result.PullBlocked > 0 ? "؛ سجل غير متطابق: " + result.PullBlocked : string.Empty) + (result.PullSkipped > 0 ? "؛ متخطّى (حلقة): " + result.PullSkipped : string.Empty) + "؛ رفع الماجستير: " + result.MasterTablesPushed + "؛ سحب الماجستير: " + result.MasterTablesPulled;
                        // Any failed push, blocked pull or skipped pull turns the summary red; for
                        // example Failed=0, PullBlocked=0 and PullSkipped=2 still show red, and
                        // only all three at zero show green.
                        _lblStatus.Foreground = (result.Failed > 0 || result.PullBlocked > 0 || result.PullSkipped > 0) ? FormKit.DangerBrush() : FormKit.SuccessBrush();
                    }
                    // The status is reloaded before the queue so the counts and the grid reflect
                    // the same finished cycle.
                    RefreshStatus();
                    LoadCloudPending();
                }, "FrmHybridStation._node.db", "تعذر إكمال عملية المزامنة.")));
            });
        }

        /// <summary>
        /// Master-role guard: when the cloud database is already registered to other stations,
        /// asks for confirmation and the typed station id, backs up the cloud database and
        /// registers this station as the master there.
        /// </summary>
        private bool EnsureCloudDatabaseReady(HybridSyncConfig cfg, bool wasMasterEnabled = false)
        {
            string cloudCs;
            // These four exception types mean no usable cloud connection string, which is handled
            // the same as an empty one: the save goes ahead without a cloud check. Other exception
            // types reach RunSave's caller.
            try { cloudCs = cfg.ResolveCloudConnectionString(); }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is InvalidOperationException || ex is NotSupportedException)
            {
                cloudCs = null;
            }
            if (string.IsNullOrWhiteSpace(cloudCs)) return true;

            // The 8000 passed to IsServerReachable is its timeout argument. When the server cannot
            // be reached, a station that was already master continues without asking; any other
            // station needs the operator's confirmation.
            if (!HybridPushEngine.IsServerReachable(cloudCs, 8000))
            {
                return wasMasterEnabled || ConfirmContinueWithoutCloudDatabase();
            }

            try
            {
                var cloudDb = new DatabaseAccess(cloudCs);
                // With no registry table in the cloud database, no other station can be registered
                // there, so there is nothing to take over.
                if (!MelroliaSchemaProbeCache.TableExists(cloudDb, "sync_machine_registry"))
                    return true; // registry not provisioned yet; nothing to take over

                // Every registered station except this one is listed, with columns aliased to the
                // labels used in the warning and in the typed check.
                var ourIdParams = new MySql_Data.MySqlParameter[] { new MySql_Data.MySqlParameter("@OurId", MySql_Data.MySqlDbType.VarChar) { Value = cfg.StationID } };
                var adopters = new DataTable();
                cloudDb.GetData(
                    "SELECT StationID AS `المعرّف`, StationName AS `بيان المحطة` " +
                    "FROM sync_machine_registry WHERE StationID<>@OurId",
                    ourIdParams, adopters);
                // An empty result means the cloud database is free or already belongs only to this
                // station id.
                if (adopters.Rows.Count == 0) return true;

                var sb = new System.Text.StringBuilder();
                foreach (DataRow r in adopters.Rows)
                {
                    // Each other station adds one line: the id, followed by the name in
                    // parentheses when one is set.
                    string name = Convert.ToString(r["بيان المحطة"]);
                    sb.Append("• ").Append(Convert.ToString(r["المعرّف"]))
                      .Append(string.IsNullOrWhiteSpace(name) ? string.Empty : " (" + name + ")").Append('\n');
                }

                if (MessageBox.Show("هذه قاعدة البيانات السحابية مخصصة حاليًا للمحطات: " + sb.ToString() + "إذا كنت تعرف ما تفعل — مثل الربط ثانية بنفس معرف المحطة بعد فقدان جهازها — ستتولى المحطة التالية بياناتها الأصلية ثانيةً ويتم تنفيذ النسخة الاحتياطيّة للمحلية أيضًا. عدا ذلك ألغِ.", "Hybrid Sync", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    _lblStatus.Text = "تم إلغاء الحفظ.";
                    _lblStatus.Foreground = FormKit.DangerBrush();
                    return false;
                }
                // Only the first returned row's id must be typed; the query has no ORDER BY, so
                // which of several stations comes first is decided by the database.
                string expectedId = Convert.ToString(adopters.Rows[0]["المعرّف"]);
                string typed = FormKit.PromptText("تأكيد ربط محطة بيانات متاحة", "اكتب معرف المحطة " + expectedId + " كاملاً للمتابعة — وهذا لا أي تنفيذ مخفي. الموافقة الثلاثية أو الثلاث ستتضح في سجل المراقبة ضمناً.") ?? string.Empty;
                // The typed text is trimmed and compared without regard to case; a mismatch
                // refuses the save.
                if (!string.Equals(typed.Trim(), expectedId, StringComparison.OrdinalIgnoreCase)) { _lblStatus.Text = "رَفض: " + expectedId + " لم يتطابق التأكيد النصّي."; _lblStatus.Foreground = FormKit.DangerBrush(); return false; }

                // The takeover continues only after a cloud backup succeeds; on failure the backup
                // error is shown and the save stops.
                string backupFile = HybridStationChangeGuard.BackupCloudBeforeDemotion(cloudCs, out string backupHash, out string backupError);
                if (backupFile == null)
                {
                    MessageBox.Show(backupError, "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Error);
                    _lblStatus.Text = "تعذر أخذ نسخة احتياطية من قاعدة البيانات السحابية.";
                    _lblStatus.Foreground = FormKit.DangerBrush();
                    return false;
                }

                // A factory rather than a shared array, so each of the two possible RunSql calls
                // receives its own new parameter objects.
                Func<MySql_Data.MySqlParameter[]> stationParams = () => new MySql_Data.MySqlParameter[]
                {
                    new MySql_Data.MySqlParameter("@OurId", MySql_Data.MySqlDbType.VarChar) { Value = cfg.StationID },
                    new MySql_Data.MySqlParameter("@Name", MySql_Data.MySqlDbType.VarChar) { Value = cfg.StationName ?? string.Empty },
                    new MySql_Data.MySqlParameter("@Prefix", MySql_Data.MySqlDbType.VarChar) { Value = cfg.StationPrefix ?? string.Empty }
                };
                try
                {
                    // One batch demotes every other station and registers this station as master.
                    // When a row for this id already exists, ON DUPLICATE KEY UPDATE refreshes its
                    // name, prefix, master flag and last-seen time.
                    cloudDb.RunSql("UPDATE sync_machine_registry SET IsMaster=0 WHERE StationID<>@OurId; " +
                        "INSERT INTO sync_machine_registry (StationID, StationName, StationPrefix, IsMaster, RegisteredAt, LastSeenAt) VALUES (@OurId, @Name, @Prefix, 1, NOW(), NOW()) " +
                        "ON DUPLICATE KEY UPDATE StationName=@Name, StationPrefix=@Prefix, IsMaster=1, LastSeenAt=NOW()", stationParams());
                }
                catch (MySql_Data.MySqlException)
                {
                    // After a MySQL error in the batch, this station's row is deleted and
                    // re-inserted as master with the same demotion; an error here reaches the
                    // outer catch.
                    cloudDb.RunSql("DELETE FROM sync_machine_registry WHERE StationID=@OurId", new MySql_Data.MySqlParameter[] { new MySql_Data.MySqlParameter("@OurId", MySql_Data.MySqlDbType.VarChar) { Value = cfg.StationID } });
                    cloudDb.RunSql("UPDATE sync_machine_registry SET IsMaster=0 WHERE StationID<>@OurId; " +
                        "INSERT INTO sync_machine_registry (StationID, StationName, StationPrefix, IsMaster, RegisteredAt, LastSeenAt) VALUES (@OurId, @Name, @Prefix, 1, NOW(), NOW())", stationParams());
                }

                // The audit entry goes to the cloud database itself and lists the displaced
                // stations and the cloud backup file with its hash.
                HybridStationChangeGuard.Audit(cloudDb, cfg.StationID,
                    "ربط المحطة بقاعدة سحابية مسجلة لمحطات أخرى:\n" + sb.ToString() + " — المحطة الجديدة: " + cfg.StationID + "؛ نسخة احتياطية سحابية: " + backupFile + " (بصمة: " + backupHash + ")",
                    AppSettings2.Default.CurrentUserID);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure during the check is logged and then handled as an unreachable
                // server: an existing master continues, and any other station asks the operator.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, "FrmHybridStation.u_node.db", ThisForm, null, "تعذر التحقق من قاعدة البيانات السحابية.", null, null, null, MelroliaErrorSeverity.Error);
                return wasMasterEnabled || ConfirmContinueWithoutCloudDatabase();
            }
        }

        /// <summary>
        /// Returns true only when the operator chooses Yes; closing the box counts as No, and
        /// RunSave then stops without saving.
        /// </summary>
        private bool ConfirmContinueWithoutCloudDatabase()
        {
            return MessageBox.Show("ملف بيانات السحابة غير ظاهر، ستُحفظ العملية بدون تنفيذ النسخة الاحتياطيّة لملف السحاب وقد تُنفَّى بيانات محطة أخرى للالتحاق.", "Hybrid Sync", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Rebuilds the status card from the saved config, the engine's running flag and counts
        /// from the local hybrid_sync_state table, then refreshes the pull-skip banner.
        /// </summary>
        private void RefreshStatus()
        {
            var cfg = HybridSyncConfig.Load();
            string runState = HybridPushEngine.IsRunning ? "جارٍ (موضوع خلفي)" : "متوقف";
            string enabledState = !cfg.Enabled ? "معطل" : cfg.IsMaster ? "مفعل — رئيسي" : "مفعل — فرعي";
            // The station id is appended only when one is saved.
            _lblCloud.Text = runState + " — " + enabledState + (string.IsNullOrWhiteSpace(cfg.StationID) ? string.Empty : " — المحطة: " + cfg.StationID);

            try
            {
                var db = new DatabaseAccess();
                if (MelroliaSchemaProbeCache.TableExists(db, "hybrid_sync_state"))
                {
                    var dt = new DataTable();
                    // In MySQL each comparison gives 1 or 0, so SUM counts the rows in each state;
                    // COALESCE turns the NULL that SUM returns on an empty table into 0.
                    db.GetData("SELECT COALESCE(SUM(State='pending'), 0) AS Pending, COALESCE(SUM(State='synced'), 0) AS Synced, COALESCE(SUM(State='failed'), 0) AS Failed FROM hybrid_sync_state", null, dt);
                    long pending = 0, synced = 0, failed = 0;
                    if (dt.Rows.Count > 0)
                    {
                        // A DBNull value is read as 0. For example 3 pending, 10 synced and 0
                        // failed produce the text without the failed part, in the normal text
                        // colour.
                        pending = dt.Rows[0]["Pending"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[0]["Pending"]);
                        synced  = dt.Rows[0]["Synced"]  == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[0]["Synced"]);
                        failed  = dt.Rows[0]["Failed"]  == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[0]["Failed"]);
                    }
                    _lblCounts.Text = "قيد الانتظار: " + pending.ToString(CultureInfo.InvariantCulture) + " — تمت المزامنة: " + synced.ToString(CultureInfo.InvariantCulture) + "." + (failed > 0 ? " — " + failed.ToString(CultureInfo.InvariantCulture) + " فاشل (معلق حتى الحل)" : string.Empty);
                    _lblCounts.Foreground = failed > 0 ? FormKit.DangerBrush() : FormKit.TextBrush();
                }
                else
                {
                    // A missing table means no local queue exists yet, which is shown in muted
                    // text and not as an error.
                    _lblCounts.Text = "السجل المحلي لم يُنشأ بعد.";
                    _lblCounts.Foreground = FormKit.MutedBrush();
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, "FrmHybridStation.نتحديث_node.db", ThisForm, null, "تعذر قراءة حالة الطابور.", null, null, null, MelroliaErrorSeverity.Error);
                _lblCounts.Text = "تعذر قراءة حالة الطابور.";
                _lblCounts.Foreground = FormKit.DangerBrush();
            }

            // Called outside the try block, so the banner is refreshed even when the count query
            // fails.
            RefreshPullSkips();
        }

        /// <summary>
        /// Shows a summary line with the most recent pull-skip details (remote changes that were not applied locally).
        /// </summary>
        private void RefreshPullSkips()
        {
            if (_lblPullSkips == null) return;
            // A null or empty list hides the banner and clears its text.
            var skips = HybridPushEngine.GetPullSkips();
            if (skips == null || skips.Count == 0)
            {
                _lblPullSkips.Visibility = Visibility.Collapsed;
                _lblPullSkips.Text = string.Empty;
                return;
            }
            var sb = new System.Text.StringBuilder();
            // The header counts every skip entry, null entries included, although at most three
            // are listed below it.
            sb.Append("تنبيه: تم تخطّي ").Append(skips.Count.ToString(CultureInfo.InvariantCulture)).Append(" دلوًا من السحب بسبب حلقة إيقاع مكرّرة متوقّعة — تغيير السحاب لم يُطبّق محلياً:");
            int shown = 0;
            // Walks from the end of the list and shows at most three entries, skipping nulls
            // without counting them; with 5 skips, indexes 4, 3 and 2 are listed.
            for (int i = skips.Count - 1; i >= 0 && shown < 3; i--)
            {
                var s = skips[i];
                if (s == null) continue;
                string type = HybridPushEngine.GetEntityLabel(s.EntityType);
                // Each line shows the entity label from HybridPushEngine, the remote id and the
                // skip time in an invariant format.
                sb.Append('\n').Append("• ").Append(type).Append(" #").Append(s.RemoteId.ToString(CultureInfo.InvariantCulture)).Append(" (").Append(s.SkippedAt.ToString("HH:mm:ss yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(')');
                shown++;
            }
            _lblPullSkips.Text = sb.ToString();
            _lblPullSkips.Visibility = Visibility.Visible;
        }

        private void BuildPendingColumns()
        {
            // The bracketed binding paths match the column aliases in LoadCloudPending's query,
            // and the reason column is added afterwards by LocalizeStateColumn.
            _gridPending.Columns.Clear();
            FormKit.AddColumn(_gridPending, "الكيان", "[الكيان]", 90, null, false, false, false);
            FormKit.AddColumn(_gridPending, "المرجع", "[المرجع]", 120, null, false, false, false);
            FormKit.AddColumn(_gridPending, "المحطة", "[المحطة]", 80, null, true, false, false);
            // CreatedAt and LastAttempt show time first, then day/month/year.
            FormKit.AddColumn(_gridPending, "وقت الإنشاء", "CreatedAt", 125, null, false, false, false).Binding.StringFormat = "HH:mm:ss  dd/MM/yyyy";
            FormKit.AddColumn(_gridPending, "LastAttempt", "[LastAttempt]", 125, null, false, false, false).Binding.StringFormat = "HH:mm:ss  dd/MM/yyyy";
            FormKit.AddRoleColumn(_gridPending, "سبب التأجيل/آخر خطأ", "[سبب التأجيل/آخر خطأ]", MelroliaColumnRole.Description, 300, null, false);
        }

        // Renders a raw sync state/reason as Arabic text: deferred reasons keep their Arabic text,
        // raw id tags are dropped, and machine states are translated.
        internal static string NormalizeSyncLabel(string raw)
        {
            string s = (raw ?? string.Empty).Trim();
            // Null, empty and whitespace-only input all give an empty string.
            if (s.Length == 0) return string.Empty;
            // The deferred marker comes from LoadCloudPending's SQL; it is removed here and
            // remembered so the result can be labelled as deferred.
            bool deferred = s.StartsWith(DeferredPrefix, StringComparison.Ordinal);
            if (deferred) s = s.Substring(DeferredPrefix.Length).Trim();
            // Removes tags of 1–8 ASCII letters, a colon and 32 lowercase hex digits, such as a
            // "GUID N" value with a short type prefix, before deciding which language the text is
            // in.
            s = RawIdTag.Replace(s, string.Empty).Trim();
            // Text with Arabic letters and no Latin letters is already readable and is returned
            // unchanged, with the deferred label in front when the marker was present.
            if (ArabicLetter.IsMatch(s) && !LatinLetter.IsMatch(s)) return deferred ? ("مؤجل: " + s) : s;
            // A deferred reason that still contains Latin text is replaced by one fixed blocked
            // label instead of being shown.
            if (deferred) return "محظور التزامن";
            string low = s.ToLowerInvariant();
            // Checks run in this order, so the first match wins: "retry failed" becomes pending,
            // "Duplicate key" becomes conflict, "failed" alone becomes failure, and text matching
            // none becomes unknown.
            if (low.Contains("pending") || low.Contains("retry") || low.Contains("reset") || low.Contains("awaiting") || low.Contains("ready") || low.Contains("configured")) return "قيد الانتظار";
            if (low.Contains("synced")) return "تمت المزامنة";
            if (low.Contains("conflict") || low.Contains("duplicate")) return "خلاف";
            if (low.Contains("failed")) return "فشل";
            return "غير معروف";
        }

        // Adds the localized state column next to the raw state column.
        private static void LocalizeStateColumn(DataTable table)
        {
            // Does nothing for a null table, a table without State, or one that already has the
            // reason column, so calling it twice never adds a second column.
            if (table == null || !table.Columns.Contains("State") || table.Columns.Contains("سبب التأجيل/آخر خطأ")) return;
            table.Columns.Add("سبب التأجيل/آخر خطأ", typeof(string));
            foreach (DataRow row in table.Rows)
            {
                // In the pending view, State holds the reason expression from the query (conflict
                // reason, last error or raw state), not only the raw state.
                object raw = row["State"];
                row["سبب التأجيل/آخر خطأ"] = NormalizeSyncLabel(raw == null || raw == DBNull.Value ? null : Convert.ToString(raw, CultureInfo.InvariantCulture));
            }
        }

        private void ShowPendingDetails(DependencyObject source)
        {
            // Details exist only for queue rows; a double-click in the stations view or without a
            // source does nothing.
            if (_stationsModeActive || source == null) return;
            // DoubleClick can fire on ScrollViewer chrome or grid lines; only a real DataGridRow carries a DataRowView.
            var row = ItemsControl.ContainerFromElement(_gridPending, source) as DataGridRow;
            var drv = row == null ? null : row.Item as DataRowView;
            // OperationId is only in the pending query, so rows from the negative stock view are
            // ignored as well.
            if (drv == null || !drv.Row.Table.Columns.Contains("OperationId")) return;
            var r = drv.Row;
            // Reads a column as text, returning an empty string when the column is missing or
            // holds DBNull.
            Func<string, string> g = col => r.Table.Columns.Contains(col) && r[col] != DBNull.Value
                ? Convert.ToString(r[col], CultureInfo.InvariantCulture) : string.Empty;
            string reference = g("المرجع");
            string reason = g("سبب التأجيل/آخر خطأ");
            // The main text holds entity, reference and station, then the readable reason or a
            // fallback note; the raw ids and state go to the expandable details.
            string body = g("الكيان") + (reference.Length > 0 ? " — " + reference : string.Empty) + "، المحطة: " + g("المحطة") + Environment.NewLine + Environment.NewLine + (reason.Length > 0 ? reason : "(لا يوجد نص حالي مقروء — Pending أو فشل سابق أو متخطى بدون بيان مقروء).");
            string details = "المعرّف: " + g("OperationId") + Environment.NewLine + "معرّف السجل: " + g("EntityID") + Environment.NewLine + "الحالة الخام: " + g("State");
            MelroliaDialogs.Info(this, "تفاصيل العنصر المعلق", body, details);
        }

        private void LoadNegativeStock()
        {
            // Clears both mode flags and disables every row action, so retry, cancel and delete
            // cannot act on stock rows.
            var db = new DatabaseAccess();
            _stationsModeActive = false;
            _pendingModeActive = false;
            if (_btnDeleteStation != null) _btnDeleteStation.IsEnabled = false;
            if (_btnRetryPending != null) _btnRetryPending.IsEnabled = false;
            if (_btnCancelPending != null) _btnCancelPending.IsEnabled = false;
            // Without the loss_report_items table the grid is emptied, and the title keeps
            // whatever text it had.
            if (!MelroliaSchemaProbeCache.TableExists(db, "loss_report_items"))
            {
                _gridPending.ItemsSource = null;
                return;
            }
            var dt = new DataTable();
            // The same on-hand expression is used in the select list and in the filter, so only
            // items below zero are returned, most negative first.
            db.GetData("SELECT ID, Description, Quantity, " + MelroliaStockMovements.OnHandExpr("0", "Quantity") + " AS AvailStock, DateOfRecord FROM `loss_report_items` WHERE " + MelroliaStockMovements.OnHandExpr("0", "Quantity") + " < 0 ORDER BY AvailStock ASC", null, dt);

            _gridPending.Columns.Clear();
            FormKit.AddRoleColumn(_gridPending, "الصنف", "Description", MelroliaColumnRole.PrimaryText, 220, null, false);
            FormKit.AddColumn(_gridPending, "الكمية المسجلة", "Quantity", 90, null, false, false, false);
            FormKit.AddColumn(_gridPending, "المخزون الحالي", "AvailStock", 150, null, false, false, false);
            FormKit.AddColumn(_gridPending, "تاريخ التسجيل", "DateOfRecord", 130, null, true, false, false).Binding.StringFormat = "yyyy-MM-dd";
            _gridPending.ItemsSource = dt.DefaultView;
            // The title reports either the empty case or the number of items with a negative
            // balance.
            _lblGridTitle.Text = dt.Rows.Count == 0 ? "التصدير الخاص بالعميل فارغة (لا يوجد رصيد سالب حالي)." : "التصدير الخاص بالعميل — " + dt.Rows.Count.ToString() + " صنف برصيد سالب.";
        }

        private void LoadStations()
        {
            var db = new DatabaseAccess();
            // Entering this view enables deletion only with the delete right and disables retry
            // and cancel.
            _stationsModeActive = true;
            _pendingModeActive = false;
            _btnDeleteStation.IsEnabled = _canDelete;
            if (_btnRetryPending != null) _btnRetryPending.IsEnabled = false;
            if (_btnCancelPending != null) _btnCancelPending.IsEnabled = false;
            // Columns are built before the table check, so an unprovisioned registry still shows
            // headers with an explanatory title.
            _gridPending.Columns.Clear();
            FormKit.AddColumn(_gridPending, "المعرّف", "[المعرّف]", 190, null, false, false, false);
            FormKit.AddRoleColumn(_gridPending, "بيان المحطة", "[بيان المحطة]", MelroliaColumnRole.PrimaryText, 160, null, false);
            FormKit.AddColumn(_gridPending, "بداية", "Prefix", 70, null, false, false, false);
            FormKit.AddColumn(_gridPending, "رئيسي", "IsMaster", 90, null, false, false, false);
            FormKit.AddColumn(_gridPending, "أول تسجيل", "RegisteredAt", 125, null, false, false, false).Binding.StringFormat = "HH:mm:ss  dd/MM/yyyy";
            FormKit.AddColumn(_gridPending, "آخر نشاط", "LastSeenAt", 125, null, false, false, false).Binding.StringFormat = "HH:mm:ss  dd/MM/yyyy";
            if (!MelroliaSchemaProbeCache.TableExists(db, "sync_machine_registry"))
            {
                _gridPending.ItemsSource = null;
                _lblGridTitle.Text = "سجل المحطات غير مهيأ بعد.";
                return;
            }
            var dt = new DataTable();
            // The master flag is turned into a yes or no text in SQL, and the stations with the
            // most recent activity come first.
            db.GetData("SELECT StationID AS `المعرّف`, StationName AS `بيان المحطة`, StationPrefix AS Prefix, CASE IsMaster WHEN 1 THEN N'نعم' ELSE N'لا' END AS IsMaster, RegisteredAt AS RegisteredAt, LastSeenAt AS LastSeenAt FROM sync_machine_registry ORDER BY LastSeenAt DESC", null, dt);
            _gridPending.ItemsSource = dt.DefaultView;
            // The title adds a note when delete is not allowed for this user.
            _lblGridTitle.Text = dt.Rows.Count == 0 ? "لم تُسجل أي محطة حتى الآن." : "محطات المزامنة المعروفة — " + dt.Rows.Count.ToString() + " محطة" + (_canDelete ? string.Empty : " — التطبيق الحذف: الوجود مقيد");
        }

        private void DeleteStationRecord()
        {
            // Refusal order: wrong view, no delete right, no selected row, blank id, the station
            // that is currently enabled here, then any remaining local work.
            if (!_stationsModeActive) { MessageBox.Show("انقل العرض الحالي إلى مقاطع المحطات، ثم حدد المحطة.", "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (!_canDelete) { MessageBox.Show("هذا الحدث متاح لصلاحيات محطات كاملة (المدير/الحارس الرئيسي). دمج أي موظف عبر الشبكة يحتاجه.", "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var drv = _gridPending.SelectedItem as DataRowView;
            if (drv == null) { MessageBox.Show("انقر الصف ثم اضغط هذا الحدث.", "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            string sid = Convert.ToString(drv["المعرّف"]);
            string name = Convert.ToString(drv["بيان المحطة"]);
            if (string.IsNullOrWhiteSpace(sid)) return;
            var cfg = HybridSyncConfig.Load();
            // The station currently enabled on this machine cannot be deleted; the id comparison
            // ignores case.
            if (cfg.Enabled && string.Equals(cfg.StationID, sid, StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show("لا يمكن حذف سجل المحطة الحالية — انفصل أولاً ثم احذف.", "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var db = new DatabaseAccess();
            var p1 = new MySql_Data.MySqlParameter[] { new MySql_Data.MySqlParameter("@0", MySql_Data.MySqlDbType.VarChar) { Value = sid } };
            // Counts the pending or failed queue rows, conflicts, and rows in three stock tables
            // tagged with this HybridStationID; each table or column is checked for existence
            // first, and one that is missing counts as 0.
            long pendingForThis = 0, conflictsForThis = 0, stockEventsForThis = 0;
            if (MelroliaSchemaProbeCache.TableExists(db, "hybrid_sync_state"))
                pendingForThis = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM hybrid_sync_state WHERE State IN ('pending','failed') AND StationID=@0", p1) ?? 0);
            if (MelroliaSchemaProbeCache.TableExists(db, "hybrid_sync_conflict"))
                conflictsForThis = Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM `hybrid_sync_conflict` WHERE StationID=@0", p1) ?? 0);
            foreach (string stockTable in new[] { "صندوق_المخزن", "سجل_الجرد", "الطرح_العامة" })
                if (MelroliaSchemaProbeCache.TableExists(db, stockTable) && MelroliaSchemaProbeCache.ColumnExists(db, stockTable, "HybridStationID"))
                    stockEventsForThis += Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM `" + stockTable + "` WHERE HybridStationID=@0", p1) ?? 0);
            // Any non-zero count blocks the deletion; for example 0 pending, 1 conflict and 0
            // stock rows is still refused, and the message shows all three numbers.
            if (pendingForThis > 0 || conflictsForThis > 0 || stockEventsForThis > 0)
            { MessageBox.Show("لا يمكن حذف محطة " + sid + " لأن لها عملاً محلياً موقوف/محروق (pending=" + pendingForThis + ", style=" + conflictsForThis + ", ا۔نِ التنفيذ المحاسبي=" + stockEventsForThis + "). إنْي أولاً القضاء على قائمة الانتظار وحل الخلافات واسترداد المحاسبة.", "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (MessageBox.Show("ستحذف المحطة " + sid + " (" + name + ") نهائياً من المعرفة المحلية — تظهر في المسح رقم مدفئاً. أكتب لمواجهة الخطأ؟", "حذف سجل المحطة", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removes only the row in the local registry table; cloud data and queue rows are not
            // touched.
            db.RunSql("DELETE FROM sync_machine_registry WHERE StationID=@0", p1);
            // An exception from action logging is swallowed, so the deletion is still confirmed
            // and the list reloaded.
            try { ClsMain.Instance.LogAction("حذف سجل محطة مزامنة", "حذف سجل المحطة " + sid + " (" + name + ") من المعرفة المحلية.", SystemRecord.RecordLevel.Warning, ThisForm, "حذف", sid); } catch (Exception) { }
            MessageBox.Show("تم حذف سجل " + sid + " محلياً — لا تظهر هذه المحطة في مسح التسجيل.", "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadStations();
        }

        /// <summary>
        /// Shows the pending and failed queue rows, newest id first, and builds its SQL from schema
        /// probes so older local schemas still load.
        /// </summary>
        private void LoadCloudPending()
        {
            var db = new DatabaseAccess();
            _stationsModeActive = false;
            _pendingModeActive = true;
            if (_btnDeleteStation != null) _btnDeleteStation.IsEnabled = false;
            if (_btnRetryPending != null) _btnRetryPending.IsEnabled = _canEdit;
            if (_btnCancelPending != null) _btnCancelPending.IsEnabled = _canEdit || _canDelete;
            _lblGridTitle.Text = "الطابور المعلق";
            BuildPendingColumns();
            if (!MelroliaSchemaProbeCache.TableExists(db, "hybrid_sync_state"))
            { _gridPending.ItemsSource = null; return; }
            // Optional columns are probed: a missing LastAttempt is selected as NULL, and a
            // missing EntityID is selected as 0 with the reason reduced to the raw state.
            bool hasLastAttempt = MelroliaSchemaProbeCache.ColumnExists(db, "hybrid_sync_state", "LastAttempt");
            bool hasEntityId = MelroliaSchemaProbeCache.ColumnExists(db, "hybrid_sync_state", "EntityID");
            bool hasConflicts = MelroliaSchemaProbeCache.TableExists(db, "hybrid_pull_conflict");
            // Reason priority: the newest pull-conflict reason with the deferred prefix, then a
            // LastError that is not blank, then the raw state. For example a row with LastError ''
            // and no conflict shows its state, 'pending'.
            string reasonParts = hasEntityId
                ? "COALESCE(" + (hasConflicts ? "(SELECT CONCAT('تأجيل:', c.NeedsReason) FROM hybrid_pull_conflict c WHERE c.EntityType=s.EntityType AND c.EntityID=s.EntityID ORDER BY c.ID DESC LIMIT 1), " : string.Empty) + "NULLIF(TRIM(s.LastError), ''), s.State)"
                : "s.State";
            var dt = new DataTable();
            db.GetData("SELECT s.ID, s.EntityType, s.OperationId, " + (hasEntityId ? "s.EntityID, " : "0 AS EntityID, ") + "s.EntityType AS `الكيان`, s.OperationId AS `المرجع`, s.StationID AS `المحطة`, s.CreatedAt, " + reasonParts + " AS State, " + (hasLastAttempt ? "s.LastAttempt" : "NULL AS LastAttempt") + " FROM hybrid_sync_state s WHERE s.State IN ('pending','failed') ORDER BY s.ID DESC", null, dt);
            // Adds the readable reason column that the last grid column binds to.
            LocalizeStateColumn(dt);
            _gridPending.ItemsSource = dt.DefaultView;
        }

        private void RetrySelectedPending()
        {
            // Returns quietly outside the pending view or without the edit right.
            if (!_pendingModeActive || !_canEdit) return;
            var db = new DatabaseAccess();
            if (!MelroliaSchemaProbeCache.TableExists(db, "hybrid_sync_state")) return;
            // LastAttempt is cleared only when the column exists, matching the schema probe in
            // LoadCloudPending.
            string resetCols = MelroliaSchemaProbeCache.ColumnExists(db, "hybrid_sync_state", "LastAttempt") ? "LastError=NULL, LastAttempt=NULL" : "LastError=NULL";
            var drv = _gridPending.SelectedItem as DataRowView;
            // With a selected row, only that row is reset, and only if it is failed; with no
            // selection, every failed row goes back to pending.
            if (drv != null && drv.Row.Table.Columns.Contains("ID"))
            {
                long id = Convert.ToInt64(drv.Row["ID"]);
                db.RunSql("UPDATE hybrid_sync_state SET State='pending', " + resetCols + " WHERE ID=@0 AND State='failed'", new MySql_Data.MySqlParameter[] { new MySql_Data.MySqlParameter("@0", MySql_Data.MySqlDbType.Int64) { Value = id } });
            }
            else
                db.RunSql("UPDATE hybrid_sync_state SET State='pending', " + resetCols + " WHERE State='failed'", null);
            // A sync cycle starts after the reset even when the update changed no rows, for
            // example when the selected row was pending.
            RunSyncNowAsync();
        }

        private void CancelSelectedPendingItem()
        {
            // && binds before ||, so this returns when the view is not pending or when the user
            // has neither edit nor delete rights.
            if (!_pendingModeActive || !_canEdit && !_canDelete) return;
            var drv = _gridPending.SelectedItem as DataRowView;
            if (drv == null || !drv.Row.Table.Columns.Contains("ID")) { _lblStatus.Text = "حدد صفاً ثم اضغط الإلغاء."; _lblStatus.Foreground = FormKit.DangerBrush(); return; }
            long id = Convert.ToInt64(drv.Row["ID"]);
            // Each value has a fallback when its column is missing: an empty type, a dash label, a
            // numbered reference and entity id 0.
            string entityType = drv.Row.Table.Columns.Contains("EntityType") ? Convert.ToString(drv.Row["EntityType"]) : string.Empty;
            string label = drv.Row.Table.Columns.Contains("الكيان") ? Convert.ToString(drv.Row["الكيان"]) : "—";
            string opId = drv.Row.Table.Columns.Contains("المرجع") && drv.Row["المرجع"] != DBNull.Value ? Convert.ToString(drv.Row["المرجع"]) : "عنصر #" + id.ToString();
            long entityId = drv.Row.Table.Columns.Contains("EntityID") && drv.Row["EntityID"] != DBNull.Value ? Convert.ToInt64(drv.Row["EntityID"]) : 0L;
            var localDb = new DatabaseAccess();
            // An entity id of 0 skips the lookup and counts as a record that no longer exists
            // locally; the answer only changes the wording and the stored reason.
            bool rowStillExists = entityId > 0L && HybridPushEngine.RowExists(localDb, entityType, entityId);
            string message = rowStillExists
                ? "السجل ما زال موجوداً محلياً: " + label + " / " + opId + " — سيُعلَّم العنصر كملغى ولن يُرفع إلى السحابة، ويبقى السجل المحلي كما هو. متابعة؟"
                : "السجل لم يعد موجوداً محلياً: " + label + " / " + opId + " — سيُعلَّم العنصر كملغى. متابعة؟";
            if (!MelroliaDialogs.Confirm(this, "إلغاء عنصر من الطابور المعلق", message, "متابعة", "Cancel", false, false)) return;
            string reason = rowStillExists ? "أُلغي يدوياً (السجل المحلي موجود)" : "أُلغي يدوياً (السجل المحلي غير موجود)";
            // Only pending or failed rows become cancelled, so a row that was synced or changed
            // after the grid loaded is left as it is.
            localDb.RunSql("UPDATE hybrid_sync_state SET State='cancelled', LastError=@reason WHERE ID=@0 AND State IN ('pending','failed')", new MySql_Data.MySqlParameter[]
            {
                new MySql_Data.MySqlParameter("@reason", MySql_Data.MySqlDbType.VarChar) { Value = reason },
                new MySql_Data.MySqlParameter("@0", MySql_Data.MySqlDbType.Int64) { Value = id }
            });
            _lblStatus.Text = rowStillExists ? "تم إلغاء العنصر " + opId + " (السجل المحلي باقٍ)." : "تم إلغاء العنصر " + opId + ".";
            _lblStatus.Foreground = FormKit.SuccessBrush();
            // The counts are reloaded before the grid, so both reflect the cancelled row.
            RefreshStatus();
            LoadCloudPending();
        }

        /// <summary>
        /// Runs an action; on failure it logs in the General category and shows the given message
        /// in a message box.
        /// </summary>
        private void RunNonFatal(Action action, string fileKey, string userMessage)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, fileKey, ThisForm, null, userMessage, null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(userMessage, "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs an action; on failure it logs in the Ui category and writes the message to the
        /// status label, using a message box only when the label does not exist. With no user
        /// message, the log key itself is the text shown.
        /// </summary>
        private void RunSafely(Action action, string fileKey, string userMessage = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                string message = string.IsNullOrWhiteSpace(userMessage) ? fileKey : userMessage;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, fileKey, ThisForm, null, message, null, null, null, MelroliaErrorSeverity.Error);
                if (_lblStatus != null)
                {
                    _lblStatus.Text = message + " تفاصيل أكثر في سجل الأعطال.";
                    _lblStatus.Foreground = FormKit.DangerBrush();
                }
                else
                    MessageBox.Show(message, "Hybrid Sync", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Used by NormalizeSyncLabel: ASCII letters (one to eight), a colon and exactly 32
        /// lowercase hex digits; uppercase hex is not matched.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RawIdTag =
            new System.Text.RegularExpressions.Regex("[A-Za-z]{1,8}:[0-9a-f]{32}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Any character in the Arabic Unicode block U+0600–U+06FF counts as Arabic text.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ArabicLetter =
            new System.Text.RegularExpressions.Regex("[\u0600-\u06FF]", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Any ASCII letter marks text as still containing Latin content.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LatinLetter =
            new System.Text.RegularExpressions.Regex("[A-Za-z]", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
