/*
 * Shows and edits the rules that sort accounting movements into cash-flow categories, in two views
 * that share one rules table and one accounts table loaded from the database. The simple view
 * groups active rules into category cards and marks each row healthy or not. The advanced view has
 * a filterable rules grid, an accounts grid and an editor whose fields are checked as they change.
 * Selecting a grid row loads the editor, and saving or deleting writes through the repository.
 * Every save, delete or reset then reloads the rules, recounts the statistics, redraws the simple
 * view and raises change notifications. The completeness window sends a picked finding back here,
 * where it opens the matching rule or fills the editor for a new one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.CashFlow
{
    /// <summary>
    /// واجهة WPF الأصلية لشاشة «قواعد التصنيف».
    /// الوضع البسيط (قراءة فقط + إضافة قاعدة) + الوضع المتقدم.
    /// </summary>
    public class CashFlowRulesWpfSurface : UserControl
{
    /// <summary>عنصر Combo بقيمة رقمية مخفية.</summary>
    private sealed class NumericChoice
    {
        public string Text { get; set; }
        public int Value { get; set; }
        /// <summary>
        /// Returns the label so a combo still shows readable text even where the display path is
        /// not applied.
        /// </summary>
        public override string ToString() { return Text; }
    }

    /// <summary>عنصر Combo بقيمة نصية مخفية.</summary>
    private sealed class TextChoice
    {
        public string Text { get; set; }
        public string Value { get; set; }
        public override string ToString() { return Text; }
    }

    /// <summary>سطر واحد في الوضع البسيط.</summary>
    private sealed class RuleRowModel
    {
        /// <summary>
        /// One card row built by the simple-view item builders; Problem stays null exactly when
        /// Healthy is true, and RuleCode is the key used to find the same rule in the advanced
        /// grid.
        /// </summary>
        public string Title;
        public string Subtitle;
        public string RuleCode;
        public bool Healthy;
        public string Problem;
    }

    /// <summary>
    /// Exposes the dirty tracker attached to the editor card, so a host can ask about unsaved edits
    /// before closing.
    /// </summary>
    public RalveDor.AppForms.WpfNative.MelroliaDirtyTracker Tracker { get { return _tracker; } }

    /// <summary>
    /// Width in device-independent units below which the advanced view hides the accounts panel;
    /// see ApplyResponsiveLayout.
    /// </summary>
    private const double NarrowWidth = 900.0;

    private readonly CashFlowRuleRepository _repo = new CashFlowRuleRepository();
    private readonly RalveDor.AppForms.WpfNative.MelroliaDirtyTracker _tracker
        = new RalveDor.AppForms.WpfNative.MelroliaDirtyTracker(UiStrings.SessionDataWillBeLost());

    /// <summary>
    /// Fixed at construction; every write path (save, delete, reset) checks it through
    /// EnsureCanEdit before touching the repository.
    /// </summary>
    private readonly bool _canEdit;
    private readonly Action _onCriticalChanged;

    private DataTable _dtRules;
    private DataTable _dtAccounts;
    private Grid _root;
    private WrapPanel _stats;
    private Border _warningBar;
    private TextBlock _warningText;
    private TextBlock _statRules;
    private TextBlock _statActive;
    private TextBlock _statUncovered;
    private ToggleButton _btnSimple;
    private ToggleButton _btnAdvanced;
    private ScrollViewer _simplePane;
    private Grid _advancedPane;
    private TextBox _txtRuleSearch;
    private DataGrid _grid;
    private TextBox _txtTreeSearch;
    private DataGrid _accountsGrid;
    private TextBox _txtRuleName;
    private TextBox _txtPriority;
    private TextBox _txtAccountCode;
    private TextBox _txtNamePattern;
    private TextBox _txtNotes;
    /// <summary>
    /// Code of the rule now in the editor; null for a new rule, so SaveRule generates a fresh
    /// unique code instead of reusing it.
    /// </summary>
    private string _editingRuleCode;
    private ToggleButton _chkActive;
    private ComboBox _cboMatchMode;
    private ComboBox _cboDirection;
    private ComboBox _cboTreatment;
    private ComboBox _cboBucket;
    private ComboBox _cboModule;
    private ComboBox _cboDocType;
    private ComboBox _cboRegHeadType;
    private TextBlock _bucketHelp;
    private TextBlock _validationText;
    private Border _validationBar;
    /// <summary>
    /// Database id of the rule in the editor; 0 means a new rule, and after a save it is replaced
    /// with the id read back from the reloaded table so the next save updates the same row.
    /// </summary>
    private long _editingRuleId;
    /// <summary>
    /// Set while the editor is filled in bulk so the selection and text handlers fired by each
    /// assignment skip validation until every field holds its final value.
    /// </summary>
    private bool _suspendValidation;
    /// <summary>
    /// Bucket code read from the loaded row; SaveRule falls back to it when no catalog bucket is
    /// selected, so a stored code that is missing from the catalog is written back unchanged.
    /// </summary>
    private string _keepBucketOnLoad;

    public CashFlowRulesWpfSurface(bool canEdit, Action onCriticalChanged = null)
    {
        _canEdit = canEdit;
        // A missing callback becomes an empty delegate, so the save, delete and reset paths can
        // invoke it without a null check.
        _onCriticalChanged = onCriticalChanged ?? delegate { };
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = FormKit.UiFont();
        Background = FormKit.SoftBackgroundBrush();
    }

    /// <summary>
    /// Must be called once after construction; the constructor alone builds no controls.
    /// </summary>
    public void InitializeSurface()
    {
        try
        {
            // Controls come first because LoadAccounts and LoadRules bind straight into the grids
            // that BuildUi creates.
            BuildUi();
            // Accounts load before rules because FillRuleDisplayCells looks up account existence
            // and names in the accounts table while it fills each rule row.
            LoadAccounts();
            LoadRules();
            RefreshStats();
            // Runs after loading because RenderSimpleView returns early while the rules table is
            // still null.
            SetSimpleMode(true);
            // The two search boxes are excluded from dirty tracking, so typing a search term does
            // not count as an unsaved edit.
            RalveDor.AppForms.WpfNative.MelroliaDirtyTracker.SetIgnore(_txtRuleSearch, true);
            RalveDor.AppForms.WpfNative.MelroliaDirtyTracker.SetIgnore(_txtTreeSearch, true);
            // Clears any dirty state caused by filling the editor during start-up.
            _tracker.Reset();
        }
        catch (Exception ex)
        {
            // Any start-up failure is logged and reported under the form-load category instead of
            // escaping to the host, which can leave the surface partly built.
            RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Ui, UiStrings.FormLoadError(), UiStrings.CashFlowRulesFormName(), null, UiStrings.FormLoadFailedMessage(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
        }
    }

    /// <summary>الهيكل: شريط إحصائيات + شارة تحذيرية + شريط تبديل بسيط/متقدم + الوضعان.</summary>
    private void BuildUi()
    {
        _root = new Grid { Margin = new Thickness(12) };
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // إحصائيات
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // تحذير
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // شريط التبديل
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // الوضع

        _stats = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        _statRules = new TextBlock();
        _statActive = new TextBlock();
        _statUncovered = new TextBlock();
        _stats.Children.Add(FormKit.StatCard(UiStrings.RuleCount(), _statRules, UiStrings.SimpleRulesExplainer(), FormKit.SoftInfoBrush(), null));
        _stats.Children.Add(FormKit.StatCard(UiStrings.ActiveRuleCount(), _statActive, UiStrings.ActiveRuleCountHelp(), FormKit.SoftInfoBrush(), null));
        _stats.Children.Add(FormKit.StatCard(UiStrings.UncoveredCashAccounts(), _statUncovered, UiStrings.UncoveredCashAccountsFix(), FormKit.SoftInfoBrush(), null));
        Grid.SetRow(_stats, 0);
        _root.Children.Add(_stats);

        _warningText = new TextBlock
        {
            Foreground = FormKit.DangerBrush(),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = FormKit.UiFont()
        };
        _warningBar = FormKit.InfoBar(_warningText);
        _warningBar.BorderBrush = FormKit.DangerBrush();
        // The warning bar gets a danger border and a pale fill so it reads apart from the neutral
        // info bars.
        _warningBar.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2));
        // Starts hidden; RefreshStats shows it only when the uncovered-account count is not zero.
        _warningBar.Visibility = Visibility.Collapsed;
        _warningBar.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(_warningBar, 1);
        _root.Children.Add(_warningBar);

        WrapPanel toolbar = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            VerticalAlignment = VerticalAlignment.Center
        };
        _btnSimple = MakeModeButton(UiStrings.SimpleMode());
        // Only Checked is handled, so a mode switch happens when a toggle becomes checked;
        // SetSimpleMode keeps the pair mutually exclusive.
        _btnSimple.Checked += Btn_SimpleMode_Click;
        toolbar.Children.Add(_btnSimple);
        _btnAdvanced = MakeModeButton(UiStrings.AdvancedMode());
        _btnAdvanced.Checked += Btn_AdvancedMode_Click;
        toolbar.Children.Add(_btnAdvanced);

        Button btnCheck = FormKit.ActionButton(UiStrings.CheckCoverage(), FormKit.SuccessBrush(), Brushes.White, 130);
        btnCheck.Margin = new Thickness(12, 2, 4, 2);
        btnCheck.Click += Btn_CheckCoverage_Click;
        FormKit.Tooltip(btnCheck, UiStrings.CheckCoverageTooltip());
        toolbar.Children.Add(btnCheck);

        Button btnRefresh = FormKit.ActionButton(UiStrings.RefreshAction(), FormKit.PrimaryBrush(), Brushes.White, 110);
        btnRefresh.Click += Btn_Refresh_Click;
        toolbar.Children.Add(btnRefresh);

        Button btnReset = FormKit.ActionButton(UiStrings.ResetDefaultRulesCaption(), FormKit.PrimaryBrush(), Brushes.White, 170);
        btnReset.Click += Btn_ResetDefaults_Click;
        toolbar.Children.Add(btnReset);

        Grid.SetRow(toolbar, 2);
        _root.Children.Add(toolbar);

        _simplePane = BuildSimplePane();
        Grid.SetRow(_simplePane, 3);
        _root.Children.Add(_simplePane);

        // Both panes sit in row 3; SetSimpleMode swaps their visibility rather than replacing
        // content.
        _advancedPane = BuildAdvancedPane();
        Grid.SetRow(_advancedPane, 3);
        _root.Children.Add(_advancedPane);

        // Every resize re-runs the responsive layout with the new width, which covers the first
        // layout pass too.
        SizeChanged += delegate(object sender, SizeChangedEventArgs e) { ApplyResponsiveLayout(e.NewSize.Width); };
        Content = _root;
    }

    private static ToggleButton MakeModeButton(string text)
    {
        return global::ItemEditor.ControlFactory.CreateTabToggle(text);
    }

    /// <summary>
    /// Re-entry guard: setting IsChecked inside SetSimpleMode raises Checked again, which calls
    /// back into SetSimpleMode; the guard turns that nested call into a no-op.
    /// </summary>
    private bool _switchingMode;

    private void SetSimpleMode(bool simple)
    {
        // A nested call from a toggle's Checked event returns here, so the outer call alone
        // decides the final state.
        if (_switchingMode) { return; }
        _switchingMode = true;
        try
        {
            _btnSimple.IsChecked = simple;
            _btnAdvanced.IsChecked = !simple;
            _simplePane.Visibility = simple ? Visibility.Visible : Visibility.Collapsed;
            _advancedPane.Visibility = simple ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _switchingMode = false;
        }
        // The simple view is rebuilt on every switch to it so its cards reflect the latest loaded
        // rules; switching to advanced leaves the grid as it is.
        if (simple) { RenderSimpleView(); }
    }

    private Grid _advancedBody;
    private Border _accountsCard;

    /// <summary>في العرض الضيق تختفي لوحة شجرة الحسابات ويبقى جدول القواعد فقط.</summary>
    private void ApplyResponsiveLayout(double width)
    {
        // Returns quietly if a resize arrives before the advanced pane exists.
        if (_advancedBody == null) { return; }
        // A width of 0, as can occur before the first measure, counts as wide. For example 850 is
        // narrow and collapses columns 0 and 1, while 950 restores the 1.6* accounts column and
        // the 8-unit gap.
        bool narrow = width > 0 && width < NarrowWidth;

        _advancedBody.ColumnDefinitions[0].Width = narrow
            ? new GridLength(0)
            : new GridLength(1.6, GridUnitType.Star);
        _advancedBody.ColumnDefinitions[1].Width = narrow
            ? new GridLength(0)
            : new GridLength(8);
        // The rules column stays star-sized in both layouts, so the rules grid takes all space
        // when the accounts panel is hidden.
        _advancedBody.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);

        if (_accountsCard != null)
        {
            _accountsCard.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // ================================================================
    //  الوضع البسيط: كروت للقراءة + إضافة قاعدة جديدة
    // ================================================================

    private StackPanel _simpleBody;

    private ScrollViewer BuildSimplePane()
    {
        _simpleBody = new StackPanel();
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _simpleBody
        };
    }

    /// <summary>يبني ويعرض الوضع البسيط من القواعد المحمّلة حالياً.</summary>
    private void RenderSimpleView()
    {
        // Nothing is drawn until both the container and the rules table exist; this keeps an early
        // call from SetSimpleMode harmless.
        if (_simpleBody == null || _dtRules == null) { return; }
        _simpleBody.Children.Clear();

        _simpleBody.Children.Add(BuildSimplePurpose());

        // Only the core section passes a bucket code to its add button, so adding from there
        // pre-filters the advanced grid to that bucket; the others pass null, which clears the
        // search.
        _simpleBody.Children.Add(SimpleSection(
            UiStrings.SimpleCategoryCore(),
            UiStrings.SimpleCategoryCoreHelp(),
            UiStrings.SimpleCategoryCoreBase(),
            CoreItems(),
            UiStrings.ClosingCashBucketCode()));

        _simpleBody.Children.Add(SimpleSection(
            UiStrings.SimpleCategoryInflow(),
            UiStrings.SimpleCategoryInflowHelp(),
            UiStrings.SimpleCategoryInflowBase(),
            FlowItems(CashFlowEntryDirection.In), null));

        _simpleBody.Children.Add(SimpleSection(
            UiStrings.SimpleCategoryOutflow(),
            UiStrings.SimpleCategoryOutflowHelp(),
            UiStrings.SimpleCategoryOutflowBase(),
            FlowItems(CashFlowEntryDirection.Out), null));

        _simpleBody.Children.Add(SimpleSection(
            UiStrings.SimpleCategoryExcluded(),
            UiStrings.SimpleCategoryExcludedHelp(),
            UiStrings.SimpleCategoryExcludedBase(),
            ExcludedItems(), null));

        _simpleBody.Children.Add(SimpleSection(
            UiStrings.SimpleCategoryCashAccounts(),
            UiStrings.SimpleCategoryCashAccountsHelp(),
            UiStrings.SimpleCategoryCashAccountsBase(),
            CashAccountItems(), null));
    }

    private UIElement BuildSimplePurpose()
    {
        Border bar = FormKit.InfoBar(new TextBlock
        {
            Text = UiStrings.SimplePurposeSummary(),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = FormKit.UiFont()
        });
        bar.Margin = new Thickness(0, 0, 0, 12);
        return bar;
    }

    /// <summary>قواعد حسابات النقدية الأساسية (فئة النقدية الختامية) الفعّالة.</summary>
    private List<RuleRowModel> CoreItems()
    {
        List<RuleRowModel> list = new List<RuleRowModel>();
        if (_dtRules == null) { return list; }

        foreach (DataRow row in _dtRules.Rows)
        {
            if (!string.Equals(Convert.ToString(row[UiStrings.BucketColumn()]), UiStrings.ClosingCashBucketCode(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Convert.ToString(row[UiStrings.SourceModuleColumn()]), UiStrings.CashAccountModuleValue(), StringComparison.OrdinalIgnoreCase) ||
                IntOf(row, UiStrings.IsActiveColumn()) != 1)
            {
                continue;
            }
            string code = (Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? string.Empty).Trim();
            // A missing or unreadable match mode counts as 2, the same default the editor and
            // display cells use.
            int matchMode = IntOf(row, UiStrings.MatchModeColumn(), 2);

            string problem = null;
            // Problems are checked in order and only the first is kept: a name-pattern rule (mode
            // 3) first, then an empty account code, then a code that matches no account by prefix.
            if (matchMode == 3)
            {
                problem = UiStrings.SimpleCoreNameMatchProblem();
            }
            else if (code.Length == 0)
            {
                problem = UiStrings.SimpleCoreAccountMissing();
            }
            else if (!AccountExists(code))
            {
                problem = UiStrings.SimpleAccountNoLongerExists();
            }

            list.Add(new RuleRowModel
            {
                Title = code.Length > 0 ? code + UiStrings.TitleSeparator() + GetOfficialNameForCode(code) : Convert.ToString(row[UiStrings.RuleNameColumn()]),
                Subtitle = WpfMatchMode(matchMode),
                RuleCode = Convert.ToString(row[UiStrings.RuleCodeColumn()]),
                Healthy = problem == null,
                Problem = problem
            });
        }
        // Ordinal sort by title; SimpleSection later moves unhealthy rows to the top while keeping
        // this order within each group.
        return list.OrderBy(x => x.Title, StringComparer.Ordinal).ToList();
    }

    /// <summary>قواعد التصنيف العادية (خارج حسابات النقدية) الفعّالة لاتجاه حركة معيّن.</summary>
    private List<RuleRowModel> FlowItems(CashFlowEntryDirection direction)
    {
        List<RuleRowModel> list = new List<RuleRowModel>();
        if (_dtRules == null) { return list; }

        foreach (DataRow row in _dtRules.Rows)
        {
            // Only the plain classification treatment (0) outside the cash-account module belongs
            // to the inflow and outflow lists.
            if (IntOf(row, UiStrings.TreatmentColumn()) != 0 ||
                string.Equals(Convert.ToString(row[UiStrings.SourceModuleColumn()]), UiStrings.CashAccountModuleValue(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            CashFlowEntryDirection ruleDirection = (CashFlowEntryDirection)IntOf(row, UiStrings.DirectionColumn());
            // A rule with unspecified direction passes for both In and Out, so it can appear in
            // both sections.
            if (ruleDirection != direction && ruleDirection != CashFlowEntryDirection.Unspecified)
            {
                continue;
            }
            CashFlowBucketInfo bucket;
            bool known = CashFlowBucketCatalog.TryGet((Convert.ToString(row[UiStrings.BucketColumn()]) ?? string.Empty).Trim(), out bucket);
            // An unknown bucket is not dropped here; it stays in the list and is flagged below.
            if (known && bucket.Direction != CashFlowEntryDirection.Unspecified && bucket.Direction != direction)
            {
                continue;
            }
            // The active check comes after the direction and bucket checks, so inactive rules are
            // skipped whatever their bucket.
            if (IntOf(row, UiStrings.IsActiveColumn()) != 1)
            {
                continue;
            }
            string code = (Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? string.Empty).Trim();
            string problem = null;
            // An unknown bucket takes precedence; the account-existence problem is reported only
            // for known buckets with a non-empty code.
            if (!known)
            {
                problem = UiStrings.SimpleUnknownBucket();
            }
            else if (code.Length > 0 && !AccountExists(code))
            {
                problem = UiStrings.SimpleAccountNoLongerExists();
            }

            list.Add(new RuleRowModel
            {
                Title = known ? bucket.ArabicName : UiStrings.UnknownBucketText(),
                Subtitle = code.Length > 0 ? code + UiStrings.TitleSeparator() + GetOfficialNameForCode(code) : Convert.ToString(row[UiStrings.RuleNameColumn()]),
                RuleCode = Convert.ToString(row[UiStrings.RuleCodeColumn()]),
                Healthy = problem == null,
                Problem = problem
            });
        }
        // Sorted by bucket name, then by subtitle, both ordinal, so rules of the same bucket sit
        // together.
        return list.OrderBy(x => x.Title, StringComparer.Ordinal).ThenBy(x => x.Subtitle, StringComparer.Ordinal).ToList();
    }

    /// <summary>القواعد ذات المعالجة الخاصة (غير التصنيف العادي) الفعّالة.</summary>
    private List<RuleRowModel> ExcludedItems()
    {
        List<RuleRowModel> list = new List<RuleRowModel>();
        if (_dtRules == null) { return list; }

        foreach (DataRow row in _dtRules.Rows)
        {
            int treatment = IntOf(row, UiStrings.TreatmentColumn());
            if (treatment == 0 ||
                string.Equals(Convert.ToString(row[UiStrings.SourceModuleColumn()]), UiStrings.CashAccountModuleValue(), StringComparison.OrdinalIgnoreCase) ||
                IntOf(row, UiStrings.IsActiveColumn()) != 1)
            {
                continue;
            }
            string code = (Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? string.Empty).Trim();
            string problem = null;
            if (code.Length > 0 && !AccountExists(code))
            {
                problem = UiStrings.SimpleAccountNoLongerExists();
            }

            list.Add(new RuleRowModel
            {
                Title = WpfTreatment(treatment) + UiStrings.TitleSeparator() + (code.Length > 0 ? code + UiStrings.FieldSeparator() + GetOfficialNameForCode(code) : Convert.ToString(row[UiStrings.RuleNameColumn()])),
                Subtitle = code.Length > 0 ? Convert.ToString(row[UiStrings.RuleNameColumn()]) : string.Empty,
                RuleCode = Convert.ToString(row[UiStrings.RuleCodeColumn()]),
                Healthy = problem == null,
                Problem = problem
            });
        }
        return list.OrderBy(x => x.Title, StringComparer.Ordinal).ToList();
    }

    /// <summary>قواعد حسابات النقدية المصنّفة في غير فئة النقدية الختامية.</summary>
    private List<RuleRowModel> CashAccountItems()
    {
        List<RuleRowModel> list = new List<RuleRowModel>();
        if (_dtRules == null) { return list; }

        foreach (DataRow row in _dtRules.Rows)
        {
            if (!string.Equals(Convert.ToString(row[UiStrings.SourceModuleColumn()]), UiStrings.CashAccountModuleValue(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string bucketCode = (Convert.ToString(row[UiStrings.BucketColumn()]) ?? string.Empty).Trim();
            if (string.Equals(bucketCode, UiStrings.ClosingCashBucketCode(), StringComparison.OrdinalIgnoreCase) ||
                IntOf(row, UiStrings.IsActiveColumn()) != 1)
            {
                continue;
            }
            string code = (Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? string.Empty).Trim();
            CashFlowBucketInfo bucket;
            bool known = CashFlowBucketCatalog.TryGet(bucketCode, out bucket);
            // Health here rests on account existence alone; an unknown bucket only changes the
            // title text.
            bool healthy = code.Length == 0 || AccountExists(code);

            list.Add(new RuleRowModel
            {
                Title = known ? bucket.ArabicName : UiStrings.UnknownBucketText(),
                Subtitle = code.Length > 0 ? code + UiStrings.TitleSeparator() + GetOfficialNameForCode(code) : string.Empty,
                RuleCode = Convert.ToString(row[UiStrings.RuleCodeColumn()]),
                Healthy = healthy,
                Problem = healthy ? null : UiStrings.SimpleAccountNoLongerExists()
            });
        }
        return list.OrderBy(x => x.Title, StringComparer.Ordinal).ToList();
    }

    /// <summary>قسم لفئة + زر إضافة بند ضمن هذه الفئة.</summary>
    private UIElement SimpleSection(string sectionName, string meaning, string effect, List<RuleRowModel> rows, string addBucket)
    {
        StackPanel panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = sectionName,
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Foreground = FormKit.PrimaryBrush(),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            FontFamily = FormKit.UiFont()
        });
        panel.Children.Add(new TextBlock
        {
            Text = meaning,
            TextWrapping = TextWrapping.Wrap,
            Foreground = FormKit.TextBrush(),
            Margin = new Thickness(0, 4, 0, 0),
            TextAlignment = TextAlignment.Left,
            FontFamily = FormKit.UiFont()
        });
        panel.Children.Add(new TextBlock
        {
            Text = effect,
            TextWrapping = TextWrapping.Wrap,
            Foreground = FormKit.MutedBrush(),
            FontSize = 11.6,
            Margin = new Thickness(0, 3, 0, 8),
            TextAlignment = TextAlignment.Left,
            FontFamily = FormKit.UiFont()
        });

        // The count line reads "no items", or the total plus either a problem count in the danger
        // colour or an all-healthy note in the success colour.
        int problemCount = rows.Count(x => !x.Healthy);
        TextBlock countText = new TextBlock
        {
            Text = rows.Count == 0
                ? UiStrings.SimpleNoItems()
                : rows.Count + UiStrings.SimpleItemsCountSuffix() + (problemCount > 0
                    ? UiStrings.SimpleItemsCountMixed() + problemCount + UiStrings.SimpleItemsCountProblemSuffix()
                    : UiStrings.SimpleItemsCountAllHealthy()),
            Foreground = problemCount > 0 ? FormKit.DangerBrush() : FormKit.SuccessBrush(),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
            TextAlignment = TextAlignment.Left,
            FontFamily = FormKit.UiFont()
        };
        panel.Children.Add(countText);

        StackPanel list = new StackPanel();
        const int simpleListLimit = 40;
        // العناصر الناقصة أولاً ثم الباقي، حتى 40 عنصراً مع إشارة لعدد الباقي.
        foreach (RuleRowModel row in rows.OrderByDescending(x => !x.Healthy).Take(simpleListLimit))
        {
            list.Children.Add(SimpleRowControl(row));
        }
        if (rows.Count > simpleListLimit)
        {
            list.Children.Add(new TextBlock
            {
                Text = UiStrings.SimpleMoreRulesHint() + (rows.Count - simpleListLimit) + UiStrings.SimpleMoreRulesHintSuffix(),
                Foreground = FormKit.MutedBrush(),
                FontSize = 11.5,
                Margin = new Thickness(0, 6, 0, 0),
                TextAlignment = TextAlignment.Left,
                FontFamily = FormKit.UiFont()
            });
        }
        // Opens on its own only when the section has at least one problem row.
        Expander expander = new Expander
        {
            Header = UiStrings.ViewAddedItems(),
            IsExpanded = problemCount > 0,
            Content = list,
            FontFamily = FormKit.UiFont(),
            Foreground = FormKit.TextBrush(),
            Margin = new Thickness(0, 0, 0, 6)
        };
        panel.Children.Add(expander);

        WrapPanel actions = new WrapPanel();
        Button addButton = FormKit.ActionButton(UiStrings.SimpleAddItem(), FormKit.PrimaryBrush(), Brushes.White, 170);
        // The closure keeps this section's addBucket; switching mode first makes the advanced grid
        // visible before the search text filters it.
        addButton.Click += delegate
        {
            WithErrorHandling(delegate
            {
                SetSimpleMode(false);
                _txtRuleSearch.Text = addBucket ?? string.Empty;
            }, UiStrings.SimpleAddItemStage(), UiStrings.AdvancedModeButtonCaption());
        };
        actions.Children.Add(addButton);
        panel.Children.Add(actions);

        Border sectionCard = FormKit.Card(new Thickness(14), 12, panel);
        sectionCard.Margin = new Thickness(0, 0, 0, 12);
        return sectionCard;
    }

    /// <summary>سطر بسيط واحد: سليم = نقطة خضراء؛ ناقص = نقطة حمراء ونص المشكلة؛
    /// النقر على أي سطر يفتح نفس القاعدة في الوضع المتقدم.</summary>
    private UIElement SimpleRowControl(RuleRowModel row)
    {
        Grid grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Border dot = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = row.Healthy ? FormKit.SuccessBrush() : FormKit.DangerBrush(),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 8, 0)
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        StackPanel text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = row.Title,
            TextWrapping = TextWrapping.Wrap,
            Foreground = FormKit.TextBrush(),
            TextAlignment = TextAlignment.Left,
            FontFamily = FormKit.UiFont()
        });
        // Healthy rows show their subtitle in muted text, unhealthy ones their problem in the
        // danger colour; blank detail adds no second line.
        string detail = row.Healthy ? row.Subtitle : row.Problem;
        if (!string.IsNullOrWhiteSpace(detail))
        {
            text.Children.Add(new TextBlock
            {
                Text = detail,
                TextWrapping = TextWrapping.Wrap,
                Foreground = row.Healthy ? FormKit.MutedBrush() : FormKit.DangerBrush(),
                FontSize = 11.4,
                TextAlignment = TextAlignment.Left,
                FontFamily = FormKit.UiFont()
            });
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // A flat, borderless button wraps the row so the whole row is clickable and
        // keyboard-focusable.
        Button container = new Button
        {
            Content = grid,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand
        };
        container.Click += delegate
        {
            WithErrorHandling(delegate { SimpleRowClick(row.RuleCode); }, UiStrings.SimpleRowClickStage(), UiStrings.SimpleRowClickCaption());
        };
        FormKit.Tooltip(container, UiStrings.SimpleEditRowTooltip());
        return container;
    }

    /// <summary>يفتح البند في الوضع المتقدم: يُبرز سطر القاعدة نفسه في الجدول.</summary>
    private void SimpleRowClick(string ruleCode)
    {
        SetSimpleMode(false);
        // The search is cleared first because SelectRuleByCode only walks the rows the current
        // filter leaves in the grid.
        _txtRuleSearch.Text = string.Empty;
        SelectRuleByCode(ruleCode);
    }

    // ================================================================
    //  الوضع المتقدم: الجدول/الشجرة/نموذج التحرير
    // ================================================================
    private Grid BuildAdvancedPane()
    {
        // Built collapsed; SetSimpleMode decides its visibility.
        Grid grid = new Grid { Visibility = Visibility.Collapsed };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // search bar
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // editor
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // bottom

        // Search + policy
        Grid searchRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement ruleSearchField = FormKit.Field(UiStrings.RuleSearchPlaceholder(), out _txtRuleSearch);
        // Each keystroke re-filters the rules view through ApplyRuleFilter.
        _txtRuleSearch.TextChanged += RuleSearch_TextChanged;
        Grid.SetColumn(ruleSearchField, 0);
        searchRow.Children.Add(ruleSearchField);

        Button btnPolicy = FormKit.OutlineActionButton(UiStrings.RulesPolicyButton(), 210, false);
        btnPolicy.VerticalAlignment = VerticalAlignment.Bottom;
        btnPolicy.Margin = new Thickness(8, 0, 0, 10);
        btnPolicy.Click += delegate
        {
            // The message joins a localized intro with the rule-order policy text from
            // CashFlowRuleOrder.
            MessageBox.Show(UiStrings.RulesPolicyIntro() + Environment.NewLine + Environment.NewLine + CashFlowRuleOrder.PolicyText,
                UiStrings.RulesPolicyTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
        };
        Grid.SetColumn(btnPolicy, 1);
        searchRow.Children.Add(btnPolicy);

        Grid.SetRow(searchRow, 0);
        grid.Children.Add(searchRow);

        // Editor card
        Border editorCard = BuildEditorCard();
        Grid.SetRow(editorCard, 1);
        grid.Children.Add(editorCard);
        // Attached after all editor fields exist so the tracker covers every field in the card.
        _tracker.Attach(editorCard);

        // Bottom split: accounts tree + rules grid
        _advancedBody = new Grid();
        _advancedBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        _advancedBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _advancedBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        DockPanel accountsPanel = new DockPanel { LastChildFill = true };
        FrameworkElement treeSearchField = FormKit.Field(UiStrings.AccountsSearchPlaceholder(), out _txtTreeSearch);
        _txtTreeSearch.TextChanged += TreeSearch_TextChanged;
        DockPanel.SetDock(treeSearchField, Dock.Top);
        accountsPanel.Children.Add(treeSearchField);

        _accountsGrid = FormKit.MakeGrid();
        FormKit.AddColumn(_accountsGrid, UiStrings.AccountCodeColumn(), UiStrings.AccountCodeHeader(), 110, null, false, false, false);
        FormKit.AddRoleColumn(_accountsGrid, UiStrings.AccountNameColumn(), UiStrings.AccountNameHeader(), MelroliaColumnRole.PrimaryText, 200, null, false);
        FormKit.AddColumn(_accountsGrid, UiStrings.IsPostingColumn(), UiStrings.TotalAccount(), 110, null, false, false, false);
        // A double-click copies the selected account into the editor through
        // CaptureSelectedAccount.
        _accountsGrid.MouseDoubleClick += AccountsGrid_DoubleClick;
        accountsPanel.Children.Add(_accountsGrid);

        _accountsCard = FormKit.Card(new Thickness(8), 12, accountsPanel);
        Grid.SetColumn(_accountsCard, 0);
        _advancedBody.Children.Add(_accountsCard);

        _grid = FormKit.MakeGrid();
        // Selecting a row loads it into the editor, so any code that changes the selection
        // (filtering, SelectRuleByCode, reloads) can overwrite unsaved editor content.
        _grid.SelectionChanged += RulesGrid_SelectionChanged;
        FormKit.AddColumn(_grid, UiStrings.ActivationReasonColumn(), UiStrings.ActivationReasonHeader(), 110, null, false, false, false);
        FormKit.AddRoleColumn(_grid, UiStrings.RuleNameColumn(), UiStrings.RuleName(), MelroliaColumnRole.PrimaryText, 220, null, false);
        FormKit.AddColumn(_grid, UiStrings.BucketNameColumn(), UiStrings.BucketHeader(), 180, null, false, false, true);
        FormKit.AddColumn(_grid, UiStrings.SectionTextColumn(), UiStrings.SectionHeader(), 85, null, false, false, false);
        FormKit.AddColumn(_grid, UiStrings.TreatmentTextColumn(), UiStrings.Treatment(), 90, null, false, false, false);
        FormKit.AddColumn(_grid, UiStrings.AccountCodeColumn(), UiStrings.AccountHeader(), 95, null, false, false, false);
        FormKit.AddColumn(_grid, UiStrings.MatchModeTextColumn(), UiStrings.MatchModeHeader(), 95, null, false, false, false);
        FormKit.AddColumn(_grid, UiStrings.DirectionTextColumn(), UiStrings.MovementType(), 80, null, false, false, false);
        FormKit.AddColumn(_grid, UiStrings.RuleScopeColumn(), UiStrings.AppliesWhen(), 160, null, false, false, false);
        // Priority is the one column shown as numeric.
        FormKit.AddColumn(_grid, UiStrings.PriorityColumn(), UiStrings.Order(), 70, null, true, false, false);
        FormKit.AddColumn(_grid, UiStrings.StatusTextColumn(), UiStrings.Status(), 60, null, false, false, false);
        Border gridCard = FormKit.Card(new Thickness(6), 12, _grid);
        Grid.SetColumn(gridCard, 2);
        _advancedBody.Children.Add(gridCard);

        Grid.SetRow(_advancedBody, 2);
        grid.Children.Add(_advancedBody);
        return grid;
    }

    // ================================================================
    //  نموذج التحرير:
    //  صف 1: الاسم | الترتيب | مفعّل
    //  صف 2: طريقة المطابقة | الحساب | بما يحتوي الاسم | الحركة
    //  صف 3: المعالجة | الفئة | الوحدة | نوع المستند
    //  صف 4: نوع الترويسة | ملاحظات
    //  إرشاد + شريط أخطاء + أزرار: [جديد] [حفظ] [حذف]
    // ================================================================
    private Border BuildEditorCard()
    {
        StackPanel panel = new StackPanel();
        panel.Children.Add(FormKit.SectionTitle(UiStrings.EditRule()));

        Grid row1 = new Grid();
        // Each editor row is its own four-column star grid, so fields line up by column across
        // rows.
        for (int columnIndex = 0; columnIndex < 4; columnIndex++) { row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
        row1.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FrameworkElement nameField = FormKit.Field(UiStrings.RuleName(), out _txtRuleName);
        PlaceInEditorGrid(row1, 0, 0, nameField);
        // The name field spans two of the four columns in the first row.
        Grid.SetColumnSpan(nameField, 2);
        PlaceInEditorGrid(row1, 0, 2, FormKit.NumberField(UiStrings.PriorityLabel(), out _txtPriority));
        // The active toggle's own enabled state follows _canEdit.
        StackPanel activePanel = global::ItemEditor.ControlFactory.CreateToggleWithLabel(UiStrings.ActiveCheckboxCaption(), true, out _chkActive, _canEdit);
        activePanel.VerticalAlignment = VerticalAlignment.Bottom;
        PlaceInEditorGrid(row1, 0, 3, activePanel);
        panel.Children.Add(row1);

        Grid row2 = new Grid();
        for (int columnIndex = 0; columnIndex < 4; columnIndex++) { row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
        row2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PlaceInEditorGrid(row2, 0, 0, FormKit.ComboField(UiStrings.MatchMode(), out _cboMatchMode));
        PlaceInEditorGrid(row2, 0, 1, FormKit.Field(UiStrings.AccountCode(), out _txtAccountCode));
        PlaceInEditorGrid(row2, 0, 2, FormKit.Field(UiStrings.NameContains(), out _txtNamePattern));
        PlaceInEditorGrid(row2, 0, 3, FormKit.ComboField(UiStrings.MovementType(), out _cboDirection));
        panel.Children.Add(row2);

        Grid row3 = new Grid();
        for (int columnIndex = 0; columnIndex < 4; columnIndex++) { row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
        row3.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PlaceInEditorGrid(row3, 0, 0, FormKit.ComboField(UiStrings.Treatment(), out _cboTreatment));
        PlaceInEditorGrid(row3, 0, 1, FormKit.ComboField(UiStrings.ClassifyAs(), out _cboBucket));
        PlaceInEditorGrid(row3, 0, 2, FormKit.ComboField(UiStrings.BaseUnit(), out _cboModule));
        PlaceInEditorGrid(row3, 0, 3, FormKit.ComboField(UiStrings.DocumentType(), out _cboDocType));
        panel.Children.Add(row3);

        Grid row4 = new Grid();
        for (int columnIndex = 0; columnIndex < 4; columnIndex++) { row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
        row4.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PlaceInEditorGrid(row4, 0, 0, FormKit.ComboField(UiStrings.HeaderType(), out _cboRegHeadType));
        PlaceInEditorGrid(row4, 0, 1, FormKit.Field(UiStrings.Notes(), out _txtNotes));
        panel.Children.Add(row4);

        _bucketHelp = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = FormKit.MutedBrush(),
            FontSize = 11.8,
            Margin = new Thickness(4, 0, 4, 6),
            TextAlignment = TextAlignment.Left,
            FontFamily = FormKit.UiFont()
        };
        panel.Children.Add(_bucketHelp);

        // شريط الأخطاء الصريح.
        _validationText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Foreground = FormKit.DangerBrush(),
            FontFamily = FormKit.UiFont()
        };
        _validationBar = FormKit.InfoBar(_validationText);
        _validationBar.BorderBrush = FormKit.DangerBrush();
        _validationBar.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2));
        _validationBar.Margin = new Thickness(4, 0, 4, 8);
        _validationBar.Visibility = Visibility.Collapsed;
        panel.Children.Add(_validationBar);

        WrapPanel buttons = new WrapPanel();
        Button btnNew = FormKit.ActionButton(UiStrings.NewAction(), FormKit.PrimaryBrush(), Brushes.White, 110);
        btnNew.Click += Btn_New_Click;
        buttons.Children.Add(btnNew);
        Button btnSave = FormKit.ActionButton(UiStrings.SaveAction(), FormKit.SuccessBrush(), Brushes.White, 110);
        btnSave.Click += Btn_Save_Click;
        buttons.Children.Add(btnSave);
        Button btnDelete = FormKit.ActionButton(UiStrings.DeleteAction(), FormKit.DangerBrush(), Brushes.White, 110);
        btnDelete.Click += Btn_Delete_Click;
        buttons.Children.Add(btnDelete);
        panel.Children.Add(buttons);

        // Fills the combos before their change handlers are attached below; only the bucket combo
        // gets its handler inside this call.
        PopulateEditorDropdowns();

        _cboMatchMode.SelectionChanged += CboMatchMode_SelectionChanged;
        _cboDirection.SelectionChanged += CboDirection_SelectionChanged;
        _cboTreatment.SelectionChanged += CboTreatment_SelectionChanged;
        // Among the text fields only the account code re-validates as it is typed; the
        // name-pattern field is checked on the next validation triggered elsewhere.
        _txtAccountCode.TextChanged += RuleEditor_TextChanged;

        Border editorCard = FormKit.Card(new Thickness(12), 12, panel);
        editorCard.Margin = new Thickness(0, 0, 0, 10);
        return editorCard;
    }

    /// <summary>
    /// Gives every editor field the same side margins and places it in the given cell.
    /// </summary>
    private static void PlaceInEditorGrid(Grid grid, int row, int column, FrameworkElement element)
    {
        element.Margin = new Thickness(4, 0, 4, 0);
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    // ================================================================
    //  تعبئة قوائم الـ Combo
    // ================================================================
    private void PopulateEditorDropdowns()
    {
        _cboMatchMode.DisplayMemberPath = UiStrings.BindingPropertyName();
        // Match mode values: 3 is name-contains and is the only one that needs a name pattern; 1
        // and 2 are code-based, and 2 is the default used across this class.
        _cboMatchMode.ItemsSource = new List<NumericChoice>
        {
            new NumericChoice { Text = UiStrings.MatchByAccountCode(), Value = 1 },
            new NumericChoice { Text = UiStrings.MatchByPreciseAccountCode(), Value = 2 },
            new NumericChoice { Text = UiStrings.MatchByNameContains(), Value = 3 }
        };

        _cboDirection.DisplayMemberPath = UiStrings.BindingPropertyName();
        // Direction 0 means the bucket's own direction applies; 1 and 2 are cast straight to
        // CashFlowEntryDirection.
        _cboDirection.ItemsSource = new List<NumericChoice>
        {
            new NumericChoice { Text = UiStrings.TreatmentUseBucketDirection(), Value = 0 },
            new NumericChoice { Text = UiStrings.Inflow(), Value = 1 },
            new NumericChoice { Text = UiStrings.Outflow(), Value = 2 }
        };

        _cboTreatment.DisplayMemberPath = UiStrings.BindingPropertyName();
        // Treatment 0 is plain bucket classification; the simple view and validation treat every
        // non-zero value as special handling.
        _cboTreatment.ItemsSource = new List<NumericChoice>
        {
            new NumericChoice { Text = UiStrings.TreatmentBucket(), Value = 0 },
            new NumericChoice { Text = UiStrings.TreatmentMustClassify(), Value = 1 },
            new NumericChoice { Text = UiStrings.NotACashAccount(), Value = 2 },
            new NumericChoice { Text = UiStrings.TreatmentContraExclusion(), Value = 3 }
        };

        _cboBucket.DisplayMemberPath = UiStrings.BindingPropertyName();
        // The first bucket entry has an empty value, which SelectedBucketInfo reads as no bucket.
        List<TextChoice> bucketItems = new List<TextChoice> { new TextChoice { Text = UiStrings.BucketAutoFromTreatment(), Value = string.Empty } };
        // Catalog buckets are ordered by kind, then section, then name (ordinal), so the list
        // groups the same way BucketDisplayName labels them.
        bucketItems.AddRange(CashFlowBucketCatalog.All
            .OrderBy(x => (int)x.Kind)
            .ThenBy(x => x.Section)
            .ThenBy(x => x.ArabicName, StringComparer.Ordinal)
            .Select(x => new TextChoice { Text = BucketDisplayName(x), Value = x.Code }));
        _cboBucket.ItemsSource = bucketItems;
        _cboBucket.SelectionChanged += CboBucket_SelectionChanged;

        _cboModule.DisplayMemberPath = UiStrings.BindingPropertyName();
        _cboModule.ItemsSource = new List<TextChoice>
        {
            new TextChoice { Text = UiStrings.AllModules(), Value = string.Empty },
            new TextChoice { Text = UiStrings.ModuleSales(), Value = UiStrings.SalesModuleValue() },
            new TextChoice { Text = UiStrings.ModulePurchases(), Value = UiStrings.PurchasesModuleValue() },
            new TextChoice { Text = UiStrings.ModuleReturns(), Value = UiStrings.ReturnsModuleValue() },
            new TextChoice { Text = UiStrings.ModuleCashAccounts(), Value = UiStrings.CashAccountModuleValue() }
        };

        _cboRegHeadType.DisplayMemberPath = UiStrings.BindingPropertyName();
        List<NumericChoice> headerItems = new List<NumericChoice> { new NumericChoice { Text = UiStrings.AnyHeaderType(), Value = 0 } };
        // A fixed set of header codes, each named by ReportFormatHelper; a stored code outside
        // this set is added later by SelectRegHeadTypeInCombo.
        foreach (int knownHeader in new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 20, 70, 71, 72, 73, 74, 75, 76 })
        {
            headerItems.Add(new NumericChoice { Text = global::App.ReportFormatHelper.GetRegHeadTypeName(knownHeader, null), Value = knownHeader });
        }
        _cboRegHeadType.ItemsSource = headerItems;

        _cboDocType.DisplayMemberPath = UiStrings.BindingPropertyName();
        _cboDocType.ItemsSource = new List<TextChoice>
        {
            new TextChoice { Text = UiStrings.AllTypes(), Value = string.Empty },
            new TextChoice { Text = UiStrings.SimplifiedInvoiceTitle(), Value = UiStrings.SimplifiedInvoiceValue() },
            new TextChoice { Text = UiStrings.DocType3Text(), Value = UiStrings.DocType3Value() },
            new TextChoice { Text = UiStrings.TaxInvoiceTitle(), Value = UiStrings.TaxInvoiceValue() },
            new TextChoice { Text = UiStrings.DocType5Text(), Value = UiStrings.DocType5Value() },
            new TextChoice { Text = UiStrings.DocType6Text(), Value = UiStrings.DocType6Value() },
            new TextChoice { Text = UiStrings.DocType7Text(), Value = UiStrings.DocType7Value() },
            new TextChoice { Text = UiStrings.DocType8Text(), Value = UiStrings.DocType8Value() },
            new TextChoice { Text = UiStrings.DocType9Text(), Value = UiStrings.DocType9Value() },
            new TextChoice { Text = UiStrings.DocType10Text(), Value = UiStrings.DocType10Value() },
            new TextChoice { Text = UiStrings.DocType11Text(), Value = UiStrings.DocType11Value() },
            new TextChoice { Text = UiStrings.DocType12Text(), Value = UiStrings.DocType12Value() },
            new TextChoice { Text = UiStrings.DocType13Text(), Value = UiStrings.DocType13Value() }
        };
    }

    private static string BucketDisplayName(CashFlowBucketInfo bucket)
    {
        // Flow buckets are prefixed with their section name, statement-role buckets with the
        // statement-role prefix, and every other kind with the unclassified prefix.
        switch (bucket.Kind)
        {
            case CashFlowBucketKind.Flow:
                return CashFlowBucketCatalog.SectionName(bucket.Section) + UiStrings.ArabicWordsSeparator() + bucket.ArabicName;
            case CashFlowBucketKind.StatementRole:
                return UiStrings.CashFlowStatementRolePrefix() + bucket.ArabicName;
            default:
                return UiStrings.CashFlowUnclassifiedFlowPrefix() + bucket.ArabicName;
        }
    }

    // ================================================================
    //  التحميل
    // ================================================================
    private void LoadAccounts()
    {
        _dtAccounts = new DataTable();
        using (DatabaseAccess db = new DatabaseAccess())
        {
            // The accounts query is three parts, with the family-note SQL from
            // PostingAccountSettingsService placed between a localized prefix and suffix.
            db.GetData(
                UiStrings.AccountsQueryPrefix() + PostingAccountSettingsService.FamilyNoteSql(UiStrings.AccountsFamilyAlias()) + UiStrings.AccountsQuerySuffix(),
                null,
                _dtAccounts);
        }
        // The grid binds to the table's default view, so ApplyTreeFilter's row filter changes what
        // the grid shows without rebinding.
        _accountsGrid.ItemsSource = _dtAccounts.DefaultView;
    }

    private void LoadRules()
    {
        // The schema is ensured before the query so a fresh database has the rules table to read
        // from.
        _repo.EnsureSchema(null);
        _dtRules = new DataTable();
        using (DatabaseAccess db = new DatabaseAccess())
        {
            db.GetData(UiStrings.RulesQuery(), null, _dtRules);
        }
        // Display-only string columns are added to the loaded table if the query did not return
        // them; FillRuleDisplayCells writes into them next.
        foreach (string extraCol in new[] { UiStrings.StatusTextColumn(), UiStrings.MatchModeTextColumn(), UiStrings.DirectionTextColumn(),
                                            UiStrings.SectionTextColumn(), UiStrings.TreatmentTextColumn(), UiStrings.BucketNameColumn(),
                                            UiStrings.RuleScopeColumn(), UiStrings.ActivationReasonColumn(), UiStrings.SearchTextColumn() })
        {
            if (!_dtRules.Columns.Contains(extraCol)) { _dtRules.Columns.Add(extraCol, typeof(string)); }
        }
        foreach (DataRow row in _dtRules.Rows) { FillRuleDisplayCells(row); }
        // Replacing the source re-applies the current search text to the new table right after.
        _grid.ItemsSource = _dtRules.DefaultView;
        ApplyRuleFilter();
        _statRules.Text = _dtRules.Rows.Count.ToString();
        // The two statistics count every loaded row and the rows whose active column is exactly 1.
        _statActive.Text = _dtRules.AsEnumerable().Count(row => IntOf(row, UiStrings.IsActiveColumn()) == 1).ToString();
    }

    /// <summary>يملأ خلايا العرض: الحالة، طريقة المطابقة، الحركة، القسم، المعالجة،
    /// اسم الفئة، نطاق القاعدة، سبب التفعيل، ونص البحث.</summary>
    private void FillRuleDisplayCells(DataRow row)
    {
        // Turns raw codes into readable cells for the advanced grid, and builds a search text that
        // joins many fields, so one search term can match any of them.
        int matchMode = IntOf(row, UiStrings.MatchModeColumn(), 2);
        int treatment = IntOf(row, UiStrings.TreatmentColumn());
        bool active = IntOf(row, UiStrings.IsActiveColumn()) == 1;
        string bucketName = (Convert.ToString(row[UiStrings.BucketColumn()]) ?? string.Empty).Trim();
        string accountCode = (Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? string.Empty).Trim();

        row[UiStrings.StatusTextColumn()] = active ? UiStrings.ActiveLabel() : UiStrings.InactiveLabel();
        row[UiStrings.MatchModeTextColumn()] = WpfMatchMode(matchMode);
        row[UiStrings.DirectionTextColumn()] = WpfDirection(IntOf(row, UiStrings.DirectionColumn()));
        // A null section maps to 0 before the catalog turns it into a name.
        row[UiStrings.SectionTextColumn()] = CashFlowBucketCatalog.SectionName(row[UiStrings.SectionColumn()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.SectionColumn()]));
        row[UiStrings.TreatmentTextColumn()] = WpfTreatment(treatment);
        row[UiStrings.BucketNameColumn()] = bucketName.Length == 0 ? string.Empty : CashFlowBucketCatalog.ArabicName(bucketName);

        // A throw-away rule carries only direction, module, document type and header type, which
        // is what DescribeScope uses for the scope text.
        CashFlowRule scopeProbe = new CashFlowRule
        {
            Direction = (CashFlowEntryDirection)IntOf(row, UiStrings.DirectionColumn()),
            SourceModule = Convert.ToString(row[UiStrings.SourceModuleColumn()]),
            SourceDocType = Convert.ToString(row[UiStrings.SourceDocTypeColumn()])
        };
        scopeProbe.RegHeadType = row[UiStrings.RegHeadTypeColumn()] == DBNull.Value ? (int?)null : Convert.ToInt32(row[UiStrings.RegHeadTypeColumn()]);
        row[UiStrings.RuleScopeColumn()] = CashFlowRuleOrder.DescribeScope(scopeProbe);

        string activationReason;
        // The activation reason takes the first match: inactive, then a missing account, then
        // (treatment 0 only) an empty or unknown bucket, then a section that is null or not above
        // 0; otherwise the rule classifies.
        if (!active)
        {
            activationReason = UiStrings.InactiveRuleReasonWpf();
        }
        else if (accountCode.Length > 0 && !AccountExists(accountCode))
        {
            activationReason = UiStrings.AccountNotFoundReason();
        }
        else if (treatment == 0 && (bucketName.Length == 0 || !CashFlowBucketCatalog.IsKnown(bucketName)))
        {
            activationReason = UiStrings.UnknownBucketText();
        }
        else if (treatment == 0 && (row[UiStrings.SectionColumn()] == DBNull.Value || Convert.ToInt32(row[UiStrings.SectionColumn()]) <= 0))
        {
            activationReason = UiStrings.FlowCategoryRequiredReason();
        }
        else
        {
            activationReason = UiStrings.RuleClassifies();
        }

        row[UiStrings.ActivationReasonColumn()] = activationReason;
        // The joined fields include the official account name, so a search for an account's name
        // finds rules that refer to it only by code.
        row[UiStrings.SearchTextColumn()] = string.Join(UiStrings.FieldSeparator(), new[]
        {
            Convert.ToString(row[UiStrings.RuleCodeColumn()]), Convert.ToString(row[UiStrings.RuleNameColumn()]), accountCode, Convert.ToString(row[UiStrings.AccountNamePatternColumn()]),
            bucketName, Convert.ToString(row[UiStrings.BucketNameColumn()]), Convert.ToString(row[UiStrings.NotesColumn()]), Convert.ToString(row[UiStrings.ActivationReasonColumn()]),
            Convert.ToString(row[UiStrings.SectionTextColumn()]), Convert.ToString(row[UiStrings.TreatmentTextColumn()]), GetOfficialNameForCode(accountCode)
        });
    }

    // ================================================================
    //  الفلترة
    // ================================================================
    private void ApplyRuleFilter()
    {
        if (_dtRules == null) { return; }
        // The search text is trimmed and LIKE-escaped before it goes into the filter expression;
        // an empty term clears the filter.
        string filter = FormKit.EscapeLike((_txtRuleSearch.Text ?? string.Empty).Trim());
        FormKit.SafeRowFilter(_dtRules, filter.Length == 0 ? string.Empty : UiStrings.RuleFilterPrefix() + filter + UiStrings.RuleFilterSuffix());
    }

    private void ApplyTreeFilter()
    {
        if (_dtAccounts == null) { return; }
        string filter = FormKit.EscapeLike((_txtTreeSearch.Text ?? string.Empty).Trim());
        FormKit.SafeRowFilter(
            _dtAccounts,
            filter.Length == 0
                ? string.Empty
                : UiStrings.AccountFilterPrefix() + filter + UiStrings.AccountFilterMiddle() + filter + UiStrings.AccountFilterSuffix());
    }

    private void SelectRuleByCode(string ruleCode)
    {
        // Walks the grid's current items, which honour the active filter; the code is trimmed and
        // compared case-insensitively.
        foreach (object item in _grid.Items)
        {
            DataRowView view = item as DataRowView;
            if (view == null) { continue; }
            if (string.Equals(FormKit.SafeStr(view, UiStrings.RuleCodeColumn(), UiStrings.EmptyValueText()), (ruleCode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _grid.SelectedItem = item;
                _grid.ScrollIntoView(item);
                return;
            }
        }
        // If the code is not among the visible rows, the first visible rule is selected instead,
        // which loads it into the editor.
        SelectFirstRule();
    }

    private void SelectRegHeadTypeInCombo(int regHeadType)
    {
        List<NumericChoice> items = _cboRegHeadType.ItemsSource as List<NumericChoice>;
        if (items == null) { return; }
        NumericChoice match = items.FirstOrDefault(x => x.Value == regHeadType);
        // A positive code missing from the list is added with its name and the items refreshed, so
        // a loaded rule still shows its header type; 0 or an unknown non-positive value falls to
        // the first entry, "any header type".
        if (match == null && regHeadType > 0)
        {
            match = new NumericChoice { Text = global::App.ReportFormatHelper.GetRegHeadTypeName(regHeadType, null), Value = regHeadType };
            items.Add(match);
            _cboRegHeadType.Items.Refresh();
        }
        _cboRegHeadType.SelectedItem = match ?? items[0];
    }

    // ================================================================
    //  التوليد والتصفح والتعبئة
    // ================================================================
    private string GenerateUniqueRuleCode(string seed)
    {
        // The seed (the account code on save) is trimmed and its field separators replaced by the
        // joiner; with an empty seed the base becomes a timestamp in invariant culture.
        string baseCode = UiStrings.RuleCodePrefix() + ((seed ?? string.Empty).Trim().Length > 0
            ? seed.Trim().Replace(UiStrings.FieldSeparator(), UiStrings.RuleCodeJoiner())
            : DateTime.Now.ToString(UiStrings.RuleCodeTimestampFormat(), CultureInfo.InvariantCulture));
        HashSet<string> available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_dtRules != null)
        {
            foreach (DataRow row in _dtRules.Rows)
            {
                available.Add(Convert.ToString(row[UiStrings.RuleCodeColumn()]) ?? string.Empty);
            }
        }

        string candidate = baseCode;
        int tail = 2;
        // Suffixes start at 2: if the base is taken it tries base+joiner+2, then base+joiner+3,
        // until a code is not present in the loaded rules (compared case-insensitively).
        while (available.Contains(candidate))
        {
            candidate = baseCode + UiStrings.RuleCodeJoiner() + tail.ToString(CultureInfo.InvariantCulture);
            tail += 1;
        }
        return candidate;
    }

    private void SelectFirstRule()
    {
        // Does nothing on an empty grid; otherwise the selection change loads row 0 into the
        // editor.
        if (_grid.Items.Count > 0) { _grid.SelectedIndex = 0; _grid.ScrollIntoView(_grid.Items[0]); }
    }

    private void LoadSelectedRuleIntoEditor()
    {
        DataRowView row = _grid.SelectedItem as DataRowView;
        if (row == null) { return; }

        // Every assignment below can raise a combo or text handler; validation is held off until
        // all fields are loaded, and the finally block always lifts the hold.
        _suspendValidation = true;
        try
        {
            _editingRuleId = FormKit.SafeLong(row, UiStrings.RuleIdColumn(), 0L);
            _editingRuleCode = FormKit.SafeStr(row, UiStrings.RuleCodeColumn(), UiStrings.EmptyValueText());
            _txtRuleName.Text = FormKit.SafeStr(row, UiStrings.RuleNameColumn(), UiStrings.EmptyValueText());
            _chkActive.IsChecked = FormKit.SafeInt(row, UiStrings.IsActiveColumn(), 0) == 1;
            // An unreadable priority shows as 100, the same fallback SaveRule uses for non-numeric
            // input.
            _txtPriority.Text = FormKit.SafeInt(row, UiStrings.PriorityColumn(), 100).ToString();
            SelectComboValue(_cboMatchMode, FormKit.SafeInt(row, UiStrings.MatchModeColumn(), 2));
            _txtAccountCode.Text = FormKit.SafeStr(row, UiStrings.AccountCodeColumn(), UiStrings.EmptyValueText());
            _txtNamePattern.Text = FormKit.SafeStr(row, UiStrings.AccountNamePatternColumn(), UiStrings.EmptyValueText());
            SelectComboValue(_cboDirection, FormKit.SafeInt(row, UiStrings.DirectionColumn(), 0));
            SelectComboValue(_cboTreatment, FormKit.SafeInt(row, UiStrings.TreatmentColumn(), 0));
            _keepBucketOnLoad = FormKit.SafeStr(row, UiStrings.BucketColumn(), UiStrings.EmptyValueText());
            // This raises the bucket handler, which updates the help text while validation is
            // still suspended.
            SelectStrComboValue(_cboBucket, _keepBucketOnLoad);
            SelectStrComboValue(_cboModule, FormKit.SafeStr(row, UiStrings.SourceModuleColumn(), UiStrings.EmptyValueText()));
            SelectStrComboValue(_cboDocType, FormKit.SafeStr(row, UiStrings.SourceDocTypeColumn(), UiStrings.EmptyValueText()));
            // int.MinValue marks a missing header type, which becomes 0 so the combo shows "any
            // header type".
            int headerValue = FormKit.SafeInt(row, UiStrings.RegHeadTypeColumn(), int.MinValue);
            SelectRegHeadTypeInCombo(headerValue == int.MinValue ? 0 : headerValue);
            _txtNotes.Text = FormKit.SafeStr(row, UiStrings.NotesColumn(), UiStrings.EmptyValueText());
        }
        finally
        {
            _suspendValidation = false;
        }

        UpdateBucketHelp();
        ValidateRuleEditor();
        // The tracker is reset last so loading a rule never counts as an edit.
        _tracker.Reset();
    }

    /// <summary>يعرض معنى الفئة المختارة ومثالها تحت حقل الفئة.</summary>
    private void UpdateBucketHelp()
    {
        CashFlowBucketInfo info = SelectedBucketInfo();
        // No bucket, or the empty auto entry, shows the initial hint and skips validation.
        if (info == null)
        {
            _bucketHelp.Text = UiStrings.BucketHelpInitial();
            return;
        }
        // The example part is appended only when the bucket has a non-blank example.
        _bucketHelp.Text = UiStrings.BucketHelpMeaningPrefix() + info.PlainMeaning + (string.IsNullOrWhiteSpace(info.Example) ? string.Empty : UiStrings.BucketHelpExamplePrefix() + info.Example);
        ValidateRuleEditor();
    }

    /// <summary>الفئة المختارة في حقل الفئة أو null.</summary>
    private CashFlowBucketInfo SelectedBucketInfo()
    {
        TextChoice selected = _cboBucket.SelectedItem as TextChoice;
        if (selected == null || string.IsNullOrWhiteSpace(selected.Value)) { return null; }
        CashFlowBucketInfo info;
        return CashFlowBucketCatalog.TryGet(selected.Value, out info) ? info : null;
    }

    /// <summary>
    /// Shows or hides the error bar and returns the problem text; while suspended it returns null
    /// and leaves the bar as it was.
    /// </summary>
    private string ValidateRuleEditor()
    {
        if (_suspendValidation) { return null; }
        string problem = FindEditorProblem();
        if (string.IsNullOrWhiteSpace(problem))
        {
            _validationBar.Visibility = Visibility.Collapsed;
            return null;
        }
        _validationText.Text = problem;
        _validationBar.Visibility = Visibility.Visible;
        return problem;
    }

    /// <summary>
    /// Checks run in order and return the first problem: match target, then (treatment 0 only)
    /// bucket present, not statement-role, not special, direction agreement and account nature,
    /// then the closing-cash name-match rule.
    /// </summary>
    private string FindEditorProblem()
    {
        int matchMode = SelectComboInt(_cboMatchMode, 2);
        int treatment = SelectComboInt(_cboTreatment, 0);
        string accountCode = (_txtAccountCode.Text ?? string.Empty).Trim();
        string namePattern = (_txtNamePattern.Text ?? string.Empty).Trim();
        CashFlowBucketInfo bucket = SelectedBucketInfo();

        if (matchMode == 3)
        {
            if (namePattern.Length == 0) { return UiStrings.EditorProblemNamePatternMissing(); }
        }
        else
        {
            // For code-based modes the code must be non-empty and must prefix at least one account
            // in the tree.
            if (accountCode.Length == 0) { return UiStrings.EditorProblemAccountAbsent(); }
            if (!AccountExists(accountCode))
            {
                return UiStrings.RuleAccountDoesNotExist() + (matchMode == 1 ? UiStrings.ExactAccountCode() : UiStrings.AccountCodeWord()) + accountCode + UiStrings.CheckCodeInTree();
            }
        }

        if (treatment == 0)
        {
            if (bucket == null) { return UiStrings.EditorProblemBucketOrCategoryAbsent(); }
            if (bucket.Kind == CashFlowBucketKind.StatementRole) { return UiStrings.ReservedAccountingNeutralReason(); }
            if (bucket.Kind == CashFlowBucketKind.Special)
            {
                return UiStrings.EditorProblemBucketPrefix() + bucket.ArabicName + UiStrings.EditorProblemSpecialBucketChooseOther();
            }
            // Direction 0 defers to the bucket; for example an In bucket with Outflow (2) selected
            // produces the mismatch message built below.
            int directionValue = SelectComboInt(_cboDirection, 0);
            if (directionValue != 0
                && bucket.Direction != CashFlowEntryDirection.Unspecified
                && bucket.Direction != (CashFlowEntryDirection)directionValue)
            {
                return UiStrings.EditorProblemBucketPrefix() + bucket.ArabicName + UiStrings.EditorProblemExpectsDirection()
                    + (bucket.Direction == CashFlowEntryDirection.In ? UiStrings.InflowWord() : UiStrings.OutflowWord())
                    + UiStrings.EditorProblemButMovementSelectedPrefix()
                    + (directionValue == 1 ? UiStrings.InflowWord() : UiStrings.OutflowWord())
                    + UiStrings.EditorProblemChooseAppropriateMovement();
            }
            string tellText = AccountNatureMismatch(accountCode, bucket);
            if (tellText != null) { return tellText; }
        }

        // Reached only when the treatment block did not return, so a closing-cash bucket with name
        // matching is reported here for non-zero treatments.
        if (bucket != null && bucket.Kind == CashFlowBucketKind.StatementRole
            && string.Equals(bucket.Code, UiStrings.ClosingCashBucketCode(), StringComparison.OrdinalIgnoreCase)
            && matchMode == 3)
        {
            return UiStrings.EditorProblemClosingCashByName();
        }
        return null;
    }

    /// <summary>ينبّه عند تعارض طبيعة الحساب (مصروف/إيراد حسب بادئة رمزه) مع اتجاه الفئة المختارة.</summary>
    private static string AccountNatureMismatch(string accountCode, CashFlowBucketInfo bucket)
    {
        string code = (accountCode ?? string.Empty).Trim();
        if (code.Length == 0 || bucket == null)
        {
            return null;
        }
        // Both prefixes are matched ordinally at the start of the trimmed code.
        bool expensesCode = code.StartsWith(UiStrings.UnifiedAccountCodeExpensesPrefix(), StringComparison.Ordinal);
        bool revenueCode = code.StartsWith(UiStrings.UnifiedAccountCodeRevenuesPrefix(), StringComparison.Ordinal);
        // An expense-prefixed code in an Out bucket is flagged unless the bucket code contains any
        // of three exempt fragments (checked case-insensitively); revenue-prefixed codes in In
        // buckets are exempted by the last two fragments only.
        if (expensesCode && bucket.Direction == CashFlowEntryDirection.Out
            && bucket.Code.IndexOf(UiStrings.NatureExemptCodeFragmentA(), StringComparison.OrdinalIgnoreCase) < 0
            && bucket.Code.IndexOf(UiStrings.NatureExemptCodeFragmentB(), StringComparison.OrdinalIgnoreCase) < 0
            && bucket.Code.IndexOf(UiStrings.NatureExemptCodeFragmentC(), StringComparison.OrdinalIgnoreCase) < 0)
        {
            return UiStrings.AccountNatureMismatchPrefix() + code + UiStrings.ExpenseAccountInBucketText() + bucket.ArabicName + UiStrings.ExpenseAccountMismatchSuffix();
        }
        if (revenueCode && bucket.Direction == CashFlowEntryDirection.In
            && bucket.Code.IndexOf(UiStrings.NatureExemptCodeFragmentB(), StringComparison.OrdinalIgnoreCase) < 0
            && bucket.Code.IndexOf(UiStrings.NatureExemptCodeFragmentC(), StringComparison.OrdinalIgnoreCase) < 0)
        {
            return UiStrings.AccountNatureMismatchPrefix() + code + UiStrings.RevenueAccountInBucketText() + bucket.ArabicName + UiStrings.RevenueAccountMismatchSuffix();
        }
        return null;
    }

    // ================================================================
    //  منع التعديل لغير المصرح لهم
    // ================================================================

    private bool EnsureCanEdit()
    {
        // Editors pass at once; others get a warning box and the caller stops.
        if (_canEdit) { return true; }
        MessageBox.Show(UiStrings.CashFlowReadOnlyEditError(), UiStrings.StatusTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // ================================================================
    //  نموذج التحرير: جديد/حفظ/حذف
    // ================================================================
    private void ClearEditor()
    {
        // Validation is suspended while defaults are set, then the help text is refreshed and the
        // tracker reset, so a cleared editor counts as unchanged.
        _suspendValidation = true;
        try
        {
            _editingRuleId = 0;
            // Cleared so a new rule cannot pick up the bucket of the rule shown before.
            _keepBucketOnLoad = null;
            _editingRuleCode = null;
            _txtRuleName.Text = string.Empty;
            _chkActive.IsChecked = true;
            _txtPriority.Text = UiStrings.DefaultRulePriority();
            SelectComboValue(_cboMatchMode, 2);
            _txtAccountCode.Text = string.Empty;
            _txtNamePattern.Text = string.Empty;
            SelectComboValue(_cboDirection, 0);
            SelectComboValue(_cboTreatment, 0);
            SelectStrComboValue(_cboBucket, string.Empty);
            SelectStrComboValue(_cboModule, string.Empty);
            SelectStrComboValue(_cboDocType, string.Empty);
            SelectRegHeadTypeInCombo(0);
            _txtNotes.Text = string.Empty;
        }
        finally
        {
            _suspendValidation = false;
        }
        UpdateBucketHelp();
        _tracker.Reset();
    }

    /// <summary>ينقل رقم حساب الشجرة المحدد إلى حقل الرمز، واسمه إلى اسم القاعدة إن كان فارغاً.</summary>
    private void CaptureSelectedAccount()
    {
        DataRowView row = _accountsGrid.SelectedItem as DataRowView;
        if (row == null) { return; }
        _txtAccountCode.Text = FormKit.SafeStr(row, UiStrings.AccountCodeColumn(), UiStrings.EmptyValueText());
        // The account name becomes the rule name only when the name is still blank, so a name
        // typed earlier is kept.
        if (string.IsNullOrWhiteSpace(_txtRuleName.Text))
        {
            _txtRuleName.Text = FormKit.SafeStr(row, UiStrings.AccountNameColumn(), UiStrings.EmptyValueText());
        }
        // Re-validates with the new code; setting the text has already triggered the same check
        // through the text handler.
        OnRuleEditorChanged();
    }

    private void SaveRule()
    {
        if (!EnsureCanEdit()) { return; }

        string ruleName = (_txtRuleName.Text ?? string.Empty).Trim();
        if (ruleName.Length == 0)
        {
            MessageBox.Show(UiStrings.RuleNameMissing(), UiStrings.InfoTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An existing rule keeps its code; a new rule gets one generated from the account code.
        // The code is fixed before validation, but nothing is written if validation fails.
        string ruleCode = _editingRuleId > 0 && !string.IsNullOrWhiteSpace(_editingRuleCode)
            ? _editingRuleCode.Trim()
            : GenerateUniqueRuleCode(_txtAccountCode.Text);

        string problem = ValidateRuleEditor();
        if (!string.IsNullOrWhiteSpace(problem))
        {
            MessageBox.Show(problem, UiStrings.InfoTitle(), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        CashFlowBucketInfo bucket = SelectedBucketInfo();
        int treatmentValue = SelectComboInt(_cboTreatment, 0);
        int priority;
        // Non-numeric priority text becomes 100.
        if (!int.TryParse((_txtPriority.Text ?? string.Empty).Trim(), out priority)) { priority = 100; }

        int headerValue = SelectComboInt(_cboRegHeadType, 0);
        // Header type 0 is stored as null, meaning the rule applies to any header type.
        bool hasHeaderFilter = headerValue > 0;

        CashFlowRule rule = new CashFlowRule
        {
            RuleID = _editingRuleId,
            RuleCode = ruleCode,
            RuleName = ruleName,
            IsActive = _chkActive.IsChecked == true,
            Priority = priority,
            MatchMode = (CashFlowMatchMode)SelectComboInt(_cboMatchMode, 2),
            AccountCode = EmptyToNull(_txtAccountCode.Text),
            AccountNamePattern = EmptyToNull(_txtNamePattern.Text),
            Direction = (CashFlowEntryDirection)SelectComboInt(_cboDirection, 0),
            SourceModule = EmptyToNull(SelectStrComboValue(_cboModule)),
            SourceDocType = EmptyToNull(SelectStrComboValue(_cboDocType))
        };
        rule.RegHeadType = hasHeaderFilter ? headerValue : (int?)null;

        rule.Treatment = (CashFlowTreatment)treatmentValue;
        // A section is stored only for treatment 0 with a catalog bucket whose section is above 0;
        // otherwise it is null.
        rule.CashFlowSection =
            treatmentValue == 0 && bucket != null && bucket.Section > 0 ? bucket.Section : (int?)null;
        // With no catalog bucket selected, the bucket loaded with the rule is written back; for a
        // new rule that is null.
        rule.CashFlowBucket = bucket != null
            ? bucket.Code
            : EmptyToNull(_keepBucketOnLoad);
        rule.Notes = EmptyToNull(_txtNotes.Text);

        _repo.UpsertRule(rule, null);
        // The table is rebuilt from the database, so display cells, search text and statistics
        // counts all include the saved rule.
        LoadRules();
        // The editor now refers to the saved rule, so a later save updates it.
        foreach (DataRow savedRow in _dtRules.Rows)
        {
            if (string.Equals((Convert.ToString(savedRow[UiStrings.RuleCodeColumn()]) ?? string.Empty).Trim(), ruleCode, StringComparison.OrdinalIgnoreCase)
                && savedRow[UiStrings.RuleIdColumn()] != DBNull.Value)
            {
                _editingRuleId = Convert.ToInt64(savedRow[UiStrings.RuleIdColumn()]);
                _editingRuleCode = ruleCode;
                break;
            }
        }
        _tracker.Reset();
        // After the editor and statistics are current, the simple view is redrawn and both the
        // host callback and the application-wide event are raised.
        RefreshStats();
        RenderSimpleView();
        _onCriticalChanged();
        AppEvents.RaiseOperationalStateChanged();
    }

    private void DeleteSelected()
    {
        if (!EnsureCanEdit()) { return; }

        DataRowView row = _grid.SelectedItem as DataRowView;
        // Needs a selected grid row; the rule deleted is the one selected in the grid, not the one
        // in the editor.
        if (row == null) { return; }
        long ruleId = FormKit.SafeLong(row, UiStrings.RuleIdColumn(), 0L);
        string ruleName = CashFlowRuleDisplay.RuleNameText(FormKit.SafeStr(row, UiStrings.RuleNameColumn(), UiStrings.EmptyValueText()));

        // The rule name in the prompt is shaped by CashFlowRuleDisplay; anything other than Yes
        // cancels.
        if (MessageBox.Show(UiStrings.DeleteConfirmPrefix() + ruleName + UiStrings.DeleteSuffix(),
            UiStrings.InfoTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }

        _repo.DeleteRule(ruleId);
        LoadRules();
        _tracker.Reset();
        RefreshStats();
        RenderSimpleView();
        _onCriticalChanged();
        AppEvents.RaiseOperationalStateChanged();
    }

    private void ResetDefaultRules()
    {
        if (!EnsureCanEdit()) { return; }

        // A static repository flag can forbid restoring defaults; the user is told why and nothing
        // changes.
        if (!CashFlowRuleRepository.CanRestoreDefaultRules)
        {
            MessageBox.Show(UiStrings.DefaultRulesUsedByMocOnly(), UiStrings.InfoTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(UiStrings.DefaultRulesResetConfirm(),
            UiStrings.InfoTitle(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }

        _repo.ResetDefaultRules(null);
        LoadRules();
        RefreshStats();
        RenderSimpleView();
        _onCriticalChanged();
        AppEvents.RaiseOperationalStateChanged();
    }

    private void ShowCompletenessWindow()
    {
        // The completeness window is modal; a picked finding arrives in ShowCheckFindingInWpf.
        CashFlowCompletenessWindow.ShowFor(ShowCheckFindingInWpf);
    }

    /// <summary>ينقل نتيجة فحص الاكتمال إلى القاعدة المعنية، أو يجهّز قاعدة جديدة للحساب غير المغطى.</summary>
    private void ShowCheckFindingInWpf(CashFlowCheckFinding finding)
    {
        if (finding == null) { return; }
        // Findings about anything other than the rules are only shown as text.
        if (finding.Target != CashFlowCheckTarget.CashFlowRules)
        {
            MessageBox.Show(UiStrings.CheckFindingOutsideRulesPrefix() + finding.Detail, UiStrings.CheckCoverage(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetSimpleMode(false);
        // A finding points to an existing rule when it carries a rule key, except for unclassified
        // posted lines, which always lead to a new rule.
        bool hasRule = !string.IsNullOrWhiteSpace(finding.RuleKey) && finding.Kind != CashFlowCheckKind.PostedLinesUnclassified;
        // Without a rule the grid is filtered to the finding's account code, so the first visible
        // row is a rule for that account when one exists.
        _txtRuleSearch.Text = hasRule ? string.Empty : (finding.AccountCode ?? string.Empty);
        if (hasRule)
        {
            SelectRuleByCode(finding.RuleKey);
        }
        else
        {
            SelectFirstRule();
        }

        // Clearing happens after the selection above, because selecting a row loads it into the
        // editor and would otherwise overwrite the prefilled fields.
        if (finding.Kind == CashFlowCheckKind.CashAccountWithoutRule || finding.Kind == CashFlowCheckKind.PostedLinesUnclassified)
        {
            ClearEditor();
            _txtAccountCode.Text = finding.AccountCode ?? string.Empty;
            // Falls back to the new-rule prefix plus the account code when the finding has no
            // account name.
            _txtRuleName.Text = string.IsNullOrWhiteSpace(finding.AccountName) ? UiStrings.NewRuleNamePrefix() + finding.AccountCode : finding.AccountName;
            if (finding.Kind == CashFlowCheckKind.CashAccountWithoutRule)
            {
                // An uncovered cash account is preset as plain classification into the
                // closing-cash bucket under the cash-account module.
                SelectComboValue(_cboTreatment, 0);
                SelectStrComboValue(_cboBucket, UiStrings.ClosingCashBucketCode());
                SelectStrComboValue(_cboModule, UiStrings.CashAccountModuleValue());
            }
            ValidateRuleEditor();
        }
    }

    // ================================================================
    //  الإحصائيات والتحذير
    // ================================================================
    private void RefreshStats()
    {
        // A negative count means the check could not run; 0 is shown in the success colour and
        // hides the banner.
        int uncovered = CriticalSettingsService.CountUncoveredCashAccounts();
        _statUncovered.Text = uncovered < 0 ? UiStrings.CheckCouldNotBeRun() : uncovered.ToString();
        _statUncovered.Foreground = uncovered != 0 ? FormKit.DangerBrush() : FormKit.SuccessBrush();
        if (uncovered != 0)
        {
            // Any non-zero result shows the banner: negative with the unavailable text, positive
            // with the count between prefix and suffix.
            _warningText.Text = uncovered < 0
                ? UiStrings.WarningBannerCompletenessCheckUnavailable()
                : UiStrings.WarningBannerPrefix() + uncovered + UiStrings.WarningBannerSuffix();
            _warningBar.Visibility = Visibility.Visible;
        }
        else
        {
            _warningBar.Visibility = Visibility.Collapsed;
        }
    }

    // ================================================================
    //  دوال مساعدة للعرض
    // ================================================================

    /// <summary>هل يوجد في الشجرة حساب يبدأ رقمه بهذا الرمز.</summary>
    private bool AccountExists(string accountCode)
    {
        // No accounts table or a blank code counts as existing, so validation and health checks do
        // not flag rules before accounts load or rules without a code.
        if (_dtAccounts == null || string.IsNullOrWhiteSpace(accountCode)) { return true; }
        string code = accountCode.Trim();
        foreach (DataRow row in _dtAccounts.Rows)
        {
            string number = (Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? string.Empty).Trim();
            // Prefix match on the trimmed code: "12" exists if any account number starts with
            // "12", for example "1201".
            if (number.Length > 0 && number.StartsWith(code, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private string GetOfficialNameForCode(string accountCode)
    {
        if (_dtAccounts == null || string.IsNullOrWhiteSpace(accountCode)) { return string.Empty; }
        string code = accountCode.Trim();
        foreach (DataRow row in _dtAccounts.Rows)
        {
            // An exact code match returns that account's name first.
            if (string.Equals(Convert.ToString(row[UiStrings.AccountCodeColumn()]), code, StringComparison.Ordinal))
            {
                return Convert.ToString(row[UiStrings.AccountNameColumn()]) ?? string.Empty;
            }
        }
        // Failing that, a prefix match returns the parent-ledger label with the code, for example
        // "12" when only "1201" exists; no match gives an empty string.
        foreach (DataRow row in _dtAccounts.Rows)
        {
            string number = (Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? string.Empty).Trim();
            if (number.Length > 0 && number.StartsWith(code, StringComparison.Ordinal))
            {
                return UiStrings.ParentLedgerLabel() + code;
            }
        }
        return string.Empty;
    }

    private static string WpfMatchMode(int v)
    {
        switch (v)
        {
            case 3: return UiStrings.MatchByNameContains();
            case 1: return UiStrings.MatchByAccountCode();
            // Mode 2 and any unknown value share the default text.
            default: return UiStrings.MatchModeDefaultText();
        }
    }

    private static string WpfDirection(int v)
    {
        switch (v)
        {
            case 2: return UiStrings.OutflowLabel();
            case 1: return UiStrings.InflowLabel();
            default: return UiStrings.TreatmentUseBucketDirection();
        }
    }

    private static string WpfTreatment(int v)
    {
        switch (v)
        {
            case 3: return UiStrings.TreatmentContraExclusion();
            case 2: return UiStrings.NotCashAccountLabel();
            case 1: return UiStrings.MustClassifyLabel();
            default: return UiStrings.TreatmentBucket();
        }
    }

    /// <summary>
    /// Returns the default for a null row, a missing column, DBNull, or values that raise format or
    /// cast errors on conversion.
    /// </summary>
    private static int IntOf(DataRow row, string column, int defaultValue = 0)
    {
        if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
        {
            return defaultValue;
        }
        try
        {
            return Convert.ToInt32(row[column]);
        }
        catch (FormatException)
        {
            return defaultValue;
        }
        catch (InvalidCastException)
        {
            return defaultValue;
        }
    }

    private static void SelectComboValue(ComboBox combo, int value)
    {
        List<NumericChoice> items = combo.ItemsSource as List<NumericChoice>;
        // Falls back to the first item when the value is not listed, and to no selection when the
        // combo has no NumericChoice list.
        combo.SelectedItem = items == null
            ? null
            : items.FirstOrDefault(x => x.Value == value) ?? items.FirstOrDefault();
    }

    private static int SelectComboInt(ComboBox combo, int defaultValue = 0)
    {
        NumericChoice item = combo.SelectedItem as NumericChoice;
        if (item != null) { return item.Value; }
        return defaultValue;
    }

    private static void SelectStrComboValue(ComboBox combo, string value)
    {
        List<TextChoice> items = combo.ItemsSource as List<TextChoice>;
        if (items == null) { return; }
        string target = (value ?? string.Empty).Trim();
        // Matches values trimmed and case-insensitively; an unmatched value selects the first
        // entry, which in the bucket, module and document-type combos is the empty "auto" or "all"
        // entry.
        combo.SelectedItem = items.FirstOrDefault(x => string.Equals(x.Value ?? string.Empty, target, StringComparison.OrdinalIgnoreCase))
                    ?? items.FirstOrDefault();
    }

    private static string SelectStrComboValue(ComboBox combo)
    {
        TextChoice item = combo.SelectedItem as TextChoice;
        // No selection reads as an empty string, which EmptyToNull turns into null on save.
        return item == null ? string.Empty : item.Value;
    }

    private static string EmptyToNull(string value)
    {
        // Whitespace-only input counts as empty and is stored as null.
        value = (value ?? string.Empty).Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>ينفّذ الإجراء ويسجّل أي استثناء ويعرض رسالة ودية بدل تعطل الشاشة.</summary>
    private void WithErrorHandling(Action action, string stage, string operationCaption)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            string fallback = UiStrings.CashFlowRulesWpfFormFailedPrefix() + operationCaption + UiStrings.CashFlowRulesWpfFormFailedSuffix();
            RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Accounting, stage, UiStrings.CashFlowRulesFormName(), null, fallback, null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
            MessageBox.Show(RalveDor.Models.DaqiqErrorHandling.ToUserFriendlyMessage(ex, fallback, RalveDor.Models.DaqiqErrorCategory.Accounting), UiStrings.InfoTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Btn_SimpleMode_Click(object sender, RoutedEventArgs e)
    {
        WithErrorHandling(delegate { SimpleModeButton_Click(); }, UiStrings.CashFlowRulesWpfFormBtnSimpleMode(), UiStrings.SimpleModeButtonCaption());
    }

    private void SimpleModeButton_Click()
    {
        SetSimpleMode(true);
    }

    private void Btn_AdvancedMode_Click(object sender, RoutedEventArgs e)
    {
        WithErrorHandling(delegate { AdvancedModeButton_Click(); }, UiStrings.CashFlowRulesWpfFormBtnAdvancedMode(), UiStrings.AdvancedModeButtonCaption());
    }

    private void AdvancedModeButton_Click()
    {
        SetSimpleMode(false);
    }

    private void Btn_CheckCoverage_Click(object sender, RoutedEventArgs e)
    {
        WithErrorHandling(delegate { ShowCompletenessWindow(); }, UiStrings.CashFlowRulesWpfFormBtnCheckCoverage(), UiStrings.CheckCoverageCaption());
    }

    private void Btn_Refresh_Click(object sender, RoutedEventArgs e)
    {
        WithErrorHandling(delegate { RefreshAll(); }, UiStrings.CashFlowRulesWpfFormBtnRefresh(), UiStrings.Refresh());
    }

    private void RefreshAll()
    {
        // Same order as start-up: accounts before rules, because rule display cells look up
        // accounts.
        LoadAccounts();
        LoadRules();
        RefreshStats();
        RenderSimpleView();
    }

    private void Btn_ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        WithErrorHandling(delegate { ResetDefaultRules(); }, UiStrings.CashFlowRulesWpfFormBtnResetDefaults(), UiStrings.ResetDefaultRulesCaption());
    }

    private void RuleSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        WithErrorHandling(delegate { ApplyRuleFilter(); }, UiStrings.CashFlowRulesWpfFormInlineRuleSearchTextChanged(), UiStrings.Search());
    }

    private void TreeSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        WithErrorHandling(delegate { ApplyTreeFilter(); }, UiStrings.CashFlowRulesWpfFormInlineTreeSearchTextChanged(), UiStrings.TreeSearchCaption());
    }

    private void AccountsGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        WithErrorHandling(delegate { CaptureSelectedAccount(); }, UiStrings.CashFlowRulesWpfFormInlineAccountsGridDoubleClick(), UiStrings.CashFlowAccountPickTitle());
    }

    private void RulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        WithErrorHandling(delegate { LoadSelectedRuleIntoEditor(); }, UiStrings.CashFlowRulesWpfFormInlineRulesGridSelectionChanged(), UiStrings.CashFlowRulesWindowTitle());
    }

    private void Btn_New_Click(object sender, RoutedEventArgs e)
    {
        // The discard prompt runs before the error wrapper; declining it leaves the editor
        // untouched.
        if (_tracker.ConfirmDiscard(this))
        {
            WithErrorHandling(delegate { ClearEditor(); }, UiStrings.CashFlowRulesWpfFormBtnNewClick(), UiStrings.NewRuleButtonCaption());
        }
    }

    private void Btn_Save_Click(object sender, RoutedEventArgs e)
    {
        WithErrorHandling(delegate { SaveRule(); }, UiStrings.CashFlowRulesWpfFormBtnSaveClick(), UiStrings.SaveAction());
    }

    private void Btn_Delete_Click(object sender, RoutedEventArgs e)
    {
        WithErrorHandling(delegate { DeleteSelected(); }, UiStrings.CashFlowRulesWpfFormBtnDeleteClick(), UiStrings.DeleteAction());
    }

    private void CboBucket_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        WithErrorHandling(delegate { OnRuleBucketChanged(); }, UiStrings.CashFlowRulesWpfFormInlineCboBucketSelectionChanged(), UiStrings.BucketCaption());
    }

    private void CboMatchMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        WithErrorHandling(delegate { OnRuleEditorChanged(); }, UiStrings.RuleEditorChangedStage(), UiStrings.RuleEditorCaption());
    }

    private void CboDirection_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        WithErrorHandling(delegate { OnRuleEditorChanged(); }, UiStrings.RuleEditorChangedStage(), UiStrings.RuleEditorCaption());
    }

    private void CboTreatment_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        WithErrorHandling(delegate { OnRuleEditorChanged(); }, UiStrings.RuleEditorChangedStage(), UiStrings.RuleEditorCaption());
    }

    private void RuleEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        WithErrorHandling(delegate { OnRuleEditorChanged(); }, UiStrings.RuleEditorChangedStage(), UiStrings.RuleEditorCaption());
    }

    private void OnRuleEditorChanged() { ValidateRuleEditor(); }

    /// <summary>
    /// Bucket changes go through the help text, which also re-validates when a catalog bucket is
    /// chosen.
    /// </summary>
    private void OnRuleBucketChanged() { UpdateBucketHelp(); }
}

/// <summary>
/// The cash-flow completeness check as a list: runs CashFlowCompletenessService, shows its findings, and hands a
/// double-clicked finding to the caller (the rules screen opens the rule or prepares one for the account).
/// </summary>
internal static class CashFlowCompletenessWindow
{
    /// <summary>
    /// Runs the completeness check, lists its findings in a modal window, and passes a
    /// double-clicked finding to the callback.
    /// </summary>
    public static void ShowFor(Action<CashFlowCheckFinding> onPick)
    {
        // The report is produced synchronously before the window opens.
        CashFlowCheckReport report = CashFlowCompletenessService.Run();
        DataGrid grid = FormKit.MakeGrid();
        grid.IsReadOnly = true;
        grid.AutoGenerateColumns = false;
        // Column headers are the property names themselves; the amount column uses the shared
        // money format.
        FormKit.AddColumn(grid, nameof(CashFlowCheckFinding.GroupTitle), nameof(CashFlowCheckFinding.GroupTitle), 160);
        FormKit.AddColumn(grid, nameof(CashFlowCheckFinding.AccountCode), nameof(CashFlowCheckFinding.AccountCode), 100);
        FormKit.AddColumn(grid, nameof(CashFlowCheckFinding.AccountName), nameof(CashFlowCheckFinding.AccountName), 180);
        FormKit.AddColumn(grid, nameof(CashFlowCheckFinding.Amount), nameof(CashFlowCheckFinding.Amount), 110, DaqiqFormats.MoneyColumnFormat, isNumeric: true);
        FormKit.AddColumn(grid, nameof(CashFlowCheckFinding.Detail), nameof(CashFlowCheckFinding.Detail), 260, isFill: true);
        FormKit.AddColumn(grid, nameof(CashFlowCheckFinding.FixHint), nameof(CashFlowCheckFinding.FixHint), 220);
        // A null report or null findings list shows an empty grid.
        grid.ItemsSource = report?.Findings ?? new List<CashFlowCheckFinding>();

        var window = new Window
        {
            Title = nameof(CashFlowCompletenessWindow),
            Width = 1000,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FlowDirection = FlowDirection.RightToLeft,
            Content = grid
        };
        // A double-clicked finding goes back to the caller and the list closes.
        grid.MouseDoubleClick += (s, e) =>
        {
            if (grid.SelectedItem is CashFlowCheckFinding finding)
            {
                window.Close();
                onPick?.Invoke(finding);
            }
        };
        // Blocks until the window closes, either by the user or by the double-click handler.
        window.ShowDialog();
    }
}
}
