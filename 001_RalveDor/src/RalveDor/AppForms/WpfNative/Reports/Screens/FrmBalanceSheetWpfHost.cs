/*
 * Two WPF hosts and one income statement surface are defined here. The balance sheet hosts differ
 * only in title and in the boolean they pass to BalanceSheetReport. IncomeStatementSurface sets up
 * its filter bar and builds a grid with a note strip and a reconciliation strip. LoadData fetches
 * a comparison table through one DatabaseAccess, reconciles it, applies disclosure numbering, and
 * maps each DataRow into a StatementRow with a kind, indent and drill. ApplyResult removes drills
 * the user may not open and pushes rows, chips, validation and the note into the controls that
 * BuildContent created, so BuildContent must run before any result is applied. The print builder
 * renders the loaded table through IncomeStatementReportBuilder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Builders;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.WpfNative.Reports.Screens
{
    /// <summary>
    /// Host for the balance sheet that passes false as the third BalanceSheetReport argument; it
    /// uses the same permission key as the interim host below.
    /// </summary>
    public sealed class FrmBalanceSheetWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return UiStrings.aHz(); } }
        protected override string TitleText { get { return UiStrings.dDa(); } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new SalesStatements.BalanceSheetReport(this, permissions, false);
        }
    }

    /// <summary>
    /// Interim counterpart of the host above: same permission key and surface type, a different
    /// title, and true as the third surface argument.
    /// </summary>
    public sealed class FrmBalanceSheetInterimWpfHost : MelroliaReportHost
    {
        protected override string LegacyPermissionKey { get { return UiStrings.aHz(); } }
        protected override string TitleText { get { return UiStrings.dcJ(); } }

        protected override IReportSurface CreateReportSurface(ReportPermissions permissions)
        {
            return new SalesStatements.BalanceSheetReport(this, permissions, true);
        }
    }
}

namespace SalesStatements
{
    /// <summary>
    /// Income statement surface whose comprehensive flag sets the title, the default layout choice
    /// and the fallback print title. The layout choice in the filter bar can override that flag for
    /// a single load.
    /// </summary>
    internal sealed class IncomeStatementSurface : ReportSurfaceBase<StatementPrintModel>
    {
        internal const string LegacyKey = "RptComprehensiveIncomeComparison";

        /// <summary>
        /// Passed to IncomeStatementComparisonService as the register head kind for every query
        /// this surface runs.
        /// </summary>
        private const int ClosingRegHeadType = DaqiqRegHeadKinds.Closing;

        /// <summary>
        /// Used for every date caption and for the fallback row keys, so the output does not change
        /// with the user's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        private readonly bool _comprehensive;
        /// <summary>
        /// Starts as an empty list so LoadData never gets null, even before OnFiltersReady has
        /// replaced it with the filter bar's fiscal years.
        /// </summary>
        private IReadOnlyList<ReportFiscalYear> _years = new List<ReportFiscalYear>();
        private StatementGrid _grid;
        private Border _nciNote;
        private TextBlock _nciNoteText;
        private ReconciliationStrip _reconciliation;

        /// <summary>
        /// The constructor only stores the flag; the base receives the title that matches it.
        /// </summary>
        public IncomeStatementSurface(MelroliaReportHost host, ReportPermissions permissions, bool comprehensive)
            : base(host, permissions, UiStrings.aha(),
                   IncomeStatementReportBuilder.StatementTitleFor(comprehensive))
        {
            _comprehensive = comprehensive;
        }

        protected override string NoDataTitle { get { return UiStrings.iYA(); } }
        protected override string NoDataHint { get { return UiStrings.iYV(); } }
        protected override string LoadFailedMessage { get { return UiStrings.iYv(); } }
        protected override ReportOfficialGate OfficialGate { get { return ReportOfficialGate.BlockOnDanger; } }
        protected override bool ShowFinancialTemplateButton { get { return true; } }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            // A non-comprehensive surface always starts in summary layout. A comprehensive one
            // reads the saved package template and falls back to detailed when the settings are
            // null or loading throws. Example: _comprehensive true and Load throws, so summary
            // becomes false and the default choice is the DKW option.
            bool summary = !_comprehensive;
            if (_comprehensive)
            {
                try
                {
                    FinancialPackageTemplateSettings pkg = FinancialPackageTemplateSettings.Load();
                    summary = pkg == null ? false : pkg.IncomeStatementSummaryLayout;
                }
                catch
                {
                    summary = false;
                }
            }
            // The layout choice has two options, keyed DKW and DKv; LoadData treats only DKv as
            // the non-comprehensive layout. The hide-zero toggle defaults to on.
            bar
                .UseFiscalYear(UiStrings.DHk())
                .UseDateRange(ReportDateMode.AsOf, UiStrings.dcI())
                .UseComparison(UiStrings.DHc())
                .UseCostCenter(UiStrings.Bgn())
                .AddChoice(UiStrings.iVX(), UiStrings.iYW(), new[] {
                    new KeyValuePair<string, string>(UiStrings.DKW(), UiStrings.iYw()),
                    new KeyValuePair<string, string>(UiStrings.DKv(), UiStrings.iYX())
                }, (summary ? UiStrings.DKv() : UiStrings.DKW()), UiStrings.iYx(), true)
                .AddToggle(UiStrings.iYD(), UiStrings.dch(), true, UiStrings.iYY());

            // تفعيل «يشمل الفرعي» ليس بحاجة إلى ضغط «تحديث»؛ وتبديل صيغة
            // (موجز/تفصيلي) كان بلا أثر حتى يضغطه المستخدم.
            // Turning on "include children" needs no Refresh press; and the
            // layout choice had no effect until the user hit Refresh.
            bar.CostCenter.AllowIncludeChildren = true;
            bar.CostCenter.Changed += ReloadIfLoaded;

            // ChoiceControl and ToggleBox may return null, so each handler is attached only when
            // its control exists.
            ReportSegmentedChoice layout = bar.ChoiceControl(UiStrings.iVX());
            if (layout != null)
            {
                layout.Changed += ReloadIfLoaded;
            }

            CheckBox neg = bar.ToggleBox(UiStrings.iYD());
            if (neg != null)
            {
                // Both check states reload the report, because LoadData passes the hide-zero value
                // straight into the service query.
                neg.Checked += delegate { ReloadIfLoaded(); };
                neg.Unchecked += delegate { ReloadIfLoaded(); };
            }
        }

        /// <summary>
        /// Copies the saved summary-layout setting into the layout choice and reloads the report.
        /// Null settings, or no filter bar yet, leave everything as it is.
        /// </summary>
        protected override void OnTemplateSettingsSaved(FinancialPackageTemplateSettings settings)
        {
            if (settings == null || Filters == null)
            {
                return;
            }
            string layout = settings.IncomeStatementSummaryLayout
                ? UiStrings.DKv() : UiStrings.DKW();
            Filters.SelectChoice(UiStrings.iVX(), layout, false);
            ReloadIfLoaded();
        }

        /// <summary>
        /// Keeps the fiscal year list so that ResolveComparison in LoadData can find a previous
        /// year.
        /// </summary>
        protected override void OnFiltersReady()
        {
            _years = Filters.FiscalYears;
        }

        /// <summary>
        /// Builds three rows: the statement grid fills the star row, with the non-controlling
        /// interests note and the reconciliation strip sized to their content below it.
        /// </summary>
        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.DAs(),
                CaptionHeader = UiStrings.wd(),
                NoteHeader = UiStrings.dcl(),
                CodeWidth = 104,
                CaptionMinWidth = 320
            };
            // The grid raises this for a row's Drill; ApplyResult has already set Drill to null on
            // any row whose drill kind is denied.
            _grid.DrillRequested += delegate(StatementRow row) { OpenDrill(row.Drill); };
            PrimaryGrid = _grid;

            _nciNoteText = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ReportBrushes.Muted,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap
            };
            // Stays collapsed until ApplyResult finds non-empty note text for a result that has
            // data.
            _nciNote = new Border
            {
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 6, 14, 7),
                Visibility = Visibility.Collapsed,
                Child = _nciNoteText
            };
            _reconciliation = new ReconciliationStrip();

            Grid layout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { _grid }
            };
            Grid.SetRow(_nciNote, 1);
            layout.Children.Add(_nciNote);
            Grid.SetRow(_reconciliation, 2);
            layout.Children.Add(_reconciliation);
            return layout;
        }

        /// <summary>
        /// Runs the whole load on one DatabaseAccess, which is disposed at the end. It checks the
        /// cancellation token after each service call and before every row, so a cancelled load
        /// stops at the next check.
        /// </summary>
        protected override StatementPrintModel LoadData(ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            bool hideZero = query.Toggle(UiStrings.iYD(), true);
            // With no choice in the query, the default is DKW for a comprehensive surface and DKv
            // otherwise. Only DKv, compared ignoring case, turns comprehensive off. Example:
            // surface built with false and no choice set gives DKv, so comprehensive is false.
            bool comprehensive = !string.Equals(
                query.Choice(UiStrings.iVX(), _comprehensive ? UiStrings.DKW() : UiStrings.DKv()),
                UiStrings.DKv(), StringComparison.OrdinalIgnoreCase);
            StatementPrintModel result = new StatementPrintModel { Comprehensive = comprehensive };
            using (DatabaseAccess db = new DatabaseAccess())
            {
                ComparisonSpec effective = IncomeStatementHelpers.ResolveComparison(query, _years, db);
                cancellationToken.ThrowIfCancellationRequested();

                IncomeStatementComparisonService service = new IncomeStatementComparisonService(db, ClosingRegHeadType);
                // A null table from the service becomes an empty DataTable, so every later step
                // runs on zero rows instead of null.
                DataTable table = service.GetIncomeStatementComparison(
                    query.FiscalYearId, effective.PreviousFiscalYearId,
                    query.AsOf, effective.PreviousAsOf,
                    query.CostCenterId, hideZero, comprehensive) ?? new DataTable();
                cancellationToken.ThrowIfCancellationRequested();

                // Print preparation and income statement validation run here only when the
                // comparison is disabled; with a comparison active the table is kept as the
                // service returned it.
                if (effective.Disabled)
                {
                    IncomeStatementHelpers.PrepareTableForPrint(table, UiStrings.bpV(), UiStrings.DGm(), hideZero, null);
                    new FinancialStatementValidationService().ApplyIncomeStatementValidation(table);
                }
                result.Reconciliation = new FinancialStatementsCrossCheckService(db)
                    .ReconcileStatement(FinancialStatementKind.IncomeStatement, table,
                        new ReconciliationScope
                        {
                            FiscalYearId = query.FiscalYearId,
                            AsOf = query.AsOf,
                            CostCenterId = query.CostCenterId
                        }, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                FinancialPackageTemplateSettings managerOptions = FinancialPackageTemplateSettings.Load();
                int managerFiscalYearId = query.FiscalYearId;
                // Previous-year id and previous as-of date are passed as null when the comparison
                // is disabled, so numbering is resolved for the current period alone.
                DisclosureNumberingMap managerMap = DisclosureNumberingService.ResolveForContextIfSequential(
                    managerOptions, managerFiscalYearId,
                    effective.Disabled ? (int?)null : effective.PreviousFiscalYearId,
                    query.AsOf,
                    effective.Disabled ? (DateTime?)null : effective.PreviousAsOf, query.CostCenterId,
                    hideZero, cancellationToken);
                // Sequential numbering rewrites the table in place before it is stored for
                // printing, and sets the flag that later adds the matching info chip.
                if (managerMap.IsSequential)
                {
                    managerMap.ApplyToStatementTableInPlace(table);
                    result.SequentialDisclosures = true;
                }

                result.PrintTable = table;
                result.Comparison = IncomeStatementHelpers.ResolveComparisonResolution(table, query, effective);
                result.Validation = ReportValidationState.FromDataTable(table);
                DateTime? prevAsOf = IncomeStatementHelpers.GetExtendedDate(table, UiStrings.DGu());
                result.CurrentCaption = query.AsOf.ToString(UiStrings.gv(), Inv);
                // Previous column caption: a fixed text when the comparison is disabled, otherwise
                // the previous as-of date read back from the table, or a generic comparison label
                // when the table carries no such date.
                result.PreviousCaption = effective.Disabled ? UiStrings.dRW() : (prevAsOf.HasValue
                    ? prevAsOf.Value.ToString(UiStrings.gv(), Inv)
                    : UiStrings.DHc());
                result.SubTitle = BuildSubTitle(query, effective, prevAsOf);
                result.Columns = IncomeStatementHelpers.BuildColumns(query, result.Comparison, result.CurrentCaption, result.PreviousCaption);

                List<decimal> amountSamples = new List<decimal>();
                // Set after a header row and cleared after a total row, so plain lines between a
                // header and its total are indented one level. Example: header, line, line, total,
                // line gives indents 0, 1, 1, 0, 0.
                bool inContinuation = false;
                foreach (DataRow row in table.Rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string key = IncomeStatementHelpers.GetStringValue(row, UiStrings.bpU()).Trim();
                    string rowType = IncomeStatementHelpers.GetStringValue(row, UiStrings.DFk());
                    string rowTypeUpper = rowType.Trim().ToUpperInvariant();
                    string lineNo = IncomeStatementHelpers.GetStringValue(row, UiStrings.DGF()).Trim();
                    string visible = IncomeStatementHelpers.GetStringValue(row, UiStrings.DfI()).Trim();
                    // An empty display text falls back to the service's text for the key, then to
                    // the key itself.
                    if (visible.Length == 0)
                    {
                        visible = service.GetVisibleLineText(key) ?? key;
                    }

                    StatementRowKind kind;
                    int indent;
                    // Row type is compared after trimming and upper-casing. Two header types, two
                    // total types, and everything else is a line.
                    if (rowTypeUpper == UiStrings.DGP()
                        || rowTypeUpper == UiStrings.Dff())
                    {
                        kind = StatementRowKind.Header;
                        indent = 0;
                        inContinuation = true;
                    }
                    else if (rowTypeUpper == UiStrings.CUc()
                        || rowTypeUpper == UiStrings.DfG())
                    {
                        // A total row becomes Grand when its type is DfG or its key equals Dpb;
                        // every other total row stays Total.
                        kind = (rowTypeUpper == UiStrings.DfG()
                            || string.Equals(key, UiStrings.Dpb(), StringComparison.Ordinal))
                            ? StatementRowKind.Grand : StatementRowKind.Total;
                        indent = 0;
                        inContinuation = false;
                    }
                    else
                    {
                        // Non-header, non-total rows whose text starts with the iYy prefix are
                        // Detail rows; the rest are plain Line rows.
                        kind = visible.StartsWith(UiStrings.iYy(), StringComparison.Ordinal)
                            ? StatementRowKind.Detail : StatementRowKind.Line;
                        indent = inContinuation ? 1 : 0;
                    }

                    StatementRow statementRow = new StatementRow(kind, visible, indent)
                    {
                        Key = key.Length > 0 ? key : (UiStrings.eZX() + table.Rows.IndexOf(row).ToString(Inv)),
                        Code = lineNo,
                        NoteRef = IncomeStatementHelpers.GetStringValue(row, UiStrings.DGJ()).Trim(),
                        Tag = row
                    };
                    // Four table columns become named amounts on the row; a missing column or
                    // value is handled by GetDecimalValue.
                    statementRow.Set(UiStrings.ecP(), IncomeStatementHelpers.GetDecimalValue(row, UiStrings.bpV()))
                        .Set(UiStrings.ecp(), IncomeStatementHelpers.GetDecimalValue(row, UiStrings.DGm()))
                        .Set(UiStrings.aAK(), IncomeStatementHelpers.GetDecimalValue(row, UiStrings.DGk()))
                        .Set(UiStrings.DGL(), IncomeStatementHelpers.GetDecimalValue(row, UiStrings.DGL()));

                    int sourceKey;
                    // Only rows of type CUE, or the row keyed DGO, get a disclosure drill code
                    // from the income statement map, and the code depends on the comprehensive
                    // flag.
                    string drillCode = (rowTypeUpper == UiStrings.CUE()
                        || string.Equals(key, UiStrings.DGO(), StringComparison.Ordinal))
                        ? UasStatementMap.IncomeStatement.DisclosureDrillCode(key, comprehensive)
                        : null;

                    // A catalog definition for the code gives a schedule drill. A code with no
                    // definition, or no code at all, falls back to a root drill, but only when the
                    // service allows opening the line and the line number parses as a positive
                    // integer.
                    if (drillCode != null)
                    {
                        DisclosureDefinition disclosureDef = DisclosureCatalogHelper.GetByCode(drillCode);
                        if (disclosureDef != null)
                        {
                            // The definition is passed through the numbering map so that the drill
                            // title matches the renumbered disclosure name.
                            DisclosureDefinition sharedDef = managerMap.ApplyToDefinition(disclosureDef);
                            statementRow.Drill = ScheduleDisclosureDrill.FromQuery(
                                query, result.Comparison, drillCode, sharedDef.DisplayName);
                        }
                        else if (service.CanOpenLine(key, lineNo, rowType)
                            && IncomeStatementHelpers.TryParsePositiveInt(lineNo, out sourceKey))
                        {
                            statementRow.Drill = RootDisclosureDrill.FromQuery(
                                query, result.Comparison, sourceKey, visible, true);
                        }
                    }
                    else if (service.CanOpenLine(key, lineNo, rowType)
                        && IncomeStatementHelpers.TryParsePositiveInt(lineNo, out sourceKey))
                    {
                        statementRow.Drill = RootDisclosureDrill.FromQuery(
                            query, result.Comparison, sourceKey, visible, true);
                    }

                    // Every row's amounts go into one shared sample list, which sets the single
                    // amount format for the whole grid.
                    IncomeStatementHelpers.CollectAmounts(amountSamples, statementRow);
                    result.Rows.Add(statementRow);
                }

                // Only the last row is checked. If it is the Grand row keyed Dpb, it leaves Rows
                // and becomes the pinned row that the grid shows separately.
                if (result.Rows.Count > 0)
                {
                    StatementRow last = result.Rows[result.Rows.Count - 1];
                    if (last.Kind == StatementRowKind.Grand
                        && string.Equals(last.Key, UiStrings.Dpb(), StringComparison.Ordinal))
                    {
                        result.Pinned = last;
                        result.Rows.RemoveAt(result.Rows.Count - 1);
                    }
                }

                // The note column is shown when any row, the pinned one included, has a note
                // reference.
                result.HasNotes = EnumerateRows(result).Any(delegate(StatementRow item) { return !string.IsNullOrWhiteSpace(item.NoteRef); });
                result.Format = ReportAmountFormat.ForValues(amountSamples, null);
                result.NonControllingInterestsNote = IncomeStatementHelpers.GetExtendedString(table, UiStrings.dul());
            }
            return result;
        }

        /// <summary>
        /// A result with only the pinned grand row still counts as having data.
        /// </summary>
        protected override bool HasData(StatementPrintModel result)
        {
            return result != null && (result.Rows.Count > 0 || result.Pinned != null);
        }

        protected override void ApplyResult(ReportQuery query, StatementPrintModel result)
        {
            // Drill filtering covers the pinned row too, since EnumerateRows returns it last.
            List<StatementRow> rowList = EnumerateRows(result).ToList();

            // CanDrill runs once per drill kind; each later row of the same kind reuses the cached
            // answer, and denied rows lose their drill.
            Dictionary<string, bool> drillPolicies = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (StatementRow statementRow in rowList)
            {
                if (statementRow.Drill != null)
                {
                    bool allowed;
                    if (!drillPolicies.TryGetValue(statementRow.Drill.Kind, out allowed))
                    {
                        allowed = CanDrill(statementRow.Drill);
                        drillPolicies[statementRow.Drill.Kind] = allowed;
                    }
                    if (!allowed)
                    {
                        statementRow.Drill = null;
                    }
                }
            }

            _grid.AmountFormat = result.Format;
            _grid.ShowNoteColumn = result.HasNotes;
            // The drill column appears only if at least one row still has a drill after filtering.
            _grid.ShowDrillColumn = rowList.Any(delegate(StatementRow item) { return item.Drill != null; });
            _grid.SetColumns(result.Columns);
            _grid.SetRows(result.Rows, result.Pinned != null
                ? new[] { result.Pinned }
                : null);

            // Query chips come first; an info chip is added for the non-comprehensive layout and
            // another for sequential disclosure numbering.
            List<ReportChip> chips = new List<ReportChip>(query.BuildChips(result.Comparison, false));
            if (!result.Comprehensive)
            {
                chips.Add(new ReportChip(UiStrings.elz(),
                    UiStrings.iYZ(),
                    UiStrings.iYz(), ReportChipTone.Info, UiStrings.iyA()));
            }
            if (result.SequentialDisclosures)
            {
                chips.Add(new ReportChip(UiStrings.elz(),
                    UiStrings.iya(),
                    UiStrings.iyB(), ReportChipTone.Info, UiStrings.iyb()));
            }
            SetChips(chips);

            Filters.SetComparisonResolved(result.Comparison);
            // حين لا توجد بيانات لا تبقى شارة التشخيص السابقة في الشريط العلوي.
            Shell.SetValidation(HasData(result) ? result.Validation : ReportValidationState.Empty);
            // Without data the reconciliation strip is cleared instead of keeping the previous
            // report.
            _reconciliation.SetReport(HasData(result) ? result.Reconciliation : null);
            _nciNoteText.Text = result.NonControllingInterestsNote ?? string.Empty;
            _nciNote.Visibility = HasData(result) && _nciNoteText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The title follows result.Comprehensive, which can differ from the constructor flag
            // when the user switched layout.
            SetDynamicTitle(IncomeStatementHelpers.BuildCaptionWithFilters(
                IncomeStatementReportBuilder.StatementTitleFor(result.Comprehensive), query));
        }

        /// <summary>
        /// Printing needs a StatementPrintModel with a table and a query with a fiscal year, and
        /// throws otherwise. The official template drops the subtitle and prints a period caption
        /// built from the fiscal year bounds and the as-of date; other templates print the subtitle
        /// with no period caption.
        /// </summary>
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder(delegate(ReportOutputRequest request, ReportPrintSettings settings)
            {
                StatementPrintModel payload = request.Payload as StatementPrintModel;
                ReportQuery query = request.Query;
                if (payload == null || payload.PrintTable == null || query == null || query.FiscalYear == null)
                {
                    throw new InvalidOperationException(MessageTexts.aMR());
                }
                StatementPrintTemplate template = ReportTemplates.ToStatement(settings.Template);
                bool official = template == StatementPrintTemplate.Official;
                return IncomeStatementReportBuilder.Build(payload.PrintTable,
                    new IncomeStatementPrintRequest(
                        template,
                        payload.Comprehensive,
                        official ? null : payload.SubTitle,
                        official
                            ? IncomeStatementReportBuilder.BuildOfficialPeriodCaption(
                                query.FiscalYear.Start, query.FiscalYear.End, query.AsOf)
                            : null,
                        payload.CurrentCaption,
                        payload.PreviousCaption,
                        StatementPrintRequest.CurrentCompanyName));
            }, null);
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            // Sets Official as the default template and prefers landscape. The title uses the
            // loaded result's layout, or the constructor flag before anything has loaded.
            ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Official;
                request.PreferLandscape = true;
                request.Title = IncomeStatementReportBuilder.StatementTitleFor(
                    LoadedResult != null ? LoadedResult.Comprehensive : _comprehensive);
            }
            return request;
        }

        /// <summary>
        /// The start date is the fiscal year start, or the query's DateFrom without a fiscal year.
        /// The previous-period part appears only when a previous as-of date exists, named after the
        /// comparison's previous year or a fallback text. The cost center part appears when the id
        /// is above zero and uses a fallback text otherwise.
        /// </summary>
        private static string BuildSubTitle(ReportQuery query, ComparisonSpec effective, DateTime? prevAsOf)
        {
            DateTime from = query.FiscalYear != null ? query.FiscalYear.Start : query.DateFrom;
            string yearName = query.FiscalYear != null ? query.FiscalYear.Name : string.Empty;
            string previousPart = string.Empty;
            if (prevAsOf.HasValue)
            {
                string previousName = effective != null && effective.PreviousYear != null
                    ? effective.PreviousYear.Name
                    : UiStrings.dCX();
                previousPart = UiStrings.DHu() + prevAsOf.Value.ToString(UiStrings.gv(), Inv)
                    + UiStrings.PayTypeSeparator() + previousName;
            }
            string costCenterPart = query.CostCenterId > 0
                ? UiStrings.Daj() + query.CostCenterCaption
                : UiStrings.dCx();
            return UiStrings.DHV() + from.ToString(UiStrings.gv(), Inv)
                + UiStrings.aYe() + query.AsOf.ToString(UiStrings.gv(), Inv)
                + UiStrings.PayTypeSeparator() + yearName + previousPart + costCenterPart;
        }

        /// <summary>
        /// Yields the ordinary rows and then the pinned row, so checks over "all rows" always
        /// include the pinned grand total.
        /// </summary>
        private static IEnumerable<StatementRow> EnumerateRows(StatementPrintModel result)
        {
            foreach (StatementRow row in result.Rows)
            {
                yield return row;
            }
            if (result.Pinned != null)
            {
                yield return result.Pinned;
            }
        }
    }
}
