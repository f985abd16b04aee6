/*
 * Builds the balance-sheet report surface and runs it from filter choices to grid, print and
 * validation. ConfigureFilters sets up the filter bar, and OnFiltersReady captures the fiscal
 * years that LoadData later uses to resolve the comparison period. LoadData reads the knobs from
 * the ReportQuery and fetches one comparison DataTable. It changes that table in place (interim
 * profit, validation, display columns, disclosure numbering) and turns each DataRow into a typed
 * StatementRow with amounts and a drill target. ApplyResult then pushes the finished
 * StatementReport into the grid, notice strip, reconciliation strip, chips and shell band. The
 * same StatementReport keeps the changed table and captions so the print builder can render
 * without querying again.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using Localization2;
using Messages;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace SalesStatements
{
    /// <summary>
    /// Balance sheet on <see cref="ReportSurfaceBase{TResult}"/>.
    /// Surface modes: summary layout, zero hiding, third-column display,
    /// Full/Interim.
    /// </summary>
    internal sealed class BalanceSheetReport :
        ReportSurfaceBase<StatementReport>
    {
        internal const string LegacyKey = "RptBalanceSheetComparison";

        private const string KeyHideZero = "hideZero";
        private const string KeyThirdCol = "thirdCol";
        private const string KeyLayoutMode = "layoutMode";
        private const string GrandTotalLine = "مجموع الالتزامات وحقوق الملكية";
        /// <summary>
        /// No-break space handed to ApplyDisplayColumns together with DisplayIndentPerLevel, so the
        /// indent it builds for each depth level uses this character and count.
        /// </summary>
        private const char DisplayIndentChar = '\u00A0';
        private const int DisplayIndentPerLevel = 4;

        /// <summary>
        /// Invariant culture keeps row keys and subtitle date text the same whatever the user's
        /// regional settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Fixed at construction; it picks the interim title and enables the interim-profit step in
        /// LoadData. It is also passed negated to the comparison service.
        /// </summary>
        private readonly bool _interim;

        private StatementGrid _grid;
        private ValidationNotice _note;
        private ReconciliationStrip _reconciliation;
        /// <summary>
        /// Starts as an empty list so ResolveComparison gets a non-null list even if a load runs
        /// before OnFiltersReady replaces it.
        /// </summary>
        private IReadOnlyList<ReportFiscalYear> _years =
            new List<ReportFiscalYear>();

        /// <summary>
        /// The base title is built with summary layout off; ApplyResult and BuildOutputRequest
        /// recompute it from the loaded layout.
        /// </summary>
        public BalanceSheetReport(
            MelroliaReportHost host,
            ReportPermissions permissions,
            bool interim)
            : base(host, permissions, UiStrings.aHz(),
                   BalanceSheetStatementReportBuilder.StatementTitleFor(
                       interim, false))
        {
            _interim = interim;
        }

        protected override string NoDataTitle => UiStrings.iYA();

        protected override string NoDataHint => UiStrings.iyC();

        protected override string LoadFailedMessage => UiStrings.iyc();

        // The balance sheet is just a statement equation: a broken one means
        // the data is wrong. Block the official stamp then — warn-only would
        // certify a sheet that doesn't balance.
        protected override ReportOfficialGate OfficialGate =>
            ReportOfficialGate.BlockOnDanger;

        // Shows the financial package template button.
        protected override bool ShowFinancialTemplateButton => true;

        /// <summary>
        /// Registers fiscal year, as-of date, comparison, cost center, a layout choice, a
        /// third-column choice and the hide-zero toggle. Every later change to them goes through
        /// ReloadIfLoaded.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // Default the layout choice from the saved package template so the
            // first render matches it; the segmented control stays user-overridable.
            var savedLayout = false;
            // A failing template load must not break filter setup, so any exception falls back to
            // the detailed layout.
            try
            {
                savedLayout = FinancialPackageTemplateSettings.Load()
                    ?.BalanceSheetSummaryLayout ?? false;
            }
            catch
            {
                savedLayout = false;
            }

            // The layout default is DKv when the saved template asks for summary, which is the
            // value LoadData treats as summary. The third-column default dOw maps to None in
            // LoadData, and the toggle defaults to on, matching the hideZero default read there.
            bar.UseFiscalYear(UiStrings.DHk())
                .UseDateRange(ReportDateMode.AsOf, UiStrings.dcI())
                .UseComparison(UiStrings.DHc())
                .UseCostCenter(UiStrings.Bgn())
                .AddChoice(UiStrings.iVX(), UiStrings.iYW(),
                    new[]
                    {
                        new KeyValuePair<string, string>(
                            UiStrings.DKW(), UiStrings.iYw()),
                        new KeyValuePair<string, string>(
                            UiStrings.DKv(), UiStrings.iyD())
                    },
                    savedLayout ? UiStrings.DKv() : UiStrings.DKW(),
                    UiStrings.iyd(),
                    true)
                .AddChoice(UiStrings.iyE(), UiStrings.iye(),
                    new[]
                    {
                        new KeyValuePair<string, string>(
                            UiStrings.dOw(), UiStrings.gzZ()),
                        new KeyValuePair<string, string>(
                            UiStrings.Eiz(), UiStrings.hpJ()),
                        new KeyValuePair<string, string>(
                            UiStrings.GJw(), UiStrings.egh())
                    },
                    UiStrings.dOw(),
                    UiStrings.iyF(),
                    true)
                .AddToggle(UiStrings.iYD(), UiStrings.dcY(),
                    true, UiStrings.iyf());

            // Lets the cost-center filter offer including child cost centers in the scope.
            bar.CostCenter.AllowIncludeChildren = true;
            bar.FiscalYearChanged += OnFiscalYearChanged;
            bar.CostCenter.Changed += ReloadIfLoaded;

            // ChoiceControl can return null, so each handler is attached only when the control
            // exists.
            var layoutChoice = bar.ChoiceControl(UiStrings.iVX());
            if (layoutChoice != null)
                layoutChoice.Changed += ReloadIfLoaded;
            var classifiedChoice = bar.ChoiceControl(UiStrings.iyE());
            if (classifiedChoice != null)
                classifiedChoice.Changed += ReloadIfLoaded;

            // Wire Unchecked too, so turning the toggle off reloads as well.
            var hideZeroToggle = bar.ToggleBox(UiStrings.iYD());
            if (hideZeroToggle != null)
            {
                hideZeroToggle.Checked += OnToggleChanged;
                hideZeroToggle.Unchecked += OnToggleChanged;
            }
        }

        /// <summary>
        /// Runs after the package template is saved; it selects the matching layout option and then
        /// reloads explicitly so the open sheet follows the new template.
        /// </summary>
        protected override void OnTemplateSettingsSaved(
            FinancialPackageTemplateSettings settings)
        {
            // Mirror the saved layout into the segmented control, then reload.
            if (settings == null || Filters == null)
                return;
            var layout = settings.BalanceSheetSummaryLayout
                ? UiStrings.DKv()
                : UiStrings.DKW();
            Filters.SelectChoice(UiStrings.iVX(), layout, false);
            ReloadIfLoaded();
        }

        protected override void OnFiltersReady()
        {
            // Captured here because LoadData passes these years to ResolveComparison to find the
            // previous period.
            _years = Filters.FiscalYears;
            // A just-restored custom range wins over the year defaults.
            if (!Filters.RestoredSavedCustomDates)
                OnFiscalYearChanged();
        }

        /// <summary>
        /// If the picked year ended before today, the as-of date jumps to that year's end as both
        /// start and end of the range. If today lies inside the picked year, the user's current
        /// as-of is kept.
        /// </summary>
        private void OnFiscalYearChanged()
        {
            if (Filters?.FiscalYearPicker?.SelectedYear == null ||
                Filters.DateRange == null)
                return;

            var year = Filters.FiscalYearPicker.SelectedYear;
            // Move the as-of to the year end only when today falls outside the picked year.
            if (DateTime.Today < year.Start || DateTime.Today > year.End)
                Filters.DateRange.SetRange(year.End, year.End);
        }

        /// <summary>
        /// The grid takes the star row and the two notice strips size to their content below it;
        /// PrimaryGrid is set so the base class knows which grid belongs to the surface.
        /// </summary>
        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.DCK(),
                CaptionHeader = UiStrings.Dfz(),
                NoteHeader = UiStrings.dcl(),
                CodeWidth = 124,
                CaptionMinWidth = 340
            };
            _grid.DrillRequested += OnDrillRequested;
            PrimaryGrid = _grid;

            _note = new ValidationNotice();
            _reconciliation = new ReconciliationStrip();

            // Grid over two docked strips: the note, then the reconciliation band.
            var layout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { _grid }
            };
            Grid.SetRow(_note, 1);
            layout.Children.Add(_note);
            Grid.SetRow(_reconciliation, 2);
            layout.Children.Add(_reconciliation);
            return layout;
        }

        /// <summary>
        /// Runs with a cancellation token that is checked after each costly step, so a superseded
        /// load stops before it builds rows.
        /// </summary>
        protected override StatementReport LoadData(
            ReportQuery query, CancellationToken cancellationToken)
        {
            // Query-read knobs.
            var hideZero = query.Toggle(UiStrings.iYD(), true);
            // Summary layout is on only when the choice equals DKv, compared ignoring case; the
            // default DKW or any other value gives the detailed layout.
            var summaryLayout = string.Equals(
                query.Choice(UiStrings.iVX(), UiStrings.DKW()),
                UiStrings.DKv(), StringComparison.OrdinalIgnoreCase);

            var thirdColChoice = query.Choice(UiStrings.iyE(), UiStrings.dOw());
            // Eiz selects OpeningPrevious and GJw selects Budget; any other value, including the
            // default dOw, gives None.
            var thirdColMode = string.Equals(
                thirdColChoice,
                UiStrings.Eiz(), StringComparison.OrdinalIgnoreCase)
                ? BalanceSheetThirdColumnMode.OpeningPrevious
                : string.Equals(
                    thirdColChoice,
                    UiStrings.GJw(), StringComparison.OrdinalIgnoreCase)
                    ? BalanceSheetThirdColumnMode.Budget
                    : BalanceSheetThirdColumnMode.None;

            var result = new StatementReport
            {
                Interim = _interim,
                SummaryLayout = summaryLayout
            };

            // Every database call (comparison, reconciliation, disclosure numbering) must stay
            // inside this block, because the connection is disposed at its end.
            using (var db = new DatabaseAccess())
            {
                // Fresh comparison context every load.
                var context = IncomeStatementHelpers.ResolveComparison(query, _years, db);
                cancellationToken.ThrowIfCancellationRequested();
                var previousAsOf = context.PreviousYear?.End;

                // The comparison service is built on the Closing head kind.
                var service = new BalanceSheetComparisonService(db, DaqiqRegHeadKinds.Closing);
                // A missing previous year is sent as id 0. The last three flags carry not-interim,
                // comparison-enabled and detailed-layout. A null result becomes an empty table so
                // the later Rows.Count checks work.
                var table = service.GetFinancialPositionTemplateComparison(
                    query.FiscalYearId,
                    context.PreviousFiscalYearId ?? 0,
                    query.AsOf,
                    previousAsOf,
                    query.CostCenterId,
                    hideZero,
                    !_interim,
                    !context.Disabled,
                    thirdColMode,
                    !summaryLayout)
                    ?? new DataTable();
                cancellationToken.ThrowIfCancellationRequested();

                // Interim: apply the income statement's profit to the table.
                var interimApplied = false;
                // Interim profit is applied only to a non-empty interim table; its success flag
                // drives both validation and the interim chip.
                if (_interim && table.Rows.Count > 0)
                {
                    result.InterimApplied =
                        MelroliaInterimBalanceSheet.ApplyWithIncomeStatementProfit(
                            table, query.FiscalYearId, query.AsOf,
                            query.CostCenterId);
                    cancellationToken.ThrowIfCancellationRequested();
                    interimApplied = result.InterimApplied;
                }

                // With comparison disabled, the table is prepared for print using the current and
                // previous amount columns, the hide-zero setting and IsFlowClassificationRow. The
                // flag is then forced on so the validation below also runs on this table.
                if (context.Disabled)
                {
                    IncomeStatementHelpers.PrepareTableForPrint(table, UiStrings.CtT(), UiStrings.Dft(), hideZero,
                        IsFlowClassificationRow);
                    interimApplied = true;
                }

                // Position validation runs only when interim profit was applied or comparison is
                // disabled; otherwise the table goes on unvalidated here.
                if (interimApplied)
                    new FinancialStatementValidationService()
                        .ApplyFinancialPositionValidation(table);

                // Display columns need the section, caption and depth columns together; if any is
                // missing, the table is left as it is.
                if (table.Columns.Contains(UiStrings.DFk()) &&
                    table.Columns.Contains(UiStrings.bpU()) &&
                    table.Columns.Contains(UiStrings.Dfi()))
                {
                    BalanceSheetStatementReportBuilder.ApplyDisplayColumns(
                        table, DisplayIndentChar, DisplayIndentPerLevel);
                }

                // Reconciliation runs only when there are rows; otherwise Reconciliation stays
                // null and ApplyResult hides the strip.
                if (table.Rows.Count > 0)
                {
                    result.Reconciliation =
                        new FinancialStatementsCrossCheckService(db)
                            .ReconcileStatement(
                                FinancialStatementKind.BalanceSheet, table,
                                new ReconciliationScope
                                {
                                    FiscalYearId = query.FiscalYearId,
                                    AsOf = query.AsOf,
                                    CostCenterId = query.CostCenterId
                                },
                                cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // When comparison is disabled, the previous year id goes in as null, so numbering
                // considers only the current period.
                var disclosureMap =
                    DisclosureNumberingService.ResolveForContextIfSequential(
                        FinancialPackageTemplateSettings.Load(),
                        query.FiscalYearId,
                        context.Disabled ? null : context.PreviousFiscalYearId,
                        query.AsOf,
                        previousAsOf,
                        query.CostCenterId,
                        hideZero,
                        cancellationToken);

                // Only a sequential map rewrites the table's note references; the flag later adds
                // the sequential chip.
                if (disclosureMap.IsSequential)
                {
                    disclosureMap.ApplyToStatementTableInPlace(table);
                    result.SequentialDisclosures = true;
                }

                // The fully changed table is kept so the print builder renders exactly what the
                // grid shows.
                result.PrintTable = table;
                result.Comparison = IncomeStatementHelpers.ResolveComparisonResolution(table, query, context);

                // Overall statement status for the shell band.
                result.Validation =
                    ReportValidationState.FromDataTable(table);

                result.BalanceNote = BalanceSheetStatementReportBuilder
                    .BuildBalanceNoteText(table);

                result.InterimMismatchNote = IncomeStatementHelpers.GetExtendedString(table, UiStrings.DSY());

                var resolvedPreviousAsOf = IncomeStatementHelpers.GetExtendedDate(table, UiStrings.DGu());
                var openingPreviousAsOf = IncomeStatementHelpers.GetExtendedDate(table, UiStrings.Dfu());
                // The opening third column appears only when comparison is enabled, the table
                // flags it as extended, and the opening amount column exists; all three must hold.
                var extended = !context.Disabled &&
                    BalanceSheetStatementReportBuilder.GetExtendedBool(
                        table, UiStrings.Dfr()) &&
                    table.Columns.Contains(UiStrings.DfU());

                result.CurrentCaption = MelroliaFormats.FormatDate(query.AsOf);
                // Disabled comparison shows a fixed caption. Otherwise the previous date comes
                // from the table, or falls back to one year before the as-of via AddYears(-1),
                // which turns 29 February into 28 February.
                result.PreviousCaption = context.Disabled
                    ? UiStrings.dRW()
                    : MelroliaFormats.FormatDate(
                        resolvedPreviousAsOf ??
                        query.AsOf.AddYears(-1));
                result.HasThirdColumn = extended;
                result.OpeningPreviousCaption = extended &&
                        openingPreviousAsOf.HasValue
                    ? MelroliaFormats.FormatDate(openingPreviousAsOf.Value)
                    : string.Empty;

                result.SubTitle = BuildSubTitle(
                    query, context, resolvedPreviousAsOf,
                    extended ? openingPreviousAsOf : null);

                result.Columns = IncomeStatementHelpers.BuildColumns(
                    query, result.Comparison, result.CurrentCaption,
                    result.PreviousCaption);

                // The opening column needs a non-blank caption, so an extended table without an
                // opening date gets no extra column.
                if (extended &&
                    !string.IsNullOrWhiteSpace(result.OpeningPreviousCaption))
                {
                    var opening = ReportColumnDefinition.Amount(
                        UiStrings.iyG(),
                        result.OpeningPreviousCaption,
                        UiStrings.iyg(), 140);
                    opening.MinWidth = 112;
                    opening.Tooltip = IncomeStatementHelpers.GetExtendedString(table, UiStrings.dIp());

                    // Insert the opening column right after the previous-year column.
                    var previousIndex = result.Columns.FindIndex(
                        c => c.Key == UiStrings.ecp());
                    if (previousIndex >= 0)
                        result.Columns.Insert(previousIndex + 1, opening);
                    else
                        result.Columns.Add(opening);
                }

                // Collects every displayed amount so the number format is sized to the full set;
                // itemIndex gives each row a unique key in table order.
                var values = new List<decimal>();
                var itemIndex = 0;

                foreach (DataRow row in table.Rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The section code is trimmed and upper-cased, so matching against the
                    // UiStrings codes ignores stray spaces and letter case in the data.
                    var sec = IncomeStatementHelpers.GetStringValue(
                        row, UiStrings.DFk()).Trim().ToUpperInvariant();
                    var caption = IncomeStatementHelpers.GetStringValue(row, UiStrings.bpU()).Trim();
                    var code = IncomeStatementHelpers.GetStringValue(row, UiStrings.DGF()).Trim();
                    // Negative or missing depth is clamped to 0, so indentation never goes below
                    // the top level.
                    var depth = Math.Max(0, IncomeStatementHelpers.GetIntValue(
                        row, UiStrings.Dfi(), 0));

                    StatementRowKind kind;
                    var displayCaption = caption;

                    // Known section codes map to structural kinds. Deduct and Net captions get a
                    // prefix through EnsurePrefix, so a caption that already carries it is not
                    // prefixed twice. Meta rows become Column only for two specific captions, and
                    // any unknown code is an Item.
                    if (sec == UiStrings.DfF())
                    {
                        kind = StatementRowKind.Section;
                    }
                    else if (sec == UiStrings.Dff())
                    {
                        kind = StatementRowKind.Header;
                    }
                    else if (sec == UiStrings.Dfg())
                    {
                        kind = StatementRowKind.Deduct;
                        displayCaption = ReportMath.EnsurePrefix(caption, UiStrings.dPW());
                    }
                    else if (sec == UiStrings.CUd())
                    {
                        kind = StatementRowKind.Net;
                        displayCaption = ReportMath.EnsurePrefix(caption, UiStrings.cLx());
                    }
                    else if (sec == UiStrings.CUc())
                    {
                        kind = StatementRowKind.Total;
                    }
                    else if (sec == UiStrings.DfG())
                    {
                        kind = StatementRowKind.Grand;
                    }
                    else if (sec == UiStrings.DSv())
                    {
                        kind = (caption == UiStrings.DSV() ||
                                caption == UiStrings.DSu())
                            ? StatementRowKind.Column
                            : StatementRowKind.Meta;
                    }
                    else
                    {
                        kind = StatementRowKind.Item;
                    }

                    // The row keeps its source DataRow in Tag; keys are the prefix plus the
                    // running index, for example the third row gets index 2.
                    var grid = new StatementRow(
                        kind, displayCaption, depth)
                    {
                        Key = UiStrings.cjH() + itemIndex++.ToString(Inv),
                        Code = code,
                        NoteRef = IncomeStatementHelpers.GetStringValue(row, UiStrings.DGJ()).Trim(),
                        Tag = row
                    };

                    // Copies the current, previous and two further amount columns into the row
                    // under the grid's column keys.
                    grid.Set(UiStrings.ecP(), IncomeStatementHelpers.GetDecimalValue(row, UiStrings.CtT()))
                        .Set(UiStrings.ecp(),
                            IncomeStatementHelpers.GetDecimalValue(row, UiStrings.Dft()))
                        .Set(UiStrings.aAK(),
                            IncomeStatementHelpers.GetDecimalValue(row, UiStrings.DGk()))
                        .Set(UiStrings.DGL(),
                            IncomeStatementHelpers.GetDecimalValue(row, UiStrings.DGL()));

                    // The opening amount is read only for extended tables and joins the format
                    // values only when present.
                    if (extended)
                    {
                        var opening = IncomeStatementHelpers.GetDecimalValue(
                            row, UiStrings.DfU());
                        grid.Set(UiStrings.iyG(), opening);
                        if (opening.HasValue)
                            values.Add(opening.Value);
                    }

                    // Structural rows (totals, grand total, headers, sections,
                    // net) get no account drill.
                    var drillable = sec != UiStrings.CUc() && sec != UiStrings.DfG() &&
                        sec != UiStrings.Dff() && sec != UiStrings.DfF() &&
                        sec != UiStrings.CUd();

                    // A disclosure drill code, derived from the row's integer column and its
                    // section, takes precedence over an account drill. If the catalog has no
                    // definition for that code, the row gets no drill at all.
                    var sequentialCode = UasStatementMap.BalanceSheet
                        .DisclosureDrillCode(
                            IncomeStatementHelpers.GetIntValue(row, UiStrings.DSf(), 0), sec);

                    if (sequentialCode != null)
                    {
                        var definition = DisclosureCatalogHelper
                            .GetByCode(sequentialCode);
                        if (definition != null)
                        {
                            // The disclosure map supplies the display name, so sequential
                            // numbering also shows in the drill title.
                            var finish = disclosureMap.ApplyToDefinition(
                                definition);

                            grid.Drill = ScheduleDisclosureDrill.FromQuery(
                                query, result.Comparison, sequentialCode,
                                finish.DisplayName);
                        }
                    }
                    else if (drillable && IncomeStatementHelpers.TryParsePositiveInt(
                        code, out var accountId))
                    {
                        grid.Drill = RootDisclosureDrill.FromQuery(
                            query,
                            result.Comparison,
                            accountId,
                            caption,
                            false);
                    }

                    // Adds this row's amounts to the values used for the shared number format.
                    IncomeStatementHelpers.CollectAmounts(values, grid);
                    result.Rows.Add(grid);
                }

                // Grand total pinned so it stays visible whatever the scroll position.
                if (result.Rows.Count > 0)
                {
                    // Only the final row is pinned, and only when it is a Grand row whose caption
                    // matches DPW exactly (ordinal). It is removed from Rows so it is not shown
                    // twice, and HasData still counts it.
                    var last = result.Rows[result.Rows.Count - 1];
                    if (last.Kind == StatementRowKind.Grand &&
                        string.Equals(
                            last.Caption, UiStrings.DPW(),
                            StringComparison.Ordinal))
                    {
                        result.Pinned = last;
                        result.Rows.RemoveAt(result.Rows.Count - 1);
                    }
                }

                // The note column is needed if any body row or the pinned row has a note
                // reference.
                result.HasNotes = EnumerateRows(result).Any(
                    r => !string.IsNullOrWhiteSpace(r.NoteRef));
                result.Format = ReportAmountFormat.ForValues(values, null);
            }

            return result;
        }

        /// <summary>
        /// A report whose only row is the pinned grand total still counts as data.
        /// </summary>
        protected override bool HasData(StatementReport result)
        {
            return result != null &&
                   (result.Rows.Count > 0 || result.Pinned != null);
        }

        protected override void ApplyResult(ReportQuery query, StatementReport result)
        {
            // CanDrill is called once per drill kind and then cached. Unavailable drills are
            // cleared before the drill-column visibility is computed, so the column is shown only
            // when at least one drill can really open.
            var body = EnumerateRows(result).ToList();
            var capabilityCache = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var row in body)
            {
                if (row.Drill == null)
                    continue;
                bool drillAvailable;
                if (!capabilityCache.TryGetValue(
                    row.Drill.Kind, out drillAvailable))
                {
                    drillAvailable =
                        ReportSurfaceBase<StatementReport>.CanDrill(row.Drill);
                    capabilityCache[row.Drill.Kind] = drillAvailable;
                }
                if (!drillAvailable)
                    row.Drill = null;
            }

            // Format and column visibility are set before SetColumns and SetRows so the first
            // render uses them.
            _grid.AmountFormat = result.Format;
            _grid.ShowNoteColumn = result.HasNotes;
            _grid.ShowDrillColumn = body.Any(
                r => r.Drill != null);
            _grid.SetColumns(result.Columns);
            _grid.SetRows(
                result.Rows,
                result.Pinned != null
                    ? new[] { result.Pinned }
                    : null);

            var hasData = HasData(result);

            // Notes and reconciliation show only when there is data.
            _note.SetMessages(hasData
                ? new[] { result.BalanceNote, result.InterimMismatchNote }
                : null);
            _reconciliation.SetReport(
                hasData ? result.Reconciliation : null);

            // Starts from the standard filter chips for the resolved comparison and then appends
            // the mode chips below.
            var chips = query.BuildChips(result.Comparison, true).ToList();
            if (result.HasThirdColumn &&
                !string.IsNullOrWhiteSpace(
                    result.OpeningPreviousCaption))
            {
                chips.Add(new ReportChip(
                    UiStrings.ecU(),
                    UiStrings.iyH(),
                    result.OpeningPreviousCaption,
                    ReportChipTone.Info, UiStrings.iyh()));
            }

            // Mode chips keep the interim, summary and sequential states visible.
            if (_interim)
            {
                // The interim chip text shows whether the income-statement profit was actually
                // applied to the table.
                var montage = result.InterimApplied;
                chips.Add(new ReportChip(
                    UiStrings.elz(),
                    string.Empty,
                    montage
                        ? UiStrings.iyi()
                        : UiStrings.iyI(),
                    ReportChipTone.Info,
                    UiStrings.iyJ()));
            }

            if (result.SummaryLayout)
            {
                chips.Add(new ReportChip(
                    UiStrings.elz(),
                    UiStrings.iYZ(),
                    UiStrings.iyj(),
                    ReportChipTone.Info,
                    UiStrings.iyK()));
            }

            if (result.SequentialDisclosures)
            {
                chips.Add(new ReportChip(
                    UiStrings.elz(), UiStrings.iya(),
                    UiStrings.iyB(), ReportChipTone.Info,
                    UiStrings.iyb()));
            }

            SetChips(chips);
            // The filter bar is told which comparison was really resolved, which can differ from
            // what the user picked.
            Filters.SetComparisonResolved(result.Comparison);
            // With no data the shell band is reset to Empty, so an earlier run's status never
            // lingers.
            Shell.SetValidation(hasData
                ? result.Validation
                : ReportValidationState.Empty);
            // The title is rebuilt from the loaded layout and current filters, replacing the
            // non-summary title set in the constructor.
            SetDynamicTitle(IncomeStatementHelpers.BuildCaptionWithFilters(
                BalanceSheetStatementReportBuilder.StatementTitleFor(
                    _interim, result.SummaryLayout),
                query));
        }

        /// <summary>
        /// Printing uses the stored payload rather than querying again and throws when there is no
        /// loaded payload, table or query. The opening caption is passed only when the third column
        /// is present.
        /// </summary>
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(
                (request, settings) =>
                {
                    var payload = request.Payload as StatementReport;
                    var query = request.Query;

                    if (payload == null || payload.PrintTable == null ||
                        query == null)
                    {
                        throw new InvalidOperationException(
                            MessageTexts.aMr());
                    }

                    return BalanceSheetStatementReportBuilder.Build(
                        payload.PrintTable,
                        new BalanceSheetPrintRequest(
                            ReportTemplates.ToStatement(settings.Template),
                            payload.Interim,
                            query.AsOf,
                            payload.SubTitle,
                            payload.CurrentCaption,
                            payload.PreviousCaption,
                            StatementPrintRequest.CurrentCompanyName,
                            payload.HasThirdColumn
                                ? payload.OpeningPreviousCaption
                                : null,
                            payload.SummaryLayout));
                },
                null);
        }

        // Statements print landscape with the official template by default.
        protected override ReportOutputRequest BuildOutputRequest(
            ReportOutputAction action)
        {
            // The title follows the loaded layout; before any load, LoadedResult is null and the
            // detailed title is used.
            var output = base.BuildOutputRequest(action);
            if (output != null)
            {
                output.DefaultTemplate = MelroliaPrintTemplate.Official;
                output.PreferLandscape = true;
                output.Title = BalanceSheetStatementReportBuilder
                    .StatementTitleFor(
                        _interim,
                        LoadedResult != null && LoadedResult.SummaryLayout);
            }
            return output;
        }

        // ------------------------------------------------------------------
        // Subtitle and row helpers
        // ------------------------------------------------------------------

        private static string BuildSubTitle(
            ReportQuery query,
            ComparisonSpec context,
            DateTime? previousAsOf,
            DateTime? openingAsOf = null)
        {
            // Built as as-of date, optional fiscal year name, cost-center part, then an optional
            // previous-period part. Dates are formatted with the invariant culture.
            var subTitle = UiStrings.DGE() +
                query.AsOf.ToString(UiStrings.gv(), Inv);
            var fiscalYearName = query.FiscalYear != null
                ? query.FiscalYear.Name
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(fiscalYearName))
                subTitle += UiStrings.PayTypeSeparator() + fiscalYearName;

            // A positive cost-center id adds its name; otherwise a fixed all-centers style text
            // (DHt) is appended.
            subTitle += query.CostCenterId > 0
                ? UiStrings.DHT() + query.CostCenterName
                : UiStrings.DHt();

            // A previous date read from the table wins. The opening date is added only inside that
            // part, and the context's previous year end is used only when the table gave none and
            // comparison is enabled.
            if (previousAsOf.HasValue)
            {
                subTitle += UiStrings.DHU() +
                    previousAsOf.Value.ToString(UiStrings.gv(), Inv);

                if (openingAsOf.HasValue)
                {
                    subTitle += UiStrings.iyk() +
                        openingAsOf.Value.ToString(UiStrings.gv(), Inv);
                }

                subTitle += UiStrings.EU();
            }
            else if (context != null && !context.Disabled &&
                     context.PreviousYear != null)
            {
                subTitle += UiStrings.DHU() +
                    context.PreviousYear.End.ToString(
                        UiStrings.gv(), Inv) + UiStrings.EU();
            }

            return subTitle;
        }

        /// <summary>
        /// Predicate for PrepareTableForPrint: it is true for every row except section and header
        /// rows, after the same trim and upper-casing used in LoadData.
        /// </summary>
        private static bool IsFlowClassificationRow(DataRow row)
        {
            var sec = IncomeStatementHelpers.GetStringValue(
                row, UiStrings.DFk())
                .Trim().ToUpperInvariant();

            return sec != UiStrings.DfF() && sec != UiStrings.Dff();
        }

        /// <summary>
        /// Yields body rows in order and then the pinned grand total, so callers see every
        /// displayed row exactly once.
        /// </summary>
        private static IEnumerable<StatementRow> EnumerateRows(StatementReport result)
        {
            foreach (var row in result.Rows)
                yield return row;

            if (result.Pinned != null)
                yield return result.Pinned;
        }

        /// <summary>
        /// Forwards the drill stored on the row, which ApplyResult may already have cleared for
        /// kinds the host cannot open.
        /// </summary>
        private void OnDrillRequested(StatementRow row)
        {
            OpenDrill(row.Drill);
        }

        // ------------------------------------------------------------------
        // Filter events
        // ------------------------------------------------------------------
        private void OnToggleChanged(object sender, RoutedEventArgs e)
        {
            ReloadIfLoaded();
        }
    }
}
