/*
 * Shows system log records in a read-only WPF grid, with filters, a details pane, dismiss and
 * restore for alerts, deletion of old records, and export. The constructor builds every control
 * and sets default filters while `_initializing` is true. `Initialize` must then be called to
 * start the user list load and the first query. `RefreshAsync` turns the filter controls into a
 * query through `TryBuildFilter`. `LoadCoreAsync` runs that query and `PrepareRows` on the thread
 * pool, and `ApplyLoadedSnapshot` binds the result as the shared `_snapshot` that every action
 * works on. Later filter edits only mark the view dirty. Selection changes restart a short timer
 * that fills the details pane from the row, a per-snapshot cache or a background fetch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App;
using ClosedXML.Excel;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemCatalog.Views;
using Localization2;
using Messages;
using CellTone = RalveDor.AppForms.WpfNative.Reports.ReportChipTone;
using MelroliaMsg = RalveDor.AppForms.WpfNative.Reports.ReportMessages;
using SystemLogViewKind = RalveDor.Classes.SystemRecord.SystemLogViewKind;
using SystemLogQuery = RalveDor.Classes.SystemRecord.SystemLogQuery;
using SystemLogResult = RalveDor.Classes.SystemRecord.SystemLogResult;
using SystemLogRecordText = RalveDor.Classes.SystemRecord.SystemLogRecordText;
using ReportContext = RalveDor.AppReports.Common.StandardGridPrintExportService.ReportContext;
using ReportTemplate = RalveDor.AppReports.Common.StandardGridPrintExportService.ReportTemplate;
using GridColumnDefinition = RalveDor.AppReports.Common.StandardGridPrintExportService.GridColumnDefinition;
using ColumnDataType = RalveDor.AppReports.Common.StandardGridPrintExportService.ColumnDataType;

namespace ItemEditor
{
    /// <summary>
    /// نافذة قراءة سجل النظام (WPF). قراءة فقط أساساً؛ التنبيهات تُعلَّم كمقيّمة أو تُستعاد (لا حذف)؛
    /// حذف السجلات القديمة لمن يملك الصلاحية مع سبب مكتوب. الجدول للقراءة فقط — لا تحرير مباشر.
    /// </summary>
    internal sealed class SystemLogViewer : System.Windows.Controls.UserControl
    {
        internal const string ScreenKey = "FrmSystemLogViewer";
        internal const string ScreenTitle = "سجل النظام";

        /// <summary>
        /// Upper bound passed to each query as `MaxRows`. When the result comes back with
        /// `Truncated` set, `StatusText` quotes this same number so the user knows rows were cut
        /// off.
        /// </summary>
        private const int MaxRows = 10000;
        private const string RowNoField = "RowNo";
        private const string LevelTextField = "LevelText";
        private const string ToneField = "RowTone";
        private const string OperationTextField = "OperationText";
        private const string EntityTextField = "EntityText";
        private const string EntityRefTextField = "EntityRefText";
        private const string CategoryTextField = "CategoryText";
        private const string SeverityTextField = "SeverityText";
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm";
        private const string ToneError = "error";
        private const string ToneWarn = "warn";
        private const string ToneMuted = "muted";
        /// <summary>
        /// Index into the level combo (`Levels`), not a level value. `TryBuildFilter` turns this
        /// choice into the Errors view kind, and `UpdateViewHint` forces it while the Errors view
        /// is selected.
        /// </summary>
        private const int LevelErrorIndex = 3;
        /// <summary>
        /// Index into the level combo that `TryBuildFilter` maps to level value 4 with the view
        /// kind switched to All. Level 4 is the value `UpdateSelectionState` and `ToneFor` treat as
        /// a dismissed row.
        /// </summary>
        private const int LevelDismissedIndex = 4;
        /// <summary>
        /// Selects the third entry of `RetentionCaptions`, and therefore `RetentionDays[2]`, in the
        /// retention combo when the status bar is built.
        /// </summary>
        private const int DefaultRetentionIndex = 2; // 30 يوماً
        private const string DirtyNote = " · تغيّرت الفلاتر بعد التحميل: اضغط «تحديث» (F5) لتطبيقها؛ الجدول والتصدير والإجراءات تعمل على النتيجة المعروضة.";

        /// <summary>
        /// Every date, count and number in this class is formatted or parsed with the invariant
        /// culture, so status texts, exported values and parsed record references do not change
        /// with the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Row backgrounds applied by the tone triggers in `BuildRowStyle`: this one for warn-tone
        /// rows and the next for error-tone rows. Both are static, so they are created once and
        /// shared by every row of every load.
        /// </summary>
        private static readonly SolidColorBrush WarnRowBrush = ReportBrushes.Solid(255, 255, 230);
        private static readonly SolidColorBrush ErrorRowBrush = ReportBrushes.Solid(255, 235, 238);
        /// <summary>
        /// The order matters: index 0 is the default selection and the fallback in `SelectedView`
        /// and `StatusText`, and the trace-opening constructor path selects index 2 by position.
        /// Each entry carries a caption for the combo and subtitle, a name for the status line, and
        /// a tooltip hint.
        /// </summary>
        private static readonly ViewOption[] Views =
        {
            new ViewOption(SystemLogViewKind.UserActions, UiStrings.hQo(), UiStrings.hQo(), UiStrings.hqB()),
            new ViewOption(SystemLogViewKind.Errors, UiStrings.FXl(), UiStrings.FXl(), UiStrings.hrm()),
            new ViewOption(SystemLogViewKind.All, UiStrings.hQP(), UiStrings.hQP(), UiStrings.hqA()),
            new ViewOption(SystemLogViewKind.AuditTrail, UiStrings.hQp(), UiStrings.chC(), UiStrings.hqa())
        };
        /// <summary>
        /// Five captions that must stay aligned with the level combo indices 0–4 that
        /// `TryBuildFilter` and `UpdateViewHint` switch on. Index 0 applies no level filter, and
        /// the caption at the chosen index is copied into the subtitle.
        /// </summary>
        private static readonly string[] Levels =
        {
            UiStrings.hQQ(), UiStrings.chY(), UiStrings.KA(), UiStrings.ak(), UiStrings.hQO()
        };
        /// <summary>
        /// The first entry carries a null value, which `TryBuildFilter` passes as a null
        /// `Severity`, meaning no severity filter. The other entries keep the raw value for the
        /// query and show a translated caption.
        /// </summary>
        private static readonly ChoiceItem[] Severities =
        {
            new ChoiceItem(null, UiStrings.hrN()),
            Choice(UiStrings.chX(), LabelTranslator.TranslateSeverity),
            Choice(UiStrings.aVt(), LabelTranslator.TranslateSeverity),
            Choice(UiStrings.CTu(), LabelTranslator.TranslateSeverity),
            Choice(UiStrings.CrH(), LabelTranslator.TranslateSeverity)
        };
        /// <summary>
        /// Same pattern as `Severities`: a leading null-valued entry for no category filter,
        /// followed by raw category values paired with translated captions built by `Choice`.
        /// </summary>
        private static readonly ChoiceItem[] Categories =
        {
            new ChoiceItem(null, UiStrings.cVv()),
            Choice(UiStrings.ajp(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.chP(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.aVH(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.aju(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.aKB(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.chR(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.chr(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.aEi(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.chS(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.chT(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.chU(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.aVO(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.Px(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.aVP(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.chW(), LabelTranslator.TranslateCategory),
            Choice(UiStrings.aBJ(), LabelTranslator.TranslateCategory)
        };
        /// <summary>
        /// Parallel to `RetentionCaptions` by index; both arrays hold six entries.
        /// `CleanupOldAsync` clamps the combo index into this array's range before reading the day
        /// count.
        /// </summary>
        private static readonly int[] RetentionDays = { 5, 15, 30, 60, 180, 365 };
        private static readonly string[] RetentionCaptions =
        {
            UiStrings.gGv(), UiStrings.gGW(), UiStrings.gGw(), UiStrings.gGX(), UiStrings.gGx(), UiStrings.gGY()
        };

        // الأعمدة الأساسية للسجل والتدقيق — تحدّد ما يظهر في الجدول وما يُصدَّر.
        private static readonly ColumnSpec[] RecordColumns =
        {
            new ColumnSpec(UiStrings.NW(), UiStrings.NoHeader(), 50, true),
            new ColumnSpec(UiStrings.aWd(), UiStrings.hQs(), 128, true),
            new ColumnSpec(UiStrings.hRG(), UiStrings.GRg(), 78, false, UiStrings.aWg()),
            new ColumnSpec(UiStrings.aWq(), UiStrings.hQT(), 120, true),
            new ColumnSpec(UiStrings.hRi(), UiStrings.aXP(), 100, false),
            new ColumnSpec(UiStrings.hRJ(), UiStrings.hQt(), 90, false),
            new ColumnSpec(UiStrings.aWr(), UiStrings.hQU(), 120, true),
            new ColumnSpec(UiStrings.aWe(), UiStrings.ib(), 260, false),
            new ColumnSpec(UiStrings.tr(), UiStrings.aXN(), 140, false),
            new ColumnSpec(UiStrings.aWG(), UiStrings.eMV(), 140, true),
            new ColumnSpec(UiStrings.aWI(), UiStrings.hQu(), 120, true),
            new ColumnSpec(UiStrings.hRH(), UiStrings.fsO(), 140, false),
            new ColumnSpec(UiStrings.hRh(), UiStrings.hQV(), 120, false),
            new ColumnSpec(UiStrings.hRI(), UiStrings.DSJ(), 110, false),
            new ColumnSpec(UiStrings.aWE(), UiStrings.hrn(), 120, true),
            new ColumnSpec(UiStrings.aWf(), UiStrings.hQW(), 140, true),
            new ColumnSpec(UiStrings.aWi(), UiStrings.EJN(), 90, true)
        };
        /// <summary>
        /// Columns used when the snapshot is an audit trail. Only the last column is star-sized, so
        /// it takes whatever width the fixed columns leave. `ApplyColumns`, `ExportAsync` and
        /// `WriteXlsx` all choose between this array and `RecordColumns` through
        /// `LogSnapshot.IsAudit`.
        /// </summary>
        private static readonly ColumnSpec[] AuditColumns =
        {
            new ColumnSpec(UiStrings.NW(), UiStrings.NoHeader(), 50, true),
            new ColumnSpec(UiStrings.aWd(), UiStrings.hQs(), 128, true),
            new ColumnSpec(UiStrings.aWe(), UiStrings.ib(), 240, false),
            new ColumnSpec(UiStrings.tr(), UiStrings.aXN(), 140, false),
            new ColumnSpec(UiStrings.hRH(), UiStrings.fsO(), 150, false),
            new ColumnSpec(UiStrings.hRh(), UiStrings.hQV(), 120, false),
            new ColumnSpec(UiStrings.hRI(), UiStrings.DSJ(), 110, false),
            new ColumnSpec(UiStrings.aWF(), UiStrings.cle(), 320, false, star: true)
        };

        /// <summary>
        /// WinForms owner window passed to every message box, question, save dialog and export
        /// dialog this control opens, so they appear over the hosting form.
        /// </summary>
        private readonly System.Windows.Forms.IWin32Window _owner;
        /// <summary>
        /// Permission record for this screen. `CanApprove` gates dismiss and restore, and
        /// `CanExport` gates export. A null record is treated as having neither right in both the
        /// handlers and `UpdateActionAvailability`.
        /// </summary>
        private readonly PermissionRecord _permission;
        /// <summary>
        /// True only when the constructor received a non-blank `listCtx`. `EmptyMessage` then uses
        /// a trace-specific text when the loaded query still carries a trace code.
        /// </summary>
        private readonly bool _openedByTrace;
        /// <summary>
        /// Record texts fetched by `LoadDetailAsync`, keyed by record reference. The cache is
        /// emptied on every new snapshot and whenever it reaches 256 entries, so it never outlives
        /// the rows it describes.
        /// </summary>
        private readonly Dictionary<long, SystemLogRecordText> _detailCache = new Dictionary<long, SystemLogRecordText>();
        /// <summary>
        /// Debounce for the details pane. Every selection change stops and restarts it, so only the
        /// selection still current when it fires reaches `RefreshDetails`.
        /// </summary>
        private readonly DispatcherTimer _detailTimer;
        /// <summary>
        /// The header style and both cell styles are built once in the constructor and shared by
        /// every column that `ApplyColumns` creates on each load.
        /// </summary>
        private readonly Style _headerStyle;
        private readonly Style _textCellStyle;
        private readonly Style _ltrCellStyle;
        /// <summary>
        /// Stays true until `Initialize` runs. While it is set, the combo and date assignments made
        /// in the constructor neither start a load nor mark filters dirty.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Remembers the previous view kind, so `UpdateViewHint` can clear the forced errors level
        /// only when the user actually leaves the Errors view.
        /// </summary>
        private SystemLogViewKind _lastViewKind = SystemLogViewKind.UserActions;
        /// <summary>
        /// The last successfully loaded result. The grid, details pane, export, dismiss, restore
        /// and status text all work on this snapshot, not on the current filter controls, until a
        /// new load replaces it.
        /// </summary>
        private LogSnapshot _snapshot;
        /// <summary>
        /// Cancellation source of the load in progress, or null. The overlay's cancel button and
        /// `Shutdown` cancel through it, and `LoadCoreAsync` clears it only if it still points at
        /// its own source.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// The most recent background load task. The next load waits for it to finish before
        /// querying, so queries from this control run one after another.
        /// </summary>
        private Task _inflight;
        /// <summary>
        /// Set by `SetBusy` while a load or action is running. Refresh, load, actions and dirty
        /// marking all check it and do nothing while it is true.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set once by `Shutdown`. Every continuation after an await checks it and stops before
        /// touching controls or showing messages.
        /// </summary>
        private bool _shutdown;
        /// <summary>
        /// True when filter controls were changed after the current snapshot loaded. Only the
        /// status text reflects it; the grid keeps showing the snapshot until the user refreshes.
        /// </summary>
        private bool _filtersDirty;
        /// <summary>
        /// Set by `SetDatesSilently` while it writes both pickers, so `OnDateEdited` can tell
        /// programmatic date changes from manual edits.
        /// </summary>
        private bool _applyingPeriod;
        /// <summary>
        /// Ensures only the first detail-fetch failure per snapshot shows a report to the user.
        /// Later failures are logged silently until `ApplyLoadedSnapshot` resets the flag.
        /// </summary>
        private bool _detailFailureReported;
        /// <summary>
        /// Both flags are recomputed from the grid selection by `UpdateSelectionState`. They enable
        /// dismiss when any active row is selected, and restore when any dismissed row is selected.
        /// </summary>
        private bool _selectionHasActive;
        private bool _selectionHasDismissed;
        /// <summary>
        /// Incremented on every snapshot and every details refresh. A background detail fetch binds
        /// its result only if the generation it captured is still current, so stale fetches never
        /// overwrite newer details.
        /// </summary>
        private int _detailGeneration;

        private FilterFlowPanel _filterPanel;
        private ComboBox _view;
        private ComboBox _level;
        private ComboBox _severity;
        private ComboBox _category;
        private ComboBox _retention;
        private DatePicker _from;
        private DatePicker _to;
        private ReportPeriodChips _periods;
        private ReportLookupPicker _user;
        private TextBox _trace;
        private TextBox _search;
        private TextBox _details;
        private TextBox _technical;
        private Expander _technicalExpander;
        private CheckBox _onlyActive;
        private ReportFilterField _dateField;
        private ReportFilterField _userField;
        private System.Windows.Controls.Button _refresh;
        private System.Windows.Controls.Button _dismiss;
        private System.Windows.Controls.Button _restore;
        private System.Windows.Controls.Button _cleanup;
        private System.Windows.Controls.Button _export;
        private System.Windows.Controls.Button _copyDetails;
        private System.Windows.Controls.Button _copyTrace;
        private TextBlock _status;
        private TextBlock _detailsTitle;
        private TextBlock _copyNote;
        private TextBlock _emptyText;
        private Border _emptyState;
        private DataGrid _grid;
        private ReportBusyOverlay _overlay;

        /// <summary>
        /// The order is significant. The styles must exist before `BuildContent`, because
        /// `ApplyColumns` uses them. The controls must exist before dates and trace filters are
        /// written into them. All of this happens while `_initializing` is true, so none of it
        /// triggers a load.
        /// </summary>
        public SystemLogViewer(System.Windows.Forms.IWin32Window owner, string listCtx = null)
        {
            _owner = owner;
            // Looks up the permission record for this screen's key once; the constructor never
            // refreshes it.
            _permission = PermissionService.For(UiStrings.aIK());

            // Created before `BuildContent` because `BuildContentArea` calls `ApplyColumns`, which
            // assigns these styles to every column.
            _headerStyle = FormKit.HeaderTextStyle();
            _textCellStyle = CreateCellStyle(false);
            _ltrCellStyle = CreateCellStyle(true);

            // The whole control lays out right-to-left. The trace box, the technical text and
            // LTR-flagged grid cells override this locally.
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            // Background priority lets pending input and layout run first. With 140 ms, holding an
            // arrow key through the grid restarts the timer on each step and loads details only
            // once the selection settles.
            _detailTimer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                           {Interval = System.TimeSpan.FromMilliseconds(140)};
            _detailTimer.Tick += (s, e) =>
            {
                // Stopped before `RefreshDetails`, so each restart produces exactly one tick.
                _detailTimer.Stop();
                RefreshDetails();
            };

            // Builds the filter bar, status bar and content area, and assigns every control field
            // that the later constructor steps write to.
            Content = BuildContent();

            PreviewKeyDown += OnPreviewKeyDown;

            // Default range: the last seven days up to today. It is written silently so
            // `OnDateEdited` does not switch the period chip or mark filters dirty.
            SetDatesSilently(DateTime.Today.AddDays(-7), DateTime.Today);
            // Selects the same period key that `OnDateEdited` chooses on manual edits and that
            // `OnPeriodChanged` ignores, so the chip matches the explicit dates just set.
            _periods.Select(UiStrings.HDs());
            // A trace context widens the search so the traced record is found. The view change
            // raises `OnViewChanged`, but `_initializing` keeps that from loading; only
            // `UpdateViewHint` runs.
            if (!string.IsNullOrWhiteSpace(listCtx))
            {
                // فتح مرتبط برقم تتبّع → عرض الكل بنطاق شهر كامل حتى لا تختفي السجلات الأقدم.
                _openedByTrace = true;
                _trace.Text = listCtx.Trim();
                // Third entry of `Views`, which is the All kind in the array order.
                _view.SelectedIndex = 2; // الكل
                _level.SelectedIndex = 0; // الكل
                _onlyActive.IsChecked = false;
                // Replaces the seven-day default with a range starting one month back, again
                // without counting as a manual edit.
                SetDatesSilently(DateTime.Today.AddMonths(-1), DateTime.Today);
            }
            // Applies the enable and disable rules for whatever view ended up selected. This
            // matters after the trace path changed it.
            UpdateViewHint();
            // No snapshot exists yet, so this disables dismiss, restore and export and sets their
            // explanatory tooltips.
            UpdateActionAvailability();
            SetStatus(_openedByTrace ? UiStrings.hqR() : UiStrings.hqq(), CellTone.Neutral);
        }

        /// <summary>
        /// Must be called once after construction. It clears `_initializing`, starts the user list
        /// load without waiting for it, and awaits the first refresh. Because this is async void,
        /// any exception is caught and reported here, after clearing the busy state.
        /// </summary>
        public async void Initialize()
        {
            try
            {
                _initializing = false;
                // Not awaited: the user list loads alongside the first log query and handles its
                // own failures inside `LoadUserOptionsAsync`.
                LoadUserOptionsAsync();
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                // After `Shutdown` the control may already be detached, so nothing is reset or
                // reported.
                if (_shutdown) return;
                ResetBusyState();
                MelroliaUiGuard.Report(ex, MessageTexts.zr(), UiStrings.aIK(), MessageTexts.zS(), MelroliaErrorCategory.Ui,
                                    MelroliaErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Marks the control as shut down and cancels a running load without waiting for it.
        /// Background work may still finish, but every continuation checks `_shutdown` and leaves
        /// the UI alone.
        /// </summary>
        public void Shutdown()
        {
            _shutdown = true;
            _detailTimer.Stop();
            CancellationTokenSource cts = _loadCts;
            // Cancelling completes the infinite delay that `LoadCoreAsync` races against the
            // query, so that method returns at once. The query itself keeps running on the thread
            // pool until it ends.
            if (cts != null && !cts.IsCancellationRequested) cts.Cancel();
        }

        // ================================================================ بناء الواجهة
        private UIElement BuildContent()
        {
            // Three rows: the filter bar and status bar size to content, and the grid area takes
            // the rest but never shrinks below 160 pixels.
            Grid page = new Grid {Margin = new Thickness(12)};
            page.RowDefinitions.Add(new RowDefinition {Height = System.Windows.GridLength.Auto});
            page.RowDefinitions.Add(new RowDefinition {Height = System.Windows.GridLength.Auto});
            page.RowDefinitions.Add(new RowDefinition {Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinHeight = 160});
            page.Children.Add(BuildFilterbar());
            System.Windows.UIElement statusBar = BuildStatusBar();
            Grid.SetRow(statusBar, 1);
            page.Children.Add(statusBar);
            System.Windows.UIElement content = BuildContentArea();
            Grid.SetRow(content, 2);
            page.Children.Add(content);
            return page;
        }

        /// <summary>
        /// Each filter control sits in a `ReportFilterField` inside a `FilterFlowPanel`, with a
        /// growth weight and a minimum width. The view combo and the period chips reload
        /// immediately. Every other filter only marks the snapshot dirty until the user refreshes.
        /// </summary>
        private UIElement BuildFilterbar()
        {
            _filterPanel = new FilterFlowPanel();

            _view = ReportControlFactory.CreateComboBox();
            foreach (ViewOption view in Views) _view.Items.Add(view);
            _view.SelectedIndex = 0;
            // Unlike the other filters, changing the view reloads at once through
            // `ReloadForViewAsync`, after `UpdateViewHint` has adjusted the level combo.
            _view.SelectionChanged += OnViewChanged;
            SetAccessibleName(_view, UiStrings.hqQ());
            AddFilterField(UiStrings.hqQ(), _view, 1.3, 210);

            _level = ReportControlFactory.CreateComboBox();
            foreach (string level in Levels) _level.Items.Add(level);
            _level.SelectedIndex = 0;
            // Level changes only mark filters dirty. `TryBuildFilter` reads the selected index at
            // the next refresh.
            _level.SelectionChanged += OnFilterChangedFromEvent;
            SetAccessibleName(_level, UiStrings.GRg());
            AddFilterField(UiStrings.GRg(), _level, 0.8, 120);

            // The field is kept so `TryBuildFilter` and the date handlers can show or clear a
            // range error hint under the pickers.
            _dateField = AddFilterField(UiStrings.buU(), DateRange(), 1.4, 250);
            _periods = new ReportPeriodChips(UiStrings.hqr());
            // Chip selection resolves to a date range and refreshes immediately; see
            // `OnPeriodChanged`.
            _periods.Changed += OnPeriodChanged;
            AddFilterField(UiStrings.hqS(), _periods, 2.0, 330);

            _user = new ReportLookupPicker(UiStrings.czv(), UiStrings.aXN());
            // Picking a user only marks filters dirty. A retry request reloads the user list
            // without touching the log.
            _user.Changed += MarkFiltersDirty;
            _user.RetryRequested += OnUserRetryRequested;
            // The field is kept so `LoadUserOptionsAsync` can attach empty-list or failure hints
            // to it.
            _userField = AddFilterField(UiStrings.aXN(), _user, 1.0, 150);

            _category = CreateChoiceCombo(Categories, UiStrings.aXP());
            AddFilterField(UiStrings.aXP(), _category, 0.9, 130);

            _severity = CreateChoiceCombo(Severities, UiStrings.hQt());
            AddFilterField(UiStrings.hQt(), _severity, 0.7, 110);

            // The trace code box is left-to-right. Like every text filter, it marks filters dirty
            // on typing and refreshes on Enter.
            _trace = CreateTextBox(true, UiStrings.hqs(), UiStrings.hqT());
            AddFilterField(UiStrings.hqs(), _trace, 1.0, 140);

            _search = CreateTextBox(false, UiStrings.hqt(), UiStrings.hqU());
            AddFilterField(UiStrings.cvp(), _search, 1.4, 150);

            // Checked by default, which makes `TryBuildFilter` exclude dismissed records unless
            // the level filter asks for level 4 or the view is the audit trail.
            _onlyActive = new CheckBox
                          {
                              Content = UiStrings.hqn(),
                              IsChecked = true,
                              Foreground = ReportBrushes.Text,
                              VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                              VerticalAlignment = System.Windows.VerticalAlignment.Center,
                              ToolTip = UiStrings.hqu()
                          };
            _onlyActive.Checked += OnFilterChangedFromEvent;
            _onlyActive.Unchecked += OnFilterChangedFromEvent;
            Border onlyActiveHost = new Border
                                    {
                                        Height = 38,
                                        CornerRadius = new CornerRadius(9),
                                        BorderBrush = ReportBrushes.Line,
                                        BorderThickness = new Thickness(1),
                                        Background = ReportBrushes.HeaderBackground,
                                        Padding = new Thickness(10, 0, 10, 0),
                                        Child = _onlyActive
                                    };
            // Wrapped in a bordered host of the same height as the text boxes, so the checkbox
            // lines up with the other filter fields.
            AddFilterField(UiStrings.FieldSeparator(), onlyActiveHost, 0.6, 150);

            _refresh = FormKit.ActionButton(UiStrings.HX(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 0);
            _refresh.Margin = new Thickness(0);
            _refresh.ToolTip = UiStrings.hqV();
            // Goes through `TrackedAction`, so an exception thrown by the refresh is reported and
            // the busy state reset instead of escaping an event handler.
            _refresh.Click += (s, e) => TrackedAction(RefreshAsync, UiStrings.hRC(), UiStrings.hRc());
            // A near-zero weight keeps the refresh button at its 104-pixel minimum while the other
            // fields absorb the extra width.
            AddFilterField(UiStrings.FieldSeparator(), _refresh, 0.01, 104);

            return new Border
                          {
                              Background = ReportBrushes.Surface,
                              BorderBrush = ReportBrushes.Line,
                              BorderThickness = new Thickness(1),
                              CornerRadius = new CornerRadius(12),
                              Padding = new Thickness(14, 10, 14, 12),
                              SnapsToDevicePixels = true,
                              Child = _filterPanel
                          };
        }

        /// <summary>
        /// Builds a three-column grid: from-picker, separator label, to-picker. The pickers split
        /// the width equally. Both raise `OnDateChanged`, which treats the change as a manual edit
        /// unless `_applyingPeriod` is set.
        /// </summary>
        private UIElement DateRange()
        {
            Grid panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            panel.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            panel.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

            _from = ReportControlFactory.CreateDatePicker();
            _to = ReportControlFactory.CreateDatePicker();
            _from.ToolTip = UiStrings.hqv();
            _to.ToolTip = UiStrings.hqW();
            SetAccessibleName(_from, UiStrings.cUF());
            SetAccessibleName(_to, UiStrings.cZJ());
            _from.SelectedDateChanged += OnDateChanged;
            _to.SelectedDateChanged += OnDateChanged;
            panel.Children.Add(_from);

            TextBlock label = new TextBlock
                              {
                                  Text = UiStrings.gy(),
                                  Foreground = ReportBrushes.Muted,
                                  FontSize = 11.5,
                                  Margin = new Thickness(6, 0, 6, 0),
                                  VerticalAlignment = System.Windows.VerticalAlignment.Center
                              };
            Grid.SetColumn(label, 1);
            panel.Children.Add(label);

            Grid.SetColumn(_to, 2);
            panel.Children.Add(_to);
            return panel;
        }

        /// <summary>
        /// The status text takes the remaining width and wraps to at most 40 pixels high. The
        /// action buttons and retention combo sit in an auto-sized column to its right.
        /// </summary>
        private UIElement BuildStatusBar()
        {
            Grid bar = new Grid {Margin = new Thickness(0, 8, 0, 8)};
            bar.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            bar.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});

            _status = new TextBlock
                      {
                          FontSize = 12.4,
                          Foreground = ReportBrushes.Muted,
                          TextAlignment = System.Windows.TextAlignment.Left,
                          TextWrapping = System.Windows.TextWrapping.Wrap,
                          TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                          MaxHeight = 40,
                          VerticalAlignment = System.Windows.VerticalAlignment.Center,
                          Margin = new Thickness(2, 0, 10, 0)
                      };
            bar.Children.Add(_status);

            StackPanel actions = new StackPanel {Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center};
            _dismiss = FormKit.OutlineActionButton(UiStrings.hqK(), 118, false);
            // Dismiss and restore share `ChangeDismissedAsync`; the boolean picks which database
            // call runs and which wording the result note uses.
            _dismiss.Click += (s, e) => TrackedAction(() => ChangeDismissedAsync(true), UiStrings.hrO(), UiStrings.hro());
            _restore = FormKit.OutlineActionButton(UiStrings.hql(), 92, false);
            _restore.Click += (s, e) => TrackedAction(() => ChangeDismissedAsync(false), UiStrings.hrO(), UiStrings.hro());
            _retention = ReportControlFactory.CreateComboBox();
            _retention.Width = 118;
            _retention.Margin = new Thickness(10, 0, 4, 0);
            foreach (string caption in RetentionCaptions) _retention.Items.Add(caption);
            // The default retention choice; `CleanupOldAsync` reads the selection only when the
            // cleanup button is pressed.
            _retention.SelectedIndex = DefaultRetentionIndex;
            SetAccessibleName(_retention, UiStrings.hqw());
            _cleanup = FormKit.OutlineActionButton(UiStrings.hqP(), 136, true);
            _cleanup.Click += (s, e) => TrackedAction(CleanupOldAsync, UiStrings.hrP(), UiStrings.hrp());
            _export = FormKit.ActionButton(UiStrings.aLy(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 96);
            _export.Margin = new Thickness(10, 0, 0, 0);
            _export.Click += (s, e) => TrackedAction(ExportAsync, UiStrings.hQm(), UiStrings.hQN());
            // Disabled buttons still show their tooltips. `UpdateActionAvailability` sets these
            // tooltips to explain a missing permission or an audit view, so the user can see why a
            // button is off.
            foreach (System.Windows.Controls.Button button in new[] {_dismiss, _restore, _cleanup, _export})
                ToolTipService.SetShowOnDisabled(button, true);
            ToolTipService.SetShowOnDisabled(_retention, true);
            actions.Children.Add(_dismiss);
            actions.Children.Add(_restore);
            actions.Children.Add(_retention);
            actions.Children.Add(_cleanup);
            actions.Children.Add(_export);
            Grid.SetColumn(actions, 1);
            bar.Children.Add(actions);
            return bar;
        }

        private UIElement BuildContentArea()
        {
            // Grid area with two resizable sides, the grid (at least 380) and the details card
            // (340 default, 240–760), separated by an 8-pixel splitter column.
            Grid area = new Grid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star), MinWidth = 380},
                                new ColumnDefinition {Width = new GridLength(8)},
                                new ColumnDefinition {Width = new GridLength(340), MinWidth = 240, MaxWidth = 760}
                            }
                        };

            _grid = FormKit.MakeGrid();
            // Extended selection lets the user select many rows, which `ChangeDismissedAsync`
            // sends together.
            _grid.SelectionMode = DataGridSelectionMode.Extended;
            _grid.RowHeight = 32.0;
            _grid.EnableRowVirtualization = true;
            _grid.EnableColumnVirtualization = true;
            // Recycling virtualization keeps scrolling responsive when a load returns up to
            // `MaxRows` rows.
            VirtualizingPanel.SetIsVirtualizing(_grid, true);
            VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
            // Clears the factory's row backgrounds so the row style alone controls colour.
            // `AlternationCount` 2 gives rows an alternation index of 0 or 1, which the zebra
            // trigger reads.
            _grid.ClearValue(DataGrid.RowBackgroundProperty);
            _grid.ClearValue(DataGrid.AlternatingRowBackgroundProperty);
            _grid.AlternationCount = 2;
            _grid.RowStyle = BuildRowStyle();
            _grid.SelectionChanged += OnGridSelectionChanged;
            SetAccessibleName(_grid, UiStrings.eEJ());
            // Starts with the record columns. Every `ApplyLoadedSnapshot` rebuilds them to match
            // the loaded view.
            ApplyColumns(false);
            _emptyText = new TextBlock
                         {
                             FontSize = 13,
                             Foreground = ReportBrushes.Muted,
                             TextAlignment = System.Windows.TextAlignment.Center,
                             TextWrapping = System.Windows.TextWrapping.Wrap,
                             MaxWidth = 480
                         };
            // Placed over the grid in the same cell and not hit-test visible, so the message shows
            // on an empty result while clicks still reach the grid.
            _emptyState = new Border
            {
                Visibility = System.Windows.Visibility.Collapsed,
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(18),
                Child = _emptyText
            };
            Grid inner = new Grid();
            inner.Children.Add(_grid);
            inner.Children.Add(_emptyState);
            area.Children.Add(FormKit.Card(new Thickness(1), 10, inner));

            // Resizes the columns before and after it, trading width between the grid and the
            // details card.
            GridSplitter splitter = new GridSplitter
                                    {
                                        Width = 8,
                                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                                        ResizeDirection = System.Windows.Controls.GridResizeDirection.Columns,
                                        ResizeBehavior = System.Windows.Controls.GridResizeBehavior.PreviousAndNext,
                                        Background = System.Windows.Media.Brushes.Transparent,
                                        Focusable = false,
                                        ToolTip = UiStrings.fWo()
                                    };
            Grid.SetColumn(splitter, 1);
            area.Children.Add(splitter);

            UIElement details = BuildDetailsCard();
            Grid.SetColumn(details, 2);
            area.Children.Add(details);

            // Spans all three columns so a load or action covers both grid and details. Its cancel
            // request only has an effect during loads, when `_loadCts` is set.
            _overlay = new ReportBusyOverlay {Margin = new Thickness(1)};
            _overlay.CancelRequested += OnOverlayCancelRequested;
            Grid.SetColumnSpan(_overlay, 3);
            area.Children.Add(_overlay);
            return area;
        }

        /// <summary>
        /// Three rows: a title, a row of copy buttons with a result note, and the details host. In
        /// the host, the summary text box fills the space and the collapsible technical section
        /// sits underneath.
        /// </summary>
        private UIElement BuildDetailsCard()
        {
            Grid card = new Grid();
            card.RowDefinitions.Add(new RowDefinition {Height = System.Windows.GridLength.Auto});
            card.RowDefinitions.Add(new RowDefinition {Height = System.Windows.GridLength.Auto});
            card.RowDefinitions.Add(new RowDefinition {Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)});

            _detailsTitle = new TextBlock
                            {
                                Text = UiStrings.hqX(),
                                FontSize = 13,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = ReportBrushes.Text,
                                TextAlignment = System.Windows.TextAlignment.Left,
                                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                                Margin = new Thickness(12, 10, 12, 4)
                            };
            card.Children.Add(_detailsTitle);

            WrapPanel copyRow = new WrapPanel {Margin = new Thickness(8, 0, 8, 6)};
            _copyDetails = CreateSmallOutline(UiStrings.hqx(), UiStrings.hqY());
            // The copy includes the technical section when it has text; see
            // `CurrentDetailsForCopy`.
            _copyDetails.Click += (s, e) => CopyToClipboard(CurrentDetailsForCopy(), UiStrings.hrQ());
            _copyTrace = CreateSmallOutline(UiStrings.hqy(), UiStrings.hqZ());
            _copyTrace.Click += (s, e) => CopyToClipboard(CurrentTrace(), UiStrings.hrq());
            _copyNote = new TextBlock
                        {
                            FontSize = 11.5,
                            Foreground = ReportBrushes.Positive,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            Margin = new Thickness(6, 0, 6, 0)
                        };
            copyRow.Children.Add(_copyDetails);
            copyRow.Children.Add(_copyTrace);
            copyRow.Children.Add(_copyNote);
            Grid.SetRow(copyRow, 1);
            card.Children.Add(copyRow);

            // Read-only but with a visible caret, so the user can select and copy part of the text
            // with the keyboard.
            _details = new TextBox
                       {
                           IsReadOnly = true,
                           IsReadOnlyCaretVisible = true,
                           AcceptsReturn = true,
                           TextWrapping = System.Windows.TextWrapping.Wrap,
                           VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                           HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                           BorderThickness = new Thickness(0, 1, 0, 0),
                           BorderBrush = ReportBrushes.Line,
                           Background = System.Windows.Media.Brushes.White,
                           Padding = new Thickness(12, 8, 12, 10),
                           FontFamily = FormKit.UiFont(),
                           FontSize = 12.4,
                           TextAlignment = System.Windows.TextAlignment.Left
                       };
            SetAccessibleName(_details, UiStrings.hqz());

            // Left-to-right and limited to 260 pixels high, because the technical section holds
            // raw fields and long messages.
            _technical = new TextBox
                         {
                             IsReadOnly = true,
                             IsReadOnlyCaretVisible = true,
                             AcceptsReturn = true,
                             TextWrapping = System.Windows.TextWrapping.Wrap,
                             VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                             HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                             BorderThickness = new Thickness(0),
                             Background = System.Windows.Media.Brushes.White,
                             Padding = new Thickness(8, 4, 8, 6),
                             FontFamily = FormKit.UiFont(),
                             FontSize = 11.5,
                             MaxHeight = 260,
                             FlowDirection = System.Windows.FlowDirection.LeftToRight,
                             TextAlignment = System.Windows.TextAlignment.Left
                         };
            SetAccessibleName(_technical, UiStrings.hRA());
            // Starts collapsed and hidden. `SetTechnicalDetails` shows it only when there is
            // non-blank technical text.
            _technicalExpander = new Expander
                                 {
                                     Header = UiStrings.FKa(),
                                     IsExpanded = false,
                                     Margin = new Thickness(10, 4, 10, 8),
                                     Foreground = ReportBrushes.Muted,
                                     FontFamily = FormKit.UiFont(),
                                     FontSize = 12.0,
                                     Visibility = System.Windows.Visibility.Collapsed,
                                     Content = _technical
                                 };
            Grid detailsHost = new Grid();
            detailsHost.RowDefinitions.Add(new RowDefinition {Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)});
            detailsHost.RowDefinitions.Add(new RowDefinition {Height = System.Windows.GridLength.Auto});
            detailsHost.Children.Add(_details);
            Grid.SetRow(_technicalExpander, 1);
            detailsHost.Children.Add(_technicalExpander);
            Grid.SetRow(detailsHost, 2);
            card.Children.Add(detailsHost);

            return FormKit.Card(new Thickness(0), 10, card);
        }

        private Style BuildRowStyle()
        {
            // Every row starts white. Triggers added later take precedence in WPF, so the warn and
            // error tone backgrounds override the zebra colour. The muted tone changes only the
            // text colour, so a muted row keeps its zebra background.
            Style style = new Style(typeof(DataGridRow))
                          {Setters = {new Setter(System.Windows.Controls.Control.BackgroundProperty, System.Windows.Media.Brushes.White)}};
            Trigger zebra = new Trigger {Property = ItemsControl.AlternationIndexProperty, Value = 1};
            zebra.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, ReportBrushes.AlternateRow));
            style.Triggers.Add(zebra);
            style.Triggers.Add(MakeToneTrigger(UiStrings.hRa(), System.Windows.Controls.Control.BackgroundProperty, WarnRowBrush));
            style.Triggers.Add(MakeToneTrigger(UiStrings.gFj(), System.Windows.Controls.Control.BackgroundProperty, ErrorRowBrush));
            style.Triggers.Add(MakeToneTrigger(UiStrings.hRB(), System.Windows.Controls.Control.ForegroundProperty, ReportBrushes.Muted));
            return style;
        }

        private static DataTrigger MakeToneTrigger(string tone, System.Windows.DependencyProperty property, System.Windows.Media.Brush brush)
        {
            // Matches when the row's tone field, bound by the path from `UiStrings.hRb()`, equals
            // the given tone string written by `PrepareRows`. An empty tone matches none of the
            // triggers.
            return new DataTrigger
                   {
                       Binding = new System.Windows.Data.Binding(UiStrings.hRb()),
                       Value = tone,
                       Setters = {new Setter(property, brush)}
                   };
        }

        /// <summary>
        /// Cell text is trimmed with an ellipsis and padded. LTR cells flip to left-to-right and
        /// centre their text; the others keep left alignment.
        /// </summary>
        private static Style CreateCellStyle(bool ltr)
        {
            Style style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(8, 0, 8, 0)));
            if (ltr)
            {
                style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, System.Windows.FlowDirection.LeftToRight));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center));
            }
            else style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Left));
            return style;
        }

        /// <summary>
        /// Rebuilt on every load because record and audit snapshots show different column sets.
        /// Each column is read-only, bound one-way, and sorted by its `SortField`.
        /// </summary>
        private void ApplyColumns(bool audit)
        {
            _grid.Columns.Clear();
            foreach (ColumnSpec column in audit ? AuditColumns : RecordColumns)
            {
                // The binding path is the column field placed between two fixed `UiStrings`
                // fragments. It is one-way because the grid never edits the data.
                System.Windows.Data.Binding binding = new System.Windows.Data.Binding(UiStrings.Li() + column.Field + UiStrings.KB()) {Mode = System.Windows.Data.BindingMode.OneWay};
                // Only the time column gets a display format, with invariant culture so the format
                // does not depend on the user's locale.
                if (column.Field == UiStrings.aWd()) // عمود الوقت — صيغة العرض
                {
                    binding.StringFormat = UiStrings.acx();
                    binding.ConverterCulture = Inv;
                }
                _grid.Columns.Add(new DataGridTextColumn
                                  {
                                      Header = column.Caption,
                                      Binding = binding,
                                      Width = column.Star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(column.Width),
                                      MinWidth = column.Star ? 240 : 40,
                                      ElementStyle = column.Ltr ? _ltrCellStyle : _textCellStyle,
                                      HeaderStyle = _headerStyle,
                                      IsReadOnly = true,
                                      SortMemberPath = column.SortField
                                  });
            }
        }

        // ================================================================ عناصر مساعدة
        private static ChoiceItem Choice(string value, Func<string, string> caption)
        {
            // Keeps the raw value for the query and applies the translator once to build the
            // caption shown in the combo, subtitle and export header.
            return new ChoiceItem(value, caption(value));
        }

        private ReportFilterField AddFilterField(string caption, System.Windows.UIElement control, double weight, double minWidth)
        {
            // Weight and minimum width are attached properties that `FilterFlowPanel` reads when
            // distributing the row width among fields.
            ReportFilterField field = new ReportFilterField(caption, control);
            FilterFlowPanel.SetWeight(field, weight);
            FilterFlowPanel.SetMinItemWidth(field, minWidth);
            _filterPanel.Children.Add(field);
            return field;
        }

        private ComboBox CreateChoiceCombo(IEnumerable<ChoiceItem> options, string accessibleName)
        {
            // The first option is selected, which for both choice arrays is the null-valued "no
            // filter" entry.
            ComboBox combo = ReportControlFactory.CreateComboBox();
            foreach (ChoiceItem option in options) combo.Items.Add(option);
            combo.SelectedIndex = 0;
            combo.SelectionChanged += OnFilterChangedFromEvent;
            SetAccessibleName(combo, accessibleName);
            return combo;
        }

        private TextBox CreateTextBox(bool ltr, string accessibleName, string tooltip)
        {
            // Text boxes match the 38-pixel height of the other filter fields. Typing marks
            // filters dirty, and Enter refreshes through `OnTextKeyDown`.
            TextBox box = new TextBox
                          {
                              Height = 38,
                              Padding = new Thickness(10, 0, 10, 0),
                              VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                              BorderBrush = ReportBrushes.Line,
                              Background = ReportBrushes.Surface,
                              FontFamily = ReportGlyphs.UiFont,
                              TextAlignment = System.Windows.TextAlignment.Left,
                              ToolTip = tooltip
                          };
            if (ltr) box.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            box.TextChanged += OnFilterChangedFromTyping;
            box.KeyDown += OnTextKeyDown;
            SetAccessibleName(box, accessibleName);
            return box;
        }

        private static System.Windows.Controls.Button CreateSmallOutline(string text, string tooltip)
        {
            System.Windows.Controls.Button button = FormKit.OutlineActionButton(text, 0, false);
            button.Height = 30;
            button.FontSize = 12.0;
            button.Padding = new Thickness(10, 0, 10, 0);
            button.Margin = new Thickness(4, 0, 4, 0);
            button.ToolTip = tooltip;
            return button;
        }

        private static void SetAccessibleName(UIElement control, string name)
        {
            // A null name becomes empty, so the automation property is always set to a string.
            AutomationProperties.SetName(control, name ?? string.Empty);
        }

        private ViewOption SelectedView()
        {
            // Falls back to the first view when nothing is selected, so callers never receive
            // null.
            return _view.SelectedItem as ViewOption ?? Views[0];
        }

        // ================================================================ إعداد الفلاتر حسب العرض
        private void UpdateViewHint()
        {
            // Example: moving from Errors (level index 3) to All resets the level to index 0.
            // Moving to UserActions also clears index 4. The audit view forces index 0 and
            // disables level, severity, category, trace and only-active.
            ViewOption view = SelectedView();
            SystemLogViewKind kind = view.Kind;
            bool audit = kind == SystemLogViewKind.AuditTrail;
            if (audit) _level.SelectedIndex = 0;
            else if (kind == SystemLogViewKind.Errors) _level.SelectedIndex = LevelErrorIndex;
            else
            {
                // Index 3 was forced by the Errors view. It is cleared only when leaving that
                // view, so a level the user chose in another view is kept.
                if (_lastViewKind == SystemLogViewKind.Errors && _level.SelectedIndex == LevelErrorIndex)
                    _level.SelectedIndex = 0;
                // In the UserActions view, index 3 or 4 would make `TryBuildFilter` switch the
                // query kind to Errors or All. Resetting to index 0 keeps the chosen view in
                // effect.
                if (kind == SystemLogViewKind.UserActions && (_level.SelectedIndex == LevelErrorIndex
                    || _level.SelectedIndex == LevelDismissedIndex)) _level.SelectedIndex = 0;
            }
            // In the Errors view the level is fixed at the errors index, so the combo is disabled
            // there as well as in the audit view.
            _level.IsEnabled = !audit && !(kind == SystemLogViewKind.Errors);
            _severity.IsEnabled = !audit;
            _category.IsEnabled = !audit;
            _trace.IsEnabled = !audit;
            _onlyActive.IsEnabled = !audit;
            _view.ToolTip = view.Hint;
            // Saved after the rules above so the next call can compare against this view.
            _lastViewKind = kind;
        }

        private void OnViewChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Delegated to an async void method that handles its own exceptions, because a
            // selection-changed handler cannot await.
            ReloadForViewAsync();
        }

        private async void ReloadForViewAsync()
        {
            try
            {
                // Runs even during construction, so the enabling rules match the view the
                // constructor chose. The load is skipped until `Initialize` has run.
                UpdateViewHint();
                if (_initializing || _shutdown) return;
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                if (_shutdown) return;
                ResetBusyState();
                MelroliaUiGuard.Report(ex, MessageTexts.zx(), UiStrings.aIK(), UiStrings.hRc(), MelroliaErrorCategory.Ui,
                                    MelroliaErrorSeverity.Error);
            }
        }

        // ================================================================ التحميل (غير متزامن، إلغاء، عدّاد)
        private async Task RefreshAsync()
        {
            // Ignored while busy, shut down or initializing, so F5, Enter and the refresh button
            // cannot start overlapping loads.
            if (_busy || _shutdown || _initializing) return;
            LoadRequest request;
            string error;
            // An inverted date range stops the load, shows the error as a warning status, and
            // leaves the current snapshot in the grid.
            if (!TryBuildFilter(out request, out error))
            {
                SetStatus(error, CellTone.Warning);
                return;
            }
            await LoadCoreAsync(request, null);
        }

        /// <summary>
        /// Re-runs the current snapshot's query, ignoring filter edits made since. Dismiss, restore
        /// and cleanup use it so the grid keeps showing the same result set. With no snapshot, it
        /// falls back to a normal refresh.
        /// </summary>
        private Task ReloadSnapshotAsync(string statusPrefix, long? reselectRef)
        {
            LogSnapshot snapshot = _snapshot;
            if (snapshot == null) return RefreshAsync();
            return LoadCoreAsync(new LoadRequest
                                 {
                                     Query = snapshot.Query,
                                     ViewCaption = snapshot.ViewCaption,
                                     SubTitle = snapshot.SubTitle,
                                     StatusPrefix = statusPrefix,
                                     FromSnapshot = true
                                 }, reselectRef);
        }

        /// <summary>
        /// Runs the query and row preparation on the thread pool and races them against a
        /// cancellable infinite delay. It then installs the result as the new snapshot, or reports
        /// cancellation or failure while keeping the previous snapshot.
        /// </summary>
        private async Task LoadCoreAsync(LoadRequest request, long? reselectRef)
        {
            if (_busy || _shutdown || request == null) return;
            // A fresh source for each load, published in `_loadCts` so the overlay's cancel button
            // and `Shutdown` can reach it.
            CancellationTokenSource cts = new CancellationTokenSource();
            _loadCts = cts;
            CancellationToken token = cts.Token;
            SystemLogQuery query = request.Query;
            bool audit = query.ViewKind == SystemLogViewKind.AuditTrail;
            // Waits on the previous load task before querying. `WhenAny` completes whether that
            // task succeeded, faulted or was abandoned, so the chain never throws here.
            Task previous = _inflight;
            Task<SystemLogResult> workItem = Task.Run(async () =>
            {
                if (previous != null)
                    await Task.WhenAny(previous).ConfigureAwait(false);
                // Cancellation is checked only once, before the query. After `Data_Get_Log`
                // starts, cancelling just stops the UI from waiting.
                token.ThrowIfCancellationRequested();
                SystemLogResult loadedLog = new SystemRecord().Data_Get_Log(query);
                // Row preparation runs on the worker thread while the table is not yet bound to
                // the grid, keeping the UI thread free for up to `MaxRows` rows.
                PrepareRows(loadedLog.Rows, audit);
                return loadedLog;
            });
            _inflight = workItem;
            SetBusy(true);
            // The load overlay is shown as cancellable, unlike the overlay from `BeginBusy`.
            _overlay.Show(MessageTexts.zY(), true);
            try
            {
                // A delay of -1 never ends by itself. It completes only when the token is
                // cancelled, which lets `WhenAny` return as soon as the user or `Shutdown`
                // cancels.
                Task delay = Task.Delay(-1, token);
                Task completed = await Task.WhenAny(workItem, delay);
                // Cancelled first: the abandoned work is handed to `ObserveLoadFault` so a later
                // exception gets logged. The status reports the cancellation and the previous
                // snapshot stays in the grid.
                if (!ReferenceEquals(completed, workItem))
                {
                    ObserveLoadFault(workItem);
                    if (!_shutdown) SetStatus(LoadCancelledStatus(), CellTone.Warning);
                    return;
                }
                // Awaited again to get the result or rethrow its exception into the handlers
                // below.
                SystemLogResult result = await workItem;
                if (!_shutdown)
                {
                    // The snapshot records the query actually run, the prepared table, the result
                    // flags, the captions and the load time, so later reloads and exports can
                    // reproduce the same view.
                    ApplyLoadedSnapshot(new LogSnapshot
                                        {
                                            Query = query,
                                            Table = result.Rows,
                                            Truncated = result.Truncated,
                                            HasLongText = result.HasLongText,
                                            ViewCaption = request.ViewCaption,
                                            SubTitle = request.SubTitle,
                                            LoadedAt = DateTime.Now
                                        }, reselectRef, request.StatusPrefix,
                                        request.FromSnapshot && _filtersDirty);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                if (!_shutdown) SetStatus(LoadCancelledStatus(), CellTone.Warning);
            }
            catch (Exception ex)
            {
                // A failure keeps the previous snapshot visible and shows the empty-state error
                // only when there is nothing loaded to fall back on.
                if (_shutdown) return;
                SetStatus(LoadFailedStatus(), CellTone.Danger);
                if (_snapshot == null) EmptyState(MessageTexts.zy(), true);
                MelroliaUiGuard.Report(ex, MessageTexts.zB(), UiStrings.aIK(), UiStrings.hRc(), MelroliaErrorCategory.Ui,
                                    MelroliaErrorSeverity.Error);
            }
            finally
            {
                // Clears the shared source only if no newer load has replaced it.
                if (ReferenceEquals(_loadCts, cts)) _loadCts = null;
                // Cancelling before disposing ends the infinite delay task, so it does not stay
                // pending after this load.
                if (!cts.IsCancellationRequested) cts.Cancel();
                cts.Dispose();
                // After shutdown, the overlay and busy state are left alone because the control is
                // being torn down.
                if (!_shutdown)
                {
                    _overlay.Hide();
                    SetBusy(false);
                }
            }
        }

        private static void ObserveLoadFault(Task task)
        {
            // Attaches a continuation that runs only if the abandoned task faults. It logs the
            // base exception as a warning, skipping user cancellations, so the exception is
            // observed and not lost.
            task.ContinueWith(t =>
            {
                Exception error = t.Exception != null ? t.Exception.GetBaseException() : null;
                if (error == null || MelroliaErrorHandling.IsUserCancellation(error)) return;
                MelroliaErrorHandling.TryLogException(error, MelroliaErrorCategory.Database, MessageTexts.zC(), UiStrings.aIK(),
                                                   null, MessageTexts.zc(), null, null, null, MelroliaErrorSeverity.Warning);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private static void PrepareRows(DataTable table, bool audit)
        {
            // Called on a worker thread with a table that may lack display columns. It adds any
            // missing ones, then fills the row number, level text, tone and translated labels for
            // every row. For example, the third row with level 2 and a severity outside the two
            // error values gets number 3, the level-2 caption and the warn tone.
            if (table == null) return;
            // The numbering, level-text and tone columns are added only if the query did not
            // return them, so the method works with any result shape.
            if (!table.Columns.Contains(UiStrings.NW())) table.Columns.Add(UiStrings.NW(), typeof(int));
            if (!table.Columns.Contains(UiStrings.hRG())) table.Columns.Add(UiStrings.hRG(), typeof(string));
            if (!table.Columns.Contains(UiStrings.hRg())) table.Columns.Add(UiStrings.hRg(), typeof(string));
            foreach (string name in new[] {UiStrings.hRH(), UiStrings.hRh(), UiStrings.hRI(), UiStrings.hRi(), UiStrings.hRJ()})
                if (!table.Columns.Contains(name)) table.Columns.Add(name, typeof(string));
            // The operation column is made writable and unlimited in length, because translated
            // action text may be written back into it below.
            DataColumn operationColumn = table.Columns.Contains(UiStrings.aWe()) ? table.Columns[UiStrings.aWe()] : null;
            if (operationColumn != null)
            {
                operationColumn.ReadOnly = false;
                operationColumn.MaxLength = -1;
            }
            // Suspends notifications and constraint checks during the bulk writes. `EndLoadData`
            // in `finally` restores them even if a row throws.
            table.BeginLoadData();
            try
            {
                int rowNo = 0;
                foreach (DataRow row in table.Rows)
                {
                    rowNo++;
                    int level = ToInt(row, UiStrings.aWg());
                    row[UiStrings.NW()] = rowNo;
                    row[UiStrings.hRG()] = LevelText(level);
                    // Audit rows get an empty tone, so none of the colour triggers match and they
                    // keep the plain zebra look.
                    row[UiStrings.hRg()] = audit ? string.Empty : ToneFor(level, Text(row, UiStrings.aWt()));
                    bool hasTrace = HasTrace(row);
                    // Rows with a trace leave the action name empty, and their document-number
                    // extraction also skips the details field.
                    row[UiStrings.hRH()] = hasTrace ? string.Empty : LabelTranslator.TranslateAction(Text(row, UiStrings.aJe()));
                    row[UiStrings.hRh()] = LabelTranslator.TranslateEntity(Text(row, UiStrings.aWH()));
                    row[UiStrings.hRI()] = LabelTranslator.ExtractDocumentNumber(Text(row, UiStrings.aWH()), Text(row, UiStrings.aWh()),
                                                                                 hasTrace ? string.Empty : Text(row, UiStrings.aWF()));
                    row[UiStrings.hRi()] = LabelTranslator.TranslateCategory(Text(row, UiStrings.aWs()));
                    row[UiStrings.hRJ()] = LabelTranslator.TranslateSeverity(Text(row, UiStrings.aWt()));
                    // The raw operation text is replaced only when it holds no Arabic text and
                    // equals the raw action field ignoring case. Descriptive operation texts stay
                    // as written.
                    if (operationColumn != null && !audit && !hasTrace)
                    {
                        string operation = Text(row, UiStrings.aWe()).Trim();
                        if (operation.Length > 0 && !LabelTranslator.ContainsArabicText(operation)
                            && string.Equals(operation, Text(row, UiStrings.aJe()).Trim(), StringComparison.OrdinalIgnoreCase))
                            row[operationColumn] = LabelTranslator.TranslateAction(operation);
                    }
                }
            }
            finally
            {
                table.EndLoadData();
            }
            // Marks every row as unchanged, so the values written above do not count as pending
            // edits.
            table.AcceptChanges();
        }

        private static bool HasTrace(DataRow row)
        {
            // A row counts as traced when either of the two trace fields holds non-blank text.
            return Text(row, UiStrings.aWq()).Trim().Length > 0 || Text(row, UiStrings.aWr()).Trim().Length > 0;
        }

        private static string LevelText(int level)
        {
            // Levels 1–4 have their own captions. Any other value, including the 0 that `ToInt`
            // returns for missing or unparsable data, gets the default caption.
            switch (level)
            {
                case 1: return UiStrings.chY();
                case 2: return UiStrings.KA();
                case 3: return UiStrings.ak();
                case 4: return UiStrings.hQO();
                default: return UiStrings.Pt();
            }
        }

        private static string ToneFor(int level, string severity)
        {
            // Level 4 is checked first, so a dismissed row is muted even if its severity would
            // otherwise mark it as an error. For example, level 4 with an error severity gives the
            // muted tone.
            if (level == 4) return UiStrings.hRB();
            // Severity is trimmed and upper-cased before comparison, so case and surrounding
            // spaces do not affect the result.
            string normalized = (severity ?? string.Empty).Trim().ToUpperInvariant();
            if (level == 3 || normalized == UiStrings.ub() || normalized == UiStrings.hRj()) return UiStrings.gFj();
            if (level == 2) return UiStrings.hRa();
            return string.Empty;
        }

        private bool TryBuildFilter(out LoadRequest state, out string error)
        {
            // Reads the filter controls into a `LoadRequest` with a query and a subtitle. It
            // returns false only for a from-date after the to-date; for example, from the 10th to
            // the 5th shows the range hint and loads nothing.
            state = null;
            error = null;
            // Both dates are cut to the day, so a time component from a picker cannot make a
            // same-day range look inverted.
            DateTime? fromDate = _from.SelectedDate.HasValue ? _from.SelectedDate.Value.Date : (DateTime?)null;
            DateTime? toDate = _to.SelectedDate.HasValue ? _to.SelectedDate.Value.Date : (DateTime?)null;
            if (fromDate.HasValue && toDate.HasValue && fromDate.Value > toDate.Value)
            {
                error = UiStrings.hRd();
                _dateField.SetHint(UiStrings.hRE(), CellTone.Danger, error);
                return false;
            }
            // Clears any earlier range hint once the range is valid.
            _dateField.SetHint(null, CellTone.Neutral, null);
            ViewOption view = SelectedView();
            SystemLogViewKind kind = view.Kind;
            bool audit = kind == SystemLogViewKind.AuditTrail;
            short? level = null;
            string levelCaption = null;
            // Level indices map differently by kind. Index 1 and 2 pass levels 1 and 2. Index 3
            // switches the kind to Errors without a level. Index 4 requests level 4 and widens the
            // kind to All. Audit and Errors views ignore the combo.
            if (!audit && kind != SystemLogViewKind.Errors)
            {
                switch (_level.SelectedIndex)
                {
                    case 1: level = 1; break;
                    case 2: level = 2; break;
                    case LevelErrorIndex: kind = SystemLogViewKind.Errors; break;
                    case LevelDismissedIndex:
                        level = 4;
                        kind = SystemLogViewKind.All;
                        break;
                }
                // Index 0 and out-of-range selections add no level part to the subtitle.
                if (_level.SelectedIndex > 0 && _level.SelectedIndex < Levels.Length)
                    levelCaption = Levels[_level.SelectedIndex];
            }
            // Asking for level 4 turns off dismissed-record exclusion, since those are the records
            // requested. Audit queries never exclude them.
            bool excludeDismissed = !audit && level != 4 && _onlyActive.IsChecked == true;
            string searchText = NormalizeOrNull(_search.Text);
            // Trace, category and severity are dropped for the audit trail, matching the controls
            // that `UpdateViewHint` disables there.
            string traceText = audit ? null : NormalizeOrNull(_trace.Text);
            ChoiceItem category = audit ? null : _category.SelectedItem as ChoiceItem;
            ChoiceItem severity = audit ? null : _severity.SelectedItem as ChoiceItem;
            // A failed user lookup applies no user filter. Id 0 also means no user, so only
            // positive ids reach the query.
            ReportLookupItem selectedUser = _user.IsFailed ? null : _user.SelectedItem;
            int userId = selectedUser != null ? selectedUser.Id : 0;
            SystemLogQuery query = new SystemLogQuery
                                   {
                                       ViewKind = kind,
                                       From = fromDate,
                                       To = toDate,
                                       Level = level,
                                       ExcludeDismissed = excludeDismissed,
                                       Text = searchText,
                                       TraceCode = traceText,
                                       Category = category == null ? null : category.Value,
                                       Severity = severity == null ? null : severity.Value,
                                       UserId = userId > 0 ? (int?) userId : null,
                                       IncludeLongText = false,
                                       MaxRows = MaxRows
                                   };
            // The subtitle lists the view and then each active filter in a fixed order. It appears
            // in the status line, the empty-result message and exported file headers.
            List<string> parts = new List<string> {UiStrings.hQn() + view.Caption};
            if (levelCaption != null) parts.Add(UiStrings.hRe() + levelCaption);
            if (excludeDismissed) parts.Add(UiStrings.hRF());
            if (query.Category != null) parts.Add(UiStrings.Ln() + category.Caption);
            if (query.Severity != null) parts.Add(UiStrings.hRf() + severity.Caption);
            if (userId > 0) parts.Add(UiStrings.bJF() + selectedUser.Name);
            if (traceText != null) parts.Add(UiStrings.oU() + traceText);
            if (searchText != null) parts.Add(UiStrings.cWK() + searchText);
            state = new LoadRequest {Query = query, ViewCaption = view.Caption, SubTitle = string.Join(UiStrings.LB(), parts)};
            return true;
        }

        private static string NormalizeOrNull(string text)
        {
            // Blank or whitespace-only input becomes null, so an empty search box applies no text
            // filter; other input is trimmed.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        private string LoadCancelledStatus()
        {
            // Without a snapshot the message says nothing was loaded. With one, it adds the time
            // that snapshot was loaded, since that data is still shown.
            return _snapshot == null
                       ? UiStrings.hrK()
                       : UiStrings.hrk() + _snapshot.LoadedAt.ToString(UiStrings.ecX(), Inv) + UiStrings.El();
        }

        private string LoadFailedStatus()
        {
            // Same structure as the cancelled status, using the failure wording.
            return _snapshot == null
                       ? UiStrings.hrL()
                       : UiStrings.hrl() + _snapshot.LoadedAt.ToString(UiStrings.ecX(), Inv) + UiStrings.hrM();
        }

        // ================================================================ عرض النتيجة والتفاصيل
        private void ApplyLoadedSnapshot(LogSnapshot snapshot, long? reselectRef, string statusPrefix,
                                         bool filtersChanged)
        {
            // A new snapshot empties the detail cache, re-arms the first-failure report, and bumps
            // the generation so pending detail fetches for old rows are dropped.
            _snapshot = snapshot;
            _filtersDirty = filtersChanged;
            _detailCache.Clear();
            _detailFailureReported = false;
            _detailGeneration++;
            // The source is detached before the columns are rebuilt, so no binding from the new
            // columns runs against the old rows.
            _grid.ItemsSource = null;
            ApplyColumns(snapshot.IsAudit);
            DataView view = snapshot.Table.DefaultView;
            _grid.ItemsSource = view;
            // Reselects the row with the remembered reference if it is still present; otherwise
            // selects the first row and scrolls it into view.
            if (view.Count > 0)
            {
                DataRowView select = reselectRef.HasValue ? FindView(view, reselectRef.Value) : null;
                _grid.SelectedItem = select ?? view[0];
                _grid.ScrollIntoView(_grid.SelectedItem);
            }
            // Shows the empty-result message only when the view has no rows, and hides it
            // otherwise.
            EmptyState(view.Count == 0 ? EmptyMessage(snapshot) : null, false);
            // Status tone depends on the case. Pending filter edits give Info with the dirty note.
            // Otherwise a truncated result gives Warning, an action result note gives Success, and
            // a plain refresh gives Neutral.
            if (filtersChanged)
                SetStatus((statusPrefix ?? string.Empty) + StatusText(snapshot) + UiStrings.hRD(), CellTone.Info);
            else
                SetStatus((statusPrefix ?? string.Empty) + StatusText(snapshot),
                          snapshot.Truncated ? CellTone.Warning
                              : !string.IsNullOrEmpty(statusPrefix) ? CellTone.Success : CellTone.Neutral);
            // Recomputes the selection flags and restarts the details timer for the row just
            // selected.
            UpdateSelectionState();
        }

        private static DataRowView FindView(DataView view, long refId)
        {
            // Linear scan by reference. A row whose reference cannot be parsed reads as 0 and
            // cannot match a real reference.
            for (int i = 0; i < view.Count; i++)
                if (ToLong(view[i].Row, UiStrings.aWc()) == refId) return view[i];
            return null;
        }

        private void OnOverlayCancelRequested()
        {
            // Only loads set `_loadCts`. During dismiss, restore, cleanup or export the source is
            // null and the request does nothing.
            CancellationTokenSource cts = _loadCts;
            if (cts != null && !cts.IsCancellationRequested) cts.Cancel();
        }

        private void OnGridSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Every selection change, including the one made by `ApplyLoadedSnapshot`, goes
            // through `UpdateSelectionState`.
            UpdateSelectionState();
        }

        private void UpdateSelectionState()
        {
            LogSnapshot snapshot = _snapshot;
            bool hasActive = false;
            bool hasDismissed = false;
            if (snapshot != null && !snapshot.IsAudit)
            {
                // Rows from an older table are skipped. A level-4 row sets the dismissed flag and
                // any other level sets the active flag. The scan stops as soon as both are set.
                foreach (object item in _grid.SelectedItems)
                {
                    DataRowView view = item as DataRowView;
                    if (view == null || !ReferenceEquals(view.Row.Table, snapshot.Table)) continue;
                    if (ToInt(view.Row, UiStrings.aWg()) == 4) hasDismissed = true;
                    else hasActive = true;
                    if (hasActive && hasDismissed) break;
                }
            }
            _selectionHasActive = hasActive;
            _selectionHasDismissed = hasDismissed;
            // Any earlier "copied" note no longer applies to the new selection.
            _copyNote.Text = string.Empty;
            UpdateActionAvailability();
            // Stopping before starting restarts the full interval, so details load only after
            // selection changes stop for 140 ms.
            _detailTimer.Stop();
            _detailTimer.Start();
        }

        private DataRow SelectedRecordRow()
        {
            LogSnapshot snapshot = _snapshot;
            DataRowView view = _grid.SelectedItem as DataRowView;
            // Returns a row only if the current item belongs to the current snapshot's table, so
            // actions never act on rows left from an earlier load.
            if (snapshot == null || view == null || !ReferenceEquals(view.Row.Table, snapshot.Table)) return null;
            return view.Row;
        }

        private void RefreshDetails()
        {
            if (_shutdown) return;
            // Taking a new generation makes every detail fetch started for an earlier selection
            // stale.
            int generation = ++_detailGeneration;
            LogSnapshot snapshot = _snapshot;
            DataRow row = SelectedRecordRow();
            // Without a snapshot, the pane is blank. With a snapshot but no valid selection, it
            // shows a prompt. The technical section is hidden in both cases.
            if (snapshot == null || row == null)
            {
                _detailsTitle.Text = UiStrings.hqX();
                _details.Text = snapshot == null ? string.Empty : UiStrings.hRK();
                SetTechnicalDetails(null);
                UpdateActionAvailability();
                return;
            }
            int selected = _grid.SelectedItems.Count;
            // With several rows selected, the title shows the count, but the details always
            // describe the current item.
            _detailsTitle.Text = selected > 1 ? UiStrings.hRk() + selected.ToString(Inv) + UiStrings.hRL() : UiStrings.hqX();
            // When the query returned long text, the row already holds every field needed, so
            // details are formatted directly without a fetch.
            if (snapshot.HasLongText)
            {
                BindDetails(row, snapshot, null, null);
                UpdateActionAvailability();
                return;
            }
            long reference = ToLong(row, UiStrings.aWc());
            SystemLogRecordText cached;
            // A cached text for this reference is bound directly, avoiding another database call
            // when the user returns to a row.
            if (_detailCache.TryGetValue(reference, out cached))
            {
                BindDetails(row, snapshot, cached, null);
                UpdateActionAvailability();
                return;
            }
            // Shows the row's own fields plus a loading message right away, then starts the
            // background fetch for the full text.
            BindDetails(row, snapshot, null, UiStrings.hRl());
            UpdateActionAvailability();
            LoadDetailAsync(reference, row, snapshot, generation);
        }

        private async void LoadDetailAsync(long recordRef, DataRow row, LogSnapshot snap, int generation)
        {
            try
            {
                // The fetch runs on the thread pool. If the snapshot changed meanwhile, the result
                // is dropped. If only the selection changed, the text is still cached for later
                // but not shown.
                SystemLogRecordText fetched = await Task.Run(() => new SystemRecord().Data_Get_RecordText(recordRef));
                if (_shutdown || !ReferenceEquals(snap, _snapshot)) return;
                // The whole cache is emptied once it reaches 256 entries. There is no per-entry
                // eviction.
                if (_detailCache.Count >= 256) _detailCache.Clear();
                _detailCache[recordRef] = fetched;
                if (generation != _detailGeneration) return; // اختيار جديد — انسحب القارئ
                BindDetails(row, snap, fetched, null);
                UpdateActionAvailability();
            }
            catch (Exception ex)
            {
                if (_shutdown) return;
                // The failure text replaces the loading message only if this fetch still matches
                // the current selection and snapshot.
                if (generation == _detailGeneration && ReferenceEquals(snap, _snapshot))
                    BindDetails(row, snap, null, MessageTexts.zQ());
                // The first failure per snapshot shows a report to the user. Later ones are only
                // logged, so moving through rows during an outage does not produce a stream of
                // dialogs.
                if (!_detailFailureReported)
                {
                    _detailFailureReported = true;
                    MelroliaUiGuard.Report(ex, MessageTexts.zq(), UiStrings.aIK(), MessageTexts.zR(),
                                        MelroliaErrorCategory.Database, MelroliaErrorSeverity.Error);
                }
                else MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, MessageTexts.zq(), UiStrings.aIK(),
                                                        null, MessageTexts.zR(), null, null, null,
                                                        MelroliaErrorSeverity.Error);
            }
        }

        private void BindDetails(DataRow row, LogSnapshot snapshot, SystemLogRecordText text, string fallbackMessage)
        {
            _details.Text = FormatDetails(row, snapshot, text, fallbackMessage);
            // While a loading or failure message is shown, the technical section is hidden, since
            // its content would be incomplete.
            SetTechnicalDetails(string.IsNullOrEmpty(fallbackMessage) ? ExtractTechnical(row, snapshot, text) : null);
        }

        private void SetTechnicalDetails(string details)
        {
            // Whitespace-only text counts as empty and hides the expander; the section is shown
            // only when it has real content.
            bool visible = !string.IsNullOrWhiteSpace(details);
            _technical.Text = visible ? details : string.Empty;
            _technicalExpander.Visibility = visible
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        private string CurrentDetailsForCopy()
        {
            // With no technical text, the copy is just the summary. Otherwise a blank line and a
            // heading separate the technical part.
            string summary = _details.Text ?? string.Empty;
            string technical = _technical != null ? _technical.Text ?? string.Empty : string.Empty;
            if (technical.Trim().Length == 0) return summary;
            return summary + Environment.NewLine + Environment.NewLine + UiStrings.hRM()
                   + Environment.NewLine + technical;
        }

        private static string FormatDetails(DataRow row, LogSnapshot snapshot, SystemLogRecordText text, string fallbackMessage)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            string timeText = TimeText(row, UiStrings.pb());
            if (snapshot.IsAudit)
            {
                builder.AppendLine(UiStrings.DmW() + Text(row, UiStrings.aWe()));
                builder.AppendLine(UiStrings.hRm() + timeText);
                builder.AppendLine(UiStrings.bJF() + Text(row, UiStrings.tr()));
                AppendSourceLines(builder, row);
                // When either side of a change is present, both sides are shown, with a fixed
                // marker standing in for the blank one.
                string oldValue = Text(row, UiStrings.bFF()).Trim();
                string newValue = Text(row, UiStrings.cWx()).Trim();
                if (oldValue.Length > 0 || newValue.Length > 0)
                    builder.AppendLine(UiStrings.bEe() + (oldValue.Length > 0 ? oldValue : UiStrings.EmptyMarker())
                                       + UiStrings.hRN() + (newValue.Length > 0 ? newValue : UiStrings.EmptyMarker()));
                builder.AppendLine();
                builder.AppendLine(UiStrings.gie());
                builder.Append(Text(row, UiStrings.aWF()));
                return builder.ToString();
            }
            bool hasTrace = HasTrace(row);
            builder.AppendLine(UiStrings.DmW() + Text(row, UiStrings.aWe()));
            builder.AppendLine(UiStrings.hRm() + timeText + UiStrings.hRn() + Text(row, UiStrings.hRG()));
            builder.AppendLine(UiStrings.bJF() + Text(row, UiStrings.tr()));
            builder.AppendLine(UiStrings.hRO() + Text(row, UiStrings.aWG())
                               + UiStrings.hqc() + Text(row, UiStrings.aWI())
                               + UiStrings.hRo() + Text(row, UiStrings.aWf()));
            builder.AppendLine(UiStrings.hRP() + Text(row, UiStrings.aWE())
                               + UiStrings.hRp() + Text(row, UiStrings.aWi()));
            AppendSourceLines(builder, row);
            // Traced records get a block with the trace code, the combined trace text, the
            // translated category and severity, and the form title when one is known.
            if (hasTrace)
            {
                builder.AppendLine();
                builder.AppendLine(UiStrings.hRQ() + Text(row, UiStrings.aWq()));
                builder.AppendLine(UiStrings.oU() + TraceText(row));
                builder.AppendLine(UiStrings.Ln() + Text(row, UiStrings.hRi())
                                   + UiStrings.hqG() + Text(row, UiStrings.hRJ()));
                string formTitle = FormTitle(Text(row, UiStrings.aWx()));
                if (formTitle.Length > 0)
                    builder.AppendLine(UiStrings.hRq() + formTitle);
            }
            // A loading or failure message ends the text before the record's own messages, which
            // are not available yet.
            if (!string.IsNullOrEmpty(fallbackMessage))
            {
                builder.AppendLine();
                builder.Append(fallbackMessage);
                return builder.ToString();
            }
            // A fetch that found no stored text ends with the not-found notice instead of
            // messages.
            if (text != null && !text.Found)
            {
                builder.AppendLine();
                builder.Append(UiStrings.hRR());
                return builder.ToString();
            }
            // Fetched text takes priority. Without it, the row's own columns are used, which hold
            // the values when the query included long text.
            string userMessage = text != null ? text.UserMessage : Text(row, UiStrings.aWu());
            string suggestedFix = text != null ? text.SuggestedFix : Text(row, UiStrings.aWw());
            string supplementary = text != null ? text.Details : Text(row, UiStrings.aWF());
            if (!string.IsNullOrWhiteSpace(userMessage))
                builder.AppendLine(UiStrings.hRr() + userMessage);
            if (!string.IsNullOrWhiteSpace(suggestedFix))
                builder.AppendLine(UiStrings.hRS() + suggestedFix);
            // Traced records omit supplementary details here, because `ExtractTechnical` puts them
            // in the technical section.
            if (!hasTrace && !string.IsNullOrWhiteSpace(supplementary))
            {
                builder.AppendLine();
                builder.AppendLine(UiStrings.gie());
                builder.Append(supplementary);
            }
            return builder.ToString();
        }

        private static void AppendSourceLines(System.Text.StringBuilder builder, DataRow row)
        {
            // Joins the source name, entity and reference, each with its own caption, into one
            // line, adding the separator only between present parts. For example, a row with no
            // name but an entity and a reference produces entity, separator, reference. If all
            // three are blank, no line is written.
            string name = Text(row, UiStrings.hRH()).Trim();
            string entity = Text(row, UiStrings.hRh()).Trim();
            string reference = Text(row, UiStrings.hRI()).Trim();
            if (name.Length == 0 && entity.Length == 0 && reference.Length == 0) return;
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            if (name.Length > 0) line.Append(UiStrings.hRs()).Append(name);
            if (entity.Length > 0)
                line.Append(line.Length > 0 ? UiStrings.gyj() : string.Empty).Append(UiStrings.hRT()).Append(entity);
            if (reference.Length > 0)
                line.Append(line.Length > 0 ? UiStrings.gyj() : string.Empty).Append(UiStrings.hRt()).Append(reference);
            builder.AppendLine(line.ToString());
        }

        // الاسم العربي المعتمد للشاشة من فهرس النماذج؛ إن تعذّر يُترك فارغاً.
        private static string FormTitle(string formName)
        {
            // A blank form name gives an empty title, so the caller adds no line.
            string normalized = (formName ?? string.Empty).Trim();
            if (normalized.Length == 0) return string.Empty;
            PermissionCatalogEntry entry;
            // A catalogue title is used only when it contains Arabic text; other titles give an
            // empty result.
            if (AppFormsCatalog.TryGet(normalized, out entry) && entry != null && LabelTranslator.ContainsArabicText(entry.Title))
                return entry.Title.Trim();
            return string.Empty;
        }

        private static string ExtractTechnical(DataRow row, LogSnapshot snapshot, SystemLogRecordText text)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            Add(builder, UiStrings.hRU(), Text(row, UiStrings.aJe()));
            Add(builder, UiStrings.hRu(), Text(row, UiStrings.aWH()));
            Add(builder, UiStrings.hRV(), Text(row, UiStrings.aWh()));
            if (snapshot.IsAudit)
            {
                Add(builder, UiStrings.hRv(), Text(row, UiStrings.gC()));
                Add(builder, UiStrings.hRW(), Text(row, UiStrings.adK()));
                return builder.ToString().TrimEnd();
            }
            Add(builder, UiStrings.hRw(), Text(row, UiStrings.aWr()));
            Add(builder, UiStrings.hRX(), Text(row, UiStrings.aWs()));
            Add(builder, UiStrings.hRx(), Text(row, UiStrings.aWt()));
            Add(builder, UiStrings.aLV(), Text(row, UiStrings.aWx()));
            Add(builder, UiStrings.hQY(), Text(row, UiStrings.aWy()));
            Add(builder, UiStrings.hQy(), Text(row, UiStrings.aWz()));
            // A not-found fetch ends the technical section after the raw fields, with no message
            // text.
            if (text != null && !text.Found) return builder.ToString().TrimEnd();
            // Traced records show their supplementary details here rather than in the summary,
            // preferring fetched text over the row's column.
            if (HasTrace(row))
            {
                string supplementary = text != null ? text.Details : Text(row, UiStrings.aWF());
                if (!string.IsNullOrWhiteSpace(supplementary))
                {
                    builder.AppendLine();
                    builder.AppendLine(UiStrings.hRY());
                    builder.AppendLine(supplementary);
                }
            }
            // Fetched technical text wins. Otherwise the row column is used, which is filled only
            // when the query returned long text.
            string technicalMessage = text != null ? text.TechnicalMessage : Text(row, UiStrings.aWv());
            if (!string.IsNullOrWhiteSpace(technicalMessage))
            {
                builder.AppendLine();
                builder.AppendLine(UiStrings.hRy());
                builder.Append(technicalMessage);
            }
            return builder.ToString().TrimEnd();
        }

        private static void Add(System.Text.StringBuilder builder, string caption, string value)
        {
            // Blank values add no line at all, so sections without data stay short.
            if (!string.IsNullOrWhiteSpace(value))
                builder.AppendLine(caption + UiStrings.KC() + value.Trim());
        }

        private static string TraceText(DataRow row)
        {
            string traceCode = Text(row, UiStrings.aWq()).Trim();
            string traceId = Text(row, UiStrings.aWr()).Trim();
            // With both values the result is code, separator, id. With one, that one is returned,
            // and with neither, an empty string, which disables the copy-trace button.
            if (traceCode.Length > 0 && traceId.Length > 0) return traceCode + UiStrings.Lu() + traceId;
            return traceId.Length <= 0 ? traceCode : traceId;
        }

        private string CurrentTrace()
        {
            LogSnapshot snapshot = _snapshot;
            DataRow row = SelectedRecordRow();
            // Audit records and a missing selection yield an empty trace, which also keeps the
            // copy-trace button disabled.
            return snapshot != null && row != null && !snapshot.IsAudit ? TraceText(row) : string.Empty;
        }

        private void CopyToClipboard(string text, string successMessage)
        {
            // Nothing is copied without text or a valid selected row.
            if (string.IsNullOrEmpty(text) || SelectedRecordRow() == null) return;
            try
            {
                // Uses the WinForms overload that keeps the data after the application exits and
                // retries 5 times, 100 ms apart, if the clipboard is held by another process.
                System.Windows.Forms.Clipboard.SetDataObject(text, true, 5, 100);
                _copyNote.Text = successMessage;
            }
            catch (Exception ex) // النسخ مجرد وظيفة خدمة
            {
                _copyNote.Text = string.Empty;
                MelroliaUiGuard.Report(ex, UiStrings.hRZ(), UiStrings.aIK(), UiStrings.hRz(), MelroliaErrorCategory.Ui,
                                    MelroliaErrorSeverity.Error);
            }
        }

        // ================================================================ تغيير حالة التنبيه
        private async Task ChangeDismissedAsync(bool dismiss)
        {
            // The snapshot is captured once, so the reference list and the reload below refer to
            // the same result set even if a refresh happens during the await.
            LogSnapshot snap = _snapshot;
            // Audit snapshots have no dismissable records, so the call does nothing there.
            if (_busy || _shutdown || snap == null || snap.IsAudit) return;
            // The permission is checked again here even though the buttons are disabled without
            // it, because the method can be reached only through those buttons but must not rely
            // on that.
            if (_permission == null || !_permission.CanApprove)
            {
                MelroliaMsg.Warning(_owner, UiStrings.hrC(), UiStrings.GW());
                return;
            }
            // Collects the distinct, nonzero references of selected rows from the current table.
            // Rows whose reference fails to parse read as 0 and are dropped.
            List<long> refs = _grid.SelectedItems.OfType<DataRowView>()
                                   .Where(v => ReferenceEquals(v.Row.Table, snap.Table))
                                   .Select(v => ToLong(v.Row, UiStrings.aWc()))
                                   .Where(r => r != 0).Distinct().ToList();
            if (refs.Count == 0)
            {
                MelroliaMsg.Warning(_owner, MessageTexts.ZT(), UiStrings.aL());
                return;
            }
            DataRow currentRow = SelectedRecordRow();
            // Remembers the current row, so the reload can select it again.
            long? reselect = currentRow != null ? ToLong(currentRow, UiStrings.aWc()) : (long?) null;
            BeginBusy(dismiss ? MessageTexts.zF() : MessageTexts.ze());
            int updated;
            try
            {
                // The database call runs on the thread pool and returns how many records it
                // changed.
                updated = await Task.Run(()
                                             => dismiss ? new SystemRecord().SetDismissed(refs)
                                                 : new SystemRecord().RestoreDismissed(refs));
            }
            catch (Exception ex)
            {
                // The busy state ends before reporting, so the error dialog does not appear over a
                // locked screen.
                EndBusy();
                if (!_shutdown)
                    MelroliaUiGuard.Report(ex, UiStrings.hrO(), UiStrings.aIK(), MessageTexts.zf(), MelroliaErrorCategory.Ui,
                                        MelroliaErrorSeverity.Error);
                return;
            }
            EndBusy();
            if (_shutdown) return;
            string note = dismiss
                              ? MessageTexts.zH() + CountText(updated) + MessageTexts.zh()
                              : MessageTexts.zG() + CountText(updated) + MessageTexts.zg();
            // A partial result adds the requested count to the note. For example, 5 selected and 3
            // changed gives a note with 3 and a suffix naming 5.
            if (updated < refs.Count)
                note += UiStrings.Egh() + CountText(refs.Count) + MessageTexts.zI()
                        + (dismiss ? MessageTexts.zJ() : MessageTexts.zi()) + UiStrings.EU();
            // Reloads the snapshot's own query, so the user sees the same result set with updated
            // states and the result note in the status line.
            await ReloadSnapshotAsync(note + UiStrings.azQ(), reselect);
        }

        // ================================================================ التنظيف والتصدير
        private async Task CleanupOldAsync()
        {
            LogSnapshot snap = _snapshot;
            // Cleanup does not need a snapshot. It is blocked only while an audit trail is shown
            // or another operation runs.
            if (_busy || _shutdown || (snap != null && snap.IsAudit)) return;
            if (!SystemRecord.CanCleanSystemLog)
            {
                MelroliaMsg.Warning(_owner, UiStrings.hrd(), UiStrings.GW());
                return;
            }
            // The index is clamped into `RetentionDays`. For example, an index of -1 becomes 0 and
            // selects 5 days.
            int index = Math.Max(0, Math.Min(RetentionDays.Length - 1, _retention.SelectedIndex));
            int days = RetentionDays[index];
            // The cutoff is measured from today's midnight. For example, 30 days gives the date 30
            // days before today, and older records are counted and deleted.
            DateTime cutoff = DateTime.Now.Date.AddDays(-days);
            string cutoffText = cutoff.ToString(UiStrings.gv(), Inv);
            // معاينة العدد ثم تأكيد وسبب مكتوب قبل الحذف.
            BeginBusy(MessageTexts.zj() + cutoffText + UiStrings.bhW());
            int countedOlder;
            try
            {
                // The count runs first so the user confirms a known number. A count of zero ends
                // the operation with an information message.
                countedOlder = await Task.Run(() => new SystemRecord().CountOlderThan(cutoff));
            }
            catch (Exception ex)
            {
                EndBusy();
                if (!_shutdown)
                    MelroliaUiGuard.Report(ex, MessageTexts.Zu(), UiStrings.aIK(), MessageTexts.zK(),
                                        MelroliaErrorCategory.Database, MelroliaErrorSeverity.Error);
                return;
            }
            EndBusy();
            if (_shutdown) return;
            if (countedOlder <= 0)
            {
                MelroliaMsg.Info(_owner, MessageTexts.ZW(), MessageTexts.Zw());
                return;
            }
            // Deletion needs a Yes answer and then a non-blank reason. Cancelling or leaving the
            // reason empty stops before anything is deleted.
            string question = MessageTexts.zk() + CountText(countedOlder) + MessageTexts.zL() + cutoffText + MessageTexts.zl();
            if (RalveDor.MessageBox.Show(_owner, question, MessageTexts.Zx(), System.Windows.Forms.MessageBoxButtons.YesNo,
                                         System.Windows.Forms.MessageBoxIcon.Exclamation)
                != System.Windows.Forms.DialogResult.Yes) return;
            string reason = MelroliaDialogs.Ask(_owner, MessageTexts.ZY(), MessageTexts.zM(), null, UiStrings.al());
            if (string.IsNullOrWhiteSpace(reason)) return;
            long? reselect = null;
            DataRow currentRow = SelectedRecordRow();
            // The current row is remembered only for a record snapshot, so the reload can reselect
            // it if it survived the deletion.
            if (currentRow != null && snap != null && !snap.IsAudit)
                reselect = ToLong(currentRow, UiStrings.aWc());
            BeginBusy(MessageTexts.zm() + cutoffText + UiStrings.bhW());
            int deleted;
            try
            {
                // The delete and its log entry run on the thread pool through `DeleteExpired`.
                deleted = await Task.Run(() => DeleteExpired(cutoff, reason, days));
            }
            catch (Exception ex)
            {
                EndBusy();
                if (_shutdown) return;
                MelroliaUiGuard.Report(ex, UiStrings.hrP(), UiStrings.aIK(), MessageTexts.zN(), MelroliaErrorCategory.Database,
                                    MelroliaErrorSeverity.Error);
                // Even after a failed delete, the snapshot is reloaded without a result note, so
                // the grid is re-read from the database.
                await ReloadSnapshotAsync(null, reselect);
                return;
            }
            EndBusy();
            if (_shutdown) return;
            // The reload shows the deleted count in the status line. The information box follows
            // only if the control is still alive.
            await ReloadSnapshotAsync(UiStrings.fJl() + CountText(deleted) + MessageTexts.zD() + cutoffText + UiStrings.azQ(), reselect);
            if (!_shutdown)
                MelroliaMsg.Info(_owner, UiStrings.Llc() + CountText(deleted) + MessageTexts.zn(), UiStrings.cZD());
        }

        private static int DeleteExpired(DateTime cutoff, string reason, int days)
        {
            // Deletes records older than the cutoff with the given reason, passing 1000 as the
            // third argument. A log action is written only when something was deleted, recording
            // the count, cutoff date and retention days.
            int deleted = new SystemRecord().DeleteOlderThan(cutoff, reason, 1000);
            if (deleted > 0)
                ClsMain.Instance.LogAction(UiStrings.cgC(),
                                           UiStrings.fJl() + deleted.ToString(Inv) + MessageTexts.zD()
                                           + cutoff.ToString(UiStrings.hy(), Inv) + MessageTexts.zd()
                                           + days.ToString(Inv) + MessageTexts.zE(),
                                           SystemRecord.RecordLevel.Warning, UiStrings.blj(), UiStrings.chB(),
                                           cutoff.ToString(UiStrings.hy(), Inv));
            return deleted;
        }

        private async Task ExportAsync()
        {
            LogSnapshot snap = _snapshot;
            // Export works on the loaded snapshot, not the current filters, and needs the export
            // permission.
            if (_busy || _shutdown || snap == null) return;
            if (_permission == null || !_permission.CanExport)
            {
                MelroliaMsg.Warning(_owner, UiStrings.BMG(), UiStrings.GW());
                return;
            }
            // Takes the rows in the grid's current order, including any sort the user applied, and
            // keeps only rows from the current table.
            DataRow[] rows = _grid.Items.OfType<DataRowView>()
                                  .Where(v => ReferenceEquals(v.Row.Table, snap.Table)).Select(v => v.Row).ToArray();
            if (rows.Length == 0)
            {
                MelroliaMsg.Warning(_owner, UiStrings.cZa(), UiStrings.aL());
                return;
            }
            ColumnSpec[] cols = snap.IsAudit ? AuditColumns : RecordColumns;
            // The dialog offers grid export formats. A cancelled choice ends the export with no
            // message.
            MelroliaPrintChoiceResult choice = MelroliaPrintChoiceDialog.AskExport(_owner, MelroliaPrintTemplate.Analytical,
                                                                              UiStrings.aIK(), UiStrings.aIk(),
                                                                              new MelroliaExportOptions
                                                                              {
                                                                                  Formats =
                                                                                      MelroliaExportFormats.Grid
                                                                              });
            if (choice.IsCancelled) return;
            // PDF export is handled by the shared export service, which runs its own file dialog,
            // so no success message is shown here.
            if (choice.Format == MelroliaExportFormat.Pdf)
            {
                new StandardGridPrintExportService().ExportToPdfWithDialog(_owner, ExportContext(snap),
                                                                           BuildExportTable(cols, rows),
                                                                           ExportColumns(cols),
                                                                           choice.TemplateAs<ReportTemplate>());
                return;
            }
            bool csv = choice.Format == MelroliaExportFormat.Csv;
            // CSV and XLSX each get their own filter and default file name; a cancelled save
            // dialog returns null and ends the export.
            string path = SaveFilePath(csv ? UiStrings.fGR() : UiStrings.eoY(),
                                       csv ? MessageTexts.zo() : MessageTexts.zO());
            if (path == null) return;
            if (csv)
            {
                // CSV is written on the UI thread from the same string table and column
                // definitions as the PDF path.
                StandardGridPrintExportService.WriteCsv(BuildExportTable(cols, rows), ExportColumns(cols), path,
                                                        ExportContext(snap));
            }
            else
            {
                // XLWorkbook و SaveAs يُشغّلان خارج خيط الواجهة حتى لا يُجمّدها الملف الكبير.
                BeginBusy(MessageTexts.zP() + CountText(rows.Length) + MessageTexts.zp());
                try
                {
                    // `EndBusy` runs in `finally`, so the overlay is removed even when writing
                    // fails. The exception then reaches `TrackedAction`, which reports it.
                    await Task.Run(() => WriteXlsx(path, cols, rows));
                }
                finally
                {
                    EndBusy();
                }
                if (_shutdown) return;
            }
            // Reached after a successful CSV or XLSX write.
            MelroliaMsg.Info(_owner, UiStrings.hQl(), UiStrings.cZD());
        }

        private static ReportContext ExportContext(LogSnapshot snap)
        {
            // Export headers take their subtitle and date range from the snapshot's query, so the
            // file describes the data actually exported.
            return new ReportContext
                   {
                       Code = UiStrings.aIK(),
                       Title = UiStrings.aIk(),
                       SubTitle = snap.SubTitle,
                       DateFrom = snap.Query.From,
                       DateTo = snap.Query.To,
                       PreferLandscape = true,
                       ShowCurrencyNote = false
                   };
        }

        private static List<GridColumnDefinition> ExportColumns(IEnumerable<ColumnSpec> columns)
        {
            // Maps each column to an export definition. The column named by `UiStrings.NW()`
            // becomes an integer column under `UiStrings.Dak()`; every other column is text. The
            // width weight is the pixel width over 90 with a floor of 0.45; for example, 260 gives
            // about 2.89 and 50 about 0.56.
            List<GridColumnDefinition> defs = new List<GridColumnDefinition>();
            foreach (ColumnSpec column in columns)
            {
                bool numeric = column.Field == UiStrings.NW();
                defs.Add(new GridColumnDefinition
                         {
                             FieldName = numeric ? UiStrings.Dak() : column.Field,
                             Caption = column.Caption,
                             DataType = numeric ? ColumnDataType.Integer : ColumnDataType.Text,
                             WidthWeight = Math.Max(0.45f, (float) (column.Width / 90.0)),
                             ZeroAsDash = false,
                             Visible = true,
                             Alignment = numeric || column.Ltr ? DevExpress.Utils.HorzAlignment.Center : DevExpress.Utils.HorzAlignment.Near
                         });
            }
            return defs;
        }

        private static DataTable BuildExportTable(IEnumerable<ColumnSpec> columns, IEnumerable<DataRow> rows)
        {
            // Leaves out the column named by `UiStrings.NW()` and copies every other column as a
            // string. The time column is re-formatted from the raw value, and all other fields go
            // through `Text`, so missing columns or nulls become empty strings.
            List<ColumnSpec> usable = columns.Where(c => c.Field != UiStrings.NW()).ToList();
            DataTable table = new DataTable(UiStrings.hrA());
            foreach (ColumnSpec column in usable) table.Columns.Add(column.Field, typeof(string));
            foreach (DataRow row in rows)
            {
                DataRow target = table.NewRow();
                foreach (ColumnSpec column in usable)
                    target[column.Field] = column.Field == UiStrings.aWd() ? TimeText(row, UiStrings.BDy()) : Text(row, column.Field);
                table.Rows.Add(target);
            }
            return table;
        }

        private static void WriteXlsx(string path, IList<ColumnSpec> columns, DataRow[] rows)
        {
            // Writes captions in row 1 and data from row 2, sheet right-to-left. Missing fields
            // and null cells are left blank. Dates keep a date format, integers stay numeric, and
            // everything else becomes invariant text.
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.Worksheets.Add(UiStrings.aIk());
                sheet.RightToLeft = true;
                for (int c = 0; c < columns.Count; c++)
                {
                    IXLCell header = sheet.Cell(1, c + 1);
                    header.Value = columns[c].Caption;
                    header.Style.Font.Bold = true;
                    header.Style.Fill.BackgroundColor = XLColor.FromArgb(241, 245, 249);
                }
                for (int r = 0; r < rows.Length; r++)
                {
                    DataRow row = rows[r];
                    for (int c = 0; c < columns.Count; c++)
                    {
                        string field = columns[c].Field;
                        if (!row.Table.Columns.Contains(field)) continue;
                        object value = row[field];
                        if (value == null || value == DBNull.Value) continue;
                        IXLCell cell = sheet.Cell(r + 2, c + 1);
                        if (value is DateTime)
                        {
                            cell.Value = (DateTime) value;
                            cell.Style.DateFormat.Format = UiStrings.hra();
                        }
                        else if (value is int) cell.Value = (int) value;
                        else cell.Value = Convert.ToString(value, Inv);
                    }
                }
                // Freezes the header row and puts an auto-filter over the header and all data
                // rows.
                sheet.SheetView.FreezeRows(1);
                sheet.Range(1, 1, rows.Length + 1, columns.Count).SetAutoFilter();
                for (int c = 0; c < columns.Count; c++)
                    sheet.Column(c + 1).Width = Math.Max(6, Math.Min(60, columns[c].Width / 6.5));
                workbook.SaveAs(path);
            }
        }

        private string SaveFilePath(string filter, string defaultName)
        {
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Filter = filter;
                dialog.FileName = defaultName;
                // Returns null when the user cancels, which callers treat as ending the export
                // without a message.
                return dialog.ShowDialog(_owner) == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
            }
        }

        // ================================================================ تحميل قائمة المستخدمين
        private async void LoadUserOptionsAsync()
        {
            try
            {
                // The user list is read on the thread pool. After shutdown, the result is dropped.
                DataTable table = await Task.Run(() => new SystemRecord().Data_Get_LogUsers());
                if (_shutdown) return;
                List<ReportLookupItem> items = new List<ReportLookupItem>();
                foreach (DataRow row in table.Rows)
                {
                    // Rows without a positive id are skipped, so only real users appear.
                    int id = ToInt(row, UiStrings.tt());
                    if (id <= 0) continue;
                    string displayName = Text(row, UiStrings.tr()).Trim();
                    string assigned = Text(row, UiStrings.tS()).Trim();
                    // The assigned name is preferred over the display name, with an id-based
                    // fallback. For example, id 12 with both names empty gets the fallback prefix
                    // plus "12" as its label. Its hint starts empty, because the hint repeats the
                    // display name only when it differs from the label.
                    string label = assigned.Length > 0 ? assigned : displayName;
                    if (label.Length == 0) label = UiStrings.BCh() + id.ToString(Inv);
                    string hint = string.Equals(label, displayName, StringComparison.Ordinal) ? string.Empty : displayName;
                    // Rows whose `MessageTexts.zs()` field is not 1 get an extra hint text: on its
                    // own, or appended to an existing hint.
                    if (ToInt(row, MessageTexts.zs()) != 1)
                        hint = hint.Length == 0 ? MessageTexts.zt() : hint + MessageTexts.zT();
                    items.Add(new ReportLookupItem(id, label, hint));
                }
                // The previous selection is kept across reloads, unless the previous attempt
                // failed.
                int selected = _user.IsFailed ? 0 : _user.SelectedId;
                _user.SetResult(ReportLookupResult.Loaded(items), selected);
                // An empty but successful list shows a warning hint under the field; a non-empty
                // list clears any hint.
                if (items.Count == 0) _userField.SetHint(MessageTexts.zU(), CellTone.Warning, null);
                else _userField.SetHint(null, CellTone.Neutral, null);
            }
            catch (Exception ex)
            {
                if (_shutdown) return;
                // Logging the error may itself fail. That failure is ignored, and the tooltip
                // omits the log reference when none was returned.
                string reference = string.Empty;
                try
                {
                    reference = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Database, MessageTexts.zu(),
                                                                UiStrings.aIK(), null, MessageTexts.zV(), null, null,
                                                                null, MelroliaErrorSeverity.Error);
                }
                catch (Exception)
                {
                }
                // The picker switches to its failed state with a reason. Because `TryBuildFilter`
                // checks `IsFailed`, no user filter is applied while it stays failed.
                _user.SetResult(ReportLookupResult.Failed(MessageTexts.zv(), ReportLoadErrors.ArabicReason(ex)), 0);
                string tip = MessageTexts.zW()
                             + (string.IsNullOrWhiteSpace(reference) ? string.Empty : Environment.NewLine + UiStrings.oU() + reference);
                _userField.SetHint(UiStrings.iug(), CellTone.Danger, tip);
            }
        }

        private void OnUserRetryRequested()
        {
            // Puts the picker into its retrying state before reloading, so the user sees the retry
            // has started.
            _user.SetRetrying();
            LoadUserOptionsAsync();
        }

        // ================================================================ نطاق التواريخ السريع
        private async void OnPeriodChanged(string key)
        {
            try
            {
                // The custom-range key and blank keys are ignored, so `OnDateEdited` selecting
                // that key does not loop back here.
                if (string.IsNullOrWhiteSpace(key) || string.Equals(key, UiStrings.HDs(), StringComparison.OrdinalIgnoreCase))
                    return;
                // Resolved against today. An unknown key gives null and changes nothing.
                ReportPeriodRange range = ReportPeriods.Resolve(key, null, DateTime.Today);
                if (range == null) return;
                // The dates are written silently and the chosen chip stays selected. Unlike manual
                // date edits, a chip choice refreshes immediately.
                SetDatesSilently(range.From, range.To);
                _dateField.SetHint(null, CellTone.Neutral, null);
                if (_initializing || _shutdown) return;
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                if (_shutdown) return;
                ResetBusyState();
                MelroliaUiGuard.Report(ex, MessageTexts.zw(), UiStrings.aIK(), MessageTexts.zX(), MelroliaErrorCategory.Ui,
                                    MelroliaErrorSeverity.Error);
            }
        }

        // تعيين التواريخ برمجياً دون اعتباره تعديلاً يدوياً على النطاق.
        private void SetDatesSilently(DateTime from, DateTime to)
        {
            // The flag is cleared in `finally`, so an exception from a picker cannot leave later
            // manual edits ignored.
            _applyingPeriod = true;
            try
            {
                _from.SelectedDate = from.Date;
                _to.SelectedDate = to.Date;
            }
            finally
            {
                _applyingPeriod = false;
            }
        }

        private void OnDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            OnDateEdited();
        }

        private void OnDateEdited()
        {
            // Programmatic changes from `SetDatesSilently` do nothing here. A manual edit switches
            // the chip to the custom key, clears the range hint and marks filters dirty without
            // loading.
            if (_applyingPeriod) return;
            _periods.Select(UiStrings.HDs());
            _dateField.SetHint(null, CellTone.Neutral, null);
            MarkFiltersDirty();
        }

        private void OnTextKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in a filter text box refreshes. It is marked handled so it is not processed
            // further.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            TrackedAction(RefreshAsync, UiStrings.hRC(), UiStrings.hRc());
        }

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the preview phase, so the keys work wherever focus is inside the control.
            // Escape cancels only while the overlay is active, and F5 refreshes only when not
            // busy.
            if (e.Key == Key.Escape && _overlay.IsActive)
            {
                _overlay.RaiseCancel();
                e.Handled = true;
            }
            else if (e.Key == Key.F5 && !_busy)
            {
                e.Handled = true;
                TrackedAction(RefreshAsync, UiStrings.hRC(), UiStrings.hRc());
            }
        }

        // تغيير مرشح بعد اكتمال التحميل: العرض لا يتغير إلا بالضغط على «تحديث».
        private void OnFilterChangedFromEvent(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            MarkFiltersDirty();
        }

        private void OnFilterChangedFromEvent(object sender, System.Windows.RoutedEventArgs e)
        {
            MarkFiltersDirty();
        }

        private void OnFilterChangedFromTyping(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            MarkFiltersDirty();
        }

        private void MarkFiltersDirty()
        {
            // Ignored during construction, while busy, before any snapshot, or when already dirty.
            // This way programmatic changes during loads are not counted and the note is appended
            // only once.
            if (_initializing || _busy || _snapshot == null || _filtersDirty) return;
            _filtersDirty = true;
            SetStatus(StatusText(_snapshot) + UiStrings.hRD(), CellTone.Info);
        }

        // ================================================================ تشغيل الإجراءات وحالة الانشغال
        private async void TrackedAction(Func<Task> action, string operation, string userMessage)
        {
            // Async void wrapper for button and key handlers. Any exception from the action clears
            // the overlay and busy state and is reported with the operation and message passed in.
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                if (_shutdown) return;
                ResetBusyState();
                MelroliaUiGuard.Report(ex, operation, UiStrings.aIK(), userMessage, MelroliaErrorCategory.Ui,
                                    MelroliaErrorSeverity.Error);
            }
        }

        private void BeginBusy(string message)
        {
            SetBusy(true);
            // This overlay is not cancellable, unlike the load overlay, because these operations
            // have no cancellation source.
            _overlay.Show(message, false);
        }

        private void EndBusy()
        {
            // After shutdown, the controls are left as they are.
            if (_shutdown) return;
            _overlay.Hide();
            SetBusy(false);
        }

        private void ResetBusyState()
        {
            // Resets only what is active, so it can be called from any failure path even when the
            // failure happened before busy was set.
            if (_overlay != null && _overlay.IsActive) _overlay.Hide();
            if (_busy) SetBusy(false);
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Disabling the filter panel during work blocks edits that would otherwise go
            // unnoticed. The dimming shows the panel is locked.
            _filterPanel.IsEnabled = !busy;
            _filterPanel.Opacity = busy ? 0.7 : 1.0;
            UpdateActionAvailability();
        }

        // ================================================================ إتاحة الإجراءات حسب الصف/الدور/العرض
        private void UpdateActionAvailability()
        {
            if (_export == null || _copyTrace == null) return; // قبل اكتمال بناء الواجهة
            LogSnapshot snap = _snapshot;
            // A missing permission record counts as neither right. Dismiss and restore also need a
            // record snapshot and a matching row in the selection.
            bool canApprove = _permission != null && _permission.CanApprove;
            bool canExport = _permission != null && _permission.CanExport;
            bool recordsView = snap != null && !snap.IsAudit;
            bool auditView = snap != null && snap.IsAudit;
            _dismiss.IsEnabled = !_busy && canApprove && recordsView && _selectionHasActive;
            _restore.IsEnabled = !_busy && canApprove && recordsView && _selectionHasDismissed;
            // Cleanup is hidden, not just disabled, when `SystemRecord.CanCleanSystemLog` is
            // false, and the retention combo follows its visibility and enabled state.
            _cleanup.Visibility = SystemRecord.CanCleanSystemLog ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _retention.Visibility = _cleanup.Visibility;
            // Cleanup stays available with no snapshot and is blocked only by busy state or an
            // audit snapshot.
            _cleanup.IsEnabled = !_busy && SystemRecord.CanCleanSystemLog && !auditView;
            _retention.IsEnabled = _cleanup.IsEnabled;
            // Export needs the permission and at least one row in the snapshot table.
            _export.IsEnabled = !_busy && canExport && snap != null && snap.Table.Rows.Count > 0;
            _refresh.IsEnabled = !_busy;
            bool hasSelection = SelectedRecordRow() != null;
            // Copy buttons need a valid selected row plus non-empty content. The trace button is
            // disabled for records without trace data.
            _copyDetails.IsEnabled = hasSelection && !string.IsNullOrEmpty(_details.Text);
            _copyTrace.IsEnabled = hasSelection && !string.IsNullOrEmpty(CurrentTrace());
            // Tooltips explain the reason in priority order: missing permission first, then the
            // audit view, then the normal description.
            _dismiss.ToolTip = !canApprove ? UiStrings.hrC() : auditView ? UiStrings.hrb() : UiStrings.hrB();
            _restore.ToolTip = !canApprove ? UiStrings.hrC() : auditView ? UiStrings.hrb() : UiStrings.hrc();
            _cleanup.ToolTip = !canApprove ? UiStrings.hrd() : auditView ? UiStrings.hrb() : UiStrings.hrD();
            _retention.ToolTip = _cleanup.ToolTip;
            _export.ToolTip = !canExport ? UiStrings.BMG() : UiStrings.hrE();
        }

        private void SetStatus(string text, CellTone tone)
        {
            // The status doubles as its own tooltip, because the text block trims long texts to
            // two lines.
            _status.Text = text ?? string.Empty;
            _status.ToolTip = string.IsNullOrEmpty(text) ? null : text;
            // Each tone maps to a brush. Neutral and any unlisted tone use the muted colour.
            switch (tone)
            {
                case CellTone.Danger: _status.Foreground = ReportBrushes.Danger; break;
                case CellTone.Warning: _status.Foreground = ReportBrushes.Warning; break;
                case CellTone.Success: _status.Foreground = ReportBrushes.Positive; break;
                case CellTone.Info: _status.Foreground = ReportBrushes.PrimaryDark; break;
                default: _status.Foreground = ReportBrushes.Muted; break;
            }
        }

        private void EmptyState(string text, bool danger)
        {
            // Null or empty text hides the overlay message. Otherwise the text is shown in danger
            // or muted colour.
            if (string.IsNullOrEmpty(text))
            {
                _emptyState.Visibility = System.Windows.Visibility.Collapsed;
                _emptyText.Text = string.Empty;
                return;
            }
            _emptyText.Text = text;
            _emptyText.Foreground = danger ? ReportBrushes.Danger : ReportBrushes.Muted;
            _emptyState.Visibility = System.Windows.Visibility.Visible;
        }

        // ================================================================ نص الحالة
        private static string StatusText(LogSnapshot snapshot)
        {
            // The view is looked up by the query's kind, which `TryBuildFilter` may have changed
            // from the combo choice. The status therefore names the view actually queried.
            ViewOption view = Views.FirstOrDefault(v => v.Kind == snapshot.Query.ViewKind) ?? Views[0];
            string count = CountText(snapshot.Table.Rows.Count);
            string text = UiStrings.hre() + count + UiStrings.hrF() + view.LoadedName + UiStrings.ArabicWordsSeparator()
                          + snapshot.LoadedAt.ToString(UiStrings.ecX(), Inv);
            // A truncated result adds a note naming `MaxRows`, so the user knows more records
            // matched.
            if (snapshot.Truncated) text += UiStrings.hrf() + CountText(MaxRows) + UiStrings.hrG();
            return text;
        }

        private string EmptyMessage(LogSnapshot snapshot)
        {
            string period = DescribePeriod(snapshot.Query);
            // The trace-specific message is used only when the control was opened by trace and the
            // loaded query still carries that trace code. Otherwise the message names the period
            // and the subtitle.
            if (_openedByTrace && !string.IsNullOrEmpty(snapshot.Query.TraceCode))
                return UiStrings.hrg() + snapshot.Query.TraceCode + UiStrings.aDz() + period + UiStrings.hrH();
            return UiStrings.hrh() + period + UiStrings.hrI() + snapshot.SubTitle + UiStrings.hri();
        }

        private static string DescribePeriod(SystemLogQuery query)
        {
            // A missing from-date or to-date is shown with a fixed caption, so the period text is
            // complete even for open ranges.
            string from = query.From.HasValue ? query.From.Value.ToString(UiStrings.gv(), Inv) : UiStrings.hrJ();
            string to = query.To.HasValue ? query.To.Value.ToString(UiStrings.gv(), Inv) : UiStrings.hrj();
            return UiStrings.DFP() + from + UiStrings.aYe() + to;
        }

        // ================================================================ قراءة الخلايا
        private static string Text(DataRow row, string column)
        {
            // A null row or a missing column gives an empty string, and `Convert.ToString` turns
            // `DBNull` into an empty string, so callers can trim and measure without null checks.
            return row != null && row.Table.Columns.Contains(column) ? Convert.ToString(row[column], Inv) ?? string.Empty : string.Empty;
        }

        private static long ToLong(DataRow row, string column)
        {
            long value;
            // Anything that is not an integer in invariant format, including blanks, gives 0.
            // Callers therefore treat 0 as "no reference".
            return long.TryParse(Text(row, column), NumberStyles.Integer, Inv, out value) ? value : 0;
        }

        private static int ToInt(DataRow row, string column)
        {
            int value;
            return int.TryParse(Text(row, column), NumberStyles.Integer, Inv, out value) ? value : 0;
        }

        private static string TimeText(DataRow row, string format)
        {
            // Formats the time column only when it holds a `DateTime`; other values, such as text,
            // are passed through as they are.
            if (row == null || !row.Table.Columns.Contains(UiStrings.aWd())) return string.Empty;
            object value = row[UiStrings.aWd()];
            return value is DateTime ? ((DateTime) value).ToString(format, Inv) : Text(row, UiStrings.aWd());
        }

        private static string CountText(int count)
        {
            // Counts use a fixed format string with invariant culture, so digits and grouping do
            // not follow the user's locale.
            return count.ToString(UiStrings.FX(), Inv);
        }

        // ============================================================ أنماط داخلية
        private sealed class ViewOption
        {
            /// <summary>
            /// `Caption` labels the combo and subtitle, `LoadedName` appears in the status line,
            /// and `Hint` becomes the view combo's tooltip.
            /// </summary>
            public ViewOption(SystemLogViewKind kind, string caption, string loadedName, string hint)
            {
                Kind = kind;
                Caption = caption;
                LoadedName = loadedName;
                Hint = hint;
            }

            public SystemLogViewKind Kind { get; }

            public string Caption { get; }

            public string LoadedName { get; }

            public string Hint { get; }

            public override string ToString()
            {
                // The combo shows its items through `ToString`, so this is the text the user sees.
                return Caption;
            }
        }

        private sealed class ChoiceItem
        {
            /// <summary>
            /// A null `Value` stands for "no filter": `TryBuildFilter` passes it through as null
            /// and adds no subtitle part.
            /// </summary>
            public ChoiceItem(string value, string caption)
            {
                Value = value;
                Caption = caption;
            }

            public string Value { get; }

            public string Caption { get; }

            public override string ToString()
            {
                // The combo displays the caption, not the raw value.
                return Caption;
            }
        }

        private sealed class ColumnSpec
        {
            /// <summary>
            /// `Width` drives three places: the grid's pixel width, the PDF/CSV width weight and
            /// the XLSX column width. `SortField` defaults to the field itself when no sort field
            /// is given.
            /// </summary>
            public ColumnSpec(string field, string caption, double width, bool ltr, string sortField = null,
                              bool star = false)
            {
                Field = field;
                Caption = caption;
                Width = width;
                Ltr = ltr;
                SortField = sortField ?? field;
                Star = star;
            }

            public string Field { get; }

            public string Caption { get; }

            public double Width { get; }

            public bool Ltr { get; }

            public string SortField { get; }

            // عرض يتمدد ليملأ بقية عرض الجدول.
            public bool Star { get; }
        }

        /// <summary>
        /// Carries a query between `TryBuildFilter` or `ReloadSnapshotAsync` and `LoadCoreAsync`.
        /// `FromSnapshot` marks a reload of an existing snapshot, which keeps the dirty flag.
        /// </summary>
        private sealed class LoadRequest
        {
            public SystemLogQuery Query { get; set; }
            public string ViewCaption { get; set; }
            public string SubTitle { get; set; }
            public string StatusPrefix { get; set; }
            public bool FromSnapshot { get; set; }
        }

        /// <summary>
        /// An immutable-by-use record of one completed load: the query and table, the result flags,
        /// the captions and the load time. `ApplyLoadedSnapshot` replaces it whole, so readers that
        /// captured the reference see a consistent set.
        /// </summary>
        private sealed class LogSnapshot
        {
            public SystemLogQuery Query { get; set; }
            public DataTable Table { get; set; }
            public bool Truncated { get; set; }
            public bool HasLongText { get; set; }
            public string ViewCaption { get; set; }
            public string SubTitle { get; set; }
            public DateTime LoadedAt { get; set; }
            /// <summary>
            /// Derived from the query kind. Audit snapshots use the audit columns and layout and do
            /// not support dismiss, restore or cleanup.
            /// </summary>
            public bool IsAudit => Query.ViewKind == SystemLogViewKind.AuditTrail;
        }
    }
}
