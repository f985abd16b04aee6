/*
 * Shows one disclosure schedule, picked from a catalog, as a report with a matrix grid, optional
 * supplementary tables and a note banner. Once the filter bar is ready, the catalog is read on a
 * background thread. It fills a dictionary keyed by code and a schedule picker. Query_Building
 * then writes the picked code and the date choice into every query. LoadData turns a query into a
 * DisclosureReport: it resolves the definition and the comparison, fetches a DataTable, picks one
 * of four layouts and converts the rows, notes and blocks. ApplyResult, printing and export all
 * read that loaded result, and _suppressEditors keeps programmatic picker or toggle changes from
 * starting reloads.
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
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using ItemCatalog.Views;
using Localization2;
using Messages;

namespace SalesStatements
{
    /// <summary>
    /// Schedule/Disclosure report — a <see cref="ReportSurfaceBase{TResult}"/> over the
    /// disclosure catalog. The schedule picker and the hide-zero toggle are owned here
    /// (module-specific filters beyond the standard bar); the grid is the non-tree
    /// matrix used by the other financial reports.
    /// </summary>
    internal sealed class ScheduleDisclosureSurface : ReportSurfaceBase<DisclosureReport>
    {
        internal const string LegacyKey = "FrmScheduleDisclosure";
        internal const string ScreenTitle = "الإيضاح المختار";

        private const string KeyCode = "code";
        private const string KeyHideZero = "hideZero";

        /// <summary>
        /// Dates and schedule numbers are formatted with the invariant culture, so captions and
        /// chips do not vary with the user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One picker entry made from a catalog definition; ToString falls back to an empty string,
        /// so a definition without a display name never shows the text "null".
        /// </summary>
        private sealed class ScheduleOption
        {
            public string Code { get; set; }
            public string Display { get; set; }
            /// <summary>
            /// Copied from the definition's hide-zero default and pushed onto the toggle when the
            /// entry is selected, unless a saved state for the same schedule already holds the
            /// toggle value.
            /// </summary>
            public bool HideZeroDefault { get; set; }
            public override string ToString() => Display ?? string.Empty;
        }

        /// <summary>
        /// Drill context passed by the opener, or null when the surface is opened directly; when
        /// set it chooses the preselected schedule, seeds the filters, triggers an automatic load
        /// and gives the surface an idle title.
        /// </summary>
        private readonly ScheduleDisclosureDrill _context;
        private MatrixGrid _matrix;
        private StackPanel _supplementHost;
        private Border _noteBar;
        private TextBlock _noteGlyph;
        private TextBlock _noteText;
        /// <summary>
        /// Created in ConfigureFilters; handlers such as Query_Building dereference it without a
        /// null check, so they rely on ConfigureFilters having run first.
        /// </summary>
        private ComboBox _schedule;
        /// <summary>
        /// True while code itself sets the picker selection or the toggle; the selection and toggle
        /// handlers then skip their reload, and each place that sets it resets it in a finally
        /// block.
        /// </summary>
        private bool _suppressEditors;
        /// <summary>
        /// The previous AsOf handed in by the drill context, or null when none. It is
        /// cleared as soon as the user changes the fiscal year, the date or the comparison.
        /// </summary>
        private DateTime? _contextPreviousAsOf;
        /// <summary>
        /// Sent with _contextPreviousAsOf into ReportHelpers.ApplyDateChoice and cleared together
        /// with it by ClearContextPrevious.
        /// </summary>
        private bool _contextManual;

        /// <summary>
        /// Fiscal years copied from the filter bar in OnFiltersReadyAsync and handed to
        /// ResolveComparison; it starts as an empty list, so a load before that point sees no years
        /// instead of null.
        /// </summary>
        private IReadOnlyList<ReportFiscalYear> _years = new List<ReportFiscalYear>();
        /// <summary>
        /// Every catalog definition with a non-blank code, keyed case-insensitively, where the
        /// first definition with a given code wins; the whole dictionary is replaced after loading,
        /// and LoadData reads it once into a local so one load uses one map.
        /// </summary>
        private Dictionary<string, DisclosureDefinition> _definitions =
            new Dictionary<string, DisclosureDefinition>(StringComparer.OrdinalIgnoreCase);

        public ScheduleDisclosureSurface(MelroliaReportHost host, ReportPermissions permissions,
            ScheduleDisclosureDrill context)
            : base(host, permissions, UiStrings.ahh(), UiStrings.iZs())
        {
            _context = context;
        }

        protected override string NoDataTitle => UiStrings.iYA();
        protected override string NoDataHint => UiStrings.iZT();
        protected override string LoadFailedMessage => UiStrings.iZt();
        /// <summary>
        /// Only a surface opened from a drill context has an idle title; without a context null is
        /// returned.
        /// </summary>
        protected override string IdleTitle =>
            _context == null ? null : UiStrings.iZU();
        protected override string IdleHint => UiStrings.iZu();
        protected override bool ShowFinancialTemplateButton => true;
        protected override void OnTemplateSettingsSaved(FinancialPackageTemplateSettings settings)
        {
            // The numbering cache is dropped before the reload, so a reload that does happen
            // resolves schedule numbers from the newly saved settings.
            DisclosureNumberingService.Invalidate();
            ReloadIfLoaded();
        }

        /// <summary>
        /// Help targets the schedule being shown: the selected catalog item, else the
        /// definition of the loaded result, else the list chrome.
        /// </summary>
        public override string ActiveGuideKey
        {
            get
            {
                // The picker is null until ConfigureFilters runs, hence the null-conditional
                // access.
                var selected = _schedule?.SelectedItem as ScheduleOption;
                if (selected != null && !string.IsNullOrWhiteSpace(selected.Code)) return selected.Code;
                if (LoadedResult?.Definition != null &&
                    !string.IsNullOrWhiteSpace(LoadedResult.Definition.Code)) return LoadedResult.Definition.Code;
                return UiStrings.ahh();
            }
        }

        protected override string OutputTitle
        {
            get
            {
                // Falls back to ReportTitle when nothing is loaded or the loaded definition's
                // display name is blank.
                var result = LoadedResult;
                return result?.Definition != null &&
                       !string.IsNullOrWhiteSpace(result.Definition.DisplayName)
                    ? result.Definition.DisplayName
                    : ReportTitle;
            }
        }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            _schedule = ReportControlFactory.CreateComboBox();
            _schedule.DisplayMemberPath = UiStrings.BXx();
            // An empty list lets the picker exist and be queried before the catalog arrives.
            _schedule.ItemsSource = new List<ScheduleOption>();
            AutomationProperties.SetName(_schedule, UiStrings.iZV());
            // The handler is attached before any items exist; ApplySelectedScheduleDefaults
            // ignores selections made before Filters.IsReady and while _suppressEditors is set.
            _schedule.SelectionChanged += Schedule_SelectionChanged;
            bar.AddCustomField(UiStrings.iZV(), _schedule, 2.4, 300);
            // The hide-zero toggle starts checked, which matches LoadData reading true when the
            // query carries no value for that toggle.
            bar.UseCostCenter(UiStrings.Bgn()).UseFiscalYear(UiStrings.DHk())
               .UseDateRange(ReportDateMode.AsOf, UiStrings.enw())
               .UseComparison(UiStrings.DHc())
               .AddToggle(UiStrings.iYD(), UiStrings.dch(), true, UiStrings.iZv());
            bar.CostCenter.AllowIncludeChildren = true;
            // Changing the cost center only reloads when a result is already loaded; children of
            // the chosen center may be included.
            bar.CostCenter.Changed += ReloadIfLoaded;
            var hideZero = bar.ToggleBox(UiStrings.iYD());
            // The toggle lookup can return null. Checked and Unchecked are separate WPF events, so
            // both are hooked to get a reload on either change.
            if (hideZero != null)
            {
                hideZero.Checked += HideZero_Toggled;
                hideZero.Unchecked += HideZero_Unchecked;
            }
            // Each query being built gets the picked schedule code and caption plus the context's
            // previous date through Query_Building.
            bar.QueryBuilding += Query_Building;
        }

        /// <summary>
        /// Query_Building writes an empty code when nothing is picked, so a query without a
        /// schedule is rejected here with a message; null means the query is valid.
        /// </summary>
        protected override string ValidateQuery(ReportQuery query) =>
            string.IsNullOrWhiteSpace(query.Choice(UiStrings.bvX(), null)) ? UiStrings.iZW() : null;

        protected override UIElement BuildContent()
        {
            // Three rows: the note banner and the supplementary panel take their natural height,
            // and the matrix in the star row fills the rest.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },  // note banner
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }   // supplementary blocks
                }
            };
            _noteBar = ReportHelpers.CreateHeaderBorder(out _noteGlyph, out _noteText);
            grid.Children.Add(_noteBar);
            _matrix = new MatrixGrid { ShowTotalColumn = false, ShowTotalsRow = false };
            // The drill column starts hidden; ApplyResult shows it only when some displayed row
            // carries a drill.
            _matrix.Grid.ShowDrillColumn = false;
            _matrix.Grid.CodeWidth = 100;
            _matrix.Grid.CaptionMinWidth = 300;
            _matrix.Grid.DrillRequested += Matrix_DrillRequested;
            Grid.SetRow(_matrix, 1);
            grid.Children.Add(_matrix);
            // Exposes the main grid to the base class as the report's primary grid.
            PrimaryGrid = _matrix.Grid;
            // Collapsed until RenderBlocks adds at least one child.
            _supplementHost = new StackPanel { Visibility = Visibility.Collapsed };
            Grid.SetRow(_supplementHost, 2);
            grid.Children.Add(_supplementHost);
            return grid;
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // Years are captured before the catalog load, so ResolveComparison has them by the
            // time a context auto-load runs.
            _years = Filters.FiscalYears;
            await LoadScheduleCatalogAsync();
        }

        /// <summary>
        /// Loads the disclosure catalog on a background thread, fills the schedule picker
        /// and preselects the context's or the saved schedule.
        /// </summary>
        private async Task LoadScheduleCatalogAsync()
        {
            bool autoLoad = false;
            try
            {
                var token = LifetimeToken;
                // The token and saved state are read before the await so the background work and
                // the later preselection use the values current at the start.
                var savedState = Filters.SavedState;
                var definitions = await Task.Run(() => LoadDefinitionsForCatalog(token), token);
                // The surface may have closed while the catalog loaded; returning here avoids
                // touching its controls.
                if (IsClosed) return;
                var byCode = new Dictionary<string, DisclosureDefinition>(StringComparer.OrdinalIgnoreCase);
                foreach (var definition in definitions)
                {
                    // Blank codes are skipped, and for a duplicated code the first definition is
                    // kept.
                    if (!string.IsNullOrWhiteSpace(definition.Code) && !byCode.ContainsKey(definition.Code))
                        byCode[definition.Code] = definition;
                }
                _definitions = byCode;
                // Only definitions with a positive schedule number reach the picker, sorted
                // ascending: numbers 3, 1 and 0 show as 1 then 3, while the 0 entry stays
                // available in _definitions for lookup.
                var options = definitions
                    .Where(d => d.ScheduleNumber > 0 && !string.IsNullOrWhiteSpace(d.Code))
                    .OrderBy(d => d.ScheduleNumber)
                    .Select(OptionFor)
                    .ToList();
                string preferred = null;
                // The drill context's code takes precedence over the saved choice; with neither,
                // preferred stays null, no option matches a non-blank code, and the first entry is
                // selected below.
                if (_context != null)
                    preferred = _context.DefinitionCode;
                else if (savedState != null)
                    savedState.Choices.TryGetValue(UiStrings.bvX(), out preferred);
                var option = options.FirstOrDefault(o =>
                    string.Equals(o.Code, preferred, StringComparison.OrdinalIgnoreCase));
                // A context may name a definition that is not listed, for example one with
                // schedule number 0; an option is then made for it and put first, so the drilled
                // schedule can still be selected.
                if (option == null && _context != null &&
                    byCode.TryGetValue(_context.DefinitionCode ?? string.Empty, out var contextDef))
                {
                    option = OptionFor(contextDef);
                    options.Insert(0, option);
                }
                // Restore ONLY a saved state for the same schedule that holds the toggle;
                // otherwise apply the catalog default.
                bool restoredToggle = _context == null && savedState != null && option != null &&
                                      string.Equals(preferred, option.Code, StringComparison.OrdinalIgnoreCase) &&
                                      savedState.Toggles.ContainsKey(UiStrings.iYD());
                // Preselect without triggering a load from SelectionChanged.
                _suppressEditors = true;
                try
                {
                    _schedule.ItemsSource = options;
                    // With an empty list nothing is selected and no default is applied.
                    _schedule.SelectedItem = option ?? options.FirstOrDefault();
                    if (_schedule.SelectedItem is ScheduleOption selected && !restoredToggle)
                        ApplyScheduleDefaults(selected.HideZeroDefault);
                }
                finally
                {
                    _suppressEditors = false;
                }
                if (_context != null)
                {
                    // Seed the filters from the drill context and load it right away.
                    ReportHelpers.ApplyFiscalYearFilter(Filters, _context.FiscalYearId, _context.AsOf,
                        _context.PreviousFiscalYearId, _context.CostCenterId);
                    _contextPreviousAsOf = _context.PreviousAsOf;
                    _contextManual = _context.UseManualPrevious;
                    autoLoad = true;
                }
                // From here on any user change of fiscal year, date or comparison drops the
                // context's previous AsOf and manual flag before the next query is built.
                Filters.FiscalYearChanged += ClearContextPrevious;
                if (Filters.DateRange != null) Filters.DateRange.Changed += ClearContextPrevious;
                if (Filters.Comparison != null) Filters.Comparison.Changed += ClearContextPrevious;
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the catalog load quietly, with no error state shown.
                return;
            }
            catch (Exception catalogException)
            {
                if (IsClosed) return;
                // A catalog failure is logged and the shell shows an error empty state instead of
                // the report, unless the surface has already closed.
                MelroliaErrorHandling.TryLogException(catalogException, MelroliaErrorCategory.Reporting,
                    MessageTexts.aMZ(), UiStrings.ahh(), null, MessageTexts.aMz(), null, null, null,
                    MelroliaErrorSeverity.Error);
                Shell.ShowEmpty(ReportEmptyKind.Error, MessageTexts.amA(), MessageTexts.ama());
                return;
            }
            // The automatic load runs only for a drill context and only after the catalog and
            // filters were set up without error.
            if (!autoLoad || IsClosed) return;
            try
            {
                await RequestAutoLoadAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception loadException)
            {
                MelroliaUiGuard.Report(loadException, MessageTexts.amB(), UiStrings.ahh(), null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private static List<DisclosureDefinition> LoadDefinitionsForCatalog(CancellationToken token)
        {
            // The token is checked before reading the catalog. A null list becomes empty and null
            // entries are dropped, so later code reads definition members without null checks.
            token.ThrowIfCancellationRequested();
            return (DisclosureCatalogHelper.GetAll() ?? new List<DisclosureDefinition>())
                .Where(d => d != null)
                .ToList();
        }

        private static ScheduleOption OptionFor(DisclosureDefinition definition) =>
            new ScheduleOption
            {
                Code = definition.Code,
                Display = definition.DisplayName,
                HideZeroDefault = definition.HideZeroRowsDefault
            };

        private void Schedule_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            ApplySelectedScheduleDefaults();

        private void ApplySelectedScheduleDefaults()
        {
            // A user's pick first sets the schedule's hide-zero default under suppression, so the
            // toggle change does not reload by itself; then exactly one load is requested. Without
            // the suppression the toggle handler would start a second load.
            if (_suppressEditors || !Filters.IsReady) return;
            if (!(_schedule.SelectedItem is ScheduleOption option)) return;
            _suppressEditors = true;
            try
            {
                ApplyScheduleDefaults(option.HideZeroDefault);
            }
            finally
            {
                _suppressEditors = false;
            }
            // The task is discarded on purpose; ApplySelectedScheduleDefaultsAsync catches and
            // reports its own errors.
            _ = ApplySelectedScheduleDefaultsAsync();
        }

        private async Task ApplySelectedScheduleDefaultsAsync()
        {
            try
            {
                // Unlike the toggle handlers, which use ReloadIfLoaded, a new schedule pick
                // requests a load even when nothing was loaded yet.
                await RequestLoadAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception loadException)
            {
                MelroliaUiGuard.Report(loadException, MessageTexts.amB(), UiStrings.ahh(), null,
                    MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }

        private void ApplyScheduleDefaults(bool hideZero)
        {
            var toggle = Filters.ToggleBox(UiStrings.iYD());
            // The toggle is only written when it differs, so no Checked or Unchecked event is
            // raised for an unchanged value; an indeterminate (null) state differs from both
            // values and is replaced.
            if (toggle != null && toggle.IsChecked != hideZero) toggle.IsChecked = hideZero;
        }

        private void HideZero_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_suppressEditors) ReloadIfLoaded();
        }

        private void HideZero_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_suppressEditors) ReloadIfLoaded();
        }

        /// <summary>
        /// A context-supplied previous AsOf only applies until the user changes the
        /// fiscal year, the date or the comparison.
        /// </summary>
        private void ClearContextPrevious()
        {
            _contextPreviousAsOf = null;
            _contextManual = false;
        }

        private void Query_Building(ReportQueryBuilder builder)
        {
            var selected = _schedule.SelectedItem as ScheduleOption;
            // An empty code is written when nothing is picked, which ValidateQuery then rejects;
            // the caption is written for display next to the code.
            builder.Choices[UiStrings.bvX()] = selected != null ? selected.Code : string.Empty;
            builder.ChoiceCaptions[UiStrings.bvX()] = selected != null ? selected.Display : string.Empty;
            // Once ClearContextPrevious has run, these are null and false.
            ReportHelpers.ApplyDateChoice(builder, _contextPreviousAsOf, _contextManual);
        }

        protected override DisclosureReport LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var definitions = _definitions;
            // An unknown or missing code stops the load with an InvalidOperationException, and no
            // data is fetched.
            if (definitions == null ||
                !definitions.TryGetValue(query.Choice(UiStrings.bvX(), string.Empty) ?? string.Empty, out var definition) ||
                definition == null)
                throw new InvalidOperationException(UiStrings.iZw());
            // Hide-zero defaults to true when the query holds no value for the toggle.
            bool hideZero = query.Toggle(UiStrings.iYD(), true);
            // True only when the choice under the UiStrings.Dfo() key, defaulting to
            // UiStrings.RP(), equals UiStrings.Ro() exactly, with case-sensitive ordinal
            // comparison.
            bool isSequential = string.Equals(
                query.Choice(UiStrings.Dfo(), UiStrings.RP()),
                UiStrings.Ro(),
                StringComparison.Ordinal);
            ComparisonSpec comparison;
            // The database connection is used only to resolve the comparison and is disposed
            // before the heavier work below.
            using (var db = new DatabaseAccess())
            {
                comparison = ReportHelpers.ResolveComparison(query, _years, db);
            }
            cancellationToken.ThrowIfCancellationRequested();
            int? previousFiscalYearId = null;
            DateTime? previousAsOf = null;
            // The previous fiscal year and date are passed on only when the comparison is enabled;
            // otherwise both stay null for numbering and data fetching.
            if (!comparison.Disabled)
            {
                previousFiscalYearId = comparison.PreviousFiscalYearId;
                previousAsOf = comparison.PreviousAsOf;
            }
            var settings = FinancialPackageTemplateSettings.Load();
            var numbering = DisclosureNumberingService.ResolveForContextIfSequential(
                settings, query.FiscalYearId, previousFiscalYearId, query.AsOf, previousAsOf,
                query.CostCenterId, hideZero, cancellationToken);
            // The numbered copy is used for display: title, result definition and chips. The
            // original definition still drives the data fetch, the columns and the drill flags.
            var numbered = numbering.ApplyToDefinition(definition);
            var result = new DisclosureReport
            {
                Definition = numbered, SequentialNumbered = numbering.IsSequential, AsOf = query.AsOf,
                Title = $"{(numbered.DisplayName ?? numbered.Code ?? UiStrings.dey())}{UiStrings.PayTypeSeparator()}{(numbered.IsIncomeStatement ? UiStrings.arN() : UiStrings.ahA())}"
            };
            var helper = new ScheduleDisclosureHelper();
            var table = helper.GetScheduleData(definition, query.FiscalYearId,
                    previousFiscalYearId, query.AsOf, previousAsOf,
                    query.CostCenterId, hideZero, isSequential)
                ?? new DataTable();
            cancellationToken.ThrowIfCancellationRequested();
            // Only named, grid-visible, non-button columns are kept, ordered by VisibleIndex; they
            // decide the layout and the matrix columns.
            var columns = (definition.GetEffectiveColumns() ?? new List<DisclosureColumnDefinition>())
                .Where(c => c != null && c.VisibleInGrid && !c.IsButtonColumn && !string.IsNullOrWhiteSpace(c.FieldName))
                .OrderBy(c => c.VisibleIndex)
                .ToList();
            // The checks run in a fixed order: the UiStrings.dCP() table flag gives AssetMovement,
            // else the UiStrings.deb() flag gives Matrix, else a column named UiStrings.DGm()
            // gives Comparison, else SingleAmount. A table with both flags is AssetMovement.
            if (ReportHelpers.ReadBoolProperty(table, UiStrings.dCP())) result.Layout = ScheduleDisclosureLayout.AssetMovement;
            else if (ReportHelpers.ReadBoolProperty(table, UiStrings.deb())) result.Layout = ScheduleDisclosureLayout.Matrix;
            else if (columns.Any(c => IsFixedField(c, UiStrings.DGm()))) result.Layout = ScheduleDisclosureLayout.Comparison;
            else result.Layout = ScheduleDisclosureLayout.SingleAmount;
            // Movement and matrix tables have their own fixed columns: no drill, no pinned total.
            bool amountLayout = result.Layout == ScheduleDisclosureLayout.Comparison ||
                                result.Layout == ScheduleDisclosureLayout.SingleAmount;
            // With the comparison off, a Comparison-layout table is passed through
            // PrepareTableForPrint with the current and previous field names, hideZero and
            // IsDisplayBalance as the row test, before it is stored.
            if (result.Layout == ScheduleDisclosureLayout.Comparison && comparison.Disabled)
                IncomeStatementHelpers.PrepareTableForPrint(table, UiStrings.bpV(), UiStrings.DGm(), hideZero, IsDisplayBalance);
            result.Table = table;
            result.Comparison = IncomeStatementHelpers.ResolveComparisonResolution(table, query, comparison);
            // Needs both an enabled comparison and a resolution that found one; the previous date
            // then comes from the resolution, not from the query.
            bool hasSourcePrevious = !comparison.Disabled && result.Comparison.HasComparison;
            DateTime? resolvedPrevious = null;
            if (hasSourcePrevious) resolvedPrevious = result.Comparison.PreviousAsOf;
            result.PreviousAsOf = resolvedPrevious;
            // The code column is matched by the UiStrings.DGF() field name, and the caption column
            // by either UiStrings.awV() or UiStrings.DOB(); the code column is shown only when the
            // schedule defines one.
            var codeColumn = columns.FirstOrDefault(c => IsFixedField(c, UiStrings.DGF()));
            var captionColumn = columns.FirstOrDefault(c => IsFixedField(c, UiStrings.awV()) || IsFixedField(c, UiStrings.DOB()));
            result.ShowCode = codeColumn != null;
            // Fixed headers follow the schedule's own captions for the code and
            // description columns.
            result.CodeCaption = codeColumn != null && !string.IsNullOrWhiteSpace(codeColumn.Caption)
                ? codeColumn.Caption : UiStrings.DAs();
            result.DescriptionCaption = captionColumn != null && !string.IsNullOrWhiteSpace(captionColumn.Caption)
                ? captionColumn.Caption : UiStrings.wd();
            // One date string, used for column captions and the single-amount tooltip.
            string periodCaption = query.AsOf.ToString(UiStrings.gv(), Inv);
            if (result.Layout == ScheduleDisclosureLayout.Comparison)
            {
                // There are three cases: comparison off gives a fixed text; on with a resolved
                // date gives that date formatted like the period; on without a date gives the
                // comparison label.
                string previousCaption = comparison.Disabled
                    ? UiStrings.dRW()
                    : (resolvedPrevious.HasValue ? resolvedPrevious.Value.ToString(UiStrings.gv(), Inv) : UiStrings.DHc());
                result.Columns = IncomeStatementHelpers.BuildColumns(
                    query, result.Comparison, periodCaption, previousCaption);
            }
            else if (result.Layout == ScheduleDisclosureLayout.SingleAmount)
            {
                // A single-amount schedule always shows one 150-wide amount column keyed
                // UiStrings.ecP(). Its header comes from the UiStrings.bpV() column's caption, or
                // a fallback text, and the tooltip appends the period date.
                var amountColumn = columns.FirstOrDefault(c => IsFixedField(c, UiStrings.bpV()));
                string caption = amountColumn != null && !string.IsNullOrWhiteSpace(amountColumn.Caption)
                    ? amountColumn.Caption : UiStrings.aXD();
                var column = ReportColumnDefinition.Amount(UiStrings.ecP(), caption, null, 150);
                column.Tooltip = UiStrings.DGE() + periodCaption;
                result.Columns = new List<ReportColumnDefinition> { column };
            }
            else
            {
                // For Matrix and AssetMovement, each remaining definition column becomes a grid
                // column. Skipped are fixed or text/date columns, fields missing from the table,
                // and fields marked by an extended property named UiStrings.iZX() plus the field
                // name.
                foreach (var column in columns)
                {
                    if (IsFixedNoteColumn(column)) continue;
                    if (!table.Columns.Contains(column.FieldName) ||
                        table.ExtendedProperties.ContainsKey(UiStrings.iZX() + column.FieldName))
                        continue;
                    string caption = ScheduleAmountCaption(table, column);
                    // Type and suffix choose the column kind, and the width has a floor per kind.
                    // A percentage column of width 60 becomes 92 wide; an amount column of width
                    // 120 stays 120. Every added column then gets a minimum width of 72.
                    if (column.DataType == DisclosureColumnDataType.Percentage ||
                        column.FieldName.EndsWith(UiStrings.dek(), StringComparison.OrdinalIgnoreCase))
                        result.Columns.Add(ReportColumnDefinition.Percent(column.FieldName, caption,
                            null, Math.Max(92, column.Width)));
                    else if (column.DataType == DisclosureColumnDataType.Integer)
                        result.Columns.Add(ReportColumnDefinition.Integer(column.FieldName, caption,
                            Math.Max(72, column.Width)));
                    else
                        result.Columns.Add(ReportColumnDefinition.Amount(column.FieldName, caption,
                            null, Math.Max(104, column.Width)));
                    result.Columns[result.Columns.Count - 1].MinWidth = 72;
                }
            }
            // Drills are offered only in the two amount layouts, when the definition allows
            // drill-down and is not a supplementary schedule.
            bool drillable = amountLayout && definition.AllowDrillDown && !definition.IsSupplementarySchedule;
            var sourceValues = new List<decimal>();
            // Rows are read through DefaultView, so its sort and filter decide the order and set
            // of rows. Cancellation is checked on each row.
            foreach (DataRowView view in table.DefaultView)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DataRow row = view.Row;
                // The row type is trimmed and upper-cased before it is compared with the type
                // constants.
                string rowType = IncomeStatementHelpers.GetStringValue(row, UiStrings.DFk()).Trim().ToUpperInvariant();
                // The total test runs first, so a row flagged as total is never treated as a
                // header, even if its type names a header.
                bool rowIsTotal = IsTrue(row, UiStrings.DGn()) || rowType == UiStrings.CUc() || rowType == UiStrings.DfG();
                bool rowIsHeader = !rowIsTotal && (rowType == UiStrings.Dff() || rowType == UiStrings.DTX() ||
                                                   rowType == UiStrings.DGP() || IsTrue(row, UiStrings.DGN()));
                var kind = rowIsTotal ? StatementRowKind.Total
                    : rowIsHeader ? StatementRowKind.Header : StatementRowKind.Row;
                // The row's caption comes from the UiStrings.awV() field, else from
                // UiStrings.DOB() with non-breaking spaces turned into spaces. The UiStrings.DGF()
                // value becomes the row's Code and is also the drill number source.
                string code = IncomeStatementHelpers.GetStringValue(row, UiStrings.awV()).Trim();
                if (code.Length == 0) code = IncomeStatementHelpers.GetStringValue(row, UiStrings.DOB()).Replace('\u00A0', ' ').Trim();
                string guideNumber = IncomeStatementHelpers.GetStringValue(row, UiStrings.DGF()).Trim();
                // A missing or negative level becomes 0.
                int level = Math.Max(0, IncomeStatementHelpers.GetIntValue(row, UiStrings.Dfi(), 0));
                var statementRow = new StatementRow(kind, code, level) { Code = guideNumber };
                if (result.Layout == ScheduleDisclosureLayout.Comparison)
                {
                    var curr = IncomeStatementHelpers.GetDecimalValue(row, UiStrings.bpV());
                    // With a resolved previous period, both amounts go through SetComparison.
                    // Otherwise only the current amount is set, and the three other comparison
                    // keys are set to null, leaving those cells empty.
                    if (hasSourcePrevious) statementRow.SetComparison(curr, IncomeStatementHelpers.GetDecimalValue(row, UiStrings.DGm()));
                    else statementRow.Set(UiStrings.ecP(), curr)
                        .Set(UiStrings.ecp(), null).Set(UiStrings.aAK(), null)
                        .Set(UiStrings.DGL(), null);
                }
                else if (result.Layout == ScheduleDisclosureLayout.SingleAmount)
                {
                    statementRow.Set(UiStrings.ecP(), IncomeStatementHelpers.GetDecimalValue(row, UiStrings.bpV()));
                }
                else
                {
                    // In the matrix layouts each column key is read from the table field of the
                    // same name.
                    foreach (var column in result.Columns)
                        statementRow.Set(column.Key, IncomeStatementHelpers.GetDecimalValue(row, column.Key));
                }
                // Only Amount-kind columns feed the values that choose the number format; percent
                // and integer cells are left out.
                foreach (var column in result.Columns)
                    if (column.Kind == ReportColumnKind.Amount)
                    {
                        var amount = statementRow.Amount(column.Key);
                        if (amount.HasValue) sourceValues.Add(amount.Value);
                    }
                // A drill is attached only to rows that are not totals, not of type
                // UiStrings.Dff() or UiStrings.DTX(), and whose guide number parses through
                // TryParseFiscalYearId; the parsed number goes into the drill.
                if (drillable && !rowIsTotal && rowType != UiStrings.Dff() && rowType != UiStrings.DTX() &&
                    ReportHelpers.TryParseFiscalYearId(guideNumber, out int rowNumber))
                {
                    statementRow.Drill = RootDisclosureDrill.FromQuery(query, result.Comparison, rowNumber, code, definition.IsIncomeStatement);
                }
                result.Rows.Add(statementRow);
            }
            // In the amount layouts a trailing Total row becomes Grand and moves to Pinned. For
            // example, ten rows ending in a total leave nine rows plus one pinned row, which
            // HasData still counts as data.
            if (amountLayout && result.Rows.Count > 0)
            {
                var last = result.Rows[result.Rows.Count - 1];
                if (last.Kind == StatementRowKind.Total)
                {
                    last.Kind = StatementRowKind.Grand;
                    result.Pinned = last;
                    result.Rows.RemoveAt(result.Rows.Count - 1);
                }
            }
            var notes = new List<string>();
            var audit = ReportValidationStatus.None;
            // A manual previous period gives a warning-toned note, with the date when known. An
            // enabled comparison that found no previous data in Comparison layout gives an
            // informational note, with the source caption when present. Otherwise no comparison
            // note is added and the tone stays None.
            if (hasSourcePrevious && result.Comparison.UseManual)
            {
                notes.Add(UiStrings.iZO() +
                    (resolvedPrevious.HasValue
                        ? UiStrings.iyR() + resolvedPrevious.Value.ToString(UiStrings.gv(), Inv)
                        : string.Empty) + UiStrings.El());
                audit = ReportValidationStatus.Warning;
            }
            else if (result.Layout == ScheduleDisclosureLayout.Comparison && !comparison.Disabled &&
                     !result.Comparison.HasComparison)
            {
                notes.Add(UiStrings.iZo() +
                    (string.IsNullOrWhiteSpace(result.Comparison.SourceCaption)
                        ? UiStrings.El() : UiStrings.KC() + result.Comparison.SourceCaption));
            }
            // Supplementary content is requested when no template settings exist, or when either
            // disclosure-note setting is on.
            bool showSupplementary = settings == null || settings.ShowAnalyticalDisclosureNotes || settings.ShowOfficialDisclosureNotes;
            var modeSource = new List<string>();
            // Blocks of kind UiStrings.mm() with text join the notes and the export narrative.
            // Table blocks become supplements, and any other block is dropped.
            foreach (var block in DisclosureSupplementaryBlocks.For(table, showSupplementary))
            {
                if (block.Kind == UiStrings.mm())
                {
                    if (!string.IsNullOrWhiteSpace(block.Text)) { notes.Add(block.Text); modeSource.Add(block.Text); }
                }
                else if (block.IsTable)
                    result.Supplements.Add(BuildBlock(block));
            }
            // The banner note holds the comparison notes and block texts; the export narrative
            // holds only the block texts.
            result.Note = string.Join(Environment.NewLine, notes);
            result.ExportNarrativeNote = string.Join(Environment.NewLine, modeSource);
            result.NoteTone = audit;
            result.Format = ReportAmountFormat.ForValues(sourceValues, null);
            return result;
        }

        /// <summary>
        /// A result whose only row was pinned as the grand total still counts as data.
        /// </summary>
        protected override bool HasData(DisclosureReport result) =>
            result != null && (result.Rows.Count > 0 || result.Pinned != null);

        protected override void ApplyResult(ReportQuery query, DisclosureReport result)
        {
            var display = result.Rows.ToList();
            if (result.Pinned != null) display.Add(result.Pinned);
            // Drill permission is tested once, on the first drill found, including the pinned row.
            // If it is refused, every drill is removed, and the drill column stays hidden.
            var drilled = display.Select(r => r.Drill).FirstOrDefault(d => d != null);
            if (drilled != null && !CanDrill(drilled))
                foreach (var row in display) row.Drill = null;
            _matrix.Grid.CodeHeader = result.CodeCaption;
            _matrix.Grid.CaptionHeader = result.DescriptionCaption;
            _matrix.Grid.ShowDrillColumn = display.Any(r => r.Drill != null);
            _matrix.ShowCodeColumn = result.ShowCode;
            _matrix.AmountFormat = result.Format;
            // The grand-total row is passed separately from the body rows, so it shows as a pinned
            // summary.
            _matrix.SetMatrix(result.Columns, result.Rows,
                result.Pinned != null ? new[] { result.Pinned } : null);
            RenderBlocks(result);
            var chips = query.BuildChips(result.Comparison, true).ToList();
            // The numbering chip appears only for sequential numbering and a positive schedule
            // number. With an override, the label carries both numbers: override 7 on schedule 4
            // shows 7, then 4 between the label texts. Without one it shows just the schedule
            // number.
            if (result.SequentialNumbered && result.Definition != null &&
                result.Definition.ScheduleNumber > 0)
            {
                string label = result.Definition.DisplayScheduleNumberOverride.HasValue
                    ? UiStrings.BzQ() + result.Definition.EffectiveScheduleNumber.ToString(Inv)
                        + UiStrings.iZY() + result.Definition.ScheduleNumber.ToString(Inv) + UiStrings.KB()
                    : UiStrings.iZx() + result.Definition.ScheduleNumber.ToString(Inv);
                chips.Add(new ReportChip(UiStrings.elz(), UiStrings.iZy(), label,
                    ReportChipTone.Info, UiStrings.iZZ()));
            }
            SetChips(chips);
            // The filters get the comparison resolution only for the Comparison layout; null
            // clears it for the other layouts.
            Filters.SetComparisonResolved(result.Layout == ScheduleDisclosureLayout.Comparison
                ? result.Comparison : null);
            Shell.SetValidation(ReportValidationState.Empty);
            // The validation state is reset, and the note banner receives the note only when there
            // is data; otherwise it is styled with no text.
            ReportHelpers.ApplyValidationStyle(_noteBar, _noteGlyph, _noteText,
                HasData(result) ? result.Note : null, result.NoteTone);
            SetDynamicTitle(IncomeStatementHelpers.BuildCaptionWithFilters(result.Title, query));
        }

        /// <summary>
        /// Printing needs a loaded definition and table, or it throws. The Official print template
        /// maps to the official PDF template and any other to the default, and the movement and
        /// matrix layouts print in landscape.
        /// </summary>
        protected override IReportPrintBuilder CreatePrintBuilder() =>
            new DelegateReportPrintBuilder((request, settings) =>
            {
                var result = request.Payload as DisclosureReport;
                if (result?.Definition == null || result.Table == null)
                    throw new InvalidOperationException(MessageTexts.aMy());
                var template = settings.Template == MelroliaPrintTemplate.Official
                    ? DisclosurePrintExportService.DisclosurePdfTemplate.Official
                    : DisclosurePrintExportService.DisclosurePdfTemplate.Default;
                bool landscape = result.Layout == ScheduleDisclosureLayout.AssetMovement ||
                                 result.Layout == ScheduleDisclosureLayout.Matrix;
                return new DisclosurePrintExportService().CreateReport(
                    result.Definition, result.Table, result.AsOf, result.PreviousAsOf, template, landscape);
            }, null);

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // The base request is adjusted only when both it and a loaded result exist. The report
            // key comes from the definition, with a fallback. Official is the default template,
            // and more than four columns prefer landscape.
            var request = base.BuildOutputRequest(action);
            var result = LoadedResult;
            if (request != null && result != null)
            {
                request.ReportKey = DisclosurePrintExportService.GetDefinitionReportCode(result.Definition) ?? UiStrings.ahh();
                request.DefaultTemplate = MelroliaPrintTemplate.Official;
                request.PreferLandscape = request.Columns.Count > 4;
                // Supplementary tables become extra sections; free-text notes go to
                // their own section.
                var sections = result.Supplements.Select(ToOutputSection).ToList();
                if (!string.IsNullOrWhiteSpace(result.ExportNarrativeNote))
                    sections.Add(new ReportOutputSection
                    {
                        Title = UiStrings.dOL(),
                        NarrativeText = result.ExportNarrativeNote
                    });
                request.ExtraSections = sections;
            }
            return request;
        }

        /// <summary>
        /// A supplement's pinned total becomes its only summary row; without one the summary list
        /// is empty, not null.
        /// </summary>
        private static ReportOutputSection ToOutputSection(DisclosureSupplement block) =>
            new ReportOutputSection
            {
                Title = block.Title, CodeCaption = block.GuideCaption,
                CaptionCaption = block.DescriptionCaption, ShowCode = block.ShowCode,
                Columns = block.Columns, Rows = block.Rows,
                SummaryRows = block.Pinned == null ? new List<StatementRow>() : new List<StatementRow> { block.Pinned },
                AmountFormat = block.Format, FootNote = block.FootNote
            };

        private static DisclosureSupplement BuildBlock(DisclosureSupplementaryBlock block)
        {
            // The code column is shown only when at least one block row has a guide number.
            var modeBlock = new DisclosureSupplement
            {
                Title = block.Title ?? string.Empty,
                GuideCaption = block.GuideCaption, DescriptionCaption = block.DescriptionCaption,
                ShowCode = block.Rows.Any(r => !string.IsNullOrWhiteSpace(r.GuideNo)),
                FootNote = block.FootNote ?? string.Empty
            };
            foreach (var column in block.Columns)
            {
                // Every block column is treated as an amount, 150 wide with a minimum of 96.
                var resultColumn = ReportColumnDefinition.Amount(column.Field, column.Caption, null, 150);
                resultColumn.MinWidth = 96;
                modeBlock.Columns.Add(resultColumn);
            }
            var candidates = new List<decimal>();
            foreach (var source in block.Rows)
            {
                // IsTotal wins over IsBold, so a bold total row is still a Total.
                var row = new StatementRow(source.IsTotal ? StatementRowKind.Total
                    : source.IsBold ? StatementRowKind.Header : StatementRowKind.Row,
                    DisclosureSupplementaryBlocks.RowCaption(source), 0)
                { Code = source.GuideNo };
                for (int c = 0; c < modeBlock.Columns.Count; c++)
                {
                    // An unavailable row gets the same placeholder text in every cell, and none of
                    // its values feed the number format.
                    if (source.IsUnavailable) { row.Set(modeBlock.Columns[c].Key, UiStrings.CsU()); continue; }
                    decimal? value = null;
                    // Missing amounts leave cells null, and extra amounts are ignored: three
                    // columns with two amounts leave the third cell empty.
                    if (c < source.Amounts.Length) value = source.Amounts[c];
                    row.Set(modeBlock.Columns[c].Key, value);
                    if (value.HasValue) candidates.Add(value.Value);
                }
                modeBlock.Rows.Add(row);
            }
            // As in the main table, a trailing total becomes the pinned grand-total row.
            if (modeBlock.Rows.Count > 0)
            {
                var last = modeBlock.Rows[modeBlock.Rows.Count - 1];
                if (last.Kind == StatementRowKind.Total)
                {
                    last.Kind = StatementRowKind.Grand; modeBlock.Pinned = last;
                    modeBlock.Rows.RemoveAt(modeBlock.Rows.Count - 1);
                }
            }
            modeBlock.Format = ReportAmountFormat.ForValues(candidates, null);
            return modeBlock;
        }

        /// <summary>
        /// Rebuilds the panel from scratch on each call. Each block adds a title, a grid capped at
        /// 280 high and an optional footnote, and the panel is visible only when something was
        /// added.
        /// </summary>
        private void RenderBlocks(DisclosureReport result)
        {
            if (_supplementHost == null) return;
            _supplementHost.Children.Clear();
            foreach (var block in result.Supplements)
            {
                var title = new TextBlock
                {
                    Text = block.Title, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ReportBrushes.Navy, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(14, 10, 14, 4)
                };
                var grid = new MatrixGrid { ShowTotalColumn = false, ShowTotalsRow = false, MaxHeight = 280 };
                grid.Grid.ShowDrillColumn = false;
                grid.Grid.CodeWidth = 100;
                grid.Grid.CaptionMinWidth = 300;
                grid.Grid.CodeHeader = block.GuideCaption;
                grid.Grid.CaptionHeader = block.DescriptionCaption;
                grid.ShowCodeColumn = block.ShowCode;
                grid.AmountFormat = block.Format;
                grid.SetMatrix(block.Columns, block.Rows, block.Pinned != null ? new[] { block.Pinned } : null);
                _supplementHost.Children.Add(title);
                _supplementHost.Children.Add(grid);
                if (!string.IsNullOrWhiteSpace(block.FootNote))
                    _supplementHost.Children.Add(new TextBlock
                    {
                        Text = block.FootNote, FontSize = 11.5, Foreground = ReportBrushes.Muted,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 4, 14, 6)
                    });
            }
            _supplementHost.Visibility = _supplementHost.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Relies on ApplyResult having cleared drills the user may not open, and on the drill
        /// column being shown only when a drill exists.
        /// </summary>
        private void Matrix_DrillRequested(StatementRow row) => OpenDrill(row.Drill);

        private static bool IsFixedField(DisclosureColumnDefinition column, string name) =>
            column != null && string.Equals(column.FieldName, name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Code, caption and the UiStrings.Dfh() field, plus all text and date columns, are kept
        /// out of the numeric matrix columns.
        /// </summary>
        private static bool IsFixedNoteColumn(DisclosureColumnDefinition column) =>
            IsFixedField(column, UiStrings.DGF()) || IsFixedField(column, UiStrings.awV()) || IsFixedField(column, UiStrings.DOB()) ||
            IsFixedField(column, UiStrings.Dfh()) ||
            column.DataType == DisclosureColumnDataType.Text || column.DataType == DisclosureColumnDataType.Date;

        /// <summary>Header text for a schedule amount column: the DataTable's resolved label, falling back to the definition caption and finally the field name.</summary>
        private static string ScheduleAmountCaption(DataTable table, DisclosureColumnDefinition column)
        {
            // An empty extended value falls through; a blank definition caption also falls through
            // to the field name.
            string caption = IncomeStatementHelpers.GetExtendedString(table, UiStrings.DOE() + column.FieldName);
            if (caption.Length > 0) return caption;
            if (!string.IsNullOrWhiteSpace(column.Caption)) return column.Caption;
            return column.FieldName;
        }

        /// <summary>
        /// Used as the row test for PrepareTableForPrint. It is true when the row is not flagged as
        /// total and its normalized type is none of UiStrings.Dff(), UiStrings.DTX(),
        /// UiStrings.CUc() or UiStrings.DGP().
        /// </summary>
        private static bool IsDisplayBalance(DataRow row)
        {
            string rowType = IncomeStatementHelpers.GetStringValue(row, UiStrings.DFk()).Trim().ToUpperInvariant();
            return !IsTrue(row, UiStrings.DGn()) && rowType != UiStrings.Dff() && rowType != UiStrings.DTX() && rowType != UiStrings.CUc() && rowType != UiStrings.DGP();
        }

        private static bool IsTrue(DataRow row, string column)
        {
            // A missing row, table or column reads as false rather than throwing.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column)) return false;
            object value = row[column];
            if (value is bool b) return b;
            // A non-bool value is true only when ReportAmountFormat.ToDecimal yields a non-zero
            // number: 1 is true, 0 is false, and a value it cannot convert is false.
            var number = ReportAmountFormat.ToDecimal(value);
            return number.HasValue && number.Value != 0M;
        }
    }
}
