using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// الشريط الموحد لفلاتر تقارير الشريط الجانبي، أفقيّاً ومرتّباً من اليمين.
    ///
    /// يجمع: السنة المالية، النطاق الزمني مع قائمة الفترات السريعة،
    /// المقارنة، مركز الكلفة، الحساب، ثم حقول الاختيار والخيارات الإضافية حسب النموذج.
    ///
    /// كل حقل يُمثَّل ب<see cref="ReportFilterField"/>: تسمية فوق المربع، مربع طبيعي، وتلميح يوضح مصدر القيمة.
    /// </summary>
    public sealed class ReportFilterBar : Border
    {
        private readonly FilterFlowPanel _panel;
        /// <summary>
        /// Reads and writes the serialized filter state under the key
        /// ReportFilterState.StoreKey(ReportKey), so each report keeps its own saved filters.
        /// </summary>
        private readonly IReportFilterStore _store;

        /// <summary>
        /// Field wrappers kept so hints can be set later. Each stays null unless its matching Use*
        /// call was made, and every hint write checks for null first.
        /// </summary>
        private ReportFilterField _yearField;
        private ReportFilterField _dateField;
        private ReportFilterField _comparisonField;
        private ReportFilterField _centerField;
        private ReportFilterField _accountField;
        private ReportFilterField _periodField;
        private ReportFilterField _storeField;
        private ReportFilterField _itemCategoryField;
        private ReportFilterField _userField;
        private ReportFilterField _itemField;
        private ReportFilterField _cashBoxField;
        /// <summary>
        /// True while ReloadLookupAsync is running. While it is set, a retry request from any
        /// lookup kind is ignored, not only one from the kind being reloaded.
        /// </summary>
        private bool _retryingLookup;

        /// <summary>
        /// Kept in the order they were added. Lookups by key ignore case and take the first match.
        /// TryBuildQuery writes each entry in turn, so with an identical key the later entry's
        /// value is the one left in the query.
        /// </summary>
        private readonly List<ToggleEntry> _toggles = new List<ToggleEntry>();
        private readonly List<ChoiceEntry> _choices = new List<ChoiceEntry>();
        /// <summary>
        /// Set only by UseDateRange in range mode, while _asOfChips is set only in as-of mode. Most
        /// period logic branches on which of the two exists.
        /// </summary>
        private ReportPeriodChips _periods;
        /// <summary>
        /// Passed to LoadAccountsAsync, so it must be set by UseAccount before InitializeAsync
        /// runs.
        /// </summary>
        private bool _includeMainAccounts;
        /// <summary>
        /// While true, OnValuesChanged drops FiltersChanged, and OnDateEdited does not reset the
        /// chips to custom. Most setters clear it in a finally block rather than restoring the
        /// earlier value; SelectChoice is the exception.
        /// </summary>
        private bool _suppressChanges;
        /// <summary>
        /// True while a chip's period is being applied. Date changes made by that work then do not
        /// flip the chip back to custom, and SetComparisonHintForYear skips its reset.
        /// </summary>
        private bool _applyingPeriod;
        /// <summary>
        /// Set by ApplyPeriod when a quick range was clamped, and by ApplySavedAsOfPeriod when a
        /// saved as-of chip cannot be used. Cleared by ClearAutomaticHints, ClearAsOfHint and the
        /// previous-year moves. Read through PeriodClampHint and AutoRunBlockedByPeriod.
        /// </summary>
        private string _periodClampHint;
        private bool _periodBlocksAutoRun;
        private ReportPeriodChips _asOfChips;
        private ReportFilterField _asOfField;

        /// <summary>
        /// Raised by OnValuesChanged unless _suppressChanges is set.
        /// </summary>
        public event Action FiltersChanged;
        /// <summary>
        /// Raised after the fiscal year changes through the picker or through a previous-year chip,
        /// always before the matching FiltersChanged.
        /// </summary>
        public event Action FiscalYearChanged;
        /// <summary>
        /// Raised at the end of a successful TryBuildQuery with the builder, just before Build.
        /// Handlers can add their own values at that point.
        /// </summary>
        public event Action<ReportQueryBuilder> QueryBuilding;

        /// <summary>
        /// A null reportKey becomes an empty string. A null store falls back to
        /// PreferenceReportFilterStore, so _store is never null.
        /// </summary>
        public ReportFilterBar(string reportKey, IReportFilterStore store = null)
        {
            ReportKey = reportKey ?? string.Empty;
            _store = store ?? new PreferenceReportFilterStore();

            Background = ReportBrushes.Surface;
            BorderBrush = ReportBrushes.Line;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(10);
            Padding = new Thickness(10, 6, 10, 6);
            SnapsToDevicePixels = true;

            // The panel is created here, before any field is added, because AddField needs it.
            _panel = new FilterFlowPanel();
            Child = _panel;
        }

        /// <summary>الفلاتر المحفوظة لهذا التقرير، أو null عند عدم وجودها.</summary>
        public ReportFilterState SavedState => LoadSaved();

        /// <summary>مفتاح التقرير — يفصل الفلاتر المحفوظة لكل تقرير.</summary>
        public string ReportKey { get; }

        /// <summary>لوحة الفلاتر، لإضافة حقول إضافية حسب النموذج قبل تهيئة الشريط.</summary>
        public FilterFlowPanel FlowPanel => _panel;

        /// <summary>
        /// Each picker stays null until its Use* call is made. The loaders and query-building code
        /// treat null as meaning this report has no such filter.
        /// </summary>
        public FiscalYearPicker FiscalYearPicker { get; private set; }
        public ReportDateRangePicker DateRange { get; private set; }
        public ComparisonPicker Comparison { get; private set; }
        public CostCenterPicker CostCenter { get; private set; }
        public DaqiqAccountLookup Account { get; private set; }

        public ReportLookupPicker Store { get; private set; }
        public ReportLookupPicker ItemCategory { get; private set; }
        public ReportLookupPicker User { get; private set; }
        public ReportLookupPicker Item { get; private set; }
        public ReportLookupPicker CashBox { get; private set; }

        /// <summary>
        /// Set only at the end of ApplyLookups. Until then TryBuildQuery refuses to build and
        /// returns a loading message.
        /// </summary>
        public bool IsReady { get; private set; }

        /// <summary>
        /// رمز الفترة المختارة من قائمة الفترات أو من قائمة «كشف حتى». رمز الفترة المخصصة عند عدم وجود أيٍّ منهما.
        /// </summary>
        public string SelectedPeriodKey
        {
            get
            {
                // The quick-period chips take priority. For example, a bar in range mode with the
                // "custom" chip selected returns that key even if as-of chips also exist.
                if (_periods != null)
                {
                    return _periods.SelectedKey;
                }

                // With neither chip list present, the custom key is returned, so callers always
                // get a non-null value.
                return _asOfChips != null ? _asOfChips.SelectedKey : ReportPeriods.Custom;
            }
        }

        /// <summary>
        /// يسمح بتطبيق فترة «السنة السابقة» على السنة التقويمية عند عدم وجود منتقي سنة مالية.
        /// </summary>
        public bool CalendarYearWithoutFiscalYear { get; set; }

        /// <summary>true عندما استُعيد نطاق تاريخ مخصص محفوظ أثناء التهيئة.</summary>
        public bool RestoredSavedCustomDates { get; private set; }

        /// <summary>
        /// يختار فترة سريعة ويطبّقها على النطاق. false عندما لا توجد قائمة فترات أو الرمز غير معروف.
        /// </summary>
        public bool SelectPeriod(string key)
        {
            // Needs both the quick-period chips and a date picker. As-of mode therefore always
            // returns false here.
            if (_periods == null || DateRange == null)
            {
                return false;
            }

            // The key is normalized first and must then match a chip key exactly (ordinal), so
            // unknown keys never reach the chips.
            string periodKey = ReportPeriods.Normalize(key);
            if (!ReportPeriods.Chips.Any(chip => string.Equals(chip.Key, periodKey, StringComparison.Ordinal)))
            {
                return false;
            }

            // ApplyCustomPeriod is called directly, so the range is applied here whether or not
            // Select itself raises the chips' Changed event.
            _periods.Select(periodKey);
            ApplyCustomPeriod(periodKey);
            // Reports whether the chip is still selected after applying. A previous-year period
            // with no earlier fiscal year resets the chip to custom, so the call returns false in
            // that case.
            return string.Equals(_periods.SelectedKey, periodKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads and parses the store on every access; nothing is cached.
        /// </summary>
        public bool HasSavedFilters => LoadSaved() != null;

        public bool AutoRunBlockedByPeriod => _periodBlocksAutoRun;

        public string PeriodClampHint => _periodClampHint ?? string.Empty;

        public IReadOnlyList<ReportFiscalYear> FiscalYears
        {
            get
            {
                // A new empty list is returned when there is no fiscal-year picker, so callers can
                // enumerate the result without a null check.
                if (FiscalYearPicker == null)
                {
                    return new List<ReportFiscalYear>();
                }

                return FiscalYearPicker.Years;
            }
        }

        /// <summary>
        /// Finds a toggle's check box by key, ignoring case. Returns null for an unknown key.
        /// </summary>
        public CheckBox ToggleBox(string key)
        {
            ToggleEntry entry = _toggles.FirstOrDefault(
                item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                return null;
            }

            return entry.Box;
        }

        /// <summary>
        /// Finds a choice control by key, ignoring case. Returns null for an unknown key.
        /// </summary>
        public ReportSegmentedChoice ChoiceControl(string key)
        {
            ChoiceEntry entry = _choices.FirstOrDefault(
                item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                return null;
            }

            return entry.Choice;
        }

        /// <summary>
        /// Lets a report add its own editor with the same caption-and-hint layout as the built-in
        /// fields.
        /// </summary>
        public ReportFilterField AddCustomField(string caption, UIElement editor, double weight = 1.0, double minWidth = 180)
        {
            return AddField(caption, editor, weight, minWidth);
        }

        /// <summary>
        /// Two handlers are attached. The picker's own SelectionChanged resets the dates, chips and
        /// comparison to the new year. The inner combo's SelectionChanged only refreshes the as-of
        /// chip states.
        /// </summary>
        public ReportFilterBar UseFiscalYear(string caption = "السنة المالية")
        {
            FiscalYearPicker = new FiscalYearPicker();
            FiscalYearPicker.SelectionChanged += OnFiscalYearChanged;
            FiscalYearPicker.Combo.SelectionChanged += OnFiscalYearComboChanged;
            _yearField = AddField(caption, FiscalYearPicker, weight: 1.2, minWidth: 170);
            return this;
        }

        /// <summary>
        /// Range mode gets a wide field (weight 1.70, min 250) plus quick-period chips. As-of mode
        /// gets a narrow single-date field (weight 0.80, min 140) plus the "كشف حتى" chips.
        /// </summary>
        public ReportFilterBar UseDateRange(ReportDateMode mode = ReportDateMode.Range, string caption = null)
        {
            DateRange = new ReportDateRangePicker(mode);
            // Changed marks manual edits (see OnDateEdited). Adjusted shows the picker's own
            // correction message as a warning hint.
            DateRange.Changed += OnDateEdited;
            DateRange.Adjusted += OnDateAdjusted;

            _dateField = AddField(caption ?? (mode == ReportDateMode.AsOf ? "حتى تاريخ" : "من التاريخ — إلى التاريخ"), DateRange,
                weight: mode == ReportDateMode.AsOf ? 0.80 : 1.70,
                minWidth: mode == ReportDateMode.AsOf ? 140 : 250);

            if (mode == ReportDateMode.Range)
            {
                // The identifier passed to the chips includes the report key, so each report gets
                // its own chip identifier.
                _periods = new ReportPeriodChips("ReportPeriod." + ReportKey + ".Chip");
                // Selecting a quick chip runs ApplyCustomPeriod, which resolves the period against
                // the current fiscal year.
                _periods.Changed += ApplyCustomPeriod;
                // Starts on the custom chip. ApplyLookups may later switch it to a saved period.
                _periods.Select(ReportPeriods.Custom);
                _periodField = AddField("فترة سريعة", _periods, weight: 0.85, minWidth: 138);
            }
            else
            {
                // The as-of chips use their own chip set and tooltip function. The tooltip is
                // built assuming a fiscal-year picker exists; SetComparisonHintForYear rebuilds it
                // later.
                _asOfChips = new ReportPeriodChips(
                    "ReportPeriod." + ReportKey + ".AsOf",
                    ReportAsOfPeriods.Chips,
                    key => ReportAsOfPeriods.TooltipOf(key, true),
                    "كشف حتى");
                _asOfChips.Changed += ApplyAsOfPeriod;
                _asOfChips.Select(ReportPeriods.Custom);
                _asOfField = AddField("كشف حتى", _asOfChips, weight: 0.85, minWidth: 138);
            }

            return this;
        }

        public ReportFilterBar UseComparison(string caption = "المقارنة")
        {
            Comparison = new ComparisonPicker();
            Comparison.Changed += OnValuesChanged;
            _comparisonField = AddField(caption, Comparison, weight: 1.2, minWidth: 180);
            return this;
        }

        public ReportFilterBar UseCostCenter(string caption = "مركز الكلفة")
        {
            // FormScopeKey ties the picker to this report key, which is the same key ApplyLookups
            // and TryBuildQuery check with DaqiqCostCenterScope.
            CostCenter = new CostCenterPicker { FormScopeKey = ReportKey };
            CostCenter.Changed += OnValuesChanged;
            _centerField = AddField(caption, CostCenter, weight: 1.5, minWidth: 190);
            return this;
        }

        public ReportFilterBar UseAccount(string caption = "الحساب", string allItemText = "كل الحسابات", bool includeMainAccounts = false)
        {
            // Account changes are raised through SelectionChanged. The data source is filled later
            // by ApplyLookups.
            Account = new DaqiqAccountLookup(allItemText: allItemText);
            Account.SelectionChanged += OnValuesChanged;
            _includeMainAccounts = includeMainAccounts;
            _accountField = AddField(caption, Account, weight: 2.0, minWidth: 220);
            return this;
        }

        public ReportFilterBar UseStore(string caption = "المخزن", string allItemText = "كل المخازن")
        {
            // Central lookups (store, category, user, item, cash box) share CreateLookup. They are
            // filled by ApplyCentralLookups and checked by GateAppliedLookup.
            Store = CreateLookup(ReportLookupKind.Store, allItemText, caption);
            _storeField = AddField(caption, Store, weight: 1.5, minWidth: 190);
            return this;
        }

        public ReportFilterBar UseItemCategory(string caption = "تصنيف الصنف", string allItemText = "كل التصنيفات")
        {
            ItemCategory = CreateLookup(ReportLookupKind.ItemCategory, allItemText, caption);
            _itemCategoryField = AddField(caption, ItemCategory, weight: 1.5, minWidth: 190);
            return this;
        }

        public ReportFilterBar UseUser(string caption = "المستخدم", string allItemText = "كل المستخدمين")
        {
            User = CreateLookup(ReportLookupKind.User, allItemText, caption);
            _userField = AddField(caption, User, weight: 1.2, minWidth: 170);
            return this;
        }

        public ReportFilterBar UseItem(string caption = "الصنف", string allItemText = "كل الأصناف")
        {
            Item = CreateLookup(ReportLookupKind.Item, allItemText, caption);
            _itemField = AddField(caption, Item, weight: 2.0, minWidth: 220);
            return this;
        }

        public ReportFilterBar UseCashBox(string caption = "الصندوق", string allItemText = "كل الصناديق")
        {
            CashBox = CreateLookup(ReportLookupKind.CashBox, allItemText, caption);
            _cashBoxField = AddField(caption, CashBox, weight: 1.2, minWidth: 180);
            return this;
        }

        /// <summary>
        /// Wires a central lookup picker. Value changes go to OnValuesChanged, and the picker's
        /// retry button reloads only that kind.
        /// </summary>
        private ReportLookupPicker CreateLookup(
            ReportLookupKind kind,
            string allItemText,
            string fieldCaption)
        {
            ReportLookupPicker picker = new ReportLookupPicker(allItemText, fieldCaption);
            picker.Changed += OnValuesChanged;
            // The delegate captures kind, so each picker's retry reloads its own data source.
            // ReloadLookupAsync is async void and handles its own errors.
            picker.RetryRequested += delegate { ReloadLookupAsync(kind); };
            return picker;
        }

        /// <summary>مربع اختيار إضافي. تدخل قيمته في النموذج عبر <see cref="ReportQuery.Toggles"/>.</summary>
        public ReportFilterBar AddToggle(string key, string caption, bool defaultValue, string tooltip = null)
        {
            // A reserved key is only logged; the toggle is still created and added.
            EnsureKeyAvailable(key, "boolean toggle");

            CheckBox box = new CheckBox
            {
                Content = caption,
                FontSize = 11.5,
                IsChecked = defaultValue,
                Foreground = ReportBrushes.Text,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = tooltip
            };
            box.Checked += OnCheckChanged;
            box.Unchecked += OnCheckChanged;

            // Every toggle gets the fixed caption "خيار" above it. Its own caption appears as the
            // check box's content inside this bordered holder.
            Border holder = new Border
            {
                Height = 31,
                CornerRadius = new CornerRadius(8),
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Background = ReportBrushes.HeaderBackground,
                Padding = new Thickness(8, 0, 8, 0),
                Child = box
            };

            // Registered before AddField, so ToggleBox and TryBuildQuery can find it by key.
            _toggles.Add(new ToggleEntry { Key = key, Box = box });
            AddField("خيار", holder, weight: 0.70, minWidth: 165);
            return this;
        }

        /// <summary>
        /// فلتر بديل بخيارات متعددة. المفتاح يدخل في <see cref="ReportQuery.Choices"/>.
        /// </summary>
        public ReportFilterBar AddChoice(string key,
                                         string caption,
                                         IEnumerable<KeyValuePair<string, string>> options,
                                         string defaultKey,
                                         string tooltip = null,
                                         bool persistChoice = true)
        {
            // As with toggles, a reserved key only produces a logged warning.
            EnsureKeyAvailable(key, "choice");

            // The choice identifier combines the report key and the filter key, so the same filter
            // key in two reports does not collide.
            ReportSegmentedChoice choice = new ReportSegmentedChoice(
                "ReportChoice." + ReportKey + "." + key,
                options,
                defaultKey) { ToolTip = tooltip };
            choice.Changed += OnValuesChanged;

            // Persist false makes ApplyLookups skip restoring this choice from saved state.
            // TryBuildQuery still puts its current value in the query.
            _choices.Add(new ChoiceEntry { Key = key, Choice = choice, Persist = persistChoice });
            AddField(caption, choice, weight: 1.0, minWidth: 190);
            return this;
        }

        /// <summary>
        /// يختار خياراً في فلتر بديل دون استدعاء <see cref="OnValuesChanged"/> إلا عند طلب ذلك صراحة.
        /// false عندما لا يوجد الفلتر.
        /// </summary>
        public bool SelectChoice(string key, string optionKey, bool raiseChanged = false)
        {
            // Matches the filter key ignoring case. An entry with a null control is treated the
            // same as a missing one.
            ChoiceEntry binding = _choices.FirstOrDefault(
                item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (binding == null || binding.Choice == null)
            {
                return false;
            }

            // The earlier flag is restored rather than cleared, so a caller that is already
            // suppressing changes stays suppressed after this call.
            bool previous = _suppressChanges;
            _suppressChanges = true;
            try
            {
                binding.Choice.Select(optionKey);
            }
            finally
            {
                _suppressChanges = previous;
            }

            // FiltersChanged goes out only on request, and then through OnValuesChanged, which
            // still honors any outer suppression.
            if (raiseChanged)
            {
                OnValuesChanged();
            }

            return true;
        }

        /// <summary>
        /// تحميل غير متزامن: السنوات والمراكز والحسابات وحقول الاختيار تُجلب معاً ثم تُمرَّر إلى <see cref="ApplyLookups"/>.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Every task is created before the single await, so all loads run at the same time. A
            // missing control gets an already-completed empty result in place of a server call.
            Task<IReadOnlyList<ReportFiscalYear>> yearsTask = FiscalYearPicker != null
                ? ReportLookupService.LoadFiscalYearsAsync(cancellationToken)
                : Task.FromResult<IReadOnlyList<ReportFiscalYear>>(new List<ReportFiscalYear>());

            Task<IReadOnlyList<ReportCostCenter>> centersTask = CostCenter != null
                ? ReportLookupService.LoadCostCentersAsync(cancellationToken)
                : Task.FromResult<IReadOnlyList<ReportCostCenter>>(new List<ReportCostCenter>());

            // The accounts placeholder is null, not an empty table. ApplyLookups skips accounts
            // when the table is null.
            Task<DataTable> accountsTask = Account != null
                ? ReportLookupService.LoadAccountsAsync(_includeMainAccounts, cancellationToken)
                : Task.FromResult<DataTable>(null);

            Task<ReportLookupResult> storesTask = Store != null
                ? ReportLookupService.LoadStoresAsync(cancellationToken)
                : EmptyLookupAsync();

            Task<ReportLookupResult> itemCategoriesTask = ItemCategory != null
                ? ReportLookupService.LoadItemCategoriesAsync(cancellationToken)
                : EmptyLookupAsync();

            Task<ReportLookupResult> usersTask = User != null
                ? ReportLookupService.LoadUsersAsync(cancellationToken)
                : EmptyLookupAsync();

            Task<ReportLookupResult> itemsTask = Item != null
                ? ReportLookupService.LoadItemsAsync(cancellationToken)
                : EmptyLookupAsync();

            Task<ReportLookupResult> cashBoxesTask = CashBox != null
                ? ReportLookupService.LoadCashBoxesAsync(cancellationToken)
                : EmptyLookupAsync();

            // ConfigureAwait(true) resumes on the captured context, which the following Apply*
            // calls need because they touch the controls. If any load faults, WhenAll throws and
            // nothing is applied, so IsReady stays false.
            await Task.WhenAll(
                yearsTask,
                centersTask,
                accountsTask,
                storesTask,
                itemCategoriesTask,
                usersTask,
                itemsTask,
                cashBoxesTask).ConfigureAwait(true);

            // Cancellation is checked again after the loads finish, so a cancelled bar applies
            // nothing even if every load completed.
            cancellationToken.ThrowIfCancellationRequested();

            // The central lookups are applied before ApplyLookups, because ApplyLookups is what
            // sets IsReady. The bar therefore only becomes ready once every picker has been
            // filled.
            ApplyCentralLookups(
                storesTask.Result,
                itemCategoriesTask.Result,
                usersTask.Result,
                itemsTask.Result,
                cashBoxesTask.Result);

            // The active fiscal year id and today's date decide the default year when nothing
            // saved applies.
            ApplyLookups(yearsTask.Result, centersTask.Result, accountsTask.Result, ReportLookupService.SafeActiveFiscalYearId(), DateTime.Today);
        }

        /// <summary>
        /// يثبّت القيم المحمّلة في الحقول. يُستدعى على خيط واجهة بعد اكتمال التحميل.
        /// </summary>
        public void ApplyLookups(IReadOnlyList<ReportFiscalYear> years,
                                 IReadOnlyList<ReportCostCenter> centers,
                                 DataTable accounts,
                                 int activeFiscalYearId,
                                 DateTime today)
        {
            // Everything in this method is set with change events silenced, so restoring the saved
            // state raises no FiltersChanged. The flag is forced back to false at the end.
            _suppressChanges = true;
            try
            {
                // Saved state is null for a report with nothing stored or when the store could not
                // be read; each step below falls back to defaults in that case.
                ReportFilterState saved = LoadSaved();

                // A saved year is reused only if it still exists in the loaded list. For example,
                // a saved FiscalYearId of 7 that is no longer listed falls back to PickDefault's
                // year.
                IReadOnlyList<ReportFiscalYear> fiscalYears = years ?? new List<ReportFiscalYear>();
                ReportFiscalYear defaultYear = ReportLookupService.PickDefault(fiscalYears, activeFiscalYearId, today);
                ReportFiscalYear selectedYear = saved != null
                    ? fiscalYears.FirstOrDefault(item => item.Id == saved.FiscalYearId)
                    : null;
                if (selectedYear == null)
                {
                    selectedYear = defaultYear;
                }

                if (FiscalYearPicker != null)
                {
                    // An id of 0 is passed when no year could be picked, for example when the list
                    // is empty.
                    FiscalYearPicker.SetYears(fiscalYears, selectedYear != null ? selectedYear.Id : 0);
                }

                if (DateRange != null)
                {
                    // The date range is first reset to the selected year's default range. The
                    // saved period or saved custom dates below then override it.
                    DateRange.SetFiscalYear(selectedYear, today, applyQuickRange: true);

                    string originalPeriod = saved != null ? saved.PeriodKey : null;
                    bool appliedSavedPeriod = false;
                    // A saved quick period is restored only if it is known and is not custom. A
                    // previous-fiscal-year period is skipped unless the calendar-year mode
                    // applies, so a reopened report never moves the fiscal year on its own.
                    if (_periods != null && ReportPeriods.IsKnown(originalPeriod) &&
                        !string.Equals(originalPeriod, ReportPeriods.Custom, StringComparison.OrdinalIgnoreCase))
                    {
                        ReportPeriodRange range = ReportPeriods.Resolve(originalPeriod, selectedYear, today);
                        if (range != null && (!range.UsePreviousFiscalYear || UsesCalendarPreviousYear))
                        {
                            ApplyPeriod(originalPeriod, range);
                            _periods.Select(originalPeriod);
                            appliedSavedPeriod = true;
                        }
                    }

                    // In as-of mode the result of restoring the saved as-of chip decides whether
                    // saved custom dates are tried next.
                    if (_asOfChips != null)
                    {
                        appliedSavedPeriod = ApplySavedAsOfPeriod(originalPeriod, selectedYear, today);
                    }

                    // Saved custom dates are reused only when they belong to the same fiscal year
                    // and fall inside it. A missing DateFrom becomes the year's start, so a saved
                    // DateTo alone gives a range from year start to that day.
                    RestoredSavedCustomDates = false;
                    if (!appliedSavedPeriod && saved != null && selectedYear != null &&
                        saved.FiscalYearId == selectedYear.Id && saved.DateTo.HasValue &&
                        selectedYear.Contains(saved.DateTo.Value) &&
                        (!saved.DateFrom.HasValue || selectedYear.Contains(saved.DateFrom.Value)))
                    {
                        DateRange.SetRange(saved.DateFrom ?? selectedYear.Start, saved.DateTo.Value);
                        if (_periods != null)
                        {
                            _periods.Select(ReportPeriods.Custom);
                        }

                        RestoredSavedCustomDates = true;
                    }
                    else if (!appliedSavedPeriod && saved != null && selectedYear == null &&
                             FiscalYearPicker == null && fiscalYears.Count == 0 && saved.DateTo.HasValue)
                    {
                        DateRange.SetRange(saved.DateFrom ?? saved.DateTo.Value, saved.DateTo.Value);
                        if (_periods != null)
                        {
                            _periods.Select(ReportPeriods.Custom);
                        }

                        RestoredSavedCustomDates = true;
                    }
                }

                if (Comparison != null)
                {
                    // The comparison's current year is set before the saved mode and comparison
                    // year are restored.
                    Comparison.SetCurrentYear(selectedYear, fiscalYears);
                    if (saved != null)
                    {
                        Comparison.SetSelection(saved.ComparisonMode, saved.ComparisonFiscalYearId);
                    }
                }

                if (CostCenter != null)
                {
                    // With nothing saved, the center id is 0 and children are included. Otherwise
                    // the saved id and the saved child flag are used.
                    CostCenter.SetCenters(centers, saved != null ? saved.CostCenterId : 0,
                                          saved == null || saved.IncludeChildCenters);
                    if (_centerField != null)
                    {
                        // When the cost center is locked for this report key, an info hint says
                        // the choice is local to this window; otherwise any old hint is cleared.
                        if (DaqiqCostCenterScope.IsLockedForForm(ReportKey))
                        {
                            _centerField.SetHint(
                                "محدّد محلياً لهذه النافذة، ولا يغيّر الاختيار العام في باقي أجزاء البرنامج.",
                                ReportChipTone.Info,
                                "مركز الكلفة مقيَّد لهذه النافذة.");
                        }
                        else
                        {
                            _centerField.SetHint(null, ReportChipTone.Neutral, null);
                        }
                    }
                }

                // A null table means accounts were not loaded, so the picker's source is left as
                // it is.
                if (Account != null && accounts != null)
                {
                    Account.SetSource(accounts);
                    // Only a positive saved id is selected; 0 keeps the picker's default item.
                    if (saved != null && saved.AccountId > 0)
                    {
                        Account.SetSelectedById(saved.AccountId);
                    }
                }

                if (saved != null)
                {
                    foreach (ToggleEntry binding in _toggles)
                    {
                        string stored;
                        if (saved.Toggles.TryGetValue(binding.Key, out stored))
                        {
                            // Only the stored text "1" checks the box. Any other stored value
                            // unchecks it, and a missing key leaves the default from AddToggle.
                            binding.Box.IsChecked = string.Equals(stored, "1", StringComparison.Ordinal);
                        }
                    }

                    foreach (ChoiceEntry binding in _choices)
                    {
                        // Choices added with persistChoice false keep their default key on every
                        // open.
                        if (!binding.Persist)
                        {
                            continue;
                        }

                        string stored;
                        if (saved.Choices.TryGetValue(binding.Key, out stored))
                        {
                            binding.Choice.Select(stored);
                        }
                    }
                }

                // With a fiscal-year picker but no year, a danger hint explains that the reference
                // periods cannot be used.
                if (_yearField != null && selectedYear == null)
                {
                    _yearField.SetHint("لا توجد سنة مالية مفتوحة — الفترات المرجعية غير متاحة.",
                                       ReportChipTone.Danger);
                }

                // Set last, inside the try, so an exception earlier in this method leaves the bar
                // not ready.
                IsReady = true;
            }
            finally
            {
                _suppressChanges = false;
            }
        }

        /// <summary>
        /// Fills each central lookup picker and restores its saved id from the saved Choices. The
        /// id keys here must match LookupChoiceKey and the id keys in GateAppliedLookups, or a
        /// saved choice will not come back.
        /// </summary>
        public void ApplyCentralLookups(ReportLookupResult stores,
                                        ReportLookupResult categories,
                                        ReportLookupResult users,
                                        ReportLookupResult items,
                                        ReportLookupResult cashBoxes)
        {
            // Silenced like ApplyLookups, so filling the pickers raises no FiltersChanged.
            _suppressChanges = true;
            try
            {
                ReportFilterState state = LoadSaved();
                ApplyLookupSource(Store, _storeField, stores, state,
                                  "StoreId", "Nzam Almakhazen gtgary");
                ApplyLookupSource(ItemCategory, _itemCategoryField, categories, state,
                                  "ItemCategoryId", "تصنيفات الأصناف");
                ApplyLookupSource(User, _userField, users, state,
                                  "UserId", "مستخدمو النظام");
                ApplyLookupSource(Item, _itemField, items, state,
                                  "ItemId", "Al senaf");
                ApplyLookupSource(CashBox, _cashBoxField, cashBoxes, state,
                                  "CashBoxId", "Al sndoog");
            }
            finally
            {
                _suppressChanges = false;
            }
        }

        private static Task<ReportLookupResult> EmptyLookupAsync()
        {
            // A completed task holding ReportLookupResult.Empty, used for pickers that were not
            // added.
            return Task.FromResult(ReportLookupResult.Empty);
        }

        private static void ApplyLookupSource(ReportLookupPicker picker,
                                              ReportFilterField field,
                                              ReportLookupResult result,
                                              ReportFilterState state,
                                              string choiceKey,
                                              string emptyCaption)
        {
            // A lookup that was never added is skipped, along with its hint.
            if (picker == null)
            {
                return;
            }

            // The saved id is passed along with the result. A result that failed or is empty is
            // then reported by ShowLookupHint.
            picker.SetResult(result, ReadSavedId(state, choiceKey));
            ShowLookupHint(picker, field, emptyCaption);
        }

        /// <summary>
        /// Failure is checked before emptiness. A failed load shows a danger hint with the picker's
        /// error and retry advice; an empty one shows a warning that names emptyCaption; otherwise
        /// the hint is cleared.
        /// </summary>
        private static void ShowLookupHint(ReportLookupPicker picker,
                                           ReportFilterField field,
                                           string emptyCaption)
        {
            if (picker == null || field == null)
            {
                return;
            }

            if (picker.IsFailed)
            {
                field.SetHint(
                    "تعذر قراءة هذه البيانات من السيرفر.",
                    ReportChipTone.Danger,
                    picker.Error + Environment.NewLine + "استخدم زر تحديث هذا الحقل بعد التأكد من الاتصال أو الصلاحيات.");
                return;
            }

            if (picker.IsEmpty)
            {
                field.SetHint(
                    "لا توجد بيانات لهذا الحقل.",
                    ReportChipTone.Warning,
                    "القائمة فارغة فعلياً على السيرفر، ليست خطأ عرض. " + emptyCaption
                    + " بلا أي صف فعّال يملأ القائمة.");
                return;
            }

            field.SetHint(null, ReportChipTone.Neutral, null);
        }

        /// <summary>
        /// Parses a saved id with the invariant culture. For example, "12" gives 12, while "0",
        /// "-3", "abc", a missing key or null state all give 0, meaning no saved selection.
        /// </summary>
        private static int ReadSavedId(ReportFilterState state, string choiceKey)
        {
            string raw;
            if (state == null || choiceKey == null || !state.Choices.TryGetValue(choiceKey, out raw))
            {
                return 0;
            }

            int id;
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0
                ? id
                : 0;
        }

        /// <summary>
        /// Reloads one central lookup after its retry button is pressed. It is async void, so every
        /// error is caught here. On failure the picker is set to a failed result with id 0 and the
        /// danger hint is shown again.
        /// </summary>
        private async void ReloadLookupAsync(ReportLookupKind kind)
        {
            ReportLookupPicker picker = GetLookupPicker(kind);
            // Ignored if the kind has no picker or any reload is already running.
            if (picker == null || _retryingLookup)
            {
                return;
            }

            _retryingLookup = true;
            try
            {
                picker.SetRetrying();
                // Uses CancellationToken.None, so a retry cannot be cancelled. It resumes on the
                // UI context before touching the picker.
                ReportLookupResult result = await ReportLookupService.LoadAsync(kind, CancellationToken.None)
                                                                     .ConfigureAwait(true);

                // Silenced so that filling the picker does not look like a user change. The saved
                // id is read from the store again, not taken from the picker's previous selection.
                _suppressChanges = true;
                try
                {
                    picker.SetResult(result, ReadSavedId(LoadSaved(), LookupChoiceKey(kind)));
                    ShowLookupHint(picker, GetLookupField(kind), LookupEmptyCaption(kind));
                }
                finally
                {
                    _suppressChanges = false;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    "تحميل حقول التقرير",
                    ReportKey,
                    null,
                    "إعادة تحميل حقل قيمة التقرير: " + LookupEmptyCaption(kind) + ".",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Warning);
                // The failed result carries an Arabic reason built from the exception.
                // GateAppliedLookup then blocks query building until a later retry succeeds.
                picker.SetResult(
                    ReportLookupResult.Failed(
                        "تعذر إعادة تحميل " + LookupEmptyCaption(kind) + ".",
                        ReportLoadErrors.ArabicReason(ex)),
                    0);
                ShowLookupHint(picker, GetLookupField(kind), LookupEmptyCaption(kind));
            }
            finally
            {
                _retryingLookup = false;
            }
        }

        /// <summary>
        /// Maps a lookup kind to its picker. An unknown kind gives null, which ReloadLookupAsync
        /// treats as nothing to reload.
        /// </summary>
        private ReportLookupPicker GetLookupPicker(ReportLookupKind kind)
        {
            switch (kind)
            {
                case ReportLookupKind.Store:
                    return Store;
                case ReportLookupKind.ItemCategory:
                    return ItemCategory;
                case ReportLookupKind.User:
                    return User;
                case ReportLookupKind.Item:
                    return Item;
                case ReportLookupKind.CashBox:
                    return CashBox;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps a lookup kind to its field wrapper so hints land on the right field. An unknown
        /// kind gives null, and ShowLookupHint then does nothing.
        /// </summary>
        private ReportFilterField GetLookupField(ReportLookupKind kind)
        {
            switch (kind)
            {
                case ReportLookupKind.Store:
                    return _storeField;
                case ReportLookupKind.ItemCategory:
                    return _itemCategoryField;
                case ReportLookupKind.User:
                    return _userField;
                case ReportLookupKind.Item:
                    return _itemField;
                case ReportLookupKind.CashBox:
                    return _cashBoxField;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Saved-state key for each lookup's id. These strings must match the ones used in
        /// ApplyCentralLookups and GateAppliedLookups.
        /// </summary>
        private static string LookupChoiceKey(ReportLookupKind kind)
        {
            switch (kind)
            {
                case ReportLookupKind.Store:
                    return "StoreId";
                case ReportLookupKind.ItemCategory:
                    return "ItemCategoryId";
                case ReportLookupKind.User:
                    return "UserId";
                case ReportLookupKind.Item:
                    return "ItemId";
                case ReportLookupKind.CashBox:
                    return "CashBoxId";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The text used in the empty-list hint and retry messages, kept identical to the captions
        /// passed in ApplyCentralLookups.
        /// </summary>
        private static string LookupEmptyCaption(ReportLookupKind kind)
        {
            switch (kind)
            {
                case ReportLookupKind.Store:
                    return "Nzam Almakhazen gtgary";
                case ReportLookupKind.ItemCategory:
                    return "تصنيفات الأصناف";
                case ReportLookupKind.User:
                    return "مستخدمو النظام";
                case ReportLookupKind.Item:
                    return "Al senaf";
                case ReportLookupKind.CashBox:
                    return "Al sndoog";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds the query in a fixed order: readiness, fiscal year, dates, comparison, cost
        /// center, account, central lookups, toggles, choices, then the QueryBuilding hook. Each
        /// failure returns false with a user message and a null query, but hints already set along
        /// the way stay on screen.
        /// </summary>
        public bool TryBuildQuery(out ReportQuery query, out string message)
        {
            query = null;
            message = null;

            if (!IsReady)
            {
                message = "الشريط قيد التحميل.";
                return false;
            }

            ReportFiscalYear year = FiscalYearPicker != null ? FiscalYearPicker.SelectedYear : null;
            // A bar with a fiscal-year picker refuses to build without a selected year. A bar
            // without a picker goes on with a null year.
            if (FiscalYearPicker != null && year == null)
            {
                message = "لا توجد سنة مالية مفتوحة. اختر سنة من شريط الفلاتر — كشوف السنة المالية تحتاج سنة نشطة.";
                return false;
            }

            ReportQueryBuilder builder = new ReportQueryBuilder
            {
                ReportKey = ReportKey,
                FiscalYear = year
            };

            if (DateRange != null)
            {
                // Normalize returns the clamped dates. When it had to adjust them, the warning
                // hint is shown on the date field and the clamped values are used.
                ReportDateClamp clamp = DateRange.Normalize();
                if (clamp.Adjusted && _dateField != null)
                {
                    _dateField.SetHint(clamp.Message, ReportChipTone.Warning);
                }

                builder.DateFrom = clamp.From;
                builder.DateTo = clamp.To;
                // After clamping, the as-of chip falls back to custom if its date no longer
                // matches the range end.
                SetPeriodForAsOf(clamp.To);
            }
            else if (year != null)
            {
                // Without a date picker the range runs from the year's start to
                // ReportDateGuard.DefaultTo for today.
                builder.DateFrom = year.Start;
                builder.DateTo = ReportDateGuard.DefaultTo(year, DateTime.Today);
            }
            else
            {
                // With neither a date picker nor a year, the query covers today only.
                builder.DateFrom = builder.DateTo = DateTime.Today;
            }

            if (Comparison != null)
            {
                builder.ComparisonMode = Comparison.Mode;
                builder.ComparisonFiscalYearId = Comparison.FiscalYearId;
                // The "specific fiscal year" comparison mode needs a chosen year; without one the
                // build stops here.
                if (Comparison.Mode == ReportComparisonMode.FiscalYear && Comparison.FiscalYearId == null)
                {
                    message = "المقارنة مع سنة مالية مختارة لا تحدّد سنة. اختر السنة من قائمة المقارنة.";
                    return false;
                }
            }
            else
            {
                builder.ComparisonMode = ReportComparisonMode.None;
            }

            if (CostCenter != null)
            {
                builder.CostCenterId = CostCenter.SelectedCenterId;
                builder.CostCenterName = CostCenter.SelectedCenterName;
                builder.IncludeChildCenters = CostCenter.IncludeChildren;
                builder.ChildCentersAvailable = CostCenter.ChildrenAvailable;
                builder.CostCenterIds = CostCenter.SelectedCenterIds.ToList();
            }
            else if (DaqiqCostCenterScope.IsLockedForForm(ReportKey))
            {
                int lockedId = DaqiqCostCenterScope.GetLockedCenterId(ReportKey);
                builder.CostCenterId = lockedId;
                builder.CostCenterName = DaqiqCostCenterScope.GetCenterName(lockedId);
                builder.IncludeChildCenters = false;
                builder.ChildCentersAvailable = false;
                builder.CostCenterIds = new List<int> { lockedId };
            }

            if (Account != null)
            {
                builder.AccountId = Account.SelectedAccountId;
                builder.AccountCode = Account.SelectedAccountCode;
                DataRowView selected = Account.SelectedRow;
                // The account name is read from the selected row through FormKit.SafeStr with the
                // column names "name" and "AccName". No selected row gives an empty name.
                builder.AccountName = selected != null ? FormKit.SafeStr(selected, "name", "AccName") : string.Empty;
            }

            string gateMessage;
            // Stops the build when a central lookup failed to load, so a failed list is not
            // treated as "all".
            if (!GateAppliedLookups(builder, out gateMessage))
            {
                message = gateMessage;
                return false;
            }

            foreach (ToggleEntry binding in _toggles)
            {
                // Only a box that is explicitly checked counts as true; unchecked and
                // indeterminate both give false.
                builder.Toggles[binding.Key] = binding.Box.IsChecked == true;
            }

            foreach (ChoiceEntry binding in _choices)
            {
                // A missing selection is stored as an empty string, so every registered choice key
                // is present in the query.
                builder.Choices[binding.Key] = binding.Choice.SelectedKey ?? string.Empty;
                builder.ChoiceCaptions[binding.Key] = binding.Choice.SelectedCaption ?? string.Empty;
            }

            // Handlers run after all built-in values are in place, so they can read or override
            // any of them before Build.
            QueryBuilding?.Invoke(builder);
            query = builder.Build();
            return true;
        }

        /// <summary>
        /// يمنع بناء التقرير عندما تعذّر تحميل أحد حقول الاختيار، بدل معاملته كأنه «الكل».
        /// </summary>
        private bool GateAppliedLookups(ReportQueryBuilder builder, out string message)
        {
            if (!GateAppliedLookup(builder, Store, _storeField, "المخزن",
                                   "StoreId", "StoreName", out message))
            {
                return false;
            }

            if (!GateAppliedLookup(builder, ItemCategory, _itemCategoryField, "تصنيف الصنف",
                                   "ItemCategoryId", "ItemCategoryName", out message))
            {
                return false;
            }

            if (!GateAppliedLookup(builder, User, _userField, "المستخدم",
                                   "UserId", "UserName", out message))
            {
                return false;
            }

            if (!GateAppliedLookup(builder, Item, _itemField, "الصنف",
                                   "ItemId", "ItemName", out message))
            {
                return false;
            }

            if (!GateAppliedLookup(builder, CashBox, _cashBoxField, "الصندوق",
                                   "CashBoxId", "CashBoxName", out message))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one central lookup's selection into the query, or fails if its data could not be
        /// loaded. A picker that was never added passes without writing anything.
        /// </summary>
        private static bool GateAppliedLookup(
            ReportQueryBuilder builder,
            ReportLookupPicker picker,
            ReportFilterField field,
            string filterCaption,
            string idKey,
            string nameKey,
            out string message)
        {
            message = null;
            if (picker == null)
            {
                return true;
            }

            // A failed load blocks the report and refreshes the danger hint on the field, so the
            // report is never built as if every item had been selected.
            if (picker.IsFailed)
            {
                message = "تعذر معرفة «" + filterCaption + "» المطبَّق، لذلك لم يُعدّ التقرير ولم يُطبع على أنه كل العناصر.";
                if (field != null)
                {
                    field.SetHint(
                        "تعذر قراءة هذه البيانات من السيرفر.",
                        ReportChipTone.Danger,
                        picker.Error + Environment.NewLine
                        + "استخدم زر تحديث هذا الحقل." + Environment.NewLine
                        + "الإعداد الدقيق يُرفع على السيرفر بقاعدة Ledger بعد التوثيق.");
                }

                return false;
            }

            // The id is always written, as text in the invariant culture. For example, store id 5
            // named X gives Choices StoreId "5", StoreName "X" and the caption "المخزن: X". Id 0
            // gives "0" with an empty name and an empty caption.
            int id = picker.SelectedId;
            builder.Choices[idKey] = id.ToString(CultureInfo.InvariantCulture);
            builder.Choices[nameKey] = id > 0 ? picker.SelectedName : string.Empty;
            builder.ChoiceCaptions[idKey] = id > 0 ? filterCaption + ": " + picker.SelectedName : string.Empty;

            return true;
        }

        /// <summary>
        /// يحفظ فلاتر التقرير المبني بمفتاح هذا التقرير مع رمز الفترة المختارة.
        /// </summary>
        public void RememberFilters(ReportQuery query)
        {
            if (query == null)
            {
                return;
            }

            try
            {
                _store.Write(ReportFilterState.StoreKey(ReportKey), ReportFilterState.FromQuery(query, SelectedPeriodKey).Serialize());
            }
            catch (IOException ex)
            {
                LogStoreProblem(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                LogStoreProblem(ex);
            }
        }

        /// <summary>
        /// يعرض للمستخدم مصدر المقارنة المطبّقة، أو سبب تعذّرها.
        /// </summary>
        public void SetComparisonResolved(ReportComparisonResolution resolution)
        {
            if (_comparisonField == null)
            {
                return;
            }

            if (resolution == null)
            {
                _comparisonField.SetHint(null, ReportChipTone.Neutral, null);
                return;
            }

            // Tone rules: any error gives a warning; no comparison gives neutral; a manual
            // comparison gives a warning; otherwise info. The tooltip shows the error when there
            // is one, and the source caption otherwise.
            ReportChipTone tone = string.IsNullOrWhiteSpace(resolution.Error)
                ? (!resolution.HasComparison
                    ? ReportChipTone.Neutral
                    : (resolution.UseManual ? ReportChipTone.Warning : ReportChipTone.Info))
                : ReportChipTone.Warning;

            _comparisonField.SetHint(
                resolution.ShortText,
                tone,
                string.IsNullOrWhiteSpace(resolution.Error) ? resolution.SourceCaption : resolution.Error);
        }

        /// <summary>
        /// يعرض تلميحاً تحت حقل السنة المالية.
        /// </summary>
        public void SetFiscalYearHint(string text, ReportChipTone tone)
        {
            if (_yearField != null)
            {
                _yearField.SetHint(text, tone);
            }
        }

        /// <summary>
        /// يثبّت مؤشر «فترة مخصصة» في قائمتي الفترات ويمسح تلميحاتهما.
        /// </summary>
        public void MarkCustomPeriod()
        {
            if (_periods != null)
            {
                _periods.Select(ReportPeriods.Custom);
                ClearAutomaticHints();
            }

            if (_asOfChips != null)
            {
                _asOfChips.Select(ReportPeriods.Custom);
                ClearAsOfHint();
            }
        }

        /// <summary>
        /// Disables the whole panel and dims it to 70% opacity while busy; both are restored when
        /// busy is false.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _panel.IsEnabled = !busy;
            _panel.Opacity = busy ? 0.7 : 1.0;
        }

        /// <summary>
        /// يسجّل تحذيراً عندما يعرّف التقرير مفتاحاً محجوزاً لعنصر مثبّت في شريط الفلاتر.
        /// </summary>
        private void EnsureKeyAvailable(string key, string composition)
        {
            if (!ReportFilterKeys.IsReserved(key))
            {
                return;
            }

            try
            {
                DaqiqErrorHandling.LogWarning(
                    "تكرار مفتاح في الشريط الموحّد: " + composition + " يحاول تعريف المفتاح «" + key + "».",
                    DaqiqErrorCategory.Ui,
                    "الشريط الموحّد — تهيئة",
                    ReportKey,
                    null,
                    "المفتاح محجوز لعنصر مثبّت في شريط الفلاتر.",
                    "اختر مفتاحاً آخر، أو استخدم الفلتر المثبّت بمفتاحه بدل تعريفه مرة ثانية.",
                    null,
                    null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wraps the editor with its caption and sets the flow panel's weight and minimum width.
        /// Call order therefore fixes each field's place in the panel.
        /// </summary>
        private ReportFilterField AddField(string caption, UIElement editor, double weight, double minWidth)
        {
            ReportFilterField field = new ReportFilterField(caption, editor);
            FilterFlowPanel.SetWeight(field, weight);
            FilterFlowPanel.SetMinItemWidth(field, minWidth);
            _panel.Children.Add(field);
            return field;
        }

        /// <summary>
        /// يطبّق نطاق فترة سريعة على الحقل، ويعرض تلميحاً عندما قُصّ النطاق على حدود السنة المالية.
        /// </summary>
        private void ApplyPeriod(string key, ReportPeriodRange range)
        {
            if (DateRange == null || range == null)
            {
                return;
            }

            DateRange.SetRange(range.From, range.To);
            ClearAutomaticHints();

            if (!range.Clamped)
            {
                return;
            }

            string rangeText = range.From.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                             + " — " + range.To.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            _periodClampHint = "المدة قصيرة من هذه السنة المالية، فاستُخدم نطاقها كاملاً: " + rangeText;
            // A clamped range of one day or less blocks auto-run and shows a warning. For example,
            // a 30-day clamped range only shows an info hint.
            _periodBlocksAutoRun = range.Days <= 1;

            if (_periodField != null)
            {
                // The tooltip shows the period's raw requested dates next to the clamped ones,
                // formatted dd/MM/yyyy with the invariant culture.
                _periodField.SetHint(
                    _periodClampHint,
                    _periodBlocksAutoRun ? ReportChipTone.Warning : ReportChipTone.Info,
                    ReportPeriods.CaptionOf(key) + " يحتاج النطاق " + range.RawFrom.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    + " إلى " + range.RawTo.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    + "، لذلك بُدّل النطاق بنطاق السنة المالية." + (_periodBlocksAutoRun ? " عدّل التاريخ ثم اضغط عرض." : string.Empty));
            }
        }

        /// <summary>
        /// Clears the clamp state and the period and date hints. The as-of hint is left alone;
        /// ClearAsOfHint handles that.
        /// </summary>
        private void ClearAutomaticHints()
        {
            _periodClampHint = null;
            _periodBlocksAutoRun = false;

            if (_periodField != null)
            {
                _periodField.SetHint(null, ReportChipTone.Neutral, null);
            }

            if (_dateField != null)
            {
                _dateField.SetHint(null, ReportChipTone.Neutral, null);
            }
        }

        /// <summary>
        /// يطبّق فترة «كشف حتى» بتاريخها؛ فترة «السنة السابقة» تنقل السنة المالية إلى السابقة.
        /// </summary>
        private void ApplyAsOfPeriod(string key)
        {
            if (DateRange == null || _asOfChips == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            if (string.Equals(key, ReportPeriods.Custom, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Set so the date changes below are not taken for manual edits that would reset the
            // chip to custom.
            _applyingPeriod = true;
            try
            {
                ReportFiscalYear year = SelectedFiscalYear;
                ReportAsOfDate asOf = ReportAsOfPeriods.Resolve(key, year, DateTime.Today);
                if (asOf == null)
                {
                    return;
                }

                if (asOf.UsePreviousFiscalYear)
                {
                    // FiscalYearPicker cannot be null past this check, because
                    // GetPreviousFiscalYear returns null without it.
                    ReportFiscalYear previous = GetPreviousFiscalYear(year);
                    if (previous == null)
                    {
                        if (_asOfField != null)
                        {
                            _asOfField.SetHint("لا توجد سنة مالية سابقة — بقي التاريخ الحالي دون تغيير.", ReportChipTone.Warning);
                        }

                        // With no earlier year the chip goes back to custom, the chip states are
                        // refreshed, and the date is left unchanged.
                        _asOfChips.Select(ReportPeriods.Custom);
                        SetComparisonHintForYear(null);
                        return;
                    }

                    // The year switch, the date reset and the comparison year are all done
                    // silenced. A single FiscalYearChanged and a single FiltersChanged are raised
                    // once they are done.
                    _suppressChanges = true;
                    try
                    {
                        FiscalYearPicker.SetYears(FiscalYears.ToList(), previous.Id);
                        DateRange.SetFiscalYear(previous, DateTime.Today, applyQuickRange: true);
                        if (Comparison != null)
                        {
                            Comparison.SetCurrentYear(previous, FiscalYears);
                        }

                        // A previous-year as-of statement ends on the previous year's last day, so
                        // both ends of the range are set to that day.
                        DateRange.SetRange(previous.End, previous.End);
                    }
                    finally
                    {
                        _suppressChanges = false;
                    }

                    _periodClampHint = null;
                    _periodBlocksAutoRun = false;

                    if (_dateField != null)
                    {
                        _dateField.SetHint(null, ReportChipTone.Neutral, null);
                    }
                    if (_comparisonField != null)
                    {
                        _comparisonField.SetHint(null, ReportChipTone.Neutral, null);
                    }

                    // The chip states are rebuilt against the new year before the info hint naming
                    // that year is shown.
                    SetComparisonHintForYear(previous);
                    if (_asOfField != null)
                    {
                        _asOfField.SetHint(previous.Name, ReportChipTone.Info, previous.RangeText);
                    }

                    FiscalYearChanged?.Invoke();
                    OnValuesChanged();
                    return;
                }

                // A date the chosen year cannot provide puts a warning with the reason on the
                // field and reverts the chip to custom.
                if (!asOf.Available)
                {
                    if (_asOfField != null)
                    {
                        _asOfField.SetHint("هذا التاريخ غير متاح في السنة المالية المحددة.", ReportChipTone.Warning, asOf.Reason);
                    }

                    _asOfChips.Select(ReportPeriods.Custom);
                    SetComparisonHintForYear(null);
                    return;
                }

                // A normal as-of chip sets a one-day range on its resolved date, clears the as-of
                // hints, and raises FiltersChanged.
                DateRange.SetRange(asOf.Date, asOf.Date);
                ClearAsOfHint();
                if (_dateField != null)
                {
                    _dateField.SetHint(null, ReportChipTone.Neutral, null);
                }

                OnValuesChanged();
            }
            finally
            {
                _applyingPeriod = false;
            }
        }

        /// <summary>
        /// Restores a saved as-of chip during ApplyLookups. The chip states are refreshed for the
        /// given year first. Previous-year chips are never restored, because that would move the
        /// fiscal year.
        /// </summary>
        private bool ApplySavedAsOfPeriod(string key, ReportFiscalYear year, DateTime today)
        {
            SetComparisonHintForYear(year);

            if (!ReportAsOfPeriods.IsKnown(key))
            {
                return false;
            }

            ReportAsOfDate asOf = ReportAsOfPeriods.Resolve(key, year, today);
            if (asOf == null || asOf.UsePreviousFiscalYear)
            {
                return false;
            }

            // A saved chip that cannot be used this year records a clamp hint and blocks auto-run,
            // so the report waits for the user instead of running with a fallback date.
            if (!CanApplyAsOf(key, year))
            {
                _periodClampHint = asOf.Reason ?? "تعذّر استخدام «" + ReportAsOfPeriods.CaptionOf(key) + "» في هذه السنة المالية.";
                _periodBlocksAutoRun = true;
                if (_asOfField != null)
                {
                    _asOfField.SetHint("تعذّر استخدام «" + ReportAsOfPeriods.CaptionOf(key) + "» في هذه السنة المالية.",
                                       ReportChipTone.Warning,
                                       _periodClampHint);
                }

                return false;
            }

            // Returning true tells ApplyLookups not to try saved custom dates as well.
            DateRange.SetRange(asOf.Date, asOf.Date);
            _asOfChips.Select(key);
            return true;
        }

        /// <summary>
        /// يعيد قائمة «كشف حتى» إلى «فترة مخصصة» عندما لا يطابق التاريخ الفترة المختارة.
        /// </summary>
        private void SetPeriodForAsOf(DateTime asOf)
        {
            if (_asOfChips == null)
            {
                return;
            }

            if (!AsOfMatchesRange(SelectedFiscalYear, asOf))
            {
                _asOfChips.Select(ReportPeriods.Custom);
                ClearAsOfHint();
            }
        }

        /// <summary>
        /// An as-of chip can be used only if it resolves. Previous-year chips also need an earlier
        /// fiscal year, the current-fiscal-year chip needs a fiscal-year picker, and any other chip
        /// depends on its Available flag.
        /// </summary>
        private bool CanApplyAsOf(string key, ReportFiscalYear year)
        {
            ReportAsOfDate asOf = ReportAsOfPeriods.Resolve(key, year, DateTime.Today);
            if (asOf == null)
            {
                return false;
            }

            if (asOf.UsePreviousFiscalYear)
            {
                return GetPreviousFiscalYear(year) != null;
            }

            if (FiscalYearPicker == null && string.Equals(ReportPeriods.Normalize(key), ReportPeriods.CurrentFiscalYear, StringComparison.Ordinal))
            {
                return false;
            }

            return asOf.Available;
        }

        /// <summary>
        /// Runs when a quick-period chip is picked, either by the user or through SelectPeriod.
        /// Custom or blank keys do nothing, and so does any call without a date picker.
        /// </summary>
        private void ApplyCustomPeriod(string key)
        {
            if (DateRange == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            if (string.Equals(key, ReportPeriods.Custom, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _applyingPeriod = true;
            try
            {
                ReportFiscalYear year = FiscalYearPicker != null ? FiscalYearPicker.SelectedYear : null;
                ReportPeriodRange range = ReportPeriods.Resolve(key, year, DateTime.Today);
                if (range == null)
                {
                    return;
                }

                // In calendar mode (no fiscal-year picker, CalendarYearWithoutFiscalYear set), a
                // previous-year period is applied directly as a date range, without any year
                // switch.
                if (range.UsePreviousFiscalYear && UsesCalendarPreviousYear)
                {
                    ApplyPeriod(key, range);
                    OnValuesChanged();
                    return;
                }

                if (range.UsePreviousFiscalYear)
                {
                    // The previous year is the one with the latest end among years that end before
                    // the current year starts, so the year right before wins over older ones.
                    ReportFiscalYear previous = FiscalYearPicker != null && year != null
                        ? FiscalYears.Where(item => item.End < year.Start).OrderByDescending(item => item.End).FirstOrDefault()
                        : null;

                    if (previous == null)
                    {
                        if (_periodField != null)
                        {
                            _periodField.SetHint("لا توجد سنة مالية سابقة — بقي النطاق الحالي دون تغيير.",
                                                 ReportChipTone.Warning);
                        }

                        // Returning the chip to custom is what makes SelectPeriod report false
                        // when no earlier year exists.
                        _periods.Select(ReportPeriods.Custom);
                        return;
                    }

                    // Silenced like the as-of version. The previous year is selected, the range is
                    // set to its whole span from start to end, and one FiscalYearChanged and one
                    // FiltersChanged follow.
                    _suppressChanges = true;
                    try
                    {
                        FiscalYearPicker.SetYears(FiscalYears.ToList(), previous.Id);
                        DateRange.SetFiscalYear(previous, DateTime.Today, applyQuickRange: true);
                        if (Comparison != null)
                        {
                            Comparison.SetCurrentYear(previous, FiscalYears);
                        }

                        DateRange.SetRange(previous.Start, previous.End);
                    }
                    finally
                    {
                        _suppressChanges = false;
                    }

                    _periodClampHint = null;
                    _periodBlocksAutoRun = false;

                    if (_dateField != null)
                    {
                        _dateField.SetHint(null, ReportChipTone.Neutral, null);
                    }

                    if (_periodField != null)
                    {
                        _periodField.SetHint(previous.Name, ReportChipTone.Info, previous.RangeText);
                    }

                    FiscalYearChanged?.Invoke();
                    OnValuesChanged();
                    return;
                }

                // Every other period goes through ApplyPeriod, which handles clamping and its
                // hint.
                ApplyPeriod(key, range);
                OnValuesChanged();
            }
            finally
            {
                _applyingPeriod = false;
            }
        }

        /// <summary>
        /// True only when calendar mode was asked for and there is no fiscal-year picker.
        /// </summary>
        private bool UsesCalendarPreviousYear
        {
            get { return CalendarYearWithoutFiscalYear && FiscalYearPicker == null; }
        }

        /// <summary>
        /// Null whenever there is no picker or no year is selected.
        /// </summary>
        private ReportFiscalYear SelectedFiscalYear
        {
            get { return FiscalYearPicker != null ? FiscalYearPicker.SelectedYear : null; }
        }

        /// <summary>
        /// Returns the year that ends latest before current starts. It gives null without a picker,
        /// without a current year, or when no year ends before it.
        /// </summary>
        private ReportFiscalYear GetPreviousFiscalYear(ReportFiscalYear current)
        {
            if (FiscalYearPicker == null || current == null)
            {
                return null;
            }

            return FiscalYears.Where(item => item.End < current.Start).OrderByDescending(item => item.End).FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds each as-of chip's enabled state and tooltip for the given year, falling back to
        /// the picker's selected year. Afterwards it reverts the selection to custom if the date no
        /// longer matches the chip.
        /// </summary>
        private void SetComparisonHintForYear(ReportFiscalYear year)
        {
            if (_asOfChips == null)
            {
                return;
            }

            bool hasFiscalYearPicker = FiscalYearPicker != null;
            ReportFiscalYear currentYear = year ?? SelectedFiscalYear;
            DateTime today = DateTime.Today;
            foreach (KeyValuePair<string, string> chip in ReportAsOfPeriods.Chips)
            {
                string key = chip.Key;
                string baseTip = ReportAsOfPeriods.TooltipOf(key, hasFiscalYearPicker);
                if (string.Equals(key, ReportPeriods.Custom, StringComparison.Ordinal))
                {
                    // The custom chip is always enabled.
                    _asOfChips.SetChipState(key, true, baseTip, requiresActiveFiscalYear: true);
                    continue;
                }

                // Without a fiscal-year picker the current-fiscal-year chip is disabled.
                if (!hasFiscalYearPicker && string.Equals(key, ReportPeriods.CurrentFiscalYear, StringComparison.Ordinal))
                {
                    _asOfChips.SetChipState(key, false, baseTip, requiresActiveFiscalYear: false);
                    continue;
                }

                ReportAsOfDate asOf = ReportAsOfPeriods.Resolve(key, currentYear, today);
                if (asOf == null)
                {
                    // A chip that does not resolve keeps its previous state.
                    continue;
                }

                if (asOf.UsePreviousFiscalYear)
                {
                    ReportFiscalYear previous = GetPreviousFiscalYear(currentYear);
                    if (previous == null)
                    {
                        // A previous-year chip is enabled only when an earlier year exists. Its
                        // tooltip then adds that year's name and end date.
                        _asOfChips.SetChipState(key, false, "لا توجد سنة مالية سابقة" + (currentYear != null ? " قبل " + currentYear.Name + "." : "."), requiresActiveFiscalYear: true);
                    }
                    else
                    {
                        _asOfChips.SetChipState(key, true, baseTip + Environment.NewLine + previous.Name + " — " + previous.EndText, requiresActiveFiscalYear: true);
                    }

                    continue;
                }

                if (!asOf.Available)
                {
                    _asOfChips.SetChipState(key, false, asOf.Reason, requiresActiveFiscalYear: true);
                    continue;
                }

                // An available chip shows its resolved date in the tooltip, formatted with
                // DaqiqFormats.
                _asOfChips.SetChipState(key, true, baseTip + Environment.NewLine + "التاريخ: " + DaqiqFormats.FormatDate(asOf.Date), requiresActiveFiscalYear: true);
            }

            // Skipped while a chip is being applied, so the chip being set is not undone halfway
            // through.
            if (!_applyingPeriod && DateRange != null && !AsOfMatchesRange(currentYear, DateRange.To))
            {
                _asOfChips.Select(ReportPeriods.Custom);
                ClearAsOfHint();
            }
        }

        /// <summary>
        /// The custom chip always matches. A previous-year chip matches when the date equals the
        /// given year's end, which is already the previous year after the move. Any other chip must
        /// be usable and resolve to the same date.
        /// </summary>
        private bool AsOfMatchesRange(ReportFiscalYear year, DateTime to)
        {
            string key = _asOfChips.SelectedKey;
            if (string.Equals(key, ReportPeriods.Custom, StringComparison.Ordinal))
            {
                return true;
            }

            ReportAsOfDate asOf = ReportAsOfPeriods.Resolve(key, year, DateTime.Today);
            if (asOf == null)
            {
                return false;
            }

            if (asOf.UsePreviousFiscalYear)
            {
                return year != null && to.Date == year.End;
            }

            return CanApplyAsOf(key, year) && asOf.Date == to.Date;
        }

        /// <summary>
        /// With no as-of field it returns before touching anything, so the clamp hint and auto-run
        /// block are cleared only when that field exists.
        /// </summary>
        private void ClearAsOfHint()
        {
            if (_asOfField == null)
            {
                return;
            }

            _asOfField.SetHint(null, ReportChipTone.Neutral, null);
            _periodClampHint = null;
            _periodBlocksAutoRun = false;
        }

        /// <summary>
        /// Handles a new fiscal year from the picker. With changes silenced, it resets the dates to
        /// the year, puts both chip lists back to custom, clears hints, refreshes the as-of chip
        /// states and updates the comparison year. It then raises FiscalYearChanged and
        /// FiltersChanged once each.
        /// </summary>
        private void OnFiscalYearChanged(ReportFiscalYear year)
        {
            _suppressChanges = true;
            try
            {
                if (DateRange != null)
                {
                    DateRange.SetFiscalYear(year, DateTime.Today, applyQuickRange: true);
                }

                if (_periods != null)
                {
                    _periods.Select(ReportPeriods.Custom);
                }

                ClearAutomaticHints();

                if (_asOfChips != null)
                {
                    _asOfChips.Select(ReportPeriods.Custom);
                    ClearAsOfHint();
                    SetComparisonHintForYear(null);
                }

                if (Comparison != null)
                {
                    Comparison.SetCurrentYear(year, FiscalYears);
                }

                if (_comparisonField != null)
                {
                    _comparisonField.SetHint(null, ReportChipTone.Neutral, null);
                }
            }
            finally
            {
                _suppressChanges = false;
            }

            FiscalYearChanged?.Invoke();
            OnValuesChanged();
        }

        /// <summary>
        /// The single gate for FiltersChanged. Every value-change handler goes through it, so
        /// _suppressChanges covers all of them.
        /// </summary>
        private void OnValuesChanged()
        {
            if (_suppressChanges)
            {
                return;
            }

            FiltersChanged?.Invoke();
        }

        /// <summary>
        /// Reads and parses the stored state on every call. IO and access errors are logged and
        /// give null, which every caller treats as nothing saved.
        /// </summary>
        private ReportFilterState LoadSaved()
        {
            try
            {
                return ReportFilterState.Parse(_store.Read(ReportFilterState.StoreKey(ReportKey)));
            }
            catch (IOException ex)
            {
                LogStoreProblem(ex);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogStoreProblem(ex);
                return null;
            }
        }

        /// <summary>
        /// Logs store problems as warnings in the UI category with this report key; the in-memory
        /// choices stay as they are.
        /// </summary>
        private void LogStoreProblem(Exception ex)
        {
            DaqiqErrorHandling.TryLogException(
                ex,
                DaqiqErrorCategory.Ui,
                "فلاتر التقارير",
                ReportKey,
                null,
                "قراءة أو حفظ فلاتر التقرير. يبقى التقرير مفتوحاً والاختيارات في الذاكرة.",
                null,
                null,
                null,
                DaqiqErrorSeverity.Warning);
        }

        /// <summary>
        /// Refreshes the as-of chip states as soon as the year combo changes.
        /// </summary>
        private void OnFiscalYearComboChanged(object sender, SelectionChangedEventArgs e)
        {
            SetComparisonHintForYear(null);
        }

        /// <summary>
        /// Shows the date picker's correction message as a warning on the date field.
        /// </summary>
        private void OnDateAdjusted(string message)
        {
            if (_dateField != null)
            {
                _dateField.SetHint(message, ReportChipTone.Warning);
            }
        }

        private void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            OnValuesChanged();
        }

        /// <summary>
        /// A manual date edit puts any selected chip back to custom and clears its hints. Edits
        /// made while a period is being applied, or while changes are silenced, keep the chip.
        /// </summary>
        private void OnDateEdited()
        {
            if (_periods != null && !_applyingPeriod && !_suppressChanges)
            {
                _periods.Select(ReportPeriods.Custom);
                ClearAutomaticHints();
            }

            if (_asOfChips != null && !_applyingPeriod && !_suppressChanges)
            {
                _asOfChips.Select(ReportPeriods.Custom);
                ClearAsOfHint();
            }

            // Always forwarded; OnValuesChanged still drops it while changes are silenced.
            OnValuesChanged();
        }

        /// <summary>
        /// Pairs a toggle key with its check box for ToggleBox, ApplyLookups and TryBuildQuery.
        /// </summary>
        private sealed class ToggleEntry
        {
            public string Key;
            public CheckBox Box;
        }

        /// <summary>
        /// Pairs a choice key with its control. Persist defaults to true, meaning the saved choice
        /// is restored when the bar loads.
        /// </summary>
        private sealed class ChoiceEntry
        {
            public string Key;
            public ReportSegmentedChoice Choice;
            public bool Persist = true;
        }
    }
}
