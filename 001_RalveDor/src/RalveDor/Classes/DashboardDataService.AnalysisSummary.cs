/*
 * Builds the dashboard's analysis figures and chart tabs from ledger, trial-balance and stock
 * queries. LoadAnalysisSummary computes sales, cost of sales, gross profit, expenses and net
 * profit for the current and previous period, then resolves a fiscal year and passes it to
 * FillBalanceMetrics for point-in-time cash, receivables, payables and inventory. Each query runs
 * through RunPart with the summary's shared Failures list, and its result is turned into a
 * DashboardMetric that is either Ok or carries a reason and trace code. A store filter changes the
 * path: expenses and net profit become not applicable, and inventory comes from stock valuation
 * instead of the ledger. LoadAnalysisTab fills one tab per call, and only its default branch reads
 * the summary built earlier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using RalveDor.AppClasses.Accounts.Chart;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        /// <summary>
        /// Delegates the existence check to MelroliaSchemaProbeCache.TableExists with the given
        /// database wrapper and table name.
        /// </summary>
        private bool HasTable(DatabaseAccess db, string tableName) => MelroliaSchemaProbeCache.TableExists(db, tableName);

        /// <summary>
        /// Keeps a page size within 1..200: 0 becomes 1, 500 becomes 200, 50 stays 50.
        /// </summary>
        private int ClampPageSize(int size) => size < 1 ? 1 : size > 200 ? 200 : size;

        /// <summary>
        /// Parses through the value's string form, so null, DBNull and unparsable text all yield 0m
        /// and cannot be told apart from a real zero.
        /// </summary>
        private static decimal ToDecimal(object value) { decimal result; return value == null || value == DBNull.Value || !decimal.TryParse(Convert.ToString(value), out result) ? 0m : result; }

        /// <summary>
        /// Same string round trip as ToDecimal: a decimal such as 2.5 prints as "2.5", fails
        /// int.TryParse and returns 0.
        /// </summary>
        private static int ToInt32(object value) { int result; return value == null || value == DBNull.Value || !int.TryParse(Convert.ToString(value), out result) ? 0 : result; }

        /// <summary>
        /// DateTime.MinValue is the marker for null, DBNull or text that does not parse as a date.
        /// </summary>
        private static DateTime ToDateTime(object value) { DateTime result; return value == null || value == DBNull.Value || !DateTime.TryParse(Convert.ToString(value), out result) ? DateTime.MinValue : result; }

        public DashboardAnalysisSummary LoadAnalysisSummary(DashboardAnalysisRequest request, CancellationToken token)
        {
            // The context carries the current and previous filters, and its methods are the
            // loaders handed to RunPart below.
            var context = new PeriodComparisonContext();
            context.Service = this;
            // A null request throws before any query or cancellation check runs.
            if (request == null)
            { throw new ArgumentNullException(Localization2.UiStrings.bSK()); }
            token.ThrowIfCancellationRequested();
            // Both filters are set on the context before any of its methods are passed to RunPart.
            context.filter = request.ToFilter();
            // The previous period is derived from the current filter, and its bounds are copied
            // into the summary so the comparison basis can be shown.
            context.previous = GetPreviousPeriodFilter(context.filter);
            var summary = new DashboardAnalysisSummary
            {
                Request = request,
                PreviousFrom = context.previous.DateFrom,
                PreviousTo = context.previous.DateTo,
                LoadedAt = DateTime.Now
            };

            var period = FormatPeriod(context.filter.DateFrom, context.filter.DateTo);
            // Store text is appended only under a store filter; a null StoreName becomes empty
            // before trimming.
            var storeText = request.IsStoreFiltered ? Localization2.UiStrings.bSk() + (request.StoreName ?? string.Empty).Trim() + Localization2.UiStrings.Mr() : string.Empty;

            // The four period totals run one after another, and each can be cancelled through the
            // same token.
            var sales = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSL(), Localization2.UiStrings.agg(), context.CurrentTotal, token);
            var previousSales = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSl(), Localization2.UiStrings.bSM(), context.PreviousTotal, token);
            var cost = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSm(), Localization2.UiStrings.bQD(), context.CurrentCostOfSales, token);
            var previousCost = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSN(), Localization2.UiStrings.bSn(), context.PreviousCostOfSales, token);
            summary.Sales = BuildMetric(Localization2.UiStrings.bSL(), Localization2.UiStrings.agg(), sales, previousSales, Localization2.UiStrings.bSO() + period + storeText);
            summary.SalesCost = BuildMetric(Localization2.UiStrings.bSm(), Localization2.UiStrings.bQD(), cost, previousCost, Localization2.UiStrings.bSo() + period + storeText);
            // Marks cost of sales as a cost figure, which the summary chart also records per
            // point.
            summary.SalesCost.IsCostFigure = true;
            // Gross profit is sales minus cost in both periods; for example, sales 1000 and cost
            // 600 give 400 now, and previous 800 and 500 give 300.
            summary.GrossProfit = BuildCombinedMetric(Localization2.UiStrings.bSP(), Localization2.UiStrings.bSp(), sales, cost, (current, other) => current - other, previousSales, previousCost, Localization2.UiStrings.bSQ() + period + storeText);
            summary.GrossProfit.IsProfitFigure = true;

            if (request.IsStoreFiltered)
            {
                // Under a store filter no expense queries run, so expenses and net profit are both
                // marked not applicable.
                summary.Expenses = DashboardMetric.NotApplicable(Localization2.UiStrings.bSq(), Localization2.UiStrings.bRT(), Localization2.UiStrings.bSR());
                summary.NetProfit = DashboardMetric.NotApplicable(Localization2.UiStrings.bSr(), Localization2.UiStrings.bQF(), Localization2.UiStrings.bSS());
            }
            else
            {
                var expenses = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSq(), Localization2.UiStrings.bRT(), context.CurrentExpenses, token);
                var previousExpenses = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSs(), Localization2.UiStrings.bST(), context.PreviousExpenses, token);
                // The basis omits storeText because this branch only runs without a store filter.
                summary.Expenses = BuildMetric(Localization2.UiStrings.bSq(), Localization2.UiStrings.bRT(), expenses, previousExpenses, Localization2.UiStrings.bSt() + period);
                // Expenses are flagged so that a fall against the previous period counts as an
                // improvement.
                summary.Expenses.LowerIsBetter = true;
                // Gross profit is rebuilt as a result object so net profit can combine it with
                // expenses through the same failure-aware path; sales 1000, cost 600 and expenses
                // 250 give net profit 150.
                var grossProfit = CombineResults(sales, cost, (current, other) => current - other);
                var previousGrossProfit = CombineResults(previousSales, previousCost, (current, other) => current - other);
                summary.NetProfit = BuildCombinedMetric(Localization2.UiStrings.bSr(), Localization2.UiStrings.bQF(), grossProfit, expenses, (current, other) => current - other, previousGrossProfit, previousExpenses, Localization2.UiStrings.bSU() + period);
                summary.NetProfit.IsProfitFigure = true;
            }

            FiscalYearInfo fiscalYear = null;
            // A fiscal year id supplied by the request is used as is; otherwise it is looked up,
            // and a failed lookup leaves it null.
            if (request.FiscalYearId > 0)
            {
                fiscalYear = new FiscalYearInfo
                {
                    FiscalYearId = request.FiscalYearId,
                    FiscalYearName = request.FiscalYearName
                };
            }
            else
            {
                var fiscalResult = RunPart<FiscalYearInfo>(summary.Failures, Localization2.UiStrings.bSu(), Localization2.UiStrings.HJ(), context.BuildFiscalContext, token);
                fiscalYear = fiscalResult.Ok ? fiscalResult.Value : null;
            }
            // With no fiscal year the summary holds id 0 and an empty name.
            summary.FiscalYearId = fiscalYear == null ? 0 : fiscalYear.FiscalYearId;
            summary.FiscalYearName = fiscalYear == null ? string.Empty : fiscalYear.FiscalYearName ?? string.Empty;

            // Balance metrics run last because they need the resolved fiscal year and read the
            // failures recorded so far.
            FillBalanceMetrics(summary, request, context.filter, fiscalYear, token);

            if (request.IsStoreFiltered) { summary.Notes.Add(Localization2.UiStrings.bSV()); }
            return summary;
        }

        /// <summary>
        /// Fills the point-in-time metrics as of the filter's end date. Without a usable fiscal
        /// year, cash, receivables and payables become unavailable and no trial balance is queried.
        /// With one, it sums trial-balance rows for cash, queries receivables and payables, and
        /// takes inventory from the ledger, falling back to stock valuation when the ledger total
        /// is zero.
        /// </summary>
        private void FillBalanceMetrics(DashboardAnalysisSummary summary, DashboardAnalysisRequest request, DashboardFilterDto filter, FiscalYearInfo fiscalYear, CancellationToken token)
        {
            var balance = new BalanceContext();
            balance.Service = this;
            balance.context = fiscalYear;
            balance.filter = filter;
            // The as-of date drops the time part of DateTo.
            balance.AsOf = balance.filter.DateTo.Date;
            var asOfText = Localization2.UiStrings.bSv() + balance.AsOf.ToString(Localization2.UiStrings.gv(), Inv);
            var storeText = request.IsStoreFiltered ? Localization2.UiStrings.bSW() : string.Empty;
            // A null fiscal year and an id of 0 or less are handled alike.
            if (balance.context == null || balance.context.FiscalYearId <= 0)
            {
                var reason = Localization2.UiStrings.bSw() + balance.AsOf.ToString(Localization2.UiStrings.gv(), Inv) + Localization2.UiStrings.bSX();
                // Reuses the first non-blank trace code among failures recorded earlier, such as a
                // failed fiscal-year lookup; it is null when there is none.
                var traceCode = summary.Failures.Where(failure => !string.IsNullOrWhiteSpace(failure.TraceCode)).Select(failure => failure.TraceCode).FirstOrDefault();
                summary.Cash = DashboardMetric.Unavailable(Localization2.UiStrings.bSx(), Localization2.UiStrings.bQo(), reason, traceCode);
                summary.Receivables = DashboardMetric.Unavailable(Localization2.UiStrings.bSY(), Localization2.UiStrings.bQQ(), reason, traceCode);
                summary.Payables = DashboardMetric.Unavailable(Localization2.UiStrings.bSy(), Localization2.UiStrings.bQR(), reason, traceCode);
                // A store-filtered inventory figure comes from stock valuation, which does not
                // need a fiscal year, so it is still computed here.
                if (request.IsStoreFiltered) { summary.Inventory = BuildInventoryCostMetric(summary, balance.filter, request, token); }
                else { summary.Inventory = DashboardMetric.Unavailable(Localization2.UiStrings.bSZ(), Localization2.UiStrings.bQU(), reason, traceCode); }
                summary.Inventory.IsCostFigure = true;
                // Returning here skips every trial-balance query.
                return;
            }

            // The fiscal label uses the trimmed name, or the id in invariant culture when the name
            // is blank.
            var fiscalText = Localization2.UiStrings.bSz() + (string.IsNullOrWhiteSpace(balance.context.FiscalYearName) ? balance.context.FiscalYearId.ToString(Inv) : balance.context.FiscalYearName.Trim());
            var cashResult = RunPart<DataTable>(summary.Failures, Localization2.UiStrings.bSx(), Localization2.UiStrings.bQo(), balance.LoadTrialBalance, token);
            // A failed trial-balance load makes cash unavailable but does not stop the receivables
            // and payables queries below.
            if (!cashResult.Ok) { summary.Cash = DashboardMetric.Unavailable(Localization2.UiStrings.bSx(), Localization2.UiStrings.bQo(), cashResult.Reason, cashResult.TraceCode); }
            else
            {
                // The net total, the positive-only sum and the negative rows are tracked
                // separately so the note can compare them.
                var total = 0m; var securedPositive = 0m; var uncoveredNegative = 0m; var negativeRows = new List<string>();
                foreach (DataRow row in cashResult.Value.Rows)
                {
                    // Each row is rounded before it is added, so the total is the sum of rounded
                    // amounts.
                    var amount = ToRoundedDecimal(row[Localization2.UiStrings.ad()]);
                    total += amount;
                    // Zero rows add nothing and are not listed as negatives.
                    if (amount > 0m) { securedPositive += amount; }
                    else if (amount < 0m)
                    {
                        uncoveredNegative += amount; negativeRows.Add(Localization2.UiStrings.aDZ() + Convert.ToString(row[Localization2.UiStrings.aa()], Inv) + Localization2.UiStrings.aDz() + amount.ToString(Localization2.UiStrings.bsA(), Inv));
                    }
                }
                // The value is the net total including negatives; rows 500, -120 and 0 give 380,
                // with a positive-only sum of 500 and one listed negative row.
                summary.Cash = new DashboardMetric
                {
                    Key = Localization2.UiStrings.bSx(),
                    Title = Localization2.UiStrings.bQo(),
                    State = DashboardValueState.Ok,
                    Value = ToRoundedDecimal(total),
                    Basis = Localization2.UiStrings.bsa() + JoinedCashPrefixes() + Localization2.UiStrings.FieldSeparator() + asOfText + fiscalText + storeText
                };
                // The note names at most three negative rows, adds a suffix when there are more,
                // and sets the positive-only sum against the net total; five negative rows show
                // three plus the suffix.
                if (negativeRows.Count > 0) { summary.Cash.Note = Localization2.UiStrings.bsB() + string.Join(Localization2.UiStrings.Lh(), negativeRows.Take(3).ToArray()) + (negativeRows.Count > 3 ? Localization2.UiStrings.bsb() : string.Empty) + Localization2.UiStrings.bsC() + ToRoundedDecimal(securedPositive).ToString(Localization2.UiStrings.bsA(), Inv) + Localization2.UiStrings.bsc() + ToRoundedDecimal(total).ToString(Localization2.UiStrings.bsA(), Inv) + Localization2.UiStrings.El(); }
            }

            // Each basis lists the chart-map prefixes the position total is drawn from.
            var receivableResult = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSY(), Localization2.UiStrings.bQQ(), balance.ReceivablesTotal, token);
            summary.Receivables = BuildMetricFromResult(Localization2.UiStrings.bSY(), Localization2.UiStrings.bQQ(), receivableResult, Localization2.UiStrings.bsD() + UasChartMap.Position.Receivables.Join(Localization2.UiStrings.Lu()) + Localization2.UiStrings.FieldSeparator() + asOfText + fiscalText + storeText);
            var payableResult = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSy(), Localization2.UiStrings.bQR(), balance.PayablesTotal, token);
            summary.Payables = BuildMetricFromResult(Localization2.UiStrings.bSy(), Localization2.UiStrings.bQR(), payableResult, Localization2.UiStrings.bsd() + UasChartMap.Position.Payables.Join(Localization2.UiStrings.Lu()) + Localization2.UiStrings.FieldSeparator() + asOfText + fiscalText + storeText);
            // A store-filtered inventory returns early; BuildInventoryCostMetric sets the cost
            // flag itself.
            if (request.IsStoreFiltered) { summary.Inventory = BuildInventoryCostMetric(summary, balance.filter, request, token); return; }
            var inventoryResult = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bSZ(), Localization2.UiStrings.bQU(), balance.InventoryTotal, token);
            if (!inventoryResult.Ok) { summary.Inventory = DashboardMetric.Unavailable(Localization2.UiStrings.bSZ(), Localization2.UiStrings.bQU(), inventoryResult.Reason, inventoryResult.TraceCode); }
            else if (inventoryResult.Value != 0m)
            {
                summary.Inventory = BuildMetricFromResult(Localization2.UiStrings.bSZ(), Localization2.UiStrings.bQU(), inventoryResult, Localization2.UiStrings.bsE() + UasChartMap.Position.Inventory.Join(Localization2.UiStrings.Lu()) + Localization2.UiStrings.FieldSeparator() + asOfText + fiscalText);
            }
            else
            {
                // The fallback is recorded under its own key, while the metric keeps the inventory
                // key and title.
                var fallback = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bse(), Localization2.UiStrings.bsF(), balance.StockValuationTotal, token);
                summary.Inventory = BuildMetricFromResult(Localization2.UiStrings.bSZ(), Localization2.UiStrings.bQU(), fallback, Localization2.UiStrings.bsf() + UasChartMap.Position.Inventory.Join(Localization2.UiStrings.Lu()) + Localization2.UiStrings.bsG() + asOfText);
            }
            summary.Inventory.IsCostFigure = true;
        }

        /// <summary>
        /// Values stock for the filter's store and end date through an InventoryLoadScope and
        /// always returns a cost-flagged inventory metric. The basis names the store and the end
        /// date, and a failed valuation still yields a metric built from the failed result.
        /// </summary>
        private DashboardMetric BuildInventoryCostMetric(DashboardAnalysisSummary summary, DashboardFilterDto filter, DashboardAnalysisRequest request, CancellationToken token)
        {
            var scope = new InventoryLoadScope();
            scope.Service = this;
            scope.filter = filter;
            var result = RunPart<decimal>(summary.Failures, Localization2.UiStrings.bse(), Localization2.UiStrings.bsg(), scope.StockValuationTotal, token);
            var metric = BuildMetricFromResult(Localization2.UiStrings.bSZ(), Localization2.UiStrings.bQU(), result, Localization2.UiStrings.bsH() + (request.StoreName ?? string.Empty).Trim() + Localization2.UiStrings.bsh() + scope.filter.DateTo.ToString(Localization2.UiStrings.gv(), Inv));
            metric.IsCostFigure = true;
            return metric;
        }

        /// <summary>
        /// Queries cash-prefix account balances for one fiscal year up to asOf, with no cost
        /// centre. The same parameter list takes the IN-clause parameters and is then passed to
        /// QueryTable, so it must be a mutable copy. The SQL signs balances by account nature,
        /// keeps the lower-bound anchor clause, and applies the header clause with position scope.
        /// </summary>
        private DataTable QueryAccountBalances(int fiscalYearId, DateTime asOf)
        {
            var parameters = BuildCostCenterParameters(fiscalYearId, asOf, default(int?)).ToList();
            var inClause = BuildNamedInClause(Localization2.UiStrings.bqj(), BalanceSheetCashPrefixes(), parameters, Localization2.UiStrings.bqK());
            var sql = Localization2.UiStrings.bsI() + LedgerBalanceSql.SignedByNature(Localization2.UiStrings.bsi(), Localization2.UiStrings.bFP()) + Localization2.UiStrings.bsJ() + inClause + Localization2.UiStrings.EU();
            sql += AccountBalanceAnchorSql.LowerBoundClause(Localization2.UiStrings.bqE(), Localization2.UiStrings.bqi()) + LedgerBalanceSql.HeaderClause(Localization2.UiStrings.bqG(), LedgerBalanceSql.LedgerScope.Position) + Localization2.UiStrings.bsj();
            return QueryTable(sql, parameters);
        }

        /// <summary>
        /// Totals stock value up to the end of DateTo: the bound is midnight of the next day, so a
        /// DateTo at any time of day includes that whole day. A null StoreId is bound as DBNull,
        /// and the scalar result is rounded.
        /// </summary>
        private decimal GetInventoryTotal(DashboardFilterDto filter)
        {
            var parameters = new List<MySqlParameter> { new MySqlParameter(Localization2.UiStrings.bsK(), MySqlDbType.DateTime) { Value = filter.DateTo.Date.AddDays(1) }, new MySqlParameter(Localization2.UiStrings.bsk(), MySqlDbType.Int32) { Value = (object)filter.StoreId ?? DBNull.Value } };
            var sql = Localization2.UiStrings.bqe() + BuildBucketExpression(Localization2.UiStrings.bRN()) + Localization2.UiStrings.bsL() + InventoryBalanceSql.AffectsStockClause(Localization2.UiStrings.bRN()) + Localization2.UiStrings.axF();
            return ToRoundedDecimal(QueryScalarDecimal(sql, parameters));
        }

        /// <summary>
        /// Builds one tab view. Cancellation is checked before and after the section builder, so a
        /// cancellation during building throws instead of returning a partial view. Each listed tab
        /// code maps to the builder shown, and every other code falls to AddFinancialCharts, the
        /// only branch that reads summary.
        /// </summary>
        public DashboardTabView LoadAnalysisTab(DashboardTabCode tab, DashboardAnalysisRequest request, DashboardAnalysisSummary summary, CancellationToken token)
        {
            if (request == null) { throw new ArgumentNullException(Localization2.UiStrings.bSK()); }
            token.ThrowIfCancellationRequested();
            var view = new DashboardTabView { Tab = tab, LoadedAt = DateTime.Now };
            var filter = request.ToFilter();
            switch (tab)
            {
                case DashboardTabCode.Financial: BuildFinancialSection(view, request, filter, token); break;
                case DashboardTabCode.Projects: BuildSalesSection(view, request, filter, token); break;
                case DashboardTabCode.Cash: BuildExpenseSection(view, request, filter, token); break;
                case DashboardTabCode.Debts: BuildTrendSection(view, request, filter, token); break;
                case DashboardTabCode.Customers: BuildProfitabilitySection(view, request, filter, token); break;
                case DashboardTabCode.Suppliers: BuildAgingSection(view, request, filter, token); break;
                case DashboardTabCode.Items: PopulateOverviewTab(view, request, filter, token); break;
                case DashboardTabCode.Currencies: PopulateProfitTab(view, request, filter, token); break;
                case DashboardTabCode.Users: PopulateCountTab(view, request, filter, token); break;
                case DashboardTabCode.Time: PopulateTrendTab(view, request, filter, token); break;
                default: AddFinancialCharts(view, request, filter, summary, token); break;
            }
            token.ThrowIfCancellationRequested();
            return view;
        }

        /// <summary>
        /// Adds the financial chart blocks through AddChartBlock in a fixed call order, each loaded
        /// by a ChartLoadScope method on the current filter under the same token. The summary chart
        /// is built from already-loaded metrics and is added between the donut and quantity blocks.
        /// Only the first two charts carry the store text in their basis.
        /// </summary>
        private void AddFinancialCharts(DashboardTabView view, DashboardAnalysisRequest request, DashboardFilterDto filter, DashboardAnalysisSummary summary, CancellationToken token)
        {
            var charts = new ChartLoadScope();
            charts.Service = this;
            charts.filter = filter;
            var grain = request.GrainCaption;
            var storeText = request.IsStoreFiltered ? Localization2.UiStrings.bsl() : string.Empty;
            // Both series read Value2 and Value3 with their flag false.
            var series = new[] { new DashboardSeries(Localization2.UiStrings.bsm(), DashboardSeriesField.Value2, false), new DashboardSeries(Localization2.UiStrings.bsN(), DashboardSeriesField.Value3, false) };
            var revenueChart = AddChartBlock(view, Localization2.UiStrings.bsM(), Localization2.UiStrings.ars(), DashboardChartShape.Columns, DashboardNumberKind.Money, charts.RevenueSeries, token, series);
            revenueChart.Wide = true;
            revenueChart.Basis = Localization2.UiStrings.bsn() + JoinedCashPrefixes() + Localization2.UiStrings.bsO() + grain + Localization2.UiStrings.bso() + storeText;
            revenueChart.EmptyText = Localization2.UiStrings.bsP();
            // The third series reads Value and is the only one here with its flag set to true.
            var series2 = new[] { new DashboardSeries(Localization2.UiStrings.aSE(), DashboardSeriesField.Value2, false), new DashboardSeries(Localization2.UiStrings.bRT(), DashboardSeriesField.Value3, false), new DashboardSeries(Localization2.UiStrings.bQF(), DashboardSeriesField.Value, true) };
            var profitChart = AddChartBlock(view, Localization2.UiStrings.bsp(), Localization2.UiStrings.bsQ(), DashboardChartShape.Columns, DashboardNumberKind.Money, charts.ExpenseSeries, token, series2);
            profitChart.Wide = true;
            profitChart.IsProfitFigure = true;
            profitChart.Basis = Localization2.UiStrings.bsq() + grain + Localization2.UiStrings.bsR() + storeText;
            profitChart.EmptyText = Localization2.UiStrings.bsr();
            var areaChart = AddChartBlock(view, Localization2.UiStrings.bsS(), Localization2.UiStrings.bss(), DashboardChartShape.Area, DashboardNumberKind.Money, charts.ProfitSeries, token);
            areaChart.Wide = true;
            areaChart.Basis = Localization2.UiStrings.bsT();
            areaChart.EmptyText = Localization2.UiStrings.bst();
            var donutChart = AddChartBlock(view, Localization2.UiStrings.bsU(), Localization2.UiStrings.bsu(), DashboardChartShape.Donut, DashboardNumberKind.Money, charts.MonthlySeries, token);
            donutChart.Basis = Localization2.UiStrings.bsV();
            donutChart.EmptyText = Localization2.UiStrings.bsv();
            AddFinancialSummaryChart(view, request, summary);
            var quantityChart = AddChartBlock(view, Localization2.UiStrings.bsW(), Localization2.UiStrings.bsw(), DashboardChartShape.HorizontalBars, DashboardNumberKind.Quantity, charts.SparklineSeries, token);
            quantityChart.Basis = Localization2.UiStrings.bsX();
            quantityChart.EmptyText = Localization2.UiStrings.bsx();
            var stockChart = AddChartBlock(view, Localization2.UiStrings.bsY(), Localization2.UiStrings.bsy(), DashboardChartShape.HorizontalBars, DashboardNumberKind.Money, charts.WeeklySeries, token);
            stockChart.IsCostFigure = true;
            // Stock charts state their as-of date from the filter's end date, not the start of the
            // period.
            stockChart.Basis = Localization2.UiStrings.bsZ() + charts.filter.DateTo.ToString(Localization2.UiStrings.gv(), Inv);
            stockChart.EmptyText = Localization2.UiStrings.bsz();
            var stockShareChart = AddChartBlock(view, Localization2.UiStrings.bTA(), Localization2.UiStrings.bTa(), DashboardChartShape.Donut, DashboardNumberKind.Money, charts.DailySeries, token);
            stockShareChart.IsCostFigure = true;
            stockShareChart.Basis = Localization2.UiStrings.bsZ() + charts.filter.DateTo.ToString(Localization2.UiStrings.gv(), Inv) + Localization2.UiStrings.bTB();
            stockShareChart.EmptyText = Localization2.UiStrings.bsz();
            var countChart = AddChartBlock(view, Localization2.UiStrings.Uj(), Localization2.UiStrings.bTb(), DashboardChartShape.HorizontalBars, DashboardNumberKind.Count, charts.QuarterlySeries, token);
            countChart.Basis = Localization2.UiStrings.bTC();
            countChart.EmptyText = Localization2.UiStrings.bTc();
        }

        /// <summary>
        /// Draws the period's summary metrics as horizontal bars. The chart is added to the view
        /// before any check, so it appears even when it cannot be filled. Each tuple holds the
        /// metric, label, cost flag and profit flag. A store filter leaves three bars and no filter
        /// gives five. If any of them is null or not Ok, the whole chart becomes unavailable and no
        /// partial points are drawn.
        /// </summary>
        private void AddFinancialSummaryChart(DashboardTabView view, DashboardAnalysisRequest request, DashboardAnalysisSummary summary)
        {
            var chart = new DashboardChartBlock
            {
                Key = Localization2.UiStrings.bTD(),
                Title = Localization2.UiStrings.bTd(),
                Shape = DashboardChartShape.HorizontalBars,
                NumberKind = DashboardNumberKind.Money,
                Basis = Localization2.UiStrings.bTE() + FormatPeriod(request.DateFrom, request.DateTo),
                EmptyText = Localization2.UiStrings.bTe()
            };
            view.Charts.Add(chart);
            // A missing summary marks the chart unavailable and adds no points.
            if (summary == null) { chart.State = DashboardValueState.Unavailable; chart.StateText = Localization2.UiStrings.bTF(); return; }
            var metrics = new List<Tuple<DashboardMetric, string, bool, bool>> { Tuple.Create(summary.Sales, Localization2.UiStrings.agg(), false, false), Tuple.Create(summary.SalesCost, Localization2.UiStrings.bQD(), true, false), Tuple.Create(summary.GrossProfit, Localization2.UiStrings.bSp(), false, true) };
            if (!request.IsStoreFiltered) { metrics.Add(Tuple.Create(summary.Expenses, Localization2.UiStrings.bRT(), false, false)); metrics.Add(Tuple.Create(summary.NetProfit, Localization2.UiStrings.bQF(), false, true)); }
            // Only the first unresolved metric is named; its trace code is copied, or left null
            // when the metric itself is null.
            var unresolved = metrics.FirstOrDefault(metric => metric.Item1 == null || metric.Item1.State != DashboardValueState.Ok);
            if (unresolved != null)
            {
                chart.State = DashboardValueState.Unavailable;
                chart.StateText = Localization2.UiStrings.bTf() + unresolved.Item2 + Localization2.UiStrings.bTG();
                chart.TraceCode = unresolved.Item1 == null ? null : unresolved.Item1.TraceCode;
                return;
            }
            // A null Value becomes 0 through GetValueOrDefault, although every metric here has
            // already passed the Ok check.
            foreach (var metric in metrics) { chart.Points.Add(new DashboardChartPointDto { Label = metric.Item2, Value = metric.Item1.Value.GetValueOrDefault(), IsCostFigure = metric.Item3, IsProfitFigure = metric.Item4 }); }
            // The store note is added only when the points were actually drawn.
            if (request.IsStoreFiltered) { view.Notes.Add(Localization2.UiStrings.bTg()); }
        }
    }
}
