/*
 * Builds a project position statement from a single table of project rows taken as of the end date
 * of the chosen range. Each row becomes a leaf grid row carrying its amounts. Leaves can be
 * grouped under sections by customer or by contract year, and a grand total row is added as a
 * summary. ConfigureFilters sets up the filter bar, LoadData builds the result, and ApplyResult
 * hands it to the grid that BuildContent created, so BuildContent must run before ApplyResult.
 * Printing skips the grid rows and uses the raw table kept in PrintTable with a fixed column list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Projects;
using SalesStatements;

namespace ProjectReports
{
    /// <summary>
    /// The result is built off the UI in LoadData and shown in ApplyResult. The result type carries
    /// the grid rows, the summaries, the amount format and the source table for printing.
    /// </summary>
    internal sealed class ProjectPositionReport : ReportSurfaceBase<ProjectStatementResult2>
    {
        /// <summary>
        /// Declared but not read anywhere in this class; the base constructor receives
        /// ReportCodes.ProjectPosition instead.
        /// </summary>
        private const string ReportCode = "RptProjectPosition";
        /// <summary>
        /// Filter choice key that picks between the basic and the full column set; the choice is
        /// read again in ApplyResult.
        /// </summary>
        private const string KeyColumns = "cols";
        private const string ColsBasic = "basic";
        private const string ColsAll = "all";
        /// <summary>
        /// Cell keys from here down name the values set on each StatementRow. Columns() and the
        /// section summing loop must use the same strings, or the cells show empty.
        /// </summary>
        private const string KeyParent = "Parent";
        private const string KeyStatus = "Status";
        private const string KeyContractNo = "ContractNo";
        private const string KeyContractValue = "ContractValue";
        private const string KeyWip = "Wip";
        private const string KeyRevenue = "Revenue";
        private const string KeyCollections = "Collections";
        private const string KeyCustomer = "Customer";
        private const string KeyAdvances = "Advances";
        private const string KeyRemaining = "Remaining";
        private const string KeyCompletion = "Completion";
        private const string KeyCostRatio = "CostRatio";
        private const string KeyFunding = "Funding";
        private const string KeyCost = "Cost";
        private const string KeyProfit = "Profit";
        /// <summary>
        /// Estimate, Retention, Billed and LossProvision happen to match the raw column names read
        /// literally in LoadData, but the two uses are separate strings.
        /// </summary>
        private const string KeyEstimate = "Estimate";
        private const string KeyExpected = "Expected";
        private const string KeyMargin = "Margin";
        private const string KeyBilled = "Billed";
        private const string KeyLossProvision = "LossProvision";
        private const string KeyRetention = "Retention";
        /// <summary>
        /// Filter choice key for grouping; any value other than GroupNone switches LoadData into
        /// building sections.
        /// </summary>
        private const string KeyGroup = "group";
        private const string GroupNone = "none";
        private const string GroupCustomer = "customer";
        private const string GroupYear = "year";

        /// <summary>
        /// Invariant culture, so the project id in row keys and the year in section keys and
        /// captions never take local digits.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Assigned only in BuildContent; ApplyResult dereferences it without a null check.
        /// </summary>
        private StatementGrid _grid;
        /// <summary>
        /// Project lookup filter that holds the selected project; it is attached to the bar,
        /// restored from saved state, validated, and read back from the query by its static
        /// helpers.
        /// </summary>
        private readonly ProjectLookupFilter _project =
            new ProjectLookupFilter(ReportToolUiStrings.ProjectCaption, ReportOptions.AllProjects);

        public ProjectPositionReport(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, ReportCodes.ProjectPosition, ReportToolUiStrings.ProjectPositionTitle)
        {
        }

        protected override string IdleTitle => ReportToolUiStrings.IdleTitle;
        protected override string NoDataTitle => ReportToolUiStrings.NoDataTitle;
        protected override string NoDataHint => ReportToolUiStrings.NoDataHint;
        protected override string LoadFailedMessage => ReportToolUiStrings.LoadFailedMessage;

        /// <summary>
        /// Filters are added in display order: fiscal year, date range, project lookup, then the
        /// columns and grouping choices, each defaulting to its first option.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
            bar.UseFiscalYear(ReportToolUiStrings.FilterYear)
                .UseDateRange(ReportDateMode.Range);
            _project.AttachToFilterBar(bar);
            bar.AddChoice(KeyColumns, ReportToolUiStrings.FilterColumns,
                new[] { ReportOptions.Item(ColsBasic, ReportToolUiStrings.ColsBasic), ReportOptions.Item(ColsAll, ReportToolUiStrings.ColsAll) },
                ColsBasic, ReportToolUiStrings.ColumnsHint, true);
            // Each time a query is built, the caption recorded for the columns choice is set to
            // empty.
            bar.QueryBuilding += builder => builder.ChoiceCaptions[KeyColumns] = string.Empty;
            // ChoiceControl can return null, so the change handler is attached only when the
            // control exists.
            var cols = bar.ChoiceControl(KeyColumns);
            if (cols != null)
            {
                // A change to the column set goes through ReloadIfLoaded; the chosen set is only
                // read in ApplyResult.
                cols.Changed += () => ReloadIfLoaded();
            }
            bar.AddChoice(KeyGroup, ReportToolUiStrings.FilterGroup,
                new[] { ReportOptions.Item(GroupNone, ReportToolUiStrings.GroupNone), ReportOptions.Item(GroupCustomer, ReportToolUiStrings.GroupByCustomer), ReportOptions.Item(GroupYear, ReportToolUiStrings.GroupByYear) },
                GroupNone, ReportToolUiStrings.GroupHint, true);
            // Same caption blanking as the columns choice, applied to the grouping choice.
            bar.QueryBuilding += builder => builder.ChoiceCaptions[KeyGroup] = string.Empty;
            var grp = bar.ChoiceControl(KeyGroup);
            if (grp != null)
            {
                // Grouping is applied in LoadData, so changing it must run the load again to
                // rebuild sections.
                grp.Changed += () => ReloadIfLoaded();
            }
        }

        /// <summary>
        /// Restores the saved project selection once the filter bar is ready, and stops when the
        /// report's lifetime token is cancelled.
        /// </summary>
        protected override async System.Threading.Tasks.Task OnFiltersReadyAsync()
        {
            await _project.ApplySavedStateAsync(Filters, LifetimeToken);
        }

        /// <summary>
        /// The project filter's failure message is the only validation; the date and choice filters
        /// are not checked here.
        /// </summary>
        protected override string ValidateQuery(ReportQuery query)
        {
            return _project.GetFailureMessage();
        }

        protected override UIElement BuildContent()
        {
            // Rows are sortable; the code column is a fixed 118 wide and the project caption
            // column is at least 220 wide.
            _grid = new StatementGrid { AllowSorting = true, CodeHeader = ReportToolUiStrings.GridCodeHeader, CodeWidth = 118, CaptionHeader = ReportToolUiStrings.ProjectCaption, CaptionMinWidth = 220 };
            // The grid is also registered as PrimaryGrid for the base class.
            PrimaryGrid = _grid;
            return _grid;
        }

        /// <summary>
        /// Each table row gives one leaf with its amounts. Running totals feed the grand row, and
        /// with grouping each section sums its children. All amounts go into a list that picks the
        /// number format. Cancellation is checked after the query and again for every row.
        /// </summary>
        protected override ProjectStatementResult2 LoadData(ReportQuery query, System.Threading.CancellationToken cancellationToken)
        {
            var result = new ProjectStatementResult2();
            var service = new ProjectReportsDataService();
            // The project id comes from the query; which projects the service loads for the
            // all-projects choice depends on the service.
            var projectId = ProjectLookupFilter.ReadSelectedId(query);
            // Only the range end date is used for the position; DateFrom reaches the printed
            // header only.
            var positionAt = query.DateTo.Date;
            var table = service.LoadProjectPosition(projectId, positionAt);
            cancellationToken.ThrowIfCancellationRequested();
            // The raw table is kept even when it is empty, so printing has the same data the grid
            // was built from.
            result.PrintTable = table;
            if (table == null || table.Rows.Count == 0)
            {
                // An empty or null table returns a result with no rows and no summaries, which
                // HasData reports as no data.
                return result;
            }

            // Every amount of every row is collected here, only so ReportAmountFormat.ForValues
            // can choose one format for the whole grid.
            var amounts = new List<decimal>();
            decimal totalContractValue = 0m;
            decimal totalFunding = 0m;
            decimal totalWip = 0m;
            decimal totalCustomer = 0m;
            decimal totalAdvances = 0m;
            decimal totalBilled = 0m;
            decimal totalProfit = 0m;
            decimal totalLossProvision = 0m;
            decimal totalRevenue = 0m;
            decimal totalRemaining = 0m;
            decimal totalEstimate = 0m;
            decimal totalExpected = 0m;
            decimal totalCost = 0m;
            decimal totalRetention = 0m;
            decimal totalCollections = 0m;

            // The grouping choice falls back to GroupNone when it is absent; comparisons ignore
            // case.
            var choice = query.Choice(KeyGroup, GroupNone);
            var grouping = !string.Equals(choice, GroupNone, StringComparison.OrdinalIgnoreCase);
            // Section rows by key. sectionOrder keeps first-seen order, so sections appear in the
            // order their first project occurs in the table, and children keep table order within
            // each section.
            var sections = new Dictionary<string, StatementRow>(StringComparer.Ordinal);
            var sectionOrder = new List<string>();
            var children = new Dictionary<string, List<StatementRow>>(StringComparer.Ordinal);
            foreach (DataRow dr in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var contractValue = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnProjectContractValue);
                var funding = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnFunding);
                var wip = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnWipProject);
                var revenue = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnRevenueCal);
                var remaining = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnRemaining);
                // Estimate, ExpectedCost, Retention, Billed, LossProvision and ExpectedMargin are
                // read by literal column name, while the other columns use the print service's
                // constants.
                var estimate = RowValues.GetDecimal(dr, "Estimate");
                var expected = RowValues.GetDecimal(dr, "ExpectedCost");
                var actualCost = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnCost);
                var retention = RowValues.GetDecimal(dr, "Retention");
                var customer = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnCustomer);
                var advances = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnSumAdv);
                var billedValue = RowValues.GetDecimal(dr, "Billed");
                var profit = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnProfit);
                var lossProvision = RowValues.GetDecimal(dr, "LossProvision");
                var collections = RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnCollections);
                // Fifteen amounts per row go into the format list; the two percent values, cost
                // ratio and completion, are not included.
                amounts.Add(collections);
                totalCollections += collections;
                amounts.Add(contractValue);
                amounts.Add(funding);
                amounts.Add(wip);
                amounts.Add(customer);
                amounts.Add(advances);
                amounts.Add(billedValue);
                amounts.Add(profit);
                amounts.Add(lossProvision);
                amounts.Add(revenue);
                amounts.Add(remaining);
                amounts.Add(estimate);
                amounts.Add(expected);
                amounts.Add(actualCost);
                amounts.Add(retention);
                totalRevenue += revenue;
                totalRemaining += remaining;
                totalEstimate += estimate;
                totalExpected += expected;
                totalCost += actualCost;
                totalRetention += retention;
                totalContractValue += contractValue;
                totalFunding += funding;
                totalWip += wip;
                totalCustomer += customer;
                totalAdvances += advances;
                totalBilled += billedValue;
                totalProfit += profit;
                totalLossProvision += lossProvision;
                // The leaf starts at level 0 and is moved to level 1 only when it goes under a
                // section. Its key is "P:" plus the project id, for example "P:42". Tag keeps the
                // source DataRow.
                var row = new StatementRow(StatementRowKind.Leaf, RowValues.GetString(dr, ProjectReportsPrintExportService.ColumnProjectDes), 0)
                {
                    Key = "P:" + RowValues.GetInt(dr, ProjectReportsPrintExportService.ColumnProjectId).ToString(Inv),
                    Code = RowValues.GetString(dr, ProjectReportsPrintExportService.ColumnCode),
                    Tag = dr
                };
                row
                    .Set(KeyParent, RowValues.GetString(dr, ProjectReportsPrintExportService.ColumnCostCenterCode))
                    .Set(KeyStatus, RowValues.GetString(dr, ProjectReportsPrintExportService.ColumnState))
                    .Set(KeyContractNo, RowValues.GetString(dr, ProjectReportsPrintExportService.ColumnContractNo))
                    .Set(KeyContractValue, contractValue)
                    .Set(KeyFunding, funding)
                    .Set(KeyWip, wip)
                    .Set(KeyCustomer, customer)
                    .Set(KeyAdvances, advances)
                    .Set(KeyBilled, billedValue)
                    .Set(KeyProfit, profit)
                    .Set(KeyCostRatio, RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnCostRatioP))
                    .Set(KeyCompletion, RowValues.GetDecimal(dr, ProjectReportsPrintExportService.ColumnCompletionF))
                    .Set(KeyLossProvision, lossProvision)
                    .Set(KeyRevenue, revenue)
                    .Set(KeyRemaining, remaining)
                    .Set(KeyEstimate, estimate)
                    .Set(KeyExpected, expected)
                    .Set(KeyMargin, RowValues.GetDecimal(dr, "ExpectedMargin"))
                    .Set(KeyCost, actualCost)
                    .Set(KeyRetention, retention)
                    .Set(KeyCollections, collections);

                // Without grouping the leaf is added straight away, and the grand total becomes
                // the only summary.
                if (!grouping)
                {
                    result.Rows.Add(row);
                    continue;
                }
                string skey;
                string scaption;
                if (string.Equals(choice, GroupYear, StringComparison.OrdinalIgnoreCase))
                {
                    var contractDate = RowValues.GetNullableDate(dr, ProjectReportsPrintExportService.ColumnContractDate);
                    // Year key from the contract date, for example "year2021". Rows with no
                    // contract date share the key "year-1" and a fixed caption.
                    skey = "year" + (contractDate.HasValue ? contractDate.Value.Year.ToString(Inv) : "-1");
                    scaption = contractDate.HasValue ? ("سنة " + contractDate.Value.Year.ToString(Inv)) : "بدون سنة";
                }
                else
                {
                    var cust = RowValues.GetString(dr, ProjectReportsPrintExportService.ColumnCustomerName);
                    // Customer key is "Customer" plus the name, for example "CustomerAcme". Blank
                    // names share "Customer0" and the NoCustomer caption.
                    skey = KeyCustomer + (string.IsNullOrWhiteSpace(cust) ? "0" : cust);
                    scaption = string.IsNullOrWhiteSpace(cust) ? ReportToolUiStrings.NoCustomer : "العميل " + cust;
                }

                StatementRow section;
                // The first project for a key creates the section, records its order and starts
                // its child list; later projects reuse the same section.
                if (!sections.TryGetValue(skey, out section))
                {
                    section = new StatementRow(StatementRowKind.Section, scaption, 0) { Key = skey };
                    sections[skey] = section;
                    sectionOrder.Add(skey);
                    children[skey] = new List<StatementRow>();
                }
                row.Level = 1;
                row.ParentKey = skey;
                children[skey].Add(row);
                // Adds this leaf's fifteen amounts into the section's running cells, with a
                // missing value counted as zero.
                foreach (var key in new[] { KeyContractValue, KeyFunding, KeyWip, KeyCustomer, KeyAdvances, KeyBilled, KeyProfit, KeyLossProvision, KeyRevenue, KeyRemaining, KeyEstimate, KeyExpected, KeyCost, KeyRetention, KeyCollections })
                {
                    section.Set(key,
                        section.Amount(key).GetValueOrDefault() + row.Amount(key).GetValueOrDefault());
                }
            }

            // Sections are written out only after all rows are read, so each is followed directly
            // by its children, no matter where those children sat in the table.
            if (grouping)
            {
                foreach (var key in sectionOrder)
                {
                    var section = sections[key];
                    var secContract = section.Amount(KeyContractValue).GetValueOrDefault();
                    var secRevenue = section.Amount(KeyRevenue).GetValueOrDefault();
                    // Section completion is revenue over contract value times 100, rounded to four
                    // places away from zero. For example, 50,000 over 200,000 gives 25.0000. A
                    // zero contract value leaves completion unset and avoids dividing by zero.
                    if (secContract != 0m)
                    {
                        section.Set(KeyCompletion, Math.Round(secRevenue / secContract * 100m, 4, MidpointRounding.AwayFromZero));
                    }
                    // Caption gets the aggregate label, the child count and the project unit
                    // appended; the count is final only here, after the loop.
                    section.Caption = section.Caption + ReportToolUiStrings.ByCategoryAggregate + children[key].Count.ToString(Inv) + ReportToolUiStrings.ProjectUnit;
                    result.Rows.Add(section);
                    result.Rows.AddRange(children[key]);
                }
            }

            // Add a final grand total row for all position columns
            var grand = new StatementRow(StatementRowKind.Grand, ReportToolUiStrings.GrandTotal, 0) { Key = ReportToolUiStrings.GrandKey };
            grand.Set(KeyContractValue, totalContractValue)
                 .Set(KeyFunding, totalFunding)
                 .Set(KeyWip, totalWip)
                 .Set(KeyCustomer, totalCustomer)
                 .Set(KeyAdvances, totalAdvances)
                 .Set(KeyBilled, totalBilled)
                 .Set(KeyProfit, totalProfit)
                 .Set(KeyLossProvision, totalLossProvision)
                 .Set(KeyRevenue, totalRevenue)
                 .Set(KeyRemaining, totalRemaining)
                 .Set(KeyEstimate, totalEstimate)
                 .Set(KeyExpected, totalExpected)
                 .Set(KeyCost, totalCost)
                 .Set(KeyRetention, totalRetention)
                 .Set(KeyCollections, totalCollections);
            // The grand row goes to Summaries, not Rows, so HasData and the row count ignore it.
            // Its totals come from the flat running sums, not from adding section cells.
            result.Summaries.Add(grand);

            // The format is chosen from the collected leaf amounts only; section and grand totals
            // are not in the list.
            result.Format = ReportAmountFormat.ForValues(amounts);
            return result;
        }

        protected override bool HasData(ProjectStatementResult2 result)
        {
            // Only detail rows count; a result holding just a grand summary would still show as no
            // data.
            return result != null && result.Rows.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, ProjectStatementResult2 result)
        {
            // Absent or unknown column choices fall back to the basic set; only ColsAll, in any
            // case, turns on the extra columns.
            var all = string.Equals(query.Choice(KeyColumns, ColsBasic), ColsAll, StringComparison.OrdinalIgnoreCase);
            // Format and columns are set before rows, so the rows are laid out against the current
            // column set.
            _grid.AmountFormat = result.Format;
            _grid.ShowDrillColumn = false;
            _grid.SetColumns(Columns(all));
            // Summaries are passed only when there are rows; otherwise null is passed so no total
            // row appears.
            _grid.SetRows(result.Rows, result.Rows.Count > 0 ? result.Summaries : null);
            SetChips(query.BuildChips(null, true).ToList());
            Shell.SetValidation(ReportValidationState.Empty);
            // The title ends with the selected project's name, or the all-projects label when no
            // name is recorded.
            SetDynamicTitle(ReportToolUiStrings.TitlePrefix + ProjectNameOrId(query));
        }

        /// <summary>
        /// Printing uses the raw table and the fixed PrintColumns list, so the grouping and
        /// column-set choices do not affect printed output.
        /// </summary>
        protected override IReportPrintBuilder CreatePrintBuilder()
        {
            return new DelegateReportPrintBuilder((request, settings) =>
            {
                var result = request.Payload as ProjectStatementResult2;
                var query = request.Query;
                // Requests whose payload is not this report's result, or that carry no query, are
                // rejected with the unsupported-output message.
                if (result == null || query == null)
                {
                    throw new InvalidOperationException(ReportToolUiStrings.UnsupportedOutputRequest);
                }

                return ProjectReportFactory.CreateReport(
                    result.PrintTable,
                    ReportToolUiStrings.ProjectPositionTitle,
                    ProjectLookupFilter.ReadSelectedName(query),
                    query.DateFrom.Date,
                    query.DateTo.Date,
                    PrintColumns(),
                    settings,
                    ReportToolUiStrings.UnsupportedOutputRequest);
            });
        }

        /// <summary>
        /// Output requests from the base class default to the analytical template in landscape; a
        /// null request is passed back unchanged.
        /// </summary>
        protected override ReportOutputRequest BuildOutputRequest(ReportOutputAction action)
        {
            var request = base.BuildOutputRequest(action);
            if (request != null)
            {
                request.DefaultTemplate = MelroliaPrintTemplate.Analytical;
                request.PreferLandscape = true;
            }
            return request;
        }

        private static string ProjectNameOrId(ReportQuery query)
        {
            // Reads the project name recorded in the query under the lookup filter's name key; a
            // null query or blank name falls back to the all-projects label.
            var cap = query != null ? query.Choice(ProjectLookupFilter.NameKey, string.Empty) : string.Empty;
            if (!string.IsNullOrWhiteSpace(cap))
            {
                return cap;
            }
            return ReportOptions.AllProjects;
        }

        /// <summary>
        /// Basic mode yields eleven columns: status, contract value, revenue, completion, WIP,
        /// remaining, cost ratio, customer, advances and collections. Full mode adds parent,
        /// contract number, estimate, margin, expected cost, cost, funding, billed, profit, loss
        /// provision and retention, twenty-two columns in all. Order follows the yields.
        /// </summary>
        private static IEnumerable<ReportColumnDefinition> Columns(bool all)
        {
            if (all)
            {
                yield return ReportColumnDefinition.Text(KeyParent, ReportToolUiStrings.ParentColumn, 0.7);
            }
            yield return new ReportColumnDefinition(KeyStatus, ReportToolUiStrings.ColStatus, ReportColumnKind.Text) { Width = 96, MinWidth = 72, PrintWeight = 0.7f };
            if (all)
            {
                yield return ReportColumnDefinition.Code(KeyContractNo, ReportToolUiStrings.ContractNoHeader, 120);
            }
            // Amount and percent columns use string literals that must equal the Key constants
            // used when the rows were filled.
            yield return ReportColumnDefinition.Amount("ContractValue", ReportToolUiStrings.ContractValueHeader, null, 132);
            if (all)
            {
                yield return ReportColumnDefinition.Amount("Estimate", ReportToolUiStrings.ColEstimateAccepted, null, 132);
            }
            yield return ReportColumnDefinition.Amount("Revenue", ReportToolUiStrings.ProductionHeader, null, 136);
            yield return ReportColumnDefinition.Percent("Completion", ReportToolUiStrings.CompletionHeader, null, 104);
            yield return ReportColumnDefinition.Amount("Wip", ReportToolUiStrings.WipHeader, null, 136);
            yield return ReportColumnDefinition.Amount("Remaining", ReportToolUiStrings.RemainingHeader, null, 132);
            if (all)
            {
                yield return ReportColumnDefinition.Percent("Margin", ReportToolUiStrings.ColExpectedProfit, null, 100);
                yield return ReportColumnDefinition.Amount("Expected", ReportToolUiStrings.ColExpectedCost, null, 132);
            }
            yield return ReportColumnDefinition.Percent("CostRatio", ReportToolUiStrings.ColCostPercent, null, 100);
            if (all)
            {
                yield return ReportColumnDefinition.Amount("Cost", ReportToolUiStrings.CostHeader, null, 128);
            }
            yield return ReportColumnDefinition.Amount("Customer", ReportToolUiStrings.CustomerHeader, null, 128);
            yield return ReportColumnDefinition.Amount("Advances", ReportToolUiStrings.AdvancesHeader, null, 128);
            yield return ReportColumnDefinition.Amount("Collections", ReportToolUiStrings.CollectedHeader, null, 128);
            if (all)
            {
                yield return ReportColumnDefinition.Amount("Funding", ReportToolUiStrings.ColFunding, null, 132);
                yield return ReportColumnDefinition.Amount("Billed", ReportToolUiStrings.ColBilled, null, 128);
                yield return ReportColumnDefinition.Amount("Profit", ReportToolUiStrings.ColProfit, null, 132);
                yield return ReportColumnDefinition.Amount("LossProvision", ReportToolUiStrings.ColLossProvision, null, 128);
                yield return ReportColumnDefinition.Amount("Retention", ReportToolUiStrings.ColRetention, null, 128);
            }
        }

        /// <summary>
        /// Twelve fixed print columns over raw table column names; the bool marks the amount
        /// columns, and the widths are fractions that add up to 1.08.
        /// </summary>
        private static List<ProjectReportsPrintExportService.PrintColumn> PrintColumns()
        {
            return new List<ProjectReportsPrintExportService.PrintColumn>
            {
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnCode, ReportToolUiStrings.CodeHeader, 0.07f, false),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnProjectDes, ReportToolUiStrings.ProjectCaption, 0.15f, false),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnState, ReportToolUiStrings.ColStatus, 0.07f, false),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnProjectContractValue, ReportToolUiStrings.ContractValueHeader, 0.10f, true),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnRevenueCal, ReportToolUiStrings.ProductionHeader, 0.10f, true),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnWipProject, ReportToolUiStrings.WipHeader, 0.10f, true),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnRemaining, ReportToolUiStrings.RemainingHeader, 0.10f, true),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnCostRatioP, ReportToolUiStrings.CostRatioHeader, 0.06f, false),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnCompletionF, ReportToolUiStrings.CompletionHeader, 0.06f, false),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnCustomer, ReportToolUiStrings.CustomerHeader, 0.09f, true),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnSumAdv, ReportToolUiStrings.AdvancesHeader, 0.09f, true),
                ProjectReportFactory.CreateColumn(ProjectReportsPrintExportService.ColumnCollections, ReportToolUiStrings.CollectedHeader, 0.09f, true)
            };
        }
    }
}
