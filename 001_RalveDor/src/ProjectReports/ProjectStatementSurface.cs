/*
 * Builds the project statement report screen on the shared report surface. The filter bar collects
 * a fiscal year, a date range, a project and a basic/all columns choice. LoadData turns the data
 * service's DataTable into StatementRow models with one amount format for the whole grid.
 * ApplyResult then picks the grid columns, adds chips and sets the title from that result. The raw
 * DataTable stays on the result, so printing goes through ProjectReportFactory with its own fixed
 * column list instead of the grid rows. _grid exists only after BuildContent has run, and
 * ApplyResult writes to it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using Localization2;
using Messages;
using SalesStatements;

namespace ProjectReports
{
    #region Surface

    /// <summary>Filters and composition only; all data, print and export go through the shared seams.</summary>
    internal sealed class ProjectStatementSurface : ReportSurfaceBase<ProjectStatementResult>
    {
        private const string ReportCode = "RptProjectStatement";
        private const string KeyColumns = "cols";
        private const string ColsBasic = "basic";
        private const string ColsAll = "all";

        private const string KeyProject = "Project";
        private const string KeyProjectCode = "ProjectCode";
        private const string KeyDate = "Date";
        private const string KeyKind = "Kind";
        private const string KeyRevenue = "Revenue";
        private const string KeyCost = "Cost";
        private const string KeyFinancial = "Financial";
        private const string KeyNet = "Net";
        private const string KeyBalance = "Balance";
        private const string KeyNature = "Nature";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private StatementGrid _grid;
        /// <summary>
        /// One project filter instance is shared by ConfigureFilters, OnFiltersReadyAsync and
        /// ValidateQuery. Its static readers pull the chosen id and name back out of a query in
        /// LoadData and in printing.
        /// </summary>
        private readonly ProjectLookupFilter _project =
            new ProjectLookupFilter(UiStrings.ProjectCaption(), UiStrings.AllProjectsCaption());

        public ProjectStatementSurface(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, UiStrings.ProjectStatementHint(), UiStrings.ProjectStatementTitle())
        {
        }

        protected override string IdleTitle { get { return UiStrings.ProjectStatementIdleTitle(); } }
        protected override string NoDataTitle { get { return UiStrings.ProjectStatementNoDataTitle(); } }
        protected override string NoDataHint { get { return UiStrings.ProjectStatementNoDataHint(); } }
        protected override string LoadFailedMessage { get { return UiStrings.ProjectStatementLoadFailed(); } }

        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(UiStrings.FiscalYearCaption()).UseDateRange(ReportDateMode.Range);
            _project.AttachToFilterBar(bar);
            bar.AddChoice(UiStrings.ColumnsChoiceKey(), UiStrings.ColumnsChoiceCaption(),
                new[]
                {
                    ReportOptions.Item(UiStrings.BasicColumnsOption(), UiStrings.BasicColumnsHint()),
                    ReportOptions.Item(UiStrings.AllColumnsOption(), UiStrings.AllColumnsHint()),
                },
                UiStrings.BasicColumnsOption(), UiStrings.ColumnsChoiceHint(), true);
            // Each query being built gets an empty caption stored under the columns choice key.
            bar.QueryBuilding += query => query.ChoiceCaptions[UiStrings.ColumnsChoiceKey()] = string.Empty;

            var columns = bar.ChoiceControl(UiStrings.ColumnsChoiceKey());
            // Changing the columns choice calls ReloadIfLoaded. The null check covers a bar that
            // returns no control for that key.
            if (columns != null) columns.Changed += () => ReloadIfLoaded();
        }

        protected override async Task OnFiltersReadyAsync()
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so code after
            // this await keeps running on the context it started on.
            await _project.ApplySavedStateAsync(Filters, LifetimeToken).ConfigureAwait(true);
        }

        protected override string ValidateQuery(ReportQuery query)
        {
            // Validation rests entirely on the project filter; the dates and the columns choice
            // add no checks here.
            return _project.GetFailureMessage();
        }

        protected override UIElement BuildContent()
        {
            // With sorting off, the grid keeps rows in the order LoadData added them, which is the
            // data service's row order.
            _grid = new StatementGrid
            {
                AllowSorting = false,
                CodeHeader = UiStrings.SerialCaption(),
                CodeWidth = 112,
                CaptionHeader = UiStrings.DescriptionCaption(),
                CaptionMinWidth = 220,
                CaptionMaxLines = 3,
            };
            PrimaryGrid = _grid;
            return _grid;
        }

        // ─────────────────────────── Data ───────────────────────────
        protected override ProjectStatementResult LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            var result = new ProjectStatementResult();
            var data = new ProjectReportsDataService()
                .LoadProjectStatement(ProjectLookupFilter.ReadSelectedId(query), query.DateFrom.Date, query.DateTo.Date);
            // Checked once the load call returns, before any rows are built.
            cancellationToken.ThrowIfCancellationRequested();
            // PrintTable is set before the empty check, so a null or empty load still reaches the
            // print builder as it came back.
            result.PrintTable = data;
            if (data == null || data.Rows.Count == 0) return result;

            // amounts gathers every non-null amount from every row, so
            // ReportAmountFormat.ForValues picks one format for all of them. projects counts
            // distinct project ids: rows with ids 3, 3 and 7 give Projects = 2.
            var amounts = new List<decimal>();
            var projects = new HashSet<int>();
            foreach (DataRow row in data.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var kind = RowValues.GetString(row, UiStrings.KindField());
                // Kind values compare case-insensitively against the three strings. A row matching
                // none of them becomes a Leaf.
                bool isProject = string.Equals(kind, UiStrings.ProjectKind(), StringComparison.OrdinalIgnoreCase);
                bool isQuarter = string.Equals(kind, UiStrings.TotalField(), StringComparison.OrdinalIgnoreCase);
                bool isGroup = string.Equals(kind, UiStrings.FinancialKey(), StringComparison.OrdinalIgnoreCase);

                var revenue = RowValues.GetNullableDecimal(row, UiStrings.RevenueKey());
                var cost = RowValues.GetNullableDecimal(row, UiStrings.CostKey());
                var financial = RowValues.GetNullableDecimal(row, UiStrings.FinancialField());
                var net = RowValues.GetNullableDecimal(row, UiStrings.NetField());
                var balance = RowValues.GetNullableDecimal(row, UiStrings.BalanceField());
                foreach (var amount in new[] { revenue, cost, financial, net, balance })
                    if (amount.HasValue) amounts.Add(amount.Value);
                projects.Add(RowValues.GetInt(row, UiStrings.ProjectIdField()));

                var kindValue = isProject ? StatementRowKind.Entity
                              : isQuarter ? StatementRowKind.Parent
                              : isGroup ? StatementRowKind.EntityGroup
                              : StatementRowKind.Leaf;
                // Header rows (the project, TotalField and FinancialKey kinds) show the project
                // code in Code and leave the project code column blank. Other rows show their
                // reference in Code and the project code in its own column.
                bool header = isProject || isQuarter || isGroup;

                var model = new StatementRow(kindValue, RowValues.GetString(row, UiStrings.DescriptionField()), 0)
                {
                    // Key is the prefix plus the current row count, so the first row gets 0, the
                    // next 1, and keys stay unique within one load. Tag keeps the source DataRow.
                    Key = UiStrings.RowKeyPrefix() + result.Rows.Count.ToString(Inv),
                    Code = header ? RowValues.GetString(row, UiStrings.ProjectCodeField()) : RowValues.GetString(row, UiStrings.ReferenceField()),
                    Tag = row,
                };
                // Values are stored under the same keys that Columns uses for its column
                // definitions, which is how the grid finds them.
                model.Set(UiStrings.SerialColumn(), RowValues.GetString(row, UiStrings.SerialField()))
                    .Set(UiStrings.ProjectColumn(), RowValues.GetString(row, UiStrings.ProjectNameField()))
                    .Set(UiStrings.DateColumn(), RowValues.GetNullableDate(row, UiStrings.DateField()))
                    .Set(UiStrings.ProjectCodeColumn(), header ? string.Empty : RowValues.GetString(row, UiStrings.ProjectCodeField()))
                    .Set(UiStrings.RevenueKey(), revenue)
                    .Set(UiStrings.CostKey(), cost)
                    .Set(UiStrings.FinancialKey(), financial)
                    .Set(UiStrings.NetColumn(), net)
                    .Set(UiStrings.BalanceColumn(), balance)
                    .Set(UiStrings.NatureColumn(), RowValues.GetString(row, UiStrings.NatureField()));
                result.Rows.Add(model);
            }

            result.Projects = projects.Count;
            // The format is derived from the collected amounts. When no row carries any amount,
            // the list passed in is empty.
            result.Format = ReportAmountFormat.ForValues(amounts);
            return result;
        }

        protected override bool HasData(ProjectStatementResult result)
        {
            // A result counts as data only if it has at least one Leaf row, or some row whose
            // Balance is nonzero; a null balance reads as 0. A result holding only header rows
            // with zero or null balances therefore shows the no-data state.
            return result != null && result.Rows.Count > 0
                && (Enumerable.Any(result.Rows, row => row.Kind == StatementRowKind.Leaf)
                    || Enumerable.Any(result.Rows,
                        row => row.Amount(UiStrings.BalanceColumn()).GetValueOrDefault() != 0));
        }

        protected override void ApplyResult(ReportQuery query, ProjectStatementResult result)
        {
            // The flag is true only when the columns choice, which defaults to the basic option,
            // equals the all-columns option. It is passed to Columns as its all parameter.
            bool simple = string.Equals(query.Choice(UiStrings.ColumnsChoiceKey(), UiStrings.BasicColumnsOption()),
                UiStrings.AllColumnsOption(), StringComparison.OrdinalIgnoreCase);
            _grid.AmountFormat = result.Format;
            _grid.ShowDrillColumn = false;
            // A count above one switches Columns into its many-projects layout.
            _grid.SetColumns(Columns(simple, result.Projects > 1));
            _grid.SetRows(result.Rows);

            var chips = new List<ReportChip>(query.BuildChips());
            // The project count chip appears only when rows span more than one distinct project
            // id.
            if (result.Projects > 1)
                chips.Add(new ReportChip(UiStrings.ProjectsChipKey(), UiStrings.ProjectsChipCaption(),
                    result.Projects.ToString(Inv), ReportChipTone.Info, UiStrings.ProjectsChipHint()));
            SetChips(chips);
            Shell.SetValidation(ReportValidationState.Empty);
            // The title is the prefix plus Scope's project caption, for example the all-projects
            // caption when no project was chosen.
            SetDynamicTitle(UiStrings.ProjectStatementTitlePrefix() + Scope(query));
        }

        private static string Scope(ReportQuery query)
        {
            // A null query or a blank project choice falls back to the all-projects caption.
            var value = query == null ? string.Empty : query.Choice(UiStrings.ProjectChoiceKey(), string.Empty);
            return string.IsNullOrWhiteSpace(value) ? UiStrings.AllProjectsCaption() : value;
        }

        /// <summary>
        /// Columns are built in a fixed order. The all layout gives 10 columns. The basic layout
        /// with several projects gives 8: project, date, project code and the five amounts, with no
        /// serial and no nature column. The basic layout with one project also gives 8: date,
        /// project code, the five amounts and nature.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> Columns(bool all, bool manyProjects)
        {
            if (all)
                yield return ReportColumnDefinition.Code(UiStrings.SerialColumn(),
                    UiStrings.EntryNumberCaption(), 112);
            if (all || manyProjects)
                yield return ReportColumnDefinition.Text(UiStrings.ProjectColumn(),
                    UiStrings.ProjectCaption(), 0.8);
            yield return ReportColumnDefinition.Date(UiStrings.DateColumn(),
                UiStrings.DateCaption(), 104);
            yield return new ReportColumnDefinition(UiStrings.ProjectCodeColumn(),
                UiStrings.ProjectCodeCaption(), ReportColumnKind.Text)
            {
                Width = 104,
                MinWidth = 80,
                PrintWeight = 0.8f,
            };
            yield return ReportColumnDefinition.Amount(UiStrings.RevenueKey(),
                UiStrings.RevenueCaption(), null, 120);
            yield return ReportColumnDefinition.Amount(UiStrings.CostKey(),
                UiStrings.CostCaption(), null, 120);
            yield return ReportColumnDefinition.Amount(UiStrings.FinancialKey(),
                UiStrings.FinancialCaption(), null, 124);
            yield return ReportColumnDefinition.Amount(UiStrings.NetColumn(),
                UiStrings.NetCaption(), null, 120);
            yield return ReportColumnDefinition.Amount(UiStrings.BalanceColumn(),
                UiStrings.BalanceCaption(), null, 128);
            // Nature is dropped only in the basic layout when more than one project is present.
            if (all || !manyProjects)
                yield return new ReportColumnDefinition(UiStrings.NatureColumn(),
                    UiStrings.NatureCaption(), ReportColumnKind.Text)
                { Width = 88, MinWidth = 72, PrintWeight = 0.7f };
        }

        // ─── Print and export ───
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                // The payload must be the ProjectStatementResult this surface loaded. Any other
                // payload, or a missing query, throws with the no-data message.
                var payload = request.Payload as ProjectStatementResult;
                var query = request.Query;
                if (payload == null || query == null) throw new InvalidOperationException(MessageTexts.NoDataToPrint());

                // Printing reads the raw PrintTable, so PrintColumns names DataTable fields, not
                // grid column keys.
                var data = payload.PrintTable;
                return ProjectReportFactory.CreateReport(data, UiStrings.ProjectStatementTitle(),
                    ProjectLookupFilter.ReadSelectedName(query), query.DateFrom.Date, query.DateTo.Date,
                    PrintColumns(), settings, MessageTexts.NoDataToPrint());
            });
        }

        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            var request = base.BuildOutputRequest(action);
            // The base can return null; only a non-null request gets the analytical template and
            // landscape preference.
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        private static List<ProjectReportsPrintExportService.PrintColumn> PrintColumns()
        {
            // The ten weights add up to 1.00 (0.08 + 0.09 + 0.12 + 0.08 + 0.19 + 0.09 + 0.09 +
            // 0.08 + 0.1 + 0.08). The last argument is true only for the revenue, cost, net and
            // balance fields.
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(UiStrings.DateField(), UiStrings.DateCaption(), 0.08f, false),
                ProjectReportFactory.CreateColumn(UiStrings.ReferenceField(), UiStrings.ReferenceCaption(), 0.09f, false),
                ProjectReportFactory.CreateColumn(UiStrings.ProjectNameField(), UiStrings.ProjectCaption(), 0.12f, false),
                ProjectReportFactory.CreateColumn(UiStrings.ProjectCodeField(), UiStrings.ProjectCodeCaption(), 0.08f, false),
                ProjectReportFactory.CreateColumn(UiStrings.DescriptionField(), UiStrings.DescriptionCaption(), 0.19f, false),
                ProjectReportFactory.CreateColumn(UiStrings.RevenueKey(), UiStrings.RevenueCaption(), 0.09f, true),
                ProjectReportFactory.CreateColumn(UiStrings.CostKey(), UiStrings.CostCaption(), 0.09f, true),
                ProjectReportFactory.CreateColumn(UiStrings.NetField(), UiStrings.NetCaption(), 0.08f, true),
                ProjectReportFactory.CreateColumn(UiStrings.BalanceField(), UiStrings.BalanceCaption(), 0.1f, true),
                ProjectReportFactory.CreateColumn(UiStrings.NatureField(), UiStrings.NatureCaption(), 0.08f, false),
            };
        }
    }

    #endregion
}
