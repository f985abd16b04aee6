/*
 * Builds a budget-versus-actual report over project cost centers: one grid row per center plus a
 * grand total, and a parallel DataTable that feeds the printed report. The base surface drives the
 * flow. ConfigureFilters adds the fiscal year, an as-of date and the project filter, and
 * OnFiltersReadyAsync restores that filter's saved state. LoadData reads ProjectLedgerFigures into
 * a ReportPayload, and ApplyResult pushes it into the grid that BuildContent created. Printing
 * reuses the payload's PrintTable through CreatePrintBuilder, and grid rows and print rows are
 * built in the same loop, so the two must stay in step when columns change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.XtraReports.UI;
using RalveDor.AppForms.Projects;
using RalveDor.AppReports.Projects;
using RalveDor.Classes;

namespace ProjectReports
{
    /// <summary>
    /// ReportPayload carries both the grid rows and the print table from the loading step to
    /// display and printing.
    /// </summary>
    internal sealed class ProjectBudgetVsActualSurface : RalveDor.AppForms.WpfNative.Reports.ReportSurfaceBase<ReportPayload>
    {
        private const string ReportCode = "RptProjectBudgetVsActual";
        private const string KeyStatus = "Status";
        private const string KeyBudget = "Budget";
        private const string KeyActual = "Actual";
        private const string KeyVariance = "Variance";
        private const string KeyConsumed = "Consumed";
        private const string KeyCompletion = "Completion";
        private const string KeyToComplete = "ToComplete";
        private const string KeyExpected = "Expected";
        private const string KeyContract = "Contract";

        /// <summary>
        /// Invariant culture keeps the formatted center id inside row keys identical whatever the
        /// user's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Created in BuildContent and filled in ApplyResult, so BuildContent has to run before any
        /// result is applied.
        /// </summary>
        private RalveDor.AppForms.WpfNative.Reports.StatementGrid _grid;
        /// <summary>
        /// One filter instance is attached to the filter bar, restored from saved state and
        /// consulted in validation, while its static readers pull the selection back out of each
        /// query; Eue() is also the fallback text in ScopeLabel.
        /// </summary>
        private readonly ProjectLookupFilter _project =
            new ProjectLookupFilter(
                Localization2.UiStrings.aXq(),
                Localization2.UiStrings.Eue());

        public ProjectBudgetVsActualSurface(RalveDor.AppForms.WpfNative.Reports.DaqiqReportHost host, RalveDor.AppForms.WpfNative.Reports.ReportPermissions permissions)
            : base(host, permissions,
                Localization2.UiStrings.afM(),
                Localization2.UiStrings.aoi()) { }

        protected override string IdleTitle
        {
            get { return Localization2.UiStrings.Jcc(); }
        }

        protected override string NoDataTitle
        {
            get { return Localization2.UiStrings.JcD(); }
        }

        protected override string NoDataHint
        {
            get { return Localization2.UiStrings.Jcg(); }
        }

        protected override string LoadFailedMessage
        {
            get { return Localization2.UiStrings.JcH(); }
        }

        /// <summary>
        /// The date range runs in as-of mode, and only the query's DateTo is used later, both for
        /// loading and for printing.
        /// </summary>
        protected override void ConfigureFilters(RalveDor.AppForms.WpfNative.Reports.ReportFilterBar bar)
        {
            bar.UseFiscalYear(Localization2.UiStrings.HJ())
                .UseDateRange(RalveDor.AppForms.WpfNative.Reports.ReportDateMode.AsOf);
            _project.AttachToFilterBar(bar);
        }

        protected override async Task OnFiltersReadyAsync()
        {
            await _project.ApplySavedStateAsync(Filters, LifetimeToken);
        }

        /// <summary>
        /// The query itself is not inspected; the result is whatever failure message the project
        /// filter reports.
        /// </summary>
        protected override string ValidateQuery(RalveDor.AppForms.WpfNative.Reports.ReportQuery query)
        {
            return _project.GetFailureMessage();
        }

        protected override System.Windows.UIElement BuildContent()
        {
            // Sorting is enabled; the code column is fixed at 118 and the caption column grows
            // from a minimum of 220.
            _grid = new RalveDor.AppForms.WpfNative.Reports.StatementGrid
            {
                AllowSorting = true,
                CodeHeader = Localization2.UiStrings.cyV(),
                CodeWidth = 118,
                CaptionHeader = Localization2.UiStrings.aXq(),
                CaptionMinWidth = 220
            };
            // Registering PrimaryGrid hands the same grid to the base surface as well as returning
            // it as the content.
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override ReportPayload LoadData(RalveDor.AppForms.WpfNative.Reports.ReportQuery query,
            System.Threading.CancellationToken cancellationToken)
        {
            ReportPayload result = new ReportPayload();
            // Time of day is dropped, so the as-of point is a whole calendar day.
            DateTime asOf = query.DateTo.Date;
            // The selected project center id is taken from the query and passed straight to
            // ProjectLedgerFigures.Load, which decides how it filters.
            int projectCenterId = ProjectLookupFilter.ReadSelectedId(query);

            List<ProjectLedgerFigures> figures;
            // The connection is disposed as soon as the figures are loaded; everything below works
            // on the in-memory list.
            using (DatabaseAccess db = new DatabaseAccess())
                figures = ProjectLedgerFigures.Load(db, asOf, projectCenterId);

            // Cancellation is checked after the load and again for each project, so a cancelled
            // run stops before building further rows.
            cancellationToken.ThrowIfCancellationRequested();

            DataTable printTable = CreatePrintTable();
            // Collects six money amounts per project, leaving out the two percentages, and is
            // passed to ReportAmountFormat.ForValues at the end.
            List<decimal> values = new List<decimal>();
            decimal budgetTotal = 0m;
            decimal actualTotal = 0m;
            decimal toCompleteTotal = 0m;
            decimal expectedTotal = 0m;
            decimal contractTotal = 0m;

            foreach (ProjectLedgerFigures f in figures)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Remaining budget: an estimate of 100,000 with 80,000 incurred gives 20,000,
                // while spending past the estimate gives a negative value.
                decimal variance = f.EstimatedTotalCost - f.CostIncurred;
                decimal consumed = ProjectAlertRules.BudgetConsumedPercent(f.CostIncurred, f.EstimatedTotalCost);
                // The status label is computed once and reused for both the grid row and the print
                // row.
                string statusLabel = ProjectProfileService.ProjectStatusToArabic(f.Status);

                // The key is a prefix plus the center id, so each row is tied to its center; Tag
                // keeps the source figures on the row.
                RalveDor.AppForms.WpfNative.Reports.StatementRow row = new RalveDor.AppForms.WpfNative.Reports.StatementRow(
                        RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Leaf, f.CenterName, 0)
                {
                    Key = Localization2.UiStrings.Ciu() + f.CenterId.ToString(Inv),
                    Code = f.CenterCode,
                    Tag = f
                };
                // These keys must match the keys used in BuildColumns for the values to appear
                // under the right grid columns.
                row.Set(Localization2.UiStrings.Bzd(), statusLabel)
                    .Set(Localization2.UiStrings.aXS(), f.ContractValue)
                    .Set(Localization2.UiStrings.Btn(), f.EstimatedTotalCost)
                    .Set(Localization2.UiStrings.BtR(), f.CostIncurred)
                    .Set(Localization2.UiStrings.Btr(), variance)
                    .Set(Localization2.UiStrings.Jce(), consumed)
                    .Set(Localization2.UiStrings.Bti(), f.CompletionPercent)
                    .Set(Localization2.UiStrings.Jch(), f.EstimatedCostToComplete)
                    .Set(Localization2.UiStrings.JCu(), f.ExpectedProfit);
                result.Rows.Add(row);

                values.Add(f.ContractValue);
                values.Add(f.EstimatedTotalCost);
                values.Add(f.CostIncurred);
                values.Add(variance);
                values.Add(f.EstimatedCostToComplete);
                values.Add(f.ExpectedProfit);

                // Running totals cover only amounts; percentages are never summed.
                budgetTotal += f.EstimatedTotalCost;
                actualTotal += f.CostIncurred;
                toCompleteTotal += f.EstimatedCostToComplete;
                expectedTotal += f.ExpectedProfit;
                contractTotal += f.ContractValue;

                // Values are positional: twelve entries, one per column of CreatePrintTable and in
                // the same order, so adding or moving a column means changing both places.
                printTable.Rows.Add(new object[]
                {
                    f.CenterCode,
                    f.CenterName,
                    statusLabel,
                    f.ContractValue,
                    f.EstimatedTotalCost,
                    f.CostIncurred,
                    variance,
                    consumed,
                    f.CompletionPercent,
                    f.EstimatedCostToComplete,
                    f.ExpectedProfit,
                    Localization2.UiStrings.WU()
                });
            }

            // Totals are produced only when at least one project was loaded; an empty run has no
            // summary row in either the grid or the print table.
            if (result.Rows.Count > 0)
            {
                RalveDor.AppForms.WpfNative.Reports.StatementRow grand = new RalveDor.AppForms.WpfNative.Reports.StatementRow(
                        RalveDor.AppForms.WpfNative.Reports.StatementRowKind.Grand, Localization2.UiStrings.ItemCodeHeader(), 0)
                { Key = Localization2.UiStrings.gXY() };
                // Status and the two percentage columns are left unset because percentages are not
                // additive across projects; the variance total equals budget total minus actual
                // total, which matches the sum of row variances.
                grand.Set(Localization2.UiStrings.aXS(), contractTotal)
                    .Set(Localization2.UiStrings.Btn(), budgetTotal)
                    .Set(Localization2.UiStrings.BtR(), actualTotal)
                    .Set(Localization2.UiStrings.Btr(), budgetTotal - actualTotal)
                    .Set(Localization2.UiStrings.Jch(), toCompleteTotal)
                    .Set(Localization2.UiStrings.JCu(), expectedTotal);
                result.Summaries.Add(grand);

                // DBNull leaves the two percentage cells of the total row empty instead of writing
                // a zero into the decimal columns.
                printTable.Rows.Add(new object[]
                {
                    string.Empty,
                    Localization2.UiStrings.ItemCodeHeader(),
                    string.Empty,
                    contractTotal,
                    budgetTotal,
                    actualTotal,
                    budgetTotal - actualTotal,
                    DBNull.Value,
                    DBNull.Value,
                    toCompleteTotal,
                    expectedTotal,
                    Localization2.UiStrings.TotalField()
                });
            }

            result.PrintTable = printTable;
            // With no projects the list is empty and the format is chosen from no values.
            result.Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.ForValues(values);
            return result;
        }

        /// <summary>
        /// Defines the twelve print columns; the declared types must match the values LoadData
        /// writes, strings for text and decimal for amounts and percentages.
        /// </summary>
        private static DataTable CreatePrintTable()
        {
            DataTable table = new DataTable(Localization2.UiStrings.JcI());
            table.Columns.Add(Localization2.UiStrings.CiD(), typeof(string));
            table.Columns.Add(Localization2.UiStrings.btw(), typeof(string));
            table.Columns.Add(Localization2.UiStrings.Bzd(), typeof(string));
            table.Columns.Add(Localization2.UiStrings.BtI(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.Btn(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.BtR(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.Btr(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.Jce(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.Bti(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.Jch(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.JCu(), typeof(decimal));
            table.Columns.Add(Localization2.UiStrings.cTz(), typeof(string));
            return table;
        }

        /// <summary>
        /// A null payload, or one with no project rows, counts as no data.
        /// </summary>
        protected override bool HasData(ReportPayload result)
        {
            return result != null && result.Rows.Count > 0;
        }

        /// <summary>
        /// Resets formats, columns and rows on every apply, then refreshes the filter chips, clears
        /// validation and rebuilds the title from the chosen scope.
        /// </summary>
        protected override void ApplyResult(RalveDor.AppForms.WpfNative.Reports.ReportQuery query, ReportPayload result)
        {
            _grid.AmountFormat = result.Format;
            _grid.ShowDrillColumn = false;
            _grid.SetColumns(BuildColumns());
            // Summaries are passed as null when there are no rows, so the grid shows no total
            // line.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? result.Summaries : null);
            SetChips(query.BuildChips(null, true).ToList());
            Shell.SetValidation(RalveDor.AppForms.WpfNative.Reports.ReportValidationState.Empty);
            SetDynamicTitle(Localization2.UiStrings.Jci() + ScopeLabel(query));
        }

        protected override RalveDor.AppForms.WpfNative.Reports.IReportPrintBuilder CreatePrintBuilder()
        {
            // Works from the payload of the last load, and throws InvalidOperationException when
            // that payload is not a ReportPayload or the query is missing.
            return new RalveDor.AppForms.WpfNative.Reports.DelegateReportPrintBuilder((request, settings) =>
            {
                ReportPayload payload = request.Payload as ReportPayload;
                RalveDor.AppForms.WpfNative.Reports.ReportQuery q = request.Query;
                if (payload == null || q == null)
                    throw new System.InvalidOperationException(Messages.MessageTexts.amQ());

                // DateTo is passed as both period bounds because the report covers a single as-of
                // date.
                return ProjectReportFactory.CreateReport(payload.PrintTable,
                    Localization2.UiStrings.aoi(),
                    ProjectLookupFilter.ReadSelectedName(q),
                    q.DateTo.Date, q.DateTo.Date,
                    BuildPrintColumns(),
                    settings,
                    Messages.MessageTexts.amQ());
            }, null);
        }

        protected override RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest BuildOutputRequest(RalveDor.AppForms.WpfNative.Reports.ReportOutputAction action)
        {
            // The base request may be null; only a real request gets the analytical template and
            // landscape preference.
            RalveDor.AppForms.WpfNative.Reports.ReportOutputRequest request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = RalveDor.AppForms.WpfNative.DaqiqPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        /// <summary>
        /// Uses the chosen center label from the query when it has visible text; empty or
        /// whitespace falls back to Eue().
        /// </summary>
        private static string ScopeLabel(RalveDor.AppForms.WpfNative.Reports.ReportQuery query)
        {
            string centerLabel = query != null ? query.Choice(Localization2.UiStrings.JCg(), string.Empty) : string.Empty;
            if (!string.IsNullOrWhiteSpace(centerLabel))
                return centerLabel;

            return Localization2.UiStrings.Eue();
        }

        /// <summary>
        /// Yields the grid columns lazily: a text column for status, six amount columns and two
        /// percent columns, each keyed like the row values set in LoadData.
        /// </summary>
        private static IEnumerable<RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition> BuildColumns()
        {
            yield return new RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition(Localization2.UiStrings.Bzd(), Localization2.UiStrings.bUC(), RalveDor.AppForms.WpfNative.Reports.ReportColumnKind.Text)
            {
                Width = 96,
                MinWidth = 72,
                PrintWeight = 0.7f
            };
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(Localization2.UiStrings.aXS(), Localization2.UiStrings.bUb(), width: 132);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(Localization2.UiStrings.Btn(), Localization2.UiStrings.evE(), width: 150);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(Localization2.UiStrings.BtR(), Messages.MessageTexts.amS(), width: 150);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(Localization2.UiStrings.Btr(), Localization2.UiStrings.DaL(), width: 128);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Percent(Localization2.UiStrings.Jce(), Localization2.UiStrings.Jcj(), width: 96);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Percent(Localization2.UiStrings.Bti(), Localization2.UiStrings.HUd(), width: 92);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(Localization2.UiStrings.Jch(), Localization2.UiStrings.JcK(), width: 136);
            yield return RalveDor.AppForms.WpfNative.Reports.ReportColumnDefinition.Amount(Localization2.UiStrings.JCu(), Localization2.UiStrings.Jck(), width: 132);
        }

        /// <summary>
        /// Width fractions add up to exactly 1.0 (0.07 + 0.17 + 0.07 + 0.11 + 0.11 + 0.1 + 0.07 +
        /// 0.07 + 0.11 + 0.12); the last argument is true for the five amount columns and false for
        /// code, name, status and both percentages.
        /// </summary>
        private static List<ProjectReportsPrintExportService.PrintColumn> BuildPrintColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.CiD(),
                    Localization2.UiStrings.aA(), 0.07f, false),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.btw(),
                    Localization2.UiStrings.aXq(), 0.17f, false),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.Bzd(),
                    Localization2.UiStrings.bUC(), 0.07f, false),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.Btn(),
                    Localization2.UiStrings.JcG(), 0.11f, true),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.BtR(),
                    Localization2.UiStrings.JcJ(), 0.11f, true),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.Btr(),
                    Localization2.UiStrings.DaL(), 0.1f, true),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.Jce(),
                    Localization2.UiStrings.Jcj(), 0.07f, false),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.Bti(),
                    Localization2.UiStrings.HUd(), 0.07f, false),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.Jch(),
                    Localization2.UiStrings.JcK(), 0.11f, true),
                ProjectReportFactory.CreateColumn(Localization2.UiStrings.JCu(),
                    Localization2.UiStrings.Jck(), 0.12f, true)
            };
        }

    }

    /// <summary>
    /// Holds statement rows, a print table, an amount format that defaults to FromDecimals(2, true,
    /// true), and a count of projects scanned.
    /// </summary>
    internal sealed class ProjectScanResult
    {
        public readonly List<RalveDor.AppForms.WpfNative.Reports.StatementRow> Rows = new List<RalveDor.AppForms.WpfNative.Reports.StatementRow>();
        public DataTable PrintTable;
        public RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat Format = RalveDor.AppForms.WpfNative.Reports.ReportAmountFormat.FromDecimals(2, true, true);
        public int ProjectsScanned;
    }
}
