/*
 * Builds a disclosure of the accounts under one chosen root account, with balances as of a date
 * and an optional comparison column. The user picks a statement type, which switches the root list
 * between two fixed code-to-name maps, and then a root and a depth level. LoadData asks
 * RootDisclosureComparisonHelper for a DataTable of accounts and drops flagged root rows and rows
 * with blank codes. It then derives each row's depth by walking parent codes, keeps rows up to the
 * chosen level, and emits statement rows, a grand total and a flat print table. The level list's
 * upper bound comes from a background depth query, and a generation counter discards superseded
 * answers. A comparison date handed in by a drill travels into every query until a fiscal-year,
 * date or comparison change clears it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraReports.UI;
using ItemCatalog.Views;
using MySql.Data.MySqlClient;

namespace SalesStatements
{
    /// <summary>
    /// كشف جذور الحسابات: يعرض فروع جذر الحساب المختار حتى المستوى المحدد برصيد الفترة
    /// المختارة، مع عمود مقارنة بالفترة السابقة أو بتاريخ مقارنة يدوي.
    /// </summary>
    internal sealed class RootDisclosureReport : ReportSurfaceBase<RootDisclosureStatement>
    {
        /// <summary>
        /// Passed to the base class and also used as the source key when a failed depth lookup is
        /// logged.
        /// </summary>
        internal const string LegacyKey = "FrmRootDisclosuresComparison";
        internal const string ScreenTitle = "كشف جذور الحسابات";

        /// <summary>
        /// Query keys for the custom fields; the root and level values are written into each query
        /// by AddRootQueryValues, not by the filter bar's own controls.
        /// </summary>
        private const string KeyStatement = "stmt", KeyRoot = "root", KeyLevel = "level", KeyHideZero = "hideZero";
        private const string StatementIncome = "income", StatementBalance = "balance";
        /// <summary>
        /// Used as ParentKey for rows whose parent is not among the shown rows, and as the Key of
        /// the grand-total row.
        /// </summary>
        private const string NoParentKey = "~";
        /// <summary>
        /// Caps the numbered entries in the level list; RefreshLevels clamps any measured depth to
        /// this value.
        /// </summary>
        private const int MaxLevelOptions = 12;

        /// <summary>
        /// Walks down from the root row (level 0) through ParentAccountID links and returns the
        /// largest level reached. It returns 0 when no account has the root code, because IFNULL
        /// turns the empty MAX into 0.
        /// </summary>
        private const string DepthSql =
            "WITH RECURSIVE AccountTree AS ( "
            + "SELECT a.AccountID, 0 AS LevelNo FROM accounts a WHERE a.AccountCode = @rootCode "
            + "UNION ALL "
            + "SELECT c.AccountID, t.LevelNo + 1 AS LevelNo FROM accounts c "
            + "INNER JOIN AccountTree t ON c.ParentAccountID = t.AccountID) "
            + "SELECT IFNULL(MAX(LevelNo), 0) FROM AccountTree;";
        /// <summary>
        /// Used when the recursive query throws. It subtracts the root's AccLevel from the largest
        /// AccLevel among codes that start with the root's digits. For example, a root at AccLevel
        /// 2 whose deepest code-prefixed account sits at 5 gives 3.
        /// </summary>
        private const string DepthFallbackSql =
            "SELECT IFNULL(MAX(a.AccLevel), 0) - IFNULL((SELECT r.AccLevel FROM accounts r WHERE r.AccountCode = @rootCode LIMIT 1), 0) "
            + "FROM accounts a WHERE a.AccountCode LIKE CONCAT(@rootCode, '%');";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Roots offered for the income statement. RefreshRoots lists them sorted by code, not in
        /// declaration order; code 264 also appears in the balance map.
        /// </summary>
        private static readonly Dictionary<int, string> IncomeRoots = new Dictionary<int, string>
        {
            {3,"الإيرادات"},{4,"تكاليف الإيرادات وتصنيف الأرباح والخسائر"},
            {31,"الإيرادات التشغيلية"},{32,"تكاليف الإيرادات"},{33,"المصروفات العمومية والتسويقية"},
            {34,"المصروفات التمويلية"},{36,"الإيرادات التشغيلية المخصومة"},{37,"تكاليف الإيرادات التشغيلية"},
            {38,"المشتريات"},{39,"النقود لأغراض أخرى"},{41,"مصروفات الرواتب"},{42,"مصروفات الرواتب"},
            {43,"مصروفات الرواتب"},{44,"مصروفات الرواتب"},{45,"مصروفات الرواتب"},{46,"مصروفات الرواتب"},
            {48,"المصروفات الشهرية"},{49,"تمييز الحسابات الشهرية"},{264,"مصروفات رأس المال العامل خلال الفصل"},
            {3841,"مراكز التكلفة وMM و OO"}};

        /// <summary>
        /// Roots offered for the balance-sheet statement, listed by RefreshRoots in ascending code
        /// order.
        /// </summary>
        private static readonly Dictionary<int, string> BalanceRoots = new Dictionary<int, string>
        {
            {1,"الأصول"},{2,"الخصوم"},{11,"الأصول المتداولة"},{12,"الأصول غير المتداولة"},
            {13,"أوراق قبض وحوالات"},{14,"الأصول المتداولة"},{15,"الأصول غير المتداولة"},
            {18,"الخصوم المتداولة"},{19,"الخصوم غير المتداولة"},{21,"الالتزامات تجاه شركات أخرى"},
            {22,"المطلوب من بنك سداد"},{23,"الالتزامات المصرفية"},{24,"استدراكات بنك سداد"},
            {25,"استدراكات الشركة"},{26,"الخصوم الأخرى"},{28,"حقوق الملكية"},{29,"حقوق الملكية"},
            {111,"الصندوق النقدي والبنوك"},{112,"العملاء"},{113,"المدينون الآخرون"},{114,"المخزون"},
            {1151,"ممتلكات وآلات ومعدات"},{1152,"عقارات قيد الإنشاء"},{116,"العملاء البعيد"},
            {117,"الشركات الشقيقة والتابعة"},{121,"المبالغ المدفوعة مقدماً"},{122,"السلف"},
            {123,"إيرادات مستحقة القبض"},{124,"المبالغ للمسؤولين عن الأعمال"},
            {125,"اعتمادات مستندية مؤجلة"},{126,"العملاء البعيد"},
            {127,"الشركات الشقيقة والتابعة"},{131,"بنك سداد"},{1318,"بنك سداد العام"},
            {132,"أموال الضمان"},{133,"رصيد الافتتاح"},{134,"الدفعات المقدمة للموردين"},
            {135,"السجل الوهمي للأصول"},{141,"السندات العقارية"},{142,"متحصل مقابل بيع الأصول"},
            {143,"الأوراق المالية"},{145,"الاستثمارات طويلة الأجل في شركات شقيقة وتابعة"},
            {146,"استثمار في حصص شركاء"},{147,"الإيجارات المدفوعة مقدماً"},{148,"إعانات مقبوضة مقدماً"},
            {151,"حسابات بنكية مرتبطة بعقارات"},{152,"مصروفات مرسملة"},{153,"مهمات الأصل العقاري"},
            {154,"اللوازم الفنية بتشطيب الوحدات العقارية"},{155,"المخزن الفني"},{156,"مصروفات التسويق"},
            {157,"تكاليف التسويق"},{158,"عقد التسويق"},{191,"الخصوم غير المتداولة"},
            {192,"الخصوم غير المتداولة"},{193,"الخصوم غير المتداولة"},{194,"الخصوم غير المتداولة"},
            {195,"الخصوم غير المتداولة"},{196,"الخصوم غير المتداولة"},{211,"رأس المال والاحتياطيات"},
            {212,"المبالغ المخصصة للالتزامات الطارئة القابلة للتحقق"},
            {213,"رصيد احتساب أرباح وخسائر بيع الأصول الثابتة"},{214,"نتيجة أنشطة اقتصادية مركزية"},
            {215,"احتياطي سداد العام"},{221,"المقبوضات المقدمة من العملاء"},{222,"الرواتب المستحقة"},
            {223,"ضريبة المبيعات"},{224,"التحصيلات مقدماً من الموردين"},{225,"ضريبة القيمة المضافة"},
            {226,"ضرائب مستقطعة من الموردين"},{227,"المؤونات"},{232,"المستحقات"},
            {234,"التسهيلات البنكية"},{235,"الأوراق الدائنة"},{241,"المستحقات/ التزامات متداولة"},
            {242,"الدائنون الآخرون"},{243,"التأمينات الدائنة"},{245,"الموردون بعيد"},
            {246,"شركة تابع بعيد"},{247,"استحقاقات شريك"},{248,"مصروفات مشروع قيد التنفيذ"},
            {251,"قروض تحت السداد"},{252,"تعهد قرض شركة من شركة"},{253,"التعهدات"},
            {254,"الإهلاك المتراكم لسندات الأصل"},{255,"الإهلاك المتراكم لنسب ملكية الأصول"},
            {258,"المبالغ المخصومة مقدماً"},{261,"فروع الشركة"},{262,"شركات شقيقة وتابعة"},
            {263,"أرصدة افتتاحية قديمة"},{2631,"مشاريع الأعمال"},{2632,"قيود الصيانة"},
            {2633,"رصيد الافتتاح (الافتراضي)"},{264,"مصروفات رأس المال العامل خلال الفصل"},
            {281,"حقوق الملكية"},{282,"حقوق الملكية"},{291,"حقوق الملكية"},
            {292,"حقوق الملكية"},{293,"حقوق الملكية"},{294,"حقوق الملكية"},
            {295,"حقوق الملكية"},{296,"حقوق الملكية"}};

        /// <summary>
        /// Drill-in parameters. When set, the report loads on open and OnFiltersReady presets
        /// statement type, root, fiscal year, cost center and comparison date from it.
        /// </summary>
        private readonly RootDisclosureDrill _context;

        private StatementGrid _grid;
        private Border _noteBar;
        private TextBlock _noteGlyph, _noteText;

        private ComboBox _root, _level;
        /// <summary>
        /// Raised while RefreshRoots swaps the root list, so the resulting SelectionChanged does
        /// not reset the level or start another depth lookup.
        /// </summary>
        private bool _suppressEditors;
        /// <summary>
        /// Bumped by every depth request; a result is applied only if no newer request started
        /// while it ran.
        /// </summary>
        private int _levelGeneration;
        /// <summary>
        /// Comparison date and manual flag from the drill, fed into each query by
        /// AddRootQueryValues until ContextInvalidated clears them.
        /// </summary>
        private DateTime? _contextPreviousAsOf;
        private bool _contextManual;

        /// <summary>
        /// Fiscal years taken from the filter bar in OnFiltersReady and used by LoadData to resolve
        /// the comparison period.
        /// </summary>
        private IReadOnlyList<ReportFiscalYear> _years = new List<ReportFiscalYear>();

        public RootDisclosureReport(DaqiqReportHost host, ReportPermissions permissions, RootDisclosureDrill drill)
            : base(host, permissions, LegacyKey, ScreenTitle)
        {
            _context = drill;
        }

        /// <summary>
        /// Opens empty with an idle hint unless the screen was reached through a drill.
        /// </summary>
        protected override bool AutoLoadOnOpen { get { return _context != null; } }
        protected override string NoDataTitle => "لا توجد حسابات لهذه الفترة ومركز التكلفة";
        protected override string NoDataHint => "اختر فترة أو جذر حساب جديدًا.";
        protected override string LoadFailedMessage => "تعذّر جلب كشف جذور الحسابات.";
        protected override string IdleHint => "حدّد الفترة والمستوى ثم حدّث البيانات.";

        /// <summary>
        /// Prefers the title built for the loaded result, which names the root and statement type,
        /// and falls back to the base report title before any load.
        /// </summary>
        protected override string OutputTitle
        {
            get
            {
                RootDisclosureStatement current = LoadedResult;
                return current == null || string.IsNullOrWhiteSpace(current.Title) ? ReportTitle : current.Title;
            }
        }

        /// <summary>
        /// Registers the statement choice, then the root and level combos, then the standard
        /// fiscal-year, date, comparison, cost-center and hide-zero filters. The level list is
        /// filled with 1 to 12 plus "all" before any root depth is known. Because the two custom
        /// combos are not part of the bar's state, QueryBuilding is hooked so their values reach
        /// each query.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.AddChoice(KeyStatement, "نوع الكشف",
                new[] { ReportOptions.Item(StatementIncome, "قائمة الدخل"), ReportOptions.Item(StatementBalance, "قائمة المركز المالي") },
                StatementIncome, "تستخدم قائمة الدخل لجذور الإيرادات والتكاليف، والمركز المالي لجذور الأصول والخصوم وحقوق الملكية.", true);
            // RootChanged is attached before the list has items; RefreshRoots suppresses it while
            // it fills the list.
            _root = ReportControlFactory.CreateComboBox(); _root.DisplayMemberPath = "Display";
            AutomationProperties.SetName(_root, "جذر الحساب");
            _root.SelectionChanged += RootChanged;
            bar.AddCustomField("جذر الحساب", _root, 1.7, 230);
            _level = ReportControlFactory.CreateComboBox(); _level.DisplayMemberPath = "Display";
            _level.ToolTip = "البنود الصفرية مخفية افتراضيًا (تُظهَر عند تفعيل «إظهار البنود التي رصيدها صفر» في جاهز البيانات).";
            AutomationProperties.SetName(_level, "المستوى");
            bar.AddCustomField("المستوى", _level, 0.9, 160);
            RefreshLevels(MaxLevelOptions, 1);
            bar.UseFiscalYear("الفترة")
               .UseDateRange(ReportDateMode.AsOf, "تحدد تاريخ الفترة الفعلية")
               .UseComparison("المقارنة")
               .UseCostCenter("مركز التكلفة")
               .AddToggle(KeyHideZero, "إخفاء الصفري", true, "تخفي الحسابات التي رصيدها صفر.");
            // Allows including child cost centers; LoadData reads that as the CostCenterMode
            // choice being "1".
            bar.CostCenter.AllowIncludeChildren = true;
            bar.CostCenter.Changed += ReloadIfLoaded;
            CheckBox hide = bar.ToggleBox(KeyHideZero);
            // Toggling hide-zero re-runs the report through ReloadIfLoaded rather than waiting for
            // a manual refresh.
            if (hide != null) { hide.Checked += ZeroToggled; hide.Unchecked += ZeroToggled; }
            ReportSegmentedChoice stat = bar.ChoiceControl(KeyStatement);
            if (stat != null) { stat.Changed += StatementChanged; }
            bar.QueryBuilding += AddRootQueryValues;
        }

        /// <summary>
        /// Rejects a missing, non-numeric or non-positive root. AddRootQueryValues writes "0" when
        /// nothing is selected, so an empty root list fails here before LoadData runs.
        /// </summary>
        protected override string ValidateQuery(ReportQuery query)
        {
            int selected;
            if (!int.TryParse(query.Choice(KeyRoot, "0"), NumberStyles.Integer, Inv, out selected) || selected <= 0)
                return "اختر جذرًا للحسابات من القائمة.";
            return null;
        }

        /// <summary>
        /// Two rows: the note bar sizes to its content and the grid takes the remaining height.
        /// Sorting is off because rows are emitted in tree order.
        /// </summary>
        protected override UIElement BuildContent()
        {
            Grid layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _noteBar = ReportHelpers.CreateHeaderBorder(out _noteGlyph, out _noteText);
            layout.Children.Add(_noteBar);

            _grid = new StatementGrid
            {
                AllowSorting = false,
                ShowDrillColumn = false,
                CodeHeader = "رقم الحساب",
                CaptionHeader = "اسم الحساب",
                CodeWidth = 118,
                CaptionMinWidth = 300
            };
            Grid.SetRow(_grid, 1);
            layout.Children.Add(_grid);

            PrimaryGrid = _grid;
            return layout;
        }

        /// <summary>
        /// Chooses the root and level to restore. Drill values win over saved state, and a saved
        /// level is accepted only if it is 0 or more, with 0 meaning all levels. A saved root is
        /// used only when no drill is present.
        /// </summary>
        protected override void OnFiltersReady()
        {
            _years = Filters.FiscalYears;
            ReportFilterState saved = Filters.SavedState;

            ReportSegmentedChoice stat = Filters.ChoiceControl(KeyStatement);
            if (_context != null && stat != null)
            {
                // The statement type is set before RefreshRoots so that CurrentStatementIsIncome
                // returns the drill's type and the matching root map is loaded.
                stat.Select(_context.IsIncomeStatement ? StatementIncome : StatementBalance);
            }

            int preferred = 0;
            string preferredName = null;
            int level = 1;
            if (_context != null)
            {
                preferred = _context.RootCode;
                preferredName = _context.RootName;
            }
            else if (saved != null)
            {
                string code;
                int parsed;
                if (saved.Choices.TryGetValue(KeyRoot, out code) && int.TryParse(code, NumberStyles.Integer, Inv, out parsed)) preferred = parsed;
                if (saved.Choices.TryGetValue(KeyLevel, out code) && int.TryParse(code, NumberStyles.Integer, Inv, out parsed) && parsed >= 0) level = parsed;
            }

            // Rebuilds the root list for the current statement type, keeping the preferred root
            // when it exists, and then applies the preferred level.
            RefreshRoots(CurrentStatementIsIncome(), preferred, preferredName);
            RefreshLevels(MaxLevelOptions, level);

            if (_context != null)
            {
                // The fiscal filters are preset before the ContextInvalidated handlers below are
                // attached, so that presetting them does not clear the drill's comparison date.
                ReportHelpers.ApplyFiscalYearFilter(Filters, _context.FiscalYearId, _context.AsOf,
                    _context.PreviousFiscalYearId, _context.CostCenterId);
                _contextPreviousAsOf = _context.PreviousAsOf;
                _contextManual = _context.UseManualPrevious;
            }
            Filters.FiscalYearChanged += ContextInvalidated;
            if (Filters.DateRange != null) { Filters.DateRange.Changed += ContextInvalidated; }
            if (Filters.Comparison != null) { Filters.Comparison.Changed += ContextInvalidated; }

            // Starts the background depth lookup. Its result rebuilds the level list while keeping
            // the current selection if it still fits.
            RefreshRootMaximumLevel(SelectedRootCode);
        }

        protected override RootDisclosureStatement LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            int rootCode;
            // A failed parse leaves 0; ValidateQuery has already rejected non-positive roots.
            int.TryParse(query.Choice(KeyRoot, "0"), NumberStyles.Integer, Inv, out rootCode);

            int level;
            // Level 0 means all levels; a missing, malformed or negative value falls back to 1.
            if (!int.TryParse(query.Choice(KeyLevel, "1"), NumberStyles.Integer, Inv, out level) || level < 0) level = 1;
            // Any value other than the balance key, compared ignoring case, is treated as the
            // income statement.
            bool income = !string.Equals(query.Choice(KeyStatement, StatementIncome), StatementBalance, StringComparison.OrdinalIgnoreCase);
            bool hideZero = query.Toggle(KeyHideZero, true);
            bool showChildren = string.Equals(query.Choice("CostCenterMode", "0"), "1", StringComparison.Ordinal);

            string rootKey = rootCode.ToString(Inv);
            string rootCaption;
            // When no caption was recorded for the root, the numeric code stands in for it in
            // titles.
            if (!query.ChoiceCaptions.TryGetValue(KeyRoot, out rootCaption) || string.IsNullOrWhiteSpace(rootCaption)) rootCaption = rootKey;

            RootDisclosureStatement data = new RootDisclosureStatement
            {
                IsIncomeStatement = income,
                StatementName = income ? "قائمة الدخل" : "قائمة المركز المالي",
                RootDisplay = rootCaption,
                AsOf = query.AsOf
            };
            data.Title = "كشف جذور الحسابات — " + rootCaption + " (" + data.StatementName + ")";

            ComparisonSpec fiscalContext;
            // The lookup connection is disposed as soon as the comparison is resolved, before the
            // main query runs.
            using (DatabaseAccess lookup = new DatabaseAccess()) { fiscalContext = ReportHelpers.ResolveComparison(query, _years, lookup); }
            cancellationToken.ThrowIfCancellationRequested();

            RootDisclosureComparisonHelper helper = new RootDisclosureComparisonHelper();
            int selectedFiscalYearId = query.FiscalYearId;
            // With comparison disabled, neither a previous fiscal year nor a manual previous date
            // is sent to the helper.
            int? previousFiscalYearId = fiscalContext.Disabled ? (int?)null : fiscalContext.PreviousFiscalYearId;
            DateTime selectedAsOf = query.AsOf;
            DateTime? manualPreviousAsOf = fiscalContext.Disabled ? (DateTime?)null : fiscalContext.PreviousAsOf;

            // Hide-zero goes to the helper only when comparison is enabled; otherwise zero rows
            // are dropped below using the current amount alone. The level is sent one higher than
            // chosen, so level 2 is sent as 3, while 0 stays 0. A null table becomes an empty one.
            DataTable raw = helper.GetRootDisclosureComparison(
                selectedFiscalYearId,
                previousFiscalYearId,
                selectedAsOf,
                manualPreviousAsOf,
                rootKey,
                income,
                query.CostCenterId,
                hideZero && !fiscalContext.Disabled,
                level <= 0 ? 0 : level + 1,
                true,
                showChildren) ?? new DataTable();
            cancellationToken.ThrowIfCancellationRequested();
            data.Comparison = IncomeStatementHelpers.ResolveComparisonResolution(raw, query, fiscalContext);
            // The comparison column is shown only when comparison is enabled and the resolution
            // reports comparison data.
            bool comparison = !fiscalContext.Disabled && data.Comparison.HasComparison;

            List<DisclosureRow> lines = new List<DisclosureRow>();
            foreach (DataRow row in raw.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The root flag may come back as a bool or as a number. A bool is used as is;
                // otherwise any non-zero decimal counts as set. A missing column or DBNull counts
                // as not set, and flagged rows are skipped.
                decimal? rootFlag = IncomeStatementHelpers.GetDecimalValue(row, RootDisclosureComparisonHelper.Columns.IsRootRow);
                bool administrativeRoot = raw.Columns.Contains(RootDisclosureComparisonHelper.Columns.IsRootRow)
                                          && row[RootDisclosureComparisonHelper.Columns.IsRootRow] != DBNull.Value
                                          && ((row[RootDisclosureComparisonHelper.Columns.IsRootRow] is bool)
                                              ? (bool)row[RootDisclosureComparisonHelper.Columns.IsRootRow]
                                              : rootFlag.HasValue && rootFlag.Value != 0m);
                if (administrativeRoot)
                {
                    continue;
                }
                string code = IncomeStatementHelpers.GetStringValue(row, RootDisclosureComparisonHelper.Columns.AccountCode).Trim();
                // A row with a blank code cannot be placed in the tree, so it is dropped.
                if (code.Length == 0) continue;
                decimal nz; decimal cz; string nm;
                decimal? amount = IncomeStatementHelpers.GetDecimalValue(row, RootDisclosureComparisonHelper.Columns.CVCurrent);
                nz = amount.GetValueOrDefault();
                amount = IncomeStatementHelpers.GetDecimalValue(row, RootDisclosureComparisonHelper.Columns.CVPrevious);
                cz = amount.GetValueOrDefault();
                // Applies only when comparison is disabled and hide-zero is on. Amounts below
                // 0.005 in absolute value are treated as zero, so 0.004 is hidden and 0.005 is
                // kept.
                if (fiscalContext.Disabled && hideZero && Math.Abs(nz) < 0.005m) continue;
                nm = IncomeStatementHelpers.GetStringValue(row, RootDisclosureComparisonHelper.Columns.AccountName).Trim();
                // When the primary name column is blank, the document-name column is used instead.
                if (nm.Length == 0) nm = IncomeStatementHelpers.GetStringValue(row, RootDisclosureComparisonHelper.Columns.AccountNameDoc).Trim();
                lines.Add(new DisclosureRow
                {
                    Code = code,
                    Name = nm,
                    Parent = IncomeStatementHelpers.GetStringValue(row, RootDisclosureComparisonHelper.Columns.ParentAccountID).Trim(),
                    Current = nz,
                    Previous = cz
                });
            }

            // When codes repeat, the first row with that code is the one parent lookups find.
            Dictionary<string, DisclosureRow> byCode = new Dictionary<string, DisclosureRow>(StringComparer.Ordinal);
            foreach (DisclosureRow ln in lines) if (!byCode.ContainsKey(ln.Code)) byCode[ln.Code] = ln;
            // Depth is computed only after every row is indexed, because a parent row may come
            // later in the table than its child.
            foreach (DisclosureRow ln in lines) ln.Depth = DepthOf(ln, byCode, rootKey);

            // A positive level keeps rows whose depth is at most that level; level 0 keeps every
            // row.
            List<DisclosureRow> shown = level > 0
                ? lines.Where(ln => ln.Depth <= level).ToList()
                : lines;

            HashSet<string> keptCodes = new HashSet<string>(shown.Select(ln => ln.Code), StringComparer.Ordinal);

            // Codes that some other shown row names as its parent, ignoring self-references. These
            // rows become subtotals and are left out of the totals.
            HashSet<string> parents = new HashSet<string>(
                shown.Where(ln => ln.Parent.Length > 0
                                  && !string.Equals(ln.Parent, ln.Code, StringComparison.Ordinal)
                                  && keptCodes.Contains(ln.Parent))
                     .Select(ln => ln.Parent), StringComparer.Ordinal);

            // ── Build rows in tree order ──
            decimal totalCurrent = 0, totalPrevious = 0;
            // Amounts collected to choose the grid's number format: current values always,
            // previous values only when comparison is shown.
            List<decimal> amounts = new List<decimal>();
            foreach (DisclosureRow ln in shown)
            {
                // Only rows that no shown row names as parent are summed. For example, with 111
                // shown alongside its children 1111 and 1112, only the two children add to the
                // totals.
                bool rootHeading = parents.Contains(ln.Code);
                if (!rootHeading)
                {
                    totalCurrent += ln.Current;
                    totalPrevious += ln.Previous;
                }
                // Depth 0 takes precedence, so the root row is a Level row even when it has
                // children; other parents are Subtotal and the rest Detail.
                StatementRowKind kind = ln.Depth == 0 ? StatementRowKind.Level
                           : rootHeading ? StatementRowKind.Subtotal
                           : StatementRowKind.Detail;
                // A parent that was filtered out by the level cut, is missing, or equals the row's
                // own code makes the row hang from NoParentKey.
                bool hasKnownParent = ln.Parent.Length > 0
                                      && !string.Equals(ln.Parent, ln.Code, StringComparison.Ordinal)
                                      && keptCodes.Contains(ln.Parent);
                StatementRow row = new StatementRow(kind, ln.Name, ln.Depth)
                {
                    Key = ln.Code,
                    ParentKey = hasKnownParent ? ln.Parent : NoParentKey,
                    Code = ln.Code
                };
                SetAmounts(row, ln.Current, ln.Previous, comparison);
                amounts.Add(ln.Current);
                if (comparison) amounts.Add(ln.Previous);
                data.Rows.Add(row);
            }

            // The grand total is created only when at least one row survived, and it carries the
            // root code.
            if (data.Rows.Count > 0)
            {
                data.Total = new StatementRow(StatementRowKind.Grand, "الإجمالي", 0) { Key = NoParentKey, Code = rootKey };
                SetAmounts(data.Total, totalCurrent, totalPrevious, comparison);
            }

            DateTime? previousAsOf = comparison ? data.Comparison.PreviousAsOf : (DateTime?)null;
            data.PreviousAsOf = previousAsOf;
            string currentLabel = query.AsOf.ToString("yyyy-MM-dd", Inv);
            // The previous column is headed "no comparison period" when comparison is disabled, by
            // the resolved date when there is one, and by a generic caption otherwise.
            string previousLabel = fiscalContext.Disabled ? "بدون فترة مقارنة"
                                   : previousAsOf.HasValue ? previousAsOf.Value.ToString("yyyy-MM-dd", Inv)
                                   : "المقارنة";
            data.Columns = IncomeStatementHelpers.BuildColumns(query, data.Comparison, currentLabel, previousLabel);
            // The change and change-percent columns are marked to color positive values.
            foreach (ReportColumnDefinition column in data.Columns)
            {
                if (column.Key == RootDisclosureComparisonHelper.Columns.Change || column.Key == RootDisclosureComparisonHelper.Columns.ChangePercent)
                {
                    column.ColorPositive = true;
                }
            }

            // A manual comparison date gives a warning note; an enabled comparison that found no
            // data gives an info note; otherwise Note stays unset.
            if (comparison && data.Comparison.UseManual)
            {
                data.Note = "تم استخدام تاريخ المقارنة اليدوي" + (previousAsOf.HasValue ? ": " + previousAsOf.Value.ToString("yyyy-MM-dd", Inv) : string.Empty)
                            + (string.IsNullOrWhiteSpace(data.Comparison.SourceCaption) ? "." : " - " + data.Comparison.SourceCaption);
                data.NoteTone = ReportValidationStatus.Warning;
            }
            else if (!fiscalContext.Disabled && !data.Comparison.HasComparison)
            {
                data.Note = "لا توجد بيانات مقارنة تلقائيًا" + (string.IsNullOrWhiteSpace(data.Comparison.SourceCaption)
                            ? "." : ": " + data.Comparison.SourceCaption);
                data.NoteTone = ReportValidationStatus.Info;
            }

            // A cost center id of 0 or less is described as all cost centers.
            string centerScope = query.CostCenterId > 0 ? query.CostCenterName : "جميع مراكز التكلفة";
            string periodScope = fiscalContext.Disabled ? "بدون فترة مقارنة"
                                 : previousAsOf.HasValue ? previousAsOf.Value.ToString("yyyy-MM-dd", Inv) + (data.Comparison.UseManual ? " (تاريخ يدوي)" : "")
                                 : "تلقائية حسب الفترة";
            data.SubTitle = data.StatementName + " لجذر " + rootCaption + " بتاريخ " + currentLabel
                            + " وبالمقارنة مع " + periodScope + " — " + centerScope;
            // The print table is built now from the finished rows, so printing later needs no new
            // query.
            data.PrintTable = BuildPrintSource(data.Rows, data.Total);
            data.Format = ReportAmountFormat.ForValues(amounts, null);
            return data;
        }

        protected override bool HasData(RootDisclosureStatement result) { return result != null && result.Rows.Count > 0; }

        /// <summary>
        /// Pushes the result into the grid, chips and comparison indicator, and clears validation.
        /// The note bar shows the note only when there are rows.
        /// </summary>
        protected override void ApplyResult(ReportQuery query, RootDisclosureStatement result)
        {
            _grid.AmountFormat = result.Format; _grid.SetColumns(result.Columns); _grid.SetRows(result.Rows, result.Total != null ? new[] { result.Total } : null);
            SetChips(query.BuildChips(result.Comparison, true));
            Filters.SetComparisonResolved(result.Comparison);
            Shell.SetValidation(ReportValidationState.Empty);
            ReportHelpers.ApplyValidationStyle(_noteBar, _noteGlyph, _noteText, HasData(result) ? result.Note : null, result.NoteTone);
            SetDynamicTitle(IncomeStatementHelpers.BuildCaptionWithFilters(result.Title, query));
        }

        /// <summary>
        /// Only the Analytical template is accepted. Printing throws if the payload is not a loaded
        /// statement or lacks its print table.
        /// </summary>
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(
                (request, settings) =>
                {
                    RootDisclosureStatement model = request.Payload as RootDisclosureStatement;
                    if (model == null || model.PrintTable == null) throw new InvalidOperationException("لا توجد بيانات محفوظة للطباعة.");
                    return RootDisclosureComparisonReportBuilder.Build(
                        model.PrintTable,
                        new RootDisclosureComparisonPrintRequest(model.IsIncomeStatement, model.AsOf, model.PreviousAsOf, model.SubTitle));
                },
                template => template == DaqiqPrintTemplate.Analytical);
        }

        /// <summary>
        /// Output defaults to the Analytical template in portrait orientation.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = false;
            }
            return request;
        }

        // ═══════════════════════════════ helpers ═══════════════════════════════

        private bool CurrentStatementIsIncome()
        {
            // Defaults to income when the choice control is missing.
            ReportSegmentedChoice stat = Filters.ChoiceControl(KeyStatement);
            return stat == null || !string.Equals(stat.SelectedKey, StatementBalance, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns 0 when nothing is selected, which RefreshRootMaximumLevel treats as no lookup.
        /// </summary>
        private int SelectedRootCode
        {
            get
            {
                RootOption option = _root.SelectedItem as RootOption;
                return option == null ? 0 : option.Code;
            }
        }

        /// <summary>
        /// Lists the chosen map by code. A preferred code that is not in the map is kept only when
        /// it is the drill's root; it is then inserted at the top under the drill's name, or a
        /// generic caption if blank. Without a match the first option is selected. The suppress
        /// flag is reset in finally even if binding throws.
        /// </summary>
        private void RefreshRoots(bool income, int preferredCode, string preferredName)
        {
            List<RootOption> options = (income ? IncomeRoots : BalanceRoots).OrderBy(e => e.Key).Select(e => new RootOption { Code = e.Key, Name = e.Value }).ToList();
            RootOption selected = preferredCode > 0 ? options.FirstOrDefault(o => o.Code == preferredCode) : null;
            if (selected == null && preferredCode > 0 && _context != null && preferredCode == _context.RootCode)
            {
                selected = new RootOption { Code = preferredCode, Name = string.IsNullOrWhiteSpace(preferredName) ? "الجذر المحدد" : preferredName.Trim() };
                options.Insert(0, selected);
            }
            _suppressEditors = true;
            try
            {
                _root.ItemsSource = options;
                _root.SelectedItem = selected ?? options.FirstOrDefault();
            }
            finally { _suppressEditors = false; }
        }

        /// <summary>
        /// A new statement type replaces the root list with its first entry, resets the level to 1
        /// and measures the new root's depth.
        /// </summary>
        private void StatementChanged()
        {
            RefreshRoots(CurrentStatementIsIncome(), 0, null);
            SelectLevel(1);
            RefreshRootMaximumLevel(SelectedRootCode);
        }

        /// <summary>
        /// Ignored while RefreshRoots rebinds the list; a user's root change resets the level to 1
        /// and re-measures the depth.
        /// </summary>
        private void RootChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEditors) return;
            SelectLevel(1);
            RefreshRootMaximumLevel(SelectedRootCode);
        }

        private void ZeroToggled(object sender, RoutedEventArgs e)
        {
            ReloadIfLoaded();
        }

        /// <summary>
        /// Writes "0" when no root is selected so that validation fails, and level 1 when none is
        /// selected, together with the drill comparison date.
        /// </summary>
        private void AddRootQueryValues(ReportQueryBuilder builder)
        {
            RootOption root = _root.SelectedItem as RootOption;
            LevelOption level = _level.SelectedItem as LevelOption;
            builder.Choices[KeyRoot] = root != null ? root.Code.ToString(Inv) : "0";
            builder.ChoiceCaptions[KeyRoot] = root != null ? root.Display : string.Empty;
            builder.Choices[KeyLevel] = (level != null ? level.Level : 1).ToString(Inv);
            builder.ChoiceCaptions[KeyLevel] = level != null ? "المستوى: " + level.Display : string.Empty;
            ReportHelpers.ApplyDateChoice(builder, _contextPreviousAsOf, _contextManual);
        }

        /// <summary>
        /// Leaves the selection unchanged when the list is not bound yet or has no entry for that
        /// level.
        /// </summary>
        private void SelectLevel(int level)
        {
            List<LevelOption> levelOptions = _level.ItemsSource as List<LevelOption>;
            if (levelOptions == null) return;
            LevelOption selected = levelOptions.FirstOrDefault(o => o.Level == level);
            if (selected != null) _level.SelectedItem = selected;
        }

        /// <summary>
        /// Clamps the depth to between 1 and 12 and lists levels 1 to depth, then "all" (0) last. A
        /// non-negative preferred level wins over the current selection, which defaults to 1. If
        /// that level is missing, a larger value picks the deepest numbered entry; otherwise the
        /// first entry is used. For example, depth 3 with selection 5 gives entries 1, 2, 3 and 0
        /// and selects 3.
        /// </summary>
        private void RefreshLevels(int maximumDepth, int preferredLevel)
        {
            int depth = Math.Max(1, Math.Min(maximumDepth, MaxLevelOptions));
            List<LevelOption> options = new List<LevelOption>();
            for (int level = 1; level <= depth; level++)
                options.Add(new LevelOption { Level = level, Display = level == 1 ? "الجذر فقط" : level.ToString(Inv) + " مستوى من الجذر - " + level.ToString(Inv) });
            options.Add(new LevelOption { Level = 0, Display = "الجذر + جميع المستويات" });
            LevelOption previous = _level.SelectedItem as LevelOption;
            int keep = preferredLevel >= 0 ? preferredLevel : (previous != null ? previous.Level : 1);
            LevelOption selected = options.FirstOrDefault(o => o.Level == keep) ?? (keep > depth ? options[depth - 1] : options[0]);
            _level.ItemsSource = options;
            _level.SelectedItem = selected;
        }

        /// <summary>
        /// The generation is bumped before the root check, so even a call with no root invalidates
        /// a lookup still in flight. The query runs on the thread pool with the screen's lifetime
        /// token. Cancellation is swallowed, and other failures are logged as a warning and restore
        /// the full 12-level list.
        /// </summary>
        private async void RefreshRootMaximumLevel(int rootCode)
        {
            int generation = _levelGeneration + 1;
            _levelGeneration = generation;
            if (rootCode <= 0) return;
            try
            {
                CancellationToken cancellation = LifetimeToken;
                int maximum = await System.Threading.Tasks.Task.Run(() => GetRootMaximumLevel(rootCode, cancellation), cancellation);
                if (IsClosed || generation != _levelGeneration) return;
                RefreshLevels(maximum, -1);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (IsClosed || generation != _levelGeneration) return;
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Reporting,
                    "تعذر قياس عمق جذر الحساب.", LegacyKey, null, "تم استخدام الحد الأقصى الآمن للمستوى (عمق الجذر: " + rootCode.ToString(Inv) + ").",
                    null, null, null, DaqiqErrorSeverity.Warning);
                RefreshLevels(MaxLevelOptions, -1);
            }
        }

        /// <summary>
        /// Tries the recursive query first and then the AccLevel query on the same connection. If
        /// both fail, an AggregateException is raised with both errors as inner exceptions. The
        /// cancellation check keeps a cancelled request from running the fallback.
        /// </summary>
        private static int GetRootMaximumLevel(int rootCode, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            string code = rootCode.ToString(Inv);
            using (DatabaseAccess db = new DatabaseAccess())
            {
                try
                {
                    return ReadDepth(db.ExecuteScalar(DepthSql, new MySqlParameter("@rootCode", MySqlDbType.VarChar) { Value = code }));
                }
                catch (Exception primaryError)
                {
                    cancellation.ThrowIfCancellationRequested();
                    try
                    {
                        return ReadDepth(db.ExecuteScalar(DepthFallbackSql, new MySqlParameter("@rootCode", MySqlDbType.VarChar) { Value = code }));
                    }
                    catch (Exception fallbackError)
                    {
                        throw new AggregateException("تعذر تحليل عمق شجرة الحسابات.", primaryError, fallbackError);
                    }
                }
            }
        }

        /// <summary>
        /// Turns null, DBNull, non-numeric values and anything at or below 1 into 1, and caps the
        /// rest at 999 before RefreshLevels clamps it further. A root not found, where the query
        /// returns 0, yields 1.
        /// </summary>
        private static int ReadDepth(object value)
        {
            if (value == null || value == DBNull.Value) return 1;
            decimal? numeric = ReportAmountFormat.ToDecimal(value);
            if (!numeric.HasValue || numeric.Value <= 1m) return 1;
            return (int)Math.Min(numeric.Value, 999m);
        }

        /// <summary>
        /// Fired when the user changes the fiscal year, date range or comparison, so the drill's
        /// comparison date stops applying.
        /// </summary>
        private void ContextInvalidated()
        {
            _contextPreviousAsOf = null;
            _contextManual = false;
        }

        /// <summary>
        /// Counts steps up the parent chain to the root code. If the chain breaks first, through a
        /// blank parent, a self-parent or a parent not in the rows, it returns the steps so far
        /// plus one. For example, with root 11, row 1111 under 111 under 11 gives 2. The 64-step
        /// guard stops parent cycles from looping forever.
        /// </summary>
        private static int DepthOf(DisclosureRow line, Dictionary<string, DisclosureRow> byCode, string rootCode)
        {
            int depth = 0;
            DisclosureRow current = line;
            int guard = 0;
            while (current != null && guard++ < 64)
            {
                if (string.Equals(current.Code, rootCode, StringComparison.Ordinal)) return depth;
                if (string.IsNullOrEmpty(current.Parent) || string.Equals(current.Parent, current.Code, StringComparison.Ordinal)) return depth + 1;
                DisclosureRow parent;
                if (!byCode.TryGetValue(current.Parent, out parent)) return depth + 1;
                current = parent;
                depth++;
            }
            return depth;
        }
        /// <summary>
        /// Without comparison the previous, change and percent cells are set to null so they show
        /// empty; with comparison SetComparison fills them.
        /// </summary>
        private static void SetAmounts(StatementRow row, decimal current, decimal previous, bool includePrevious)
        {
            if (!includePrevious)
            {
                row.Set(RootDisclosureComparisonHelper.Columns.Current, current)
                   .Set(RootDisclosureComparisonHelper.Columns.Previous, null)
                   .Set(RootDisclosureComparisonHelper.Columns.Change, null)
                   .Set(RootDisclosureComparisonHelper.Columns.ChangePercent, null);
                return;
            }
            row.SetComparison(current, previous);
        }

        /// <summary>
        /// Flattens rows and total into the column layout the print builder reads. IsRootRow is
        /// true only for the total row.
        /// </summary>
        private static DataTable BuildPrintSource(IEnumerable<StatementRow> rows, StatementRow total)
        {
            DataTable printable = new DataTable(RootDisclosureComparisonHelper.SourceTableName);
            printable.Columns.Add(RootDisclosureComparisonHelper.Columns.AccountCode, typeof(string));
            printable.Columns.Add(RootDisclosureComparisonHelper.Columns.AccountNameDoc, typeof(string));
            printable.Columns.Add(RootDisclosureComparisonHelper.Columns.CVCurrent, typeof(decimal));
            printable.Columns.Add(RootDisclosureComparisonHelper.Columns.CVPrevious, typeof(decimal));
            printable.Columns.Add(RootDisclosureComparisonHelper.Columns.CVChange, typeof(decimal));
            printable.Columns.Add(RootDisclosureComparisonHelper.Columns.ChangePercent, typeof(decimal));
            printable.Columns.Add(RootDisclosureComparisonHelper.Columns.IsRootRow, typeof(bool));
            foreach (StatementRow source in rows) AddPrintRow(printable, source, false);
            if (total != null) AddPrintRow(printable, total, true);
            return printable;
        }

        /// <summary>
        /// Indents names with four non-breaking spaces per level, so level 2 gets 8, while the
        /// total and level-0 rows are not indented. Null amounts become DBNull.
        /// </summary>
        private static void AddPrintRow(DataTable table, StatementRow source, bool total)
        {
            DataRow row = table.NewRow();
            row[RootDisclosureComparisonHelper.Columns.AccountCode] = source.Code ?? string.Empty;
            string prefix = total || source.Level <= 0 ? string.Empty : new string('\u00A0', source.Level * 4);
            row[RootDisclosureComparisonHelper.Columns.AccountNameDoc] = prefix + (source.Caption ?? string.Empty);
            row[RootDisclosureComparisonHelper.Columns.CVCurrent] = ToDbValue(source.Amount(RootDisclosureComparisonHelper.Columns.Current));
            row[RootDisclosureComparisonHelper.Columns.CVPrevious] = ToDbValue(source.Amount(RootDisclosureComparisonHelper.Columns.Previous));
            row[RootDisclosureComparisonHelper.Columns.CVChange] = ToDbValue(source.Amount(RootDisclosureComparisonHelper.Columns.Change));
            row[RootDisclosureComparisonHelper.Columns.ChangePercent] = ToDbValue(source.Amount(RootDisclosureComparisonHelper.Columns.ChangePercent));
            row[RootDisclosureComparisonHelper.Columns.IsRootRow] = total;
            table.Rows.Add(row);
        }
        private static object ToDbValue(decimal? value)
        {
            return value.HasValue ? (object)value.Value : DBNull.Value;
        }

        /// <summary>
        /// Display combines code and name, and ToString returns it so the combo shows the same
        /// text.
        /// </summary>
        private sealed class RootOption
        {
            public int Code; public string Name;
            public string Display { get { return Code.ToString(Inv) + " - " + Name; } }
            public override string ToString() { return Display; }
        }
        /// <summary>
        /// Level 0 stands for the root with all levels.
        /// </summary>
        private sealed class LevelOption { public int Level; public string Display; public override string ToString() { return Display; } }
        /// <summary>
        /// Working row for LoadData; Depth is filled only after all rows are read and indexed.
        /// </summary>
        private sealed class DisclosureRow { public string Code, Name, Parent; public decimal Current, Previous; public int Depth; }
    }
}
