/*
 * Lets a user review lines with account, debit and credit values and their cash-flow
 * classification, filter them, reclassify or rebuild selected lines, rebuild history for the
 * active fiscal year, turn the focused line into a rule, and print the grid. Events are wired
 * before defaults are set, and the first load runs on Shown. LoadReviewAsync fills _dtReview off
 * the UI thread, and ApplyFilter then binds the grid to its DefaultView with a RowFilter built
 * from the combos and search box. Each write action checks PR, gathers ids from grid rows, runs
 * the service call under one overlay, then reloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Utils.Svg;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraSplashScreen;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using Localization2;
using Messages;

namespace RalveDor.AppForms.CashFlow
{
    /// <summary>
    /// Posted lines waiting for cash-flow classification, with tools to classify them manually and to create rules.
    /// </summary>
    public class FrmCashFlowReview : FrmTmp
    {
        /// <summary>Access key of the cash-flow rules tool (hidden-style: returns its own name).</summary>
        public const string FormKeyOpenCashFlowRulesTool = nameof(FormKeyOpenCashFlowRulesTool);
        /// <summary>
        /// Row colours used by gvReview_RowStyle. The first pair marks rows whose hidden attention
        /// flag equals 1. ManualOverrideBack tints rows whose source text starts with
        /// UiStrings.fV(). The attention colours win when both apply.
        /// </summary>
        private static readonly Color NeedsAttentionBack = Color.FromArgb(255, 241, 241);
        private static readonly Color NeedsAttentionFore = Color.FromArgb(160, 30, 30);
        private static readonly Color ManualOverrideBack = Color.FromArgb(232, 245, 233);
        /// <summary>
        /// Case-insensitive set of accepted statement-line bucket codes. A bucket typed in
        /// txtBucket, or read from a row, must be in this set before it is written or put into a
        /// rule. Each value CanonicalStatementLineBucket can return is a member, so a derived
        /// bucket always passes these checks.
        /// </summary>
        internal static readonly HashSet<string> KnownStatementBuckets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            UiStrings.BI(), UiStrings.Bh(), UiStrings.bj(), UiStrings.BJ(), UiStrings.Bi(),
            UiStrings.BD(), UiStrings.Bc(), UiStrings.Bg(), UiStrings.BV(), UiStrings.aQ(),
            UiStrings.BB(), UiStrings.Bb(), UiStrings.BE(), UiStrings.Be(), UiStrings.Bf(),
            UiStrings.BG(), UiStrings.Ba(), UiStrings.BA(), UiStrings.aX(), UiStrings.CN(),
            UiStrings.aw(), UiStrings.CP(), UiStrings.aY(), UiStrings.Cq(), UiStrings.ax(),
            UiStrings.Cs(), UiStrings.az(), UiStrings.aZ(), UiStrings.au(), UiStrings.av(),
            UiStrings.ay(), UiStrings.Cx(), UiStrings.aq(), UiStrings.ar(), UiStrings.at(),
            UiStrings.DE(), UiStrings.@as(), UiStrings.aR(), UiStrings.aT(),
        };
        /// <summary>
        /// Shared application object used for the alert, error and report calls.
        /// </summary>
        private readonly ClsMain xClsMain;
        /// <summary>
        /// The repository and services are created once in the constructor and reused by every
        /// action. Their calls run inside Task.Run, off the UI thread.
        /// </summary>
        private readonly CashFlowRuleRepository _ruleRepo;
        private readonly CashFlowReviewService _reviewSvc;
        private readonly CashFlowSyncService _syncSvc;
        /// <summary>
        /// Print button created in code by BuildSecondaryActionButtons. It stays null if
        /// panelTopButtons is null, which is why ApplyPermissions checks for it.
        /// </summary>
        private SimpleButton btnPrint;
        private FormHelpFlyoutService _helpFlyout;
        /// <summary>
        /// Backing field for PR. It is filled on first use, and later calls reuse the same record
        /// for the life of the form.
        /// </summary>
        private PermissionRecord _pr;
        /// <summary>
        /// The unfiltered result of the last load. ApplyFilter only changes its
        /// DefaultView.RowFilter, so filter changes never requery; only LoadReviewAsync replaces
        /// it.
        /// </summary>
        private DataTable _dtReview;
        /// <summary>
        /// Re-entrancy guard for LoadReviewAsync. A load requested while one is running is dropped,
        /// not queued.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Count of attention-flagged rows in the current filtered view, and the sum of their
        /// absolute net amounts (|credit − debit|). RefreshAttentionAggregates recomputes both.
        /// They are read by the status label, the print notes and the print title.
        /// </summary>
        private int _attentionRows;
        private decimal _attentionAmount;
        /// <summary>
        /// The one overlay currently shown, or null. ShowLoadingOverlay refuses to open a second
        /// one, so nested actions share a single overlay.
        /// </summary>
        private IOverlaySplashScreenHandle _overlay;
        /// <summary>
        /// Check-box editor for the two boolean columns. The grid is not editable, so it only
        /// renders values.
        /// </summary>
        private RepositoryItemCheckEdit repCheck;

        private IContainer components;
        private LayoutControl layoutMain;
        private PanelControl panelTopButtons;
        private SimpleButton btnCreateRule;
        private SimpleButton btnUnclassified;
        private SimpleButton btnNonCash;
        private SimpleButton btnExclude;
        private SimpleButton btnSetFinancing;
        private SimpleButton btnSetInvesting;
        private SimpleButton btnSetOperating;
        private SimpleButton btnRebuildSelected;
        private SimpleButton btnReload;
        private TextEdit txtSearch;
        private ComboBoxEdit lkpModule;
        private ComboBoxEdit lkpState;
        private ComboBoxEdit lkpSection;
        private DateEdit dtFrom;
        private DateEdit dtTo;
        private TextEdit txtBucket;
        private GridControl gcReview;
        private GridView gvReview;
        private LabelControl lblFocused;
        private LabelControl lblStatus;
        private LayoutControlGroup Root;
        private LayoutControlItem lycButtons;
        private LayoutControlItem lycFrom;
        private LayoutControlItem lycTo;
        private LayoutControlItem lycModule;
        private LayoutControlItem lycState;
        private LayoutControlItem lycSection;
        private LayoutControlItem lycSearch;
        private LayoutControlItem lycBucket;
        private LayoutControlItem lycGrid;
        private LayoutControlItem lycFocused;
        private LayoutControlItem lycStatus;
        private EmptySpaceItem emptyBottom;
        private SimpleButton btnCashFlowHistoricalRebuilder;

        /// <summary>
        /// Runtime type name. It is used as the permission key and passed to the report call, so a
        /// subclass would get its own key.
        /// </summary>
        private string ThisForm => GetType().Name;

        /// <summary>
        /// Lazy: PermissionService.For runs once, on first access.
        /// </summary>
        private PermissionRecord PR => _pr ?? (_pr = PermissionService.For(ThisForm));

        public FrmCashFlowReview()
        {
            // InitializeComponent runs in design mode too. Everything below needs the running
            // application, so the designer stops here and the readonly service fields stay null.
            InitializeComponent();
            if (IsInDesignModeSafe())
            {
                return;
            }

            xClsMain = ClsMain.Instance;
            _ruleRepo = new CashFlowRuleRepository();
            _reviewSvc = new CashFlowReviewService();
            _syncSvc = new CashFlowSyncService();
            // RegisterEvents runs before InitializeDefaults. Any EditValueChanged raised while
            // InitializeFilterEditors fills the combos therefore reaches Filters_Changed, and
            // ApplyFilter returns early because _dtReview is still null.
            RegisterEvents();
            InitializeDefaults();
            // Closes any overlay left open. A second FormClosed handler, added in
            // InitializeDefaults, disposes the help flyout.
            FormClosed += FrmCashFlowReview_FormClosed;
        }

        private void InitializeDefaults()
        {
            Text = UiStrings.ahF();
            StartPosition = FormStartPosition.CenterScreen;
            // Order matters here. ConfigureGrid must add the columns that later handlers read by
            // field name, and btnPrint must exist before ApplyPermissions sets its Enabled state.
            InitializeFilterEditors();
            ConfigureGrid();
            BuildSecondaryActionButtons();
            ApplyPermissions();

            // The base form's menu bar and status strip are hidden; lblStatus carries the status
            // text instead.
            MainMenuBar.Visible = false;
            StatusStripBar.Visible = false;

            // KeyPreview lets the form's KeyDown see Ctrl+Q even when the grid or an editor has
            // focus.
            KeyPreview = true;
            _helpFlyout = new FormHelpFlyoutService(this);
            KeyDown += FrmCashFlowReview_KeyDown;
            FormClosed += FrmCashFlowReview_FormClosed_HelpFlyout;
        }

        private void FrmCashFlowReview_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+Q is handled; any other key passes through unchanged.
            if (!e.Control || e.KeyCode != Keys.Q)
            {
                return;
            }

            // The content is rebuilt on every toggle. Marking the key handled stops it from also
            // reaching the focused control.
            _helpFlyout.Toggle(BuildHelpFlyoutContent());
            e.Handled = true;
        }

        /// <summary>
        /// Builds a title, an intro and sixteen heading-and-text topic pairs, all taken from
        /// UiStrings.
        /// </summary>
        private HelpFlyoutContent BuildHelpFlyoutContent()
        {
            return new HelpFlyoutContent
            {
                Title = UiStrings.eKL(),
                Intro = UiStrings.eKl(),
                Topics = new List<HelpTopicItem>
                {
                    new HelpTopicItem(UiStrings.eKM(), UiStrings.eKm()),
                    new HelpTopicItem(UiStrings.lqo(), UiStrings.eKn()),
                    new HelpTopicItem(UiStrings.eKO(), UiStrings.eKo()),
                    new HelpTopicItem(UiStrings.eKP(), UiStrings.eKp()),
                    new HelpTopicItem(UiStrings.eKQ(), UiStrings.eKq()),
                    new HelpTopicItem(UiStrings.eM(), UiStrings.lqP()),
                    new HelpTopicItem(UiStrings.dLO(), UiStrings.eKr()),
                    new HelpTopicItem(UiStrings.lqp(), UiStrings.lqQ()),
                    new HelpTopicItem(UiStrings.eKT(), UiStrings.eKt()),
                    new HelpTopicItem(UiStrings.eKU(), UiStrings.eKu()),
                    new HelpTopicItem(UiStrings.eKV(), UiStrings.eKv()),
                    new HelpTopicItem(UiStrings.eKW(), UiStrings.eKw()),
                    new HelpTopicItem(UiStrings.eKX(), UiStrings.eKx()),
                    new HelpTopicItem(UiStrings.eKY(), UiStrings.eKy()),
                    new HelpTopicItem(UiStrings.eKZ(), UiStrings.eKz()),
                    new HelpTopicItem(UiStrings.ekA(), UiStrings.eka()),
                },
            };
        }

        private void FrmCashFlowReview_FormClosed_HelpFlyout(object sender, FormClosedEventArgs e)
        {
            // Null-conditional because the flyout is only created outside design mode.
            _helpFlyout?.Dispose();
        }

        /// <summary>
        /// Text, module, state and section changes only refilter the loaded table. Either date
        /// change triggers a full reload, because the date range is part of the query.
        /// btnCashFlowHistoricalRebuilder is wired in InitializeComponent instead.
        /// </summary>
        private void RegisterEvents()
        {
            Shown += FrmCashFlowReview_Shown;
            btnReload.Click += btnReload_Click;
            btnRebuildSelected.Click += btnRebuildSelected_Click;
            btnSetOperating.Click += btnSetOperating_Click;
            btnSetInvesting.Click += btnSetInvesting_Click;
            btnSetFinancing.Click += btnSetFinancing_Click;
            btnExclude.Click += btnExclude_Click;
            btnNonCash.Click += btnNonCash_Click;
            btnUnclassified.Click += btnUnclassified_Click;
            btnCreateRule.Click += btnCreateRule_Click;
            gvReview.CustomColumnDisplayText += gvReview_CustomColumnDisplayText;
            txtSearch.EditValueChanged += Filters_Changed;
            lkpModule.EditValueChanged += Filters_Changed;
            lkpState.EditValueChanged += Filters_Changed;
            lkpSection.EditValueChanged += Filters_Changed;
            dtFrom.EditValueChanged += DateRange_Changed;
            dtTo.EditValueChanged += DateRange_Changed;
            gvReview.FocusedRowChanged += gvReview_FocusedRowChanged;
            gvReview.SelectionChanged += gvReview_SelectionChanged;
        }

        private void InitializeFilterEditors()
        {
            // The initial from and to dates come from DaqiqReportDateGuard, given the active
            // fiscal year id.
            DaqiqReportDateGuard.ApplyDefaultRange(dtFrom, dtTo, AppSettings2.Default.ActiveFiscalYearID, null);

            // ApplyFilter compares the module combo text against UiStrings.fh(), fI() and fi().
            // These same strings are the captions gvReview_CustomColumnDisplayText shows for
            // module codes. An item that matches no branch adds no clause.
            lkpModule.Properties.Items.Clear();
            lkpModule.Properties.Items.AddRange(new object[]
            {
                UiStrings.cIl(), UiStrings.fh(), UiStrings.fI(), UiStrings.fi(),
            });
            lkpModule.SelectedIndex = 0;

            lkpState.Properties.Items.Clear();
            lkpState.Properties.Items.AddRange(new object[]
            {
                UiStrings.cIl(), UiStrings.eJj(), UiStrings.aea(), UiStrings.eJK(),
                UiStrings.eJk(), UiStrings.eJL(), UiStrings.bxi(), UiStrings.Gb(),
            });
            // The state filter starts on its second item, so the first load is already narrowed by
            // the UiStrings.ejp() clause in ApplyFilter.
            lkpState.SelectedIndex = 1;

            // ApplyFilter matches section items by prefix against the stored section codes, not by
            // equality.
            lkpSection.Properties.Items.Clear();
            lkpSection.Properties.Items.AddRange(new object[]
            {
                UiStrings.cIl(), UiStrings.eJl(), UiStrings.eJM(), UiStrings.eJm(),
            });
            lkpSection.SelectedIndex = 0;
        }

        private void ConfigureGrid()
        {
            // The repository list is cleared first, so repCheck is the only registered editor.
            repCheck = new RepositoryItemCheckEdit();
            gcReview.RepositoryItems.Clear();
            gcReview.RepositoryItems.Add(repCheck);
            gvReview.OptionsView.ShowGroupPanel = false;
            gvReview.OptionsView.ColumnAutoWidth = false;
            gvReview.OptionsView.RowAutoHeight = true;
            // Check-box row selection drives every bulk action through GetSelectedRows, while rule
            // creation uses the focused row instead.
            gvReview.OptionsSelection.MultiSelect = true;
            gvReview.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CheckBoxRowSelect;
            // Read-only grid: every change goes through a button, a service call and a reload.
            gvReview.OptionsBehavior.Editable = false;
            gvReview.OptionsSelection.EnableAppearanceFocusedCell = false;
            gvReview.Columns.Clear();
            // Columns are keyed by field name, and the handlers fetch values by these same
            // UiStrings field names, so renaming one here must be matched there. This first column
            // holds the line id used as RegID; it stays hidden, like the last three.
            AddColumn(UiStrings.cED(), UiStrings.cED(), 90, false);
            AddColumn(UiStrings.aEb(), UiStrings.lqq(), 90);
            AddColumn(UiStrings.bBg(), UiStrings.wf(), 95);
            AddColumn(UiStrings.WY(), UiStrings.we(), 120);
            AddColumn(UiStrings.bes(), UiStrings.DSj(), 70);
            AddColumn(UiStrings.CRS(), UiStrings.eJI(), 80);
            AddColumn(UiStrings.CRs(), UiStrings.DFd(), 120);
            AddColumn(UiStrings.CRT(), UiStrings.lqR(), 90);
            AddColumn(UiStrings.z(), UiStrings.bfc(), 120);
            AddColumn(UiStrings.aa(), UiStrings.aB(), 240);
            // Credit and debit get a numeric display format. RefreshAttentionAggregates,
            // SetManualClassificationAsync and CreateRuleAsync read the raw values, not this text.
            GridColumn creditColumn = AddColumn(UiStrings.WX(), UiStrings.bfd(), 90);
            creditColumn.DisplayFormat.FormatType = FormatType.Numeric;
            creditColumn.DisplayFormat.FormatString = UiStrings.ET();
            GridColumn debitColumn = AddColumn(UiStrings.Ww(), UiStrings.bfe(), 90);
            debitColumn.DisplayFormat.FormatType = FormatType.Numeric;
            debitColumn.DisplayFormat.FormatString = UiStrings.ET();
            AddColumn(UiStrings.adK(), UiStrings.ejB(), 80);
            AddColumn(UiStrings.dLn(), UiStrings.eIa(), 70);
            AddColumn(UiStrings.dLO(), UiStrings.lqr(), 170);
            // The two flag columns use repCheck. CreateRuleAsync later reads their values through
            // ReviewBool.
            AddColumn(UiStrings.dLo(), UiStrings.Gb(), 70).ColumnEdit = repCheck;
            AddColumn(UiStrings.dLP(), UiStrings.bxi(), 70).ColumnEdit = repCheck;
            AddColumn(UiStrings.eM(), UiStrings.HyB(), 160);
            AddColumn(UiStrings.HA(), UiStrings.Ha(), 260);
            // VisibleIndex moves these two columns to the front, ahead of the order in which they
            // were added.
            AddColumn(UiStrings.eKH(), UiStrings.bUC(), 130).VisibleIndex = 0;
            AddColumn(UiStrings.eKh(), UiStrings.eJX(), 300).VisibleIndex = 1;
            // Hidden columns stay defined in the view. ejL holds the flag that row styling and the
            // aggregates compare with 1.
            AddColumn(UiStrings.dLN(), UiStrings.lqS(), 60, false);
            AddColumn(UiStrings.ejL(), UiStrings.eC(), 60, false);
            AddColumn(UiStrings.Lyf(), UiStrings.lqs(), 90, false);
            // RowStyle is attached here, once the columns it reads exist, rather than in
            // RegisterEvents.
            gvReview.RowStyle += gvReview_RowStyle;
            DaqiqUiPerformanceHelper.SafeBestFitColumns(gvReview, UiStrings.lqT(), 100);
        }

        private void gvReview_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles are group or special rows with no data cells.
            if (e.RowHandle < 0)
            {
                return;
            }

            object needsAttention = gvReview.GetRowCellValue(e.RowHandle, UiStrings.ejL());
            // Only a value of exactly 1 marks attention; null, DBNull or any other number falls
            // through to the source check. Convert.ToInt32 throws on non-numeric text.
            if (needsAttention != null && needsAttention != DBNull.Value && Convert.ToInt32(needsAttention) == 1)
            {
                e.Appearance.BackColor = NeedsAttentionBack;
                e.Appearance.ForeColor = NeedsAttentionFore;
                return;
            }

            // Convert.ToString yields an empty string for null and DBNull, so StartsWith always
            // receives a string.
            string classificationSource = Convert.ToString(gvReview.GetRowCellValue(e.RowHandle, UiStrings.eM()))
                ?? string.Empty;
            // The prefix match ignores case. Rows that match get the tint; the rest keep the
            // default appearance.
            if (classificationSource.StartsWith(UiStrings.fV(), StringComparison.OrdinalIgnoreCase))
            {
                e.Appearance.BackColor = ManualOverrideBack;
            }
        }

        private void BuildSecondaryActionButtons()
        {
            // Without the panel there is no place for the print button, so btnPrint stays null.
            if (panelTopButtons == null)
            {
                return;
            }

            // The 117-pixel button width plus a 4-pixel gap. With btnCreateRule.Left at 375, the
            // print button lands at x 254. Math.Max holds it at x 4 whenever btnCreateRule.Left is
            // below 125.
            const int reserved = 121;
            btnPrint = new SimpleButton
            {
                Name = UiStrings.fQJ(),
                Text = UiStrings.ajY(),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(Math.Max(4, btnCreateRule.Left - reserved), btnCreateRule.Top),
                Size = new Size(117, btnCreateRule.Height),
                TabIndex = 10,
            };
            btnPrint.ToolTip = UiStrings.lqt();
            // Copies the font from btnCreateRule so the added button matches the designer-made
            // ones. UseFont must be set, or the copied font is ignored.
            btnPrint.Appearance.Font = btnCreateRule.Appearance.Font;
            btnPrint.Appearance.Options.UseFont = true;
            btnPrint.Click += btnPrint_Click;
            panelTopButtons.Controls.Add(btnPrint);
        }

        private void FrmCashFlowReview_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Without this, closing the form during a load would leave the overlay open.
            CloseLoadingOverlay();
        }

        private void gvReview_CustomColumnDisplayText(object sender,
            CustomColumnDisplayTextEventArgs e)
        {
            // Empty cells keep their default text.
            if (e.Value is null || e.Value == DBNull.Value)
            {
                return;
            }

            // Translates stored codes into captions for three columns: module, document type and
            // section. A code that matches no branch keeps the grid's default text. Only the
            // display changes; filters and actions still see the raw code.
            if (e.Column.FieldName == UiStrings.CRS())
            {
                string module = Convert.ToString(e.Value);
                if (module == UiStrings.ff())
                {
                    e.DisplayText = UiStrings.fh();
                }
                else if (module == UiStrings.fG())
                {
                    e.DisplayText = UiStrings.fI();
                }
                else if (module == UiStrings.fg())
                {
                    e.DisplayText = UiStrings.fi();
                }
            }
            else if (e.Column.FieldName == UiStrings.CRs())
            {
                // Twelve document-type codes are mapped one to one.
                string docType = Convert.ToString(e.Value);
                if (docType == UiStrings.fK())
                {
                    e.DisplayText = UiStrings.SimplifiedInvoiceTitle();
                }
                else if (docType == UiStrings.fk())
                {
                    e.DisplayText = UiStrings.fQ();
                }
                else if (docType == UiStrings.fl())
                {
                    e.DisplayText = UiStrings.TaxInvoiceTitle();
                }
                else if (docType == UiStrings.fM())
                {
                    e.DisplayText = UiStrings.fq();
                }
                else if (docType == UiStrings.fm())
                {
                    e.DisplayText = UiStrings.Ew();
                }
                else if (docType == UiStrings.fN())
                {
                    e.DisplayText = UiStrings.EX();
                }
                else if (docType == UiStrings.fP())
                {
                    e.DisplayText = UiStrings.Ev();
                }
                else if (docType == UiStrings.fn())
                {
                    e.DisplayText = UiStrings.EW();
                }
                else if (docType == UiStrings.fL())
                {
                    e.DisplayText = UiStrings.Ex();
                }
                else if (docType == UiStrings.fp())
                {
                    e.DisplayText = UiStrings.fr();
                }
                else if (docType == UiStrings.fO())
                {
                    e.DisplayText = UiStrings.Mn();
                }
                else if (docType == UiStrings.fo())
                {
                    e.DisplayText = UiStrings.eB();
                }
            }
            else if (e.Column.FieldName == UiStrings.dLn())
            {
                // The section codes here are the same strings ApplyFilter matches as prefixes of
                // the section combo text.
                string section = Convert.ToString(e.Value);
                if (section == UiStrings.Ro())
                {
                    e.DisplayText = UiStrings.ao();
                }
                else if (section == UiStrings.BBt())
                {
                    e.DisplayText = UiStrings.aP();
                }
                else if (section == UiStrings.bdM())
                {
                    e.DisplayText = UiStrings.ap();
                }
            }
        }

        private GridColumn AddColumn(string fieldName, string caption, int width, bool visible = true)
        {
            // AddVisible followed by Visible means passing visible false keeps the column defined
            // for reading while hiding it. Every column is also made non-editable and read-only.
            GridColumn column = gvReview.Columns.AddVisible(fieldName, caption);
            column.Width = width;
            column.Visible = visible;
            column.OptionsColumn.AllowEdit = false;
            column.OptionsColumn.ReadOnly = true;
            return column;
        }

        private async Task LoadReviewAsync(bool ensureSchema)
        {
            // Checked before anything else, so an overlapping trigger, such as a date change
            // during a reload, does nothing. The skipped request is not retried.
            if (_isLoading)
            {
                return;
            }

            try
            {
                // Even on this early return, finally resets _isLoading and closes any overlay.
                // When called from a write action, that overlay is the action's own.
                if (!PR.CanView)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lrA());
                    return;
                }

                _isLoading = true;
                // If a write action already opened the overlay, this call does nothing, and the
                // finally block below closes the caller's overlay.
                ShowLoadingOverlay();
                if (ensureSchema)
                {
                    // Schema setup runs only on Shown and Reload; reloads after date changes or
                    // writes skip it.
                    await Task.Run(() => _ruleRepo.EnsureSchema(null));
                }

                // The query runs on a worker thread, and the await returns to the UI thread before
                // the grid is bound.
                await Task.Run(() => _dtReview = GetReviewData());
                gcReview.DataSource = _dtReview;
                // ApplyFilter swaps the DataSource to the table's DefaultView with the current
                // filter and updates the totals. UpdateSelectionState then refreshes the labels.
                ApplyFilter();
                UpdateSelectionState();
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as one generic alert. The grid keeps its previous
                // data, because _dtReview is assigned only when the query returns.
                DaqiqErrorHandling.TryLogException(ex,
                    DaqiqErrorCategory.Accounting,
                    UiStrings.lra(),
                    UiStrings.ahe(),
                    null,
                    UiStrings.lrB(),
                    null, null, null,
                    DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(UiStrings.lrb());
            }
            finally
            {
                _isLoading = false;
                CloseLoadingOverlay();
            }
        }

        private DataTable GetReviewData()
        {
            // Only the date part of each editor is sent, so time values in the editors do not
            // narrow the range.
            return _reviewSvc.GetReviewRows(dtFrom.DateTime.Date, dtTo.DateTime.Date);
        }

        private void ApplyFilter()
        {
            // No data is loaded during setup, so filter events that fire before the first load end
            // here.
            if (_dtReview == null)
            {
                return;
            }

            string filter = UiStrings.EmptyValueText();
            // EditValue is preferred, with the text as a fallback. The combos disable typing, so
            // both normally hold one of the listed items.
            string sourceModule = Convert.ToString(lkpModule.EditValue ?? lkpModule.Text) ?? UiStrings.EmptyValueText();
            string state = Convert.ToString(lkpState.EditValue ?? lkpState.Text) ?? UiStrings.EmptyValueText();
            string section = Convert.ToString(lkpSection.EditValue ?? lkpSection.Text) ?? UiStrings.EmptyValueText();
            // The search term is trimmed and its LIKE wildcards are escaped. A further replacement
            // of UiStrings.lp() by UiStrings.lQ() is then applied before the term is spliced into
            // the expression.
            string term = EscapeLikeValue((txtSearch.Text ?? UiStrings.EmptyValueText()).Trim()).Replace(UiStrings.lp(), UiStrings.lQ());

            // Module, section and state each add at most one clause, joined by AppendFilter. A
            // choice that matches no branch adds nothing.
            if (sourceModule == UiStrings.fh())
            {
                filter = AppendFilter(filter, UiStrings.ejm());
            }
            else if (sourceModule == UiStrings.fI())
            {
                filter = AppendFilter(filter, UiStrings.ejN());
            }
            else if (sourceModule == UiStrings.fi())
            {
                filter = AppendFilter(filter, UiStrings.ejn());
            }

            // Prefix test: only the start of the section combo text has to match a stored section
            // code.
            if (section.StartsWith(UiStrings.Ro()))
            {
                filter = AppendFilter(filter, UiStrings.ejO());
            }
            else if (section.StartsWith(UiStrings.BBt()))
            {
                filter = AppendFilter(filter, UiStrings.ejo());
            }
            else if (section.StartsWith(UiStrings.bdM()))
            {
                filter = AppendFilter(filter, UiStrings.ejP());
            }

            // Apart from the default state, each state choice becomes StateFilter(code).
            // UiStrings.Eg() is also the bucket value the Unclassified button writes.
            if (state == UiStrings.eJj())
            {
                filter = AppendFilter(filter, UiStrings.ejp());
            }
            else if (state == UiStrings.aea())
            {
                filter = AppendFilter(filter, StateFilter(UiStrings.Eg()));
            }
            else if (state == UiStrings.eJK())
            {
                filter = AppendFilter(filter, StateFilter(UiStrings.ejQ()));
            }
            else if (state == UiStrings.eJk())
            {
                filter = AppendFilter(filter, StateFilter(UiStrings.ejq()));
            }
            else if (state == UiStrings.eJL())
            {
                filter = AppendFilter(filter, StateFilter(UiStrings.ejR()));
            }
            else if (state == UiStrings.bxi())
            {
                filter = AppendFilter(filter, StateFilter(UiStrings.ejr()));
            }
            else if (state == UiStrings.Gb())
            {
                filter = AppendFilter(filter, StateFilter(UiStrings.ejS()));
            }

            // The term appears eight times in one clause, joined by the fixed UiStrings pieces. A
            // blank term adds no clause.
            if (!string.IsNullOrWhiteSpace(term))
            {
                filter = AppendFilter(filter,
                    UiStrings.ejs() + term + UiStrings.ejT() + term + UiStrings.ejt() + term + UiStrings.ejU() + term +
                    UiStrings.eju() + term + UiStrings.ejW() + term + UiStrings.ejw() + term +
                    UiStrings.ejX() + term + UiStrings.eiB());
            }

            var dataView = _dtReview.DefaultView;
            // Setting RowFilter on DefaultView filters in memory. The grid is rebound to the view
            // so its row count reflects the filter.
            dataView.RowFilter = filter;
            gcReview.DataSource = dataView;
            // The totals must be recomputed before UpdateSelectionState, which prints them.
            RefreshAttentionAggregates(dataView);
            UpdateSelectionState();
        }

        /// <summary>Single pass over the filtered rows for the attention totals.</summary>
        private void RefreshAttentionAggregates(DataView dataView)
        {
            // Reset first, so a null or empty view reports zero.
            _attentionRows = 0;
            _attentionAmount = 0m;
            if (dataView == null)
            {
                return;
            }

            foreach (DataRowView drv in dataView)
            {
                object flag = drv[UiStrings.ejL()];
                // Same attention test as row styling: only a value that converts to 1 counts.
                if (flag == null || flag == DBNull.Value || Convert.ToInt32(flag) != 1)
                {
                    continue;
                }

                _attentionRows++;
                // Net size of a line regardless of side. Credit 200 with debit 50 adds 150; debit
                // 150 with credit 0 also adds 150.
                _attentionAmount += Math.Abs(ReviewDecimal(drv[UiStrings.WX()]) - ReviewDecimal(drv[UiStrings.Ww()]));
            }
        }

        /// <summary>
        /// Wraps each character that is special in DataView LIKE patterns in brackets, so "5%*"
        /// becomes "5[%][*]". All other characters are copied as they are.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                {
                    sb.Append('[').Append(c).Append(']');
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private static string StateFilter(string state)
        {
            // Wraps a state code between UiStrings.ejx() and UiStrings.lp() to form one filter
            // clause.
            return UiStrings.ejx() + state + UiStrings.lp();
        }

        private string AppendFilter(string filter, string clause)
        {
            // While the accumulated text is null or whitespace, the clause stands alone. Otherwise
            // it is joined with UiStrings.axl().
            return string.IsNullOrWhiteSpace(filter) ? clause : filter + UiStrings.axl() + clause;
        }

        private async void FrmCashFlowReview_Shown(object sender, EventArgs e)
        {
            // async void handler. Every awaited method below catches Exception itself, so failures
            // surface as alerts rather than in the message loop.
            await LoadReviewAsync(true);
        }

        private async void btnReload_Click(object sender, EventArgs e)
        {
            await LoadReviewAsync(true);
        }

        private async void DateRange_Changed(object sender, EventArgs e)
        {
            // A date change reloads without schema setup, because the date range is part of the
            // query.
            await LoadReviewAsync(false);
        }

        private async void btnRebuildSelected_Click(object sender, EventArgs e)
        {
            await RebuildSelectedAsync();
        }

        private async void btnSetOperating_Click(object sender, EventArgs e)
        {
            // The operating, investing and financing buttons send section codes 1, 2 and 3. These
            // are the only calls that take the bucket-resolution path in
            // SetManualClassificationAsync.
            await SetManualClassificationAsync(1, null, false, false, UiStrings.fy(), UiStrings.ekB());
        }

        private async void btnSetInvesting_Click(object sender, EventArgs e)
        {
            await SetManualClassificationAsync(2, null, false, false, UiStrings.fZ(), UiStrings.ekb());
        }

        private async void btnSetFinancing_Click(object sender, EventArgs e)
        {
            await SetManualClassificationAsync(3, null, false, false, UiStrings.fz(), UiStrings.ekC());
        }

        private async void btnExclude_Click(object sender, EventArgs e)
        {
            // Exclude sends no section and sets excludeFromCashFlow. Non-cash sets both isNonCash
            // and excludeFromCashFlow.
            await SetManualClassificationAsync(null, null, false, true, UiStrings.GA(), UiStrings.ekc());
        }

        private async void btnNonCash_Click(object sender, EventArgs e)
        {
            await SetManualClassificationAsync(null, null, true, true, UiStrings.GB(), UiStrings.ekD());
        }

        private async void btnUnclassified_Click(object sender, EventArgs e)
        {
            // Unclassified sends no section but bucket UiStrings.Eg(), the same value
            // CreateRuleAsync treats as Unclassified.
            await SetManualClassificationAsync(null, UiStrings.Eg(), false, false, UiStrings.GC(), UiStrings.Gc());
        }

        private async void btnCreateRule_Click(object sender, EventArgs e)
        {
            await CreateRuleAsync();
        }

        private async void btnCashFlowHistoricalRebuilder_Click(object sender, EventArgs e)
        {
            await RebuildHistoricalFromRuleChangeAsync();
        }

        /// <summary>
        /// Runs a confirmation dialog, a background rebuild over the active fiscal year, a result
        /// summary and then a reload. CloseLoadingOverlay is called before any dialog so the
        /// overlay does not cover it. Repeated closes do nothing, because the method clears
        /// _overlay first.
        /// </summary>
        private async Task RebuildHistoricalFromRuleChangeAsync()
        {
            try
            {
                if (!PR.CanEdit)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lrC());
                    return;
                }

                int fiscalYearId = AppSettings2.Default.ActiveFiscalYearID;
                // A non-positive id means there is no active fiscal year to rebuild, so nothing
                // runs.
                if (fiscalYearId <= 0)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lrc());
                    return;
                }

                DialogResult confirm = MessageBox.Show(this,
                    UiStrings.lrD() + Environment.NewLine +
                    UiStrings.lrd() + Environment.NewLine +
                    UiStrings.lrE() + Environment.NewLine +
                    UiStrings.lre() + Environment.NewLine + Environment.NewLine +
                    UiStrings.HEp(),
                    UiStrings.lrF(),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                // Anything other than Yes, including closing the box, cancels.
                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                ShowLoadingOverlay();
                CashFlowRebuildReport report = await Task.Run(() =>
                {
                    var rebuilder = new CashFlowHistoricalRebuilder();
                    // The rebuilder is created inside the worker task, and its report is the only
                    // result carried back to the UI thread.
                    return rebuilder.RebuildAll(true, null, null, fiscalYearId, null);
                });
                CloseLoadingOverlay();

                // Rejected entries get a warning with both summary and details; otherwise only the
                // summary is shown.
                if (report.HasRejected)
                {
                    DaqiqDialogs.Warn(this, UiStrings.lrF(),
                        report.BuildSummaryText(), report.BuildDetailsText());
                }
                else
                {
                    xClsMain.ShowAlert(report.BuildSummaryText());
                }

                // Reloads without schema setup so the grid reflects the rebuilt data.
                await LoadReviewAsync(false);
            }
            catch (Exception uex) when (DaqiqErrorHandling.IsUserFacingValidation(uex))
            {
                // Validation exceptions are shown as warnings with their own message and are not
                // logged.
                CloseLoadingOverlay();
                DaqiqDialogs.Warn(this, UiStrings.lrF(), uex.Message, null);
            }
            catch (Exception ex)
            {
                // Other failures are logged and shown with the exception details.
                DaqiqErrorHandling.TryLogException(ex,
                    DaqiqErrorCategory.Accounting,
                    UiStrings.lrf(),
                    UiStrings.ahe(),
                    null,
                    UiStrings.lrG(),
                    null, null, null,
                    DaqiqErrorSeverity.Error);
                CloseLoadingOverlay();
                DaqiqDialogs.ErrorFromException(this,
                    UiStrings.lrg(),
                    UiStrings.lrH(),
                    UiStrings.lrh(),
                    ex);
            }
            finally
            {
                CloseLoadingOverlay();
            }
        }

        /// <summary>
        /// Calls _syncSvc.RebuildPreservingManual once per distinct head id among the selected
        /// rows, then reloads.
        /// </summary>
        private async Task RebuildSelectedAsync()
        {
            try
            {
                if (!PR.CanEdit)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lrI());
                    return;
                }

                int[] selectedRows = gvReview.GetSelectedRows();
                if (selectedRows == null || selectedRows.Length == 0)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lri());
                    return;
                }

                // Keyed by head id, so several selected lines of one head trigger a single
                // rebuild. The first selected line of each head supplies its module id and type.
                var heads = new Dictionary<int, (int SourceModuleId, string DocumentType)>();
                foreach (int rowHandle in selectedRows)
                {
                    // Negative handles are group rows in the selection.
                    if (rowHandle < 0) continue;
                    int accHeadId = ReviewInt(gvReview.GetRowCellValue(rowHandle, UiStrings.aEb()));
                    int mainRegId = ReviewInt(gvReview.GetRowCellValue(rowHandle, UiStrings.bes()));
                    string docType = Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.CRS()))
                        ?? UiStrings.fg();
                    // Rows without a positive head id are skipped. A selection made only of such
                    // rows ends in the alert below.
                    if (accHeadId <= 0 || heads.ContainsKey(accHeadId)) continue;
                    heads.Add(accHeadId, (mainRegId, docType));
                }

                if (heads.Count == 0)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lrJ());
                    return;
                }

                ShowLoadingOverlay();
                // All heads are rebuilt one after another in one worker task. If one throws, the
                // heads already processed stay rebuilt and the rest are not processed.
                await Task.Run(() =>
                {
                    foreach (var head in heads)
                    {
                        _syncSvc.RebuildPreservingManual(head.Key, head.Value.SourceModuleId, head.Value.DocumentType);
                    }
                });
                xClsMain.ShowAlert(UiStrings.lrj());
                // Reloads after the success alert. LoadReviewAsync's finally block closes the
                // overlay opened above.
                await LoadReviewAsync(false);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex,
                    DaqiqErrorCategory.Accounting,
                    UiStrings.lrK(),
                    UiStrings.ahe(),
                    null,
                    UiStrings.lrk(),
                    null, null, null,
                    DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(UiStrings.lrL());
            }
            finally
            {
                CloseLoadingOverlay();
            }
        }

        /// <summary>
        /// Writes one manual classification per selected line in a single service call. section is
        /// null for exclude, non-cash and unclassified, and only the unclassified call supplies a
        /// bucket. The caller's autoRuleCode and notes are stored with every row.
        /// </summary>
        private async Task SetManualClassificationAsync(int? section, string bucket, bool isNonCash,
            bool excludeFromCashFlow, string autoRuleCode, string notes)
        {
            try
            {
                if (!PR.CanEdit)
                {
                    xClsMain.ShowValidationAlert(UiStrings.Gw());
                    return;
                }

                int[] selectedRows = gvReview.GetSelectedRows();
                if (selectedRows == null || selectedRows.Length == 0)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lrl());
                    return;
                }

                // Only the three section buttons set explicitClass. For them a bucket is resolved;
                // for the others the bucket argument is passed as given.
                bool explicitClass = !isNonCash && !excludeFromCashFlow && section != null;
                string resolvedOverrideBucket = null;
                if (explicitClass)
                {
                    // A bucket typed in txtBucket overrides derivation for every selected row. It
                    // is upper-cased before the check, and the upper-cased text is what gets
                    // written. An unknown code stops the whole action before any write.
                    resolvedOverrideBucket = TrimToNull(txtBucket.Text);
                    if (resolvedOverrideBucket != null)
                    {
                        resolvedOverrideBucket = resolvedOverrideBucket.ToUpperInvariant();
                        if (!KnownStatementBuckets.Contains(resolvedOverrideBucket))
                        {
                            xClsMain.ShowValidationAlert(MessageTexts.BAq() + resolvedOverrideBucket + MessageTexts.BAR());
                            return;
                        }
                    }
                }

                var updates = new List<CashFlowReviewService.ManualClassificationWrite>();
                foreach (int rowHandle in selectedRows)
                {
                    if (rowHandle < 0)
                    {
                        continue;
                    }

                    long regId = ReviewLong(gvReview.GetRowCellValue(rowHandle, UiStrings.cED()));
                    // Rows without a positive line id are skipped silently. If none remain, the
                    // alert after the loop fires.
                    if (regId <= 0)
                    {
                        continue;
                    }

                    string bucketArg = bucket;
                    if (explicitClass)
                    {
                        if (resolvedOverrideBucket != null)
                        {
                            bucketArg = resolvedOverrideBucket;
                        }
                        else
                        {
                            // Without an override, the bucket is derived per row from the section,
                            // account code and direction. Direction counts as debit only when
                            // debit exceeds credit, so equal amounts take the credit path. For
                            // example, section 2 with debit 0 and credit 0 returns UiStrings.BA().
                            string accountCode = Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.z())) ?? string.Empty;
                            decimal credit = ReviewDecimal(gvReview.GetRowCellValue(rowHandle, UiStrings.WX()));
                            decimal debit = ReviewDecimal(gvReview.GetRowCellValue(rowHandle, UiStrings.Ww()));
                            bucketArg = CanonicalStatementLineBucket(section.Value, accountCode, debit > credit);
                        }
                    }

                    // Source module, document type and document id are copied from the row. Blank
                    // text becomes null and a missing id becomes 0.
                    updates.Add(new CashFlowReviewService.ManualClassificationWrite
                    {
                        RegID = regId,
                        Section = section,
                        Bucket = bucketArg,
                        IsNonCash = isNonCash,
                        ExcludeFromCashFlow = excludeFromCashFlow,
                        AutoRuleCode = autoRuleCode,
                        Notes = notes,
                        SourceModule = TrimToNull(Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.CRS()))),
                        SourceDocType = TrimToNull(Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.CRs()))),
                        SourceDocID = ReviewLong(gvReview.GetRowCellValue(rowHandle, UiStrings.CRT())),
                    });
                }

                if (updates.Count == 0)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lrN());
                    return;
                }

                ShowLoadingOverlay();
                // The alert shows the count returned by the service, not updates.Count.
                int updated = await Task.Run(() => _reviewSvc.ApplyManualClassification(updates));
                xClsMain.ShowAlert(UiStrings.lrn() + updated.ToString() + UiStrings.lrO());
                await LoadReviewAsync(false);
            }
            catch (Exception uex) when (DaqiqErrorHandling.IsUserFacingValidation(uex))
            {
                // Validation failures become a friendly alert and are not logged.
                xClsMain.ShowValidationAlert(DaqiqErrorHandling.ToUserFriendlyMessage(
                    uex, null, DaqiqErrorCategory.Validation));
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex,
                    DaqiqErrorCategory.Accounting,
                    UiStrings.lro(),
                    UiStrings.ahe(),
                    null,
                    UiStrings.lrP(),
                    null, null, null,
                    DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(UiStrings.lrp());
            }
            finally
            {
                CloseLoadingOverlay();
            }
        }

        /// <summary>
        /// Builds one rule from the focused row, not the selection, and saves it with the next user
        /// priority.
        /// </summary>
        private async Task CreateRuleAsync()
        {
            try
            {
                // Either the add or the edit right is enough, matching how ApplyPermissions
                // enables btnCreateRule.
                if (!PR.CanAdd && !PR.CanEdit)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lRu());
                    return;
                }

                int rowHandle = gvReview.FocusedRowHandle;
                if (rowHandle < 0)
                {
                    xClsMain.ShowValidationAlert(UiStrings.lRV());
                    return;
                }

                // Text fields are trimmed. An empty account code stops the action, since the rule
                // uses MatchMode ExactCode.
                string accountCode = Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.z()))?.Trim() ?? UiStrings.EmptyValueText();
                string accountName = Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.aa()))?.Trim()
                                     ?? UiStrings.EmptyValueText();
                string sourceModule = Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.CRS()))?.Trim()
                                      ?? UiStrings.EmptyValueText();
                string docType = Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.CRs()))?.Trim()
                                 ?? UiStrings.EmptyValueText();
                if (string.IsNullOrWhiteSpace(accountCode))
                {
                    xClsMain.ShowValidationAlert(UiStrings.lRv());
                    return;
                }

                bool isNonCash = ReviewBool(gvReview.GetRowCellValue(rowHandle, UiStrings.dLo()));
                bool exclude = ReviewBool(gvReview.GetRowCellValue(rowHandle, UiStrings.dLP()));
                int? section = ReviewNullableInt(gvReview.GetRowCellValue(rowHandle, UiStrings.dLn()));
                string bucket = Convert.ToString(gvReview.GetRowCellValue(rowHandle, UiStrings.dLO()))?.Trim();
                decimal credit = ReviewDecimal(gvReview.GetRowCellValue(rowHandle, UiStrings.WX()));
                decimal debit = ReviewDecimal(gvReview.GetRowCellValue(rowHandle, UiStrings.Ww()));
                // Three-way direction: debit above credit gives true, credit above debit gives
                // false, and equal amounts give null. Null later becomes
                // CashFlowEntryDirection.Both and blocks bucket derivation.
                bool? isDebitDirection = debit > credit ? true : (credit > debit ? (bool?)false : null);

                // A row already in section 1 to 3 but with a missing or unknown bucket gets a
                // derived one, if its direction is known. For example, section 2 with an empty
                // bucket, debit 500 and credit 0 gives UiStrings.Ba().
                if (section != null && section.Value >= 1 && section.Value <= 3
                    && !KnownStatementBuckets.Contains((bucket ?? string.Empty).ToUpperInvariant())
                    && isDebitDirection != null)
                {
                    bucket = CanonicalStatementLineBucket(section.Value, accountCode, isDebitDirection.Value);
                }

                string ruleNotes = UiStrings.lRW() + accountCode + UiStrings.PayTypeSeparator() + accountName + UiStrings.EU();

                // Treatment precedence is non-cash, then exclude, then unclassified when the
                // bucket equals UiStrings.Eg() ignoring case, and otherwise include.
                CashFlowTreatment treatment;
                if (isNonCash) treatment = CashFlowTreatment.NonCash;
                else if (exclude) treatment = CashFlowTreatment.Exclude;
                else if (string.Equals(bucket, UiStrings.Eg(), StringComparison.OrdinalIgnoreCase))
                    treatment = CashFlowTreatment.Unclassified;
                else treatment = CashFlowTreatment.Include;

                // An include rule needs a section from 1 to 3 and a known bucket. An equal-amount
                // row with no valid bucket fails here, because no bucket could be derived for it.
                if (treatment == CashFlowTreatment.Include
                    && (section == null || section.Value < 1 || section.Value > 3
                        || !KnownStatementBuckets.Contains((bucket ?? string.Empty).ToUpperInvariant())))
                {
                    xClsMain.ShowValidationAlert(UiStrings.lRw());
                    return;
                }
                // The rule code is built from the row's values alone, so the same account, module,
                // type, treatment and section always give the same code.
                string ruleCode = ReviewRuleCode(accountCode, sourceModule, docType, treatment, section);
                string ruleName = (UiStrings.lRX() + accountName).Trim();

                // Rules start active, match the exact account code, and narrow by module and
                // document type only when those are present. Section and bucket are stored only
                // for include rules.
                var rule = new CashFlowRule
                {
                    RuleCode = ruleCode,
                    RuleName = ruleName,
                    IsActive = true,
                    Priority = 0,
                    MatchMode = CashFlowMatchMode.ExactCode,
                    AccountCode = accountCode,
                    AccountNamePattern = null,
                    Direction = isDebitDirection == null
                        ? CashFlowEntryDirection.Both
                        : (isDebitDirection.Value ? CashFlowEntryDirection.Debit : CashFlowEntryDirection.Credit),
                    SourceModule = string.IsNullOrWhiteSpace(sourceModule) ? null : sourceModule,
                    SourceDocType = string.IsNullOrWhiteSpace(docType) ? null : docType,
                    RegHeadType = null,
                    Treatment = treatment,
                    CashFlowSection = treatment == CashFlowTreatment.Include ? section : null,
                    CashFlowBucket = treatment == CashFlowTreatment.Include ? TrimToNull(bucket) : null,
                    Notes = TrimToNull(ruleNotes),
                };

                ShowLoadingOverlay();
                await Task.Run(() =>
                {
                    // The priority is fetched inside the worker task right before the save, and
                    // the alert shows the value assigned here. The grid is not reloaded
                    // afterwards.
                    rule.Priority = _reviewSvc.GetNextUserRulePriority();
                    _ruleRepo.UpsertRule(rule, null);
                });
                xClsMain.ShowAlert(UiStrings.lRx() + rule.Priority.ToString() + UiStrings.lRY());
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex,
                    DaqiqErrorCategory.Accounting,
                    UiStrings.lRy(),
                    UiStrings.ahe(),
                    null,
                    UiStrings.lRZ(),
                    null, null, null,
                    DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(UiStrings.lRz());
            }
            finally
            {
                CloseLoadingOverlay();
            }
        }

        /// <summary>
        /// Builds the code as UiStrings.ejZ() followed by five parts joined with UiStrings.pF().
        /// The parts are the account code (UiStrings.aui() if null) with each
        /// UiStrings.FieldSeparator() replaced by that joiner, then module and type upper-cased or
        /// UiStrings.ejY() when blank. Next comes the treatment enum name upper-cased, then the
        /// section number or UiStrings.ejy(). An include rule in section 2 therefore ends with
        /// "INCLUDE", the joiner, then "2".
        /// </summary>
        private string ReviewRuleCode(string accountCode, string sourceModule, string docType, CashFlowTreatment treatment,
            int? section)
        {
            string cleanCode = (accountCode ?? UiStrings.aui()).Replace(UiStrings.FieldSeparator(), UiStrings.pF());
            string module = string.IsNullOrWhiteSpace(sourceModule) ? UiStrings.ejY() : sourceModule.Trim().ToUpperInvariant();
            string doc = string.IsNullOrWhiteSpace(docType) ? UiStrings.ejY() : docType.Trim().ToUpperInvariant();
            string treat = treatment.ToString().ToUpperInvariant();
            string sec = section.HasValue ? section.Value.ToString() : UiStrings.ejy();
            return UiStrings.ejZ() + cleanCode + UiStrings.pF() + module + UiStrings.pF() + doc + UiStrings.pF()
                   + treat + UiStrings.pF() + sec;
        }

        private void Filters_Changed(object sender, EventArgs e)
        {
            // Refilters the loaded table only; there is no database call.
            ApplyFilter();
        }

        private void gvReview_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Focus and selection changes only refresh the labels.
            UpdateSelectionState();
        }

        private void gvReview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectionState();
        }

        /// <summary>
        /// Printing requires the print right and at least one data row. The report is built from
        /// gcReview with the current filter applied.
        /// </summary>
        private void btnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                if (!PR.CanPrint)
                {
                    xClsMain.ShowValidationAlert(UiStrings.ejz());
                    return;
                }

                if (gvReview.DataRowCount == 0)
                {
                    xClsMain.ShowValidationAlert(UiStrings.eKA());
                    return;
                }

                // When attention rows exist, the notes carry their count and amount; otherwise the
                // fixed text UiStrings.eKa() is used.
                string notes = _attentionRows > 0
                    ? UiStrings.Bcf() + _attentionRows.ToString(UiStrings.FX())
                      + UiStrings.eKB() + _attentionAmount.ToString(UiStrings.hm()) + UiStrings.eKb()
                    : UiStrings.eKa();
                xClsMain.ShowGeneralReport(UiStrings.ahF(), BuildPrintTitle(), dtFrom.DateTime.Date,
                    dtTo.DateTime.Date, gcReview, notes, null, null, null, true, ThisForm, this);
            }
            catch (Exception ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                xClsMain.ShowValidationAlert(DaqiqErrorHandling.ToUserFriendlyMessage(
                    ex, null, DaqiqErrorCategory.Validation));
            }
            catch (Exception ex)
            {
                // Printing failures are logged under the printing category.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing,
                    UiStrings.eKC(), UiStrings.ahe(), null,
                    UiStrings.eKc(), null, null, null, DaqiqErrorSeverity.Error);
                xClsMain.ShowErrorAlert(UiStrings.eKD());
            }
        }

        /// <summary>
        /// The title records the chosen state, module and section texts, the search term if any,
        /// and the visible data row count. When present, it also adds the attention totals, so the
        /// printout shows which filter produced it.
        /// </summary>
        private string BuildPrintTitle()
        {
            string title = UiStrings.LP() + lkpState.Text + UiStrings.eKd() + lkpModule.Text
                           + UiStrings.eKE() + lkpSection.Text;
            string search = (txtSearch.Text ?? UiStrings.EmptyValueText()).Trim();
            if (!string.IsNullOrWhiteSpace(search))
            {
                title += UiStrings.eKe() + search;
            }

            title += UiStrings.eKF() + gvReview.DataRowCount.ToString(UiStrings.FX()) + UiStrings.eKf();
            if (_attentionRows > 0)
            {
                title += UiStrings.eKG() + _attentionRows.ToString(UiStrings.FX())
                         + UiStrings.eKg() + _attentionAmount.ToString(UiStrings.hm());
            }

            return title;
        }

        private void ApplyPermissions()
        {
            // Applied once, during setup. PR is cached, so enabling does not change while the form
            // is open; each action also rechecks PR when it runs.
            bool canView = PR.CanView;
            bool canEdit = PR.CanEdit;
            bool canAdd = PR.CanAdd;
            if (btnPrint != null)
            {
                btnPrint.Enabled = PR.CanPrint;
            }

            btnReload.Enabled = canView;
            btnRebuildSelected.Enabled = canEdit;
            btnCashFlowHistoricalRebuilder.Enabled = canEdit;
            btnSetOperating.Enabled = canEdit;
            btnSetInvesting.Enabled = canEdit;
            btnSetFinancing.Enabled = canEdit;
            btnExclude.Enabled = canEdit;
            btnNonCash.Enabled = canEdit;
            btnUnclassified.Enabled = canEdit;
            btnCreateRule.Enabled = canAdd || canEdit;
            // Without the view right, the whole grid is disabled, and LoadReviewAsync also refuses
            // to load.
            gcReview.Enabled = canView;
        }

        private void UpdateSelectionState()
        {
            int[] selectedRows = gvReview.GetSelectedRows();
            // Group rows have negative handles and are left out of the selected count.
            int selectedCount = selectedRows == null ? 0 : selectedRows.Count(handle => handle >= 0);
            // Counts the rows the view currently shows after filtering. Printing uses DataRowCount
            // instead.
            int rowCount = gvReview.RowCount;
            // The longer format takes the attention count and amount as arguments 2 and 3. The
            // shorter one takes only the row and selected counts.
            lblStatus.Text = _attentionRows > 0
                ? string.Format(UiStrings.lqu(), rowCount, selectedCount, _attentionRows, _attentionAmount)
                : string.Format(UiStrings.lqU(), rowCount, selectedCount);

            int focusedHandle = gvReview.FocusedRowHandle;
            // Shows the focused line's account code and name. A focused row without an account
            // code gets the same placeholder as no focus at all.
            if (focusedHandle >= 0)
            {
                string accountCode = Convert.ToString(gvReview.GetRowCellValue(focusedHandle, UiStrings.z()))
                                     ?? UiStrings.EmptyValueText();
                string accountName = Convert.ToString(gvReview.GetRowCellValue(focusedHandle, UiStrings.aa()))
                                     ?? UiStrings.EmptyValueText();
                lblFocused.Text = string.IsNullOrWhiteSpace(accountCode)
                    ? UiStrings.ejG()
                    : UiStrings.eKK() + accountCode + UiStrings.PayTypeSeparator() + accountName;
            }
            else
            {
                lblFocused.Text = UiStrings.ejG();
            }
        }

        private void ShowLoadingOverlay(Control owner = null)
        {
            // One overlay at a time. Before the handle exists, or after disposal, nothing is
            // shown.
            if (_overlay != null || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // owner defaults to the form itself; every caller in this form passes no argument.
            _overlay = SplashScreenManager.ShowOverlayForm(owner ?? this);
        }

        private void CloseLoadingOverlay()
        {
            // The field is cleared before closing, so a second call finds nothing to close. During
            // disposal the handle is only forgotten.
            IOverlaySplashScreenHandle current = _overlay;
            _overlay = null;
            if (current == null || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            // Closing can race with form teardown, so these two exception types are ignored.
            try
            {
                SplashScreenManager.CloseOverlayForm(current);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Null and DBNull read as 0. Other values go through Convert.ToInt32, which throws on
        /// non-numeric text; ReviewLong follows the same pattern.
        /// </summary>
        private static int ReviewInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            return Convert.ToInt32(value);
        }

        private static long ReviewLong(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0L;
            }

            return Convert.ToInt64(value);
        }

        /// <summary>
        /// Null and DBNull read as false, and text equal to UiStrings.Ro() reads as true.
        /// Everything else goes to Convert.ToBoolean, which treats non-zero numbers as true and
        /// accepts only "True" or "False" as text.
        /// </summary>
        private static bool ReviewBool(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (Convert.ToString(value) == UiStrings.Ro())
            {
                return true;
            }

            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Null, DBNull and blank text all read as null, which CreateRuleAsync treats as no
        /// section.
        /// </summary>
        private static int? ReviewNullableInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(Convert.ToString(value)))
            {
                return null;
            }

            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Whitespace-only input becomes null, so optional fields store null rather than blanks.
        /// </summary>
        private static string TrimToNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static decimal ReviewDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            // Invariant culture only matters for string values; numeric cell values convert
            // directly.
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Statement-line bucket for a row, chosen by section, account-code prefix and entry direction.
        /// </summary>
        internal static string CanonicalStatementLineBucket(int section, string accountCode, bool isDebitDirection)
        {
            // Prefix tests are ordinal and the first match wins, so branch order decides the
            // result. Blank codes match no prefix and get the last choice of their path: section 1
            // with a debit gives UiStrings.BI(). Section 2 looks only at direction. Any section
            // other than 2 or 3 uses the default path.
            string code = (accountCode ?? string.Empty).Trim();
            switch (section)
            {
                case 2:
                    return isDebitDirection ? UiStrings.Ba() : UiStrings.BA();
                case 3:
                    // Section 3 debit lines split on the DpQ and Dpq prefixes only. Credit lines
                    // try aS first, then DpQ or Dpq, and otherwise fall back to UiStrings.aT().
                    if (isDebitDirection)
                    {
                        return StartsWithAny(code, UiStrings.DpQ(), UiStrings.Dpq()) ? UiStrings.ar() : UiStrings.at();
                    }

                    if (StartsWithAny(code, UiStrings.aS()))
                    {
                        return UiStrings.@as();
                    }

                    if (StartsWithAny(code, UiStrings.DpQ(), UiStrings.Dpq()))
                    {
                        return UiStrings.aR();
                    }

                    return UiStrings.aT();
                default:
                    // Debit lines try DPh or DPi, then CAJ, then Dho, else BI. The credit list
                    // below is longer and tests Dho before CAJ.
                    if (isDebitDirection)
                    {
                        if (StartsWithAny(code, UiStrings.DPh(), UiStrings.DPi()))
                        {
                            return UiStrings.BJ();
                        }

                        if (StartsWithAny(code, UiStrings.CAJ()))
                        {
                            return UiStrings.BD();
                        }

                        if (StartsWithAny(code, UiStrings.Dho()))
                        {
                            return UiStrings.BG();
                        }

                        return UiStrings.BI();
                    }

                    if (StartsWithAny(code, UiStrings.DhI()))
                    {
                        return UiStrings.BB();
                    }

                    if (StartsWithAny(code, UiStrings.ekd()))
                    {
                        return UiStrings.BE();
                    }

                    if (StartsWithAny(code, UiStrings.Doz(), UiStrings.DPa()))
                    {
                        return UiStrings.aQ();
                    }

                    if (StartsWithAny(code, UiStrings.Dho()))
                    {
                        return UiStrings.Bf();
                    }

                    if (StartsWithAny(code, UiStrings.CAJ()))
                    {
                        return UiStrings.Bc();
                    }

                    return UiStrings.Bg();
            }
        }

        private static bool StartsWithAny(string value, params string[] prefixes)
        {
            // Blank values match nothing. Prefixes are compared ordinally, so case matters, and
            // the first match ends the loop.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            foreach (string prefix in prefixes)
            {
                if (value.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer-created components. The overlay and help flyout are released
            // by the FormClosed handlers instead.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: creates the buttons, filters, grid and labels and places them in
        /// layoutMain inside the base form's PnlMain. The setup is wrapped in BeginInit/EndInit and
        /// SuspendLayout/ResumeLayout pairs so layout runs once at the end. The historical
        /// rebuilder button's Click is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FrmCashFlowReview));
            layoutMain = new LayoutControl();
            panelTopButtons = new PanelControl();
            btnCashFlowHistoricalRebuilder = new SimpleButton();
            btnCreateRule = new SimpleButton();
            btnUnclassified = new SimpleButton();
            btnNonCash = new SimpleButton();
            btnExclude = new SimpleButton();
            btnSetFinancing = new SimpleButton();
            btnSetInvesting = new SimpleButton();
            btnSetOperating = new SimpleButton();
            btnRebuildSelected = new SimpleButton();
            btnReload = new SimpleButton();
            txtSearch = new TextEdit();
            lkpModule = new ComboBoxEdit();
            lkpState = new ComboBoxEdit();
            lkpSection = new ComboBoxEdit();
            dtFrom = new DateEdit();
            dtTo = new DateEdit();
            txtBucket = new TextEdit();
            gcReview = new GridControl();
            gvReview = new GridView();
            lblFocused = new LabelControl();
            lblStatus = new LabelControl();
            Root = new LayoutControlGroup();
            lycButtons = new LayoutControlItem();
            lycFrom = new LayoutControlItem();
            lycTo = new LayoutControlItem();
            lycModule = new LayoutControlItem();
            lycState = new LayoutControlItem();
            lycSection = new LayoutControlItem();
            lycSearch = new LayoutControlItem();
            lycBucket = new LayoutControlItem();
            lycGrid = new LayoutControlItem();
            lycFocused = new LayoutControlItem();
            lycStatus = new LayoutControlItem();
            emptyBottom = new EmptySpaceItem();
            ((ISupportInitialize)PnlMain).BeginInit();
            PnlMain.SuspendLayout();
            ((ISupportInitialize)layoutMain).BeginInit();
            layoutMain.SuspendLayout();
            ((ISupportInitialize)panelTopButtons).BeginInit();
            panelTopButtons.SuspendLayout();
            ((ISupportInitialize)txtSearch.Properties).BeginInit();
            ((ISupportInitialize)lkpModule.Properties).BeginInit();
            ((ISupportInitialize)lkpState.Properties).BeginInit();
            ((ISupportInitialize)lkpSection.Properties).BeginInit();
            ((ISupportInitialize)dtFrom.Properties).BeginInit();
            ((ISupportInitialize)dtFrom.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)dtTo.Properties).BeginInit();
            ((ISupportInitialize)dtTo.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)txtBucket.Properties).BeginInit();
            ((ISupportInitialize)gcReview).BeginInit();
            ((ISupportInitialize)gvReview).BeginInit();
            ((ISupportInitialize)Root).BeginInit();
            ((ISupportInitialize)lycButtons).BeginInit();
            ((ISupportInitialize)lycFrom).BeginInit();
            ((ISupportInitialize)lycTo).BeginInit();
            ((ISupportInitialize)lycModule).BeginInit();
            ((ISupportInitialize)lycState).BeginInit();
            ((ISupportInitialize)lycSection).BeginInit();
            ((ISupportInitialize)lycSearch).BeginInit();
            ((ISupportInitialize)lycBucket).BeginInit();
            ((ISupportInitialize)lycGrid).BeginInit();
            ((ISupportInitialize)lycFocused).BeginInit();
            ((ISupportInitialize)lycStatus).BeginInit();
            ((ISupportInitialize)emptyBottom).BeginInit();
            SuspendLayout();
            //
            // PnlMain
            //
            PnlMain.Controls.Add(layoutMain);
            PnlMain.Location = new Point(0, 45);
            PnlMain.Margin = new Padding(2, 3, 2, 3);
            PnlMain.Size = new Size(1938, 625);
            //
            // layoutMain
            //
            layoutMain.Controls.Add(panelTopButtons);
            layoutMain.Controls.Add(txtSearch);
            layoutMain.Controls.Add(lkpModule);
            layoutMain.Controls.Add(lkpState);
            layoutMain.Controls.Add(lkpSection);
            layoutMain.Controls.Add(dtFrom);
            layoutMain.Controls.Add(dtTo);
            layoutMain.Controls.Add(txtBucket);
            layoutMain.Controls.Add(gcReview);
            layoutMain.Controls.Add(lblFocused);
            layoutMain.Controls.Add(lblStatus);
            layoutMain.Dock = DockStyle.Fill;
            layoutMain.Location = new Point(2, 2);
            layoutMain.Margin = new Padding(4, 2, 4, 2);
            layoutMain.Name = UiStrings.lqV();
            layoutMain.OptionsView.RightToLeftMirroringApplied = true;
            layoutMain.Root = Root;
            layoutMain.Size = new Size(1934, 621);
            layoutMain.TabIndex = 0;
            //
            // panelTopButtons
            //
            panelTopButtons.BorderStyle = BorderStyles.NoBorder;
            panelTopButtons.Controls.Add(btnCashFlowHistoricalRebuilder);
            panelTopButtons.Controls.Add(btnCreateRule);
            panelTopButtons.Controls.Add(btnUnclassified);
            panelTopButtons.Controls.Add(btnNonCash);
            panelTopButtons.Controls.Add(btnExclude);
            panelTopButtons.Controls.Add(btnSetFinancing);
            panelTopButtons.Controls.Add(btnSetInvesting);
            panelTopButtons.Controls.Add(btnSetOperating);
            panelTopButtons.Controls.Add(btnRebuildSelected);
            panelTopButtons.Controls.Add(btnReload);
            panelTopButtons.Location = new Point(18, 11);
            panelTopButtons.Margin = new Padding(4, 2, 4, 2);
            panelTopButtons.Name = UiStrings.lqv();
            panelTopButtons.Size = new Size(1898, 45);
            panelTopButtons.TabIndex = 4;
            //
            // btnCashFlowHistoricalRebuilder
            //
            btnCashFlowHistoricalRebuilder.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCashFlowHistoricalRebuilder.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnCashFlowHistoricalRebuilder.Appearance.Options.UseFont = true;
            btnCashFlowHistoricalRebuilder.Location = new Point(1551, 2);
            btnCashFlowHistoricalRebuilder.Margin = new Padding(4, 2, 4, 2);
            btnCashFlowHistoricalRebuilder.Name = UiStrings.lqW();
            btnCashFlowHistoricalRebuilder.Size = new Size(117, 35);
            btnCashFlowHistoricalRebuilder.TabIndex = 9;
            btnCashFlowHistoricalRebuilder.Text = UiStrings.eJU();
            btnCashFlowHistoricalRebuilder.ToolTip = UiStrings.lqw();
            btnCashFlowHistoricalRebuilder.Click += btnCashFlowHistoricalRebuilder_Click;
            //
            // btnCreateRule
            //
            btnCreateRule.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCreateRule.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnCreateRule.Appearance.Options.UseFont = true;
            btnCreateRule.Location = new Point(375, 2);
            btnCreateRule.Margin = new Padding(4, 2, 4, 2);
            btnCreateRule.Name = UiStrings.lqX();
            btnCreateRule.Size = new Size(163, 35);
            btnCreateRule.TabIndex = 8;
            btnCreateRule.Text = UiStrings.lqx();
            btnCreateRule.ToolTip = UiStrings.lqY();
            //
            // btnUnclassified
            //
            btnUnclassified.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnUnclassified.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnUnclassified.Appearance.Options.UseFont = true;
            btnUnclassified.Location = new Point(545, 2);
            btnUnclassified.Margin = new Padding(4, 2, 4, 2);
            btnUnclassified.Name = UiStrings.lqy();
            btnUnclassified.Size = new Size(152, 35);
            btnUnclassified.TabIndex = 7;
            btnUnclassified.Text = UiStrings.lqZ();
            //
            // btnNonCash
            //
            btnNonCash.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnNonCash.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnNonCash.Appearance.Options.UseFont = true;
            btnNonCash.Location = new Point(704, 2);
            btnNonCash.Margin = new Padding(4, 2, 4, 2);
            btnNonCash.Name = UiStrings.lqz();
            btnNonCash.Size = new Size(128, 35);
            btnNonCash.TabIndex = 6;
            btnNonCash.Text = UiStrings.Gb();
            //
            // btnExclude
            //
            btnExclude.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnExclude.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnExclude.Appearance.Options.UseFont = true;
            btnExclude.Location = new Point(839, 2);
            btnExclude.Margin = new Padding(4, 2, 4, 2);
            btnExclude.Name = UiStrings.lRA();
            btnExclude.Size = new Size(117, 35);
            btnExclude.TabIndex = 5;
            btnExclude.Text = UiStrings.Ga();
            //
            // btnSetFinancing
            //
            btnSetFinancing.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSetFinancing.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnSetFinancing.Appearance.Options.UseFont = true;
            btnSetFinancing.Location = new Point(963, 2);
            btnSetFinancing.Margin = new Padding(4, 2, 4, 2);
            btnSetFinancing.Name = UiStrings.lRa();
            btnSetFinancing.Size = new Size(140, 35);
            btnSetFinancing.TabIndex = 4;
            btnSetFinancing.Text = UiStrings.eJp();
            //
            // btnSetInvesting
            //
            btnSetInvesting.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSetInvesting.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnSetInvesting.Appearance.Options.UseFont = true;
            btnSetInvesting.Location = new Point(1110, 2);
            btnSetInvesting.Margin = new Padding(4, 2, 4, 2);
            btnSetInvesting.Name = UiStrings.lRB();
            btnSetInvesting.Size = new Size(140, 35);
            btnSetInvesting.TabIndex = 3;
            btnSetInvesting.Text = UiStrings.eJo();
            //
            // btnSetOperating
            //
            btnSetOperating.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSetOperating.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnSetOperating.Appearance.Options.UseFont = true;
            btnSetOperating.Location = new Point(1257, 2);
            btnSetOperating.Margin = new Padding(4, 2, 4, 2);
            btnSetOperating.Name = UiStrings.lRb();
            btnSetOperating.Size = new Size(140, 35);
            btnSetOperating.TabIndex = 2;
            btnSetOperating.Text = UiStrings.eJn();
            //
            // btnRebuildSelected
            //
            btnRebuildSelected.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRebuildSelected.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnRebuildSelected.Appearance.Options.UseFont = true;
            btnRebuildSelected.Location = new Point(1404, 2);
            btnRebuildSelected.Margin = new Padding(4, 2, 4, 2);
            btnRebuildSelected.Name = UiStrings.lRC();
            btnRebuildSelected.Size = new Size(140, 35);
            btnRebuildSelected.TabIndex = 1;
            btnRebuildSelected.Text = UiStrings.eJT();
            btnRebuildSelected.ToolTip = UiStrings.lRc();
            //
            // btnReload
            //
            btnReload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnReload.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            btnReload.Appearance.Options.UseFont = true;
            btnReload.Location = new Point(1675, 2);
            btnReload.Margin = new Padding(4, 2, 4, 2);
            btnReload.Name = UiStrings.HyX();
            btnReload.Size = new Size(117, 35);
            btnReload.TabIndex = 0;
            btnReload.Text = UiStrings.ehG();
            //
            // txtSearch
            //
            txtSearch.Location = new Point(18, 60);
            txtSearch.Margin = new Padding(4, 2, 4, 2);
            txtSearch.Name = UiStrings.fOz();
            txtSearch.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            txtSearch.Properties.Appearance.Options.UseFont = true;
            txtSearch.Properties.NullValuePrompt = UiStrings.lRD();
            txtSearch.Size = new Size(201, 38);
            txtSearch.StyleController = layoutMain;
            txtSearch.TabIndex = 6;
            //
            // lkpModule
            //
            lkpModule.Location = new Point(1077, 60);
            lkpModule.Margin = new Padding(4, 2, 4, 2);
            lkpModule.Name = UiStrings.lRd();
            lkpModule.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lkpModule.Properties.Appearance.Options.UseFont = true;
            lkpModule.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpModule.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            lkpModule.Size = new Size(147, 38);
            lkpModule.StyleController = layoutMain;
            lkpModule.TabIndex = 2;
            //
            // lkpState
            //
            lkpState.Location = new Point(775, 60);
            lkpState.Margin = new Padding(4, 2, 4, 2);
            lkpState.Name = UiStrings.lRE();
            lkpState.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lkpState.Properties.Appearance.Options.UseFont = true;
            lkpState.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpState.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            lkpState.Size = new Size(202, 38);
            lkpState.StyleController = layoutMain;
            lkpState.TabIndex = 3;
            //
            // lkpSection
            //
            lkpSection.Location = new Point(522, 60);
            lkpSection.Margin = new Padding(4, 2, 4, 2);
            lkpSection.Name = UiStrings.lRe();
            lkpSection.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lkpSection.Properties.Appearance.Options.UseFont = true;
            lkpSection.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpSection.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            lkpSection.Size = new Size(153, 38);
            lkpSection.StyleController = layoutMain;
            lkpSection.TabIndex = 4;
            //
            // dtFrom
            //
            dtFrom.EditValue = null;
            dtFrom.Location = new Point(1572, 60);
            dtFrom.Margin = new Padding(4, 2, 4, 2);
            dtFrom.Name = UiStrings.lRF();
            dtFrom.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            dtFrom.Properties.Appearance.Options.UseFont = true;
            dtFrom.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtFrom.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            dtFrom.Size = new Size(236, 38);
            dtFrom.StyleController = layoutMain;
            dtFrom.TabIndex = 0;
            //
            // dtTo
            //
            dtTo.EditValue = null;
            dtTo.Location = new Point(1324, 60);
            dtTo.Margin = new Padding(4, 2, 4, 2);
            dtTo.Name = UiStrings.lRf();
            dtTo.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            dtTo.Properties.Appearance.Options.UseFont = true;
            dtTo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtTo.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dtTo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            dtTo.Size = new Size(148, 38);
            dtTo.StyleController = layoutMain;
            dtTo.TabIndex = 1;
            //
            // txtBucket
            //
            txtBucket.Location = new Point(225, 60);
            txtBucket.Margin = new Padding(4, 2, 4, 2);
            txtBucket.Name = UiStrings.lRG();
            txtBucket.Properties.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            txtBucket.Properties.Appearance.Options.UseFont = true;
            txtBucket.Properties.NullValuePrompt = UiStrings.lRg();
            txtBucket.Size = new Size(197, 38);
            txtBucket.StyleController = layoutMain;
            txtBucket.TabIndex = 5;
            //
            // gcReview
            //
            gcReview.EmbeddedNavigator.Margin = new Padding(4, 2, 4, 2);
            gcReview.Location = new Point(18, 102);
            gcReview.MainView = gvReview;
            gcReview.Margin = new Padding(4, 2, 4, 2);
            gcReview.Name = UiStrings.lRH();
            gcReview.Size = new Size(1898, 481);
            gcReview.TabIndex = 7;
            gcReview.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvReview });
            //
            // gvReview
            //
            gvReview.Appearance.HeaderPanel.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            gvReview.Appearance.HeaderPanel.Options.UseFont = true;
            gvReview.Appearance.Row.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            gvReview.Appearance.Row.Options.UseFont = true;
            gvReview.DetailHeight = 243;
            gvReview.GridControl = gcReview;
            gvReview.Name = UiStrings.lRh();
            gvReview.OptionsEditForm.PopupEditFormWidth = 933;
            gvReview.OptionsView.ShowGroupPanel = false;
            //
            // lblFocused
            //
            lblFocused.Location = new Point(18, 587);
            lblFocused.Margin = new Padding(4, 2, 4, 2);
            lblFocused.Name = UiStrings.lRI();
            lblFocused.Size = new Size(90, 14);
            lblFocused.StyleController = layoutMain;
            lblFocused.TabIndex = 8;
            lblFocused.Text = UiStrings.ejG();
            //
            // lblStatus
            //
            lblStatus.Appearance.Font = new Font(UiStrings.DefaultFontFamily(), 8.999999F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblStatus.Appearance.Options.UseFont = true;
            lblStatus.Location = new Point(1807, 587);
            lblStatus.Margin = new Padding(4, 2, 4, 2);
            lblStatus.Name = UiStrings.enG();
            lblStatus.Size = new Size(109, 23);
            lblStatus.StyleController = layoutMain;
            lblStatus.TabIndex = 9;
            lblStatus.Text = UiStrings.lRi();
            //
            // Root
            //
            Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new BaseLayoutItem[]
            {
                lycButtons, lycFrom, lycTo, lycModule, lycState, lycSection,
                lycSearch, lycBucket, lycGrid, lycFocused, lycStatus, emptyBottom,
            });
            Root.Name = UiStrings.hb();
            Root.Size = new Size(1934, 621);
            Root.TextVisible = false;
            //
            // lycButtons
            //
            lycButtons.Control = panelTopButtons;
            lycButtons.Location = new Point(0, 0);
            lycButtons.Name = UiStrings.lRJ();
            lycButtons.Size = new Size(1904, 49);
            lycButtons.TextSize = new Size(0, 0);
            lycButtons.TextVisible = false;
            //
            // lycFrom
            //
            lycFrom.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lycFrom.AppearanceItemCaption.Options.UseFont = true;
            lycFrom.Control = dtFrom;
            lycFrom.Location = new Point(1554, 49);
            lycFrom.Name = UiStrings.lRj();
            lycFrom.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 17, 2, 2);
            lycFrom.Size = new Size(350, 42);
            lycFrom.Text = UiStrings.cUF();
            //
            // lycTo
            //
            lycTo.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lycTo.AppearanceItemCaption.Options.UseFont = true;
            lycTo.Control = dtTo;
            lycTo.Location = new Point(1306, 49);
            lycTo.Name = UiStrings.lRK();
            lycTo.Size = new Size(248, 42);
            lycTo.Text = UiStrings.cZJ();
            //
            // lycModule
            //
            lycModule.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lycModule.AppearanceItemCaption.Options.UseFont = true;
            lycModule.Control = lkpModule;
            lycModule.Location = new Point(1059, 49);
            lycModule.Name = UiStrings.lRk();
            lycModule.Size = new Size(247, 42);
            lycModule.Text = UiStrings.eJI();
            //
            // lycState
            //
            lycState.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lycState.AppearanceItemCaption.Options.UseFont = true;
            lycState.Control = lkpState;
            lycState.Location = new Point(757, 49);
            lycState.Name = UiStrings.lRL();
            lycState.Size = new Size(302, 42);
            lycState.Text = UiStrings.bUC();
            //
            // lycSection
            //
            lycSection.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lycSection.AppearanceItemCaption.Options.UseFont = true;
            lycSection.Control = lkpSection;
            lycSection.Location = new Point(504, 49);
            lycSection.Name = UiStrings.lRl();
            lycSection.Size = new Size(253, 42);
            lycSection.Text = UiStrings.eIa();
            //
            // lycSearch
            //
            lycSearch.Control = txtSearch;
            lycSearch.Location = new Point(0, 49);
            lycSearch.Name = UiStrings.lRM();
            lycSearch.Size = new Size(207, 42);
            lycSearch.TextSize = new Size(0, 0);
            lycSearch.TextVisible = false;
            //
            // lycBucket
            //
            lycBucket.AppearanceItemCaption.Font = new Font(UiStrings.DefaultFontFamily(), 9F);
            lycBucket.AppearanceItemCaption.Options.UseFont = true;
            lycBucket.Control = txtBucket;
            lycBucket.Location = new Point(207, 49);
            lycBucket.Name = UiStrings.lRm();
            lycBucket.Size = new Size(297, 42);
            lycBucket.Text = UiStrings.lRN();
            //
            // lycGrid
            //
            lycGrid.Control = gcReview;
            lycGrid.Location = new Point(0, 91);
            lycGrid.Name = UiStrings.lRn();
            lycGrid.Size = new Size(1904, 485);
            lycGrid.TextSize = new Size(0, 0);
            lycGrid.TextVisible = false;
            //
            // lycFocused
            //
            lycFocused.Control = lblFocused;
            lycFocused.Location = new Point(0, 576);
            lycFocused.Name = UiStrings.lRO();
            lycFocused.Size = new Size(96, 27);
            lycFocused.TextSize = new Size(0, 0);
            lycFocused.TextVisible = false;
            //
            // lycStatus
            //
            lycStatus.Control = lblStatus;
            lycStatus.Location = new Point(1789, 576);
            lycStatus.Name = UiStrings.lRo();
            lycStatus.Size = new Size(115, 27);
            lycStatus.TextSize = new Size(0, 0);
            lycStatus.TextVisible = false;
            //
            // emptyBottom
            //
            emptyBottom.Location = new Point(96, 576);
            emptyBottom.Name = UiStrings.lRP();
            emptyBottom.Size = new Size(1693, 27);
            //
            // FrmCashFlowReview
            //
            Appearance.Options.UseFont = true;
            AutoScaleDimensions = new SizeF(7F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1938, 715);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            IconOptions.SvgImage = (SvgImage)resources.GetObject(UiStrings.lRp());
            Margin = new Padding(2, 3, 2, 3);
            MaximizeBox = false;
            Name = UiStrings.ahe();
            Tag = UiStrings.ahe();
            Text = UiStrings.ahF();
            ((ISupportInitialize)PnlMain).EndInit();
            PnlMain.ResumeLayout(false);
            ((ISupportInitialize)layoutMain).EndInit();
            layoutMain.ResumeLayout(false);
            ((ISupportInitialize)panelTopButtons).EndInit();
            panelTopButtons.ResumeLayout(false);
            ((ISupportInitialize)txtSearch.Properties).EndInit();
            ((ISupportInitialize)lkpModule.Properties).EndInit();
            ((ISupportInitialize)lkpState.Properties).EndInit();
            ((ISupportInitialize)lkpSection.Properties).EndInit();
            ((ISupportInitialize)dtFrom.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtFrom.Properties).EndInit();
            ((ISupportInitialize)dtTo.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)dtTo.Properties).EndInit();
            ((ISupportInitialize)txtBucket.Properties).EndInit();
            ((ISupportInitialize)gcReview).EndInit();
            ((ISupportInitialize)gvReview).EndInit();
            ((ISupportInitialize)Root).EndInit();
            ((ISupportInitialize)lycButtons).EndInit();
            ((ISupportInitialize)lycFrom).EndInit();
            ((ISupportInitialize)lycTo).EndInit();
            ((ISupportInitialize)lycModule).EndInit();
            ((ISupportInitialize)lycState).EndInit();
            ((ISupportInitialize)lycSection).EndInit();
            ((ISupportInitialize)lycSearch).EndInit();
            ((ISupportInitialize)lycBucket).EndInit();
            ((ISupportInitialize)lycGrid).EndInit();
            ((ISupportInitialize)lycFocused).EndInit();
            ((ISupportInitialize)lycStatus).EndInit();
            ((ISupportInitialize)emptyBottom).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
