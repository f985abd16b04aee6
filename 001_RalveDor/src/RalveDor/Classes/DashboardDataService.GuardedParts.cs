/*
 * Builds the guarded, block-by-block parts of the dashboard. Each chart or table block gets its
 * data from a loader delegate, and RunPart calls that loader inside a try/catch, so a failing
 * query marks only its own block Unavailable with a reason and trace code while the other blocks
 * still load. Small context classes hold the service and a tab's filter and expose those loaders,
 * which either forward to service queries or throw NotSupportedException. LogFailure keeps a
 * per-instance map from exception signature to trace code, so a repeated identical failure is
 * logged once. The metric builders turn PartResult values into DashboardMetric entries, and
 * DelegateCache holds mappers from rows to chart points and records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using RalveDor.AppForms.Invoice;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        // واژگان فاکتور (سراسری): تنها عامل فروش و خرید در کل گزارش‌ها
        private static readonly string SaleKindsI =
            DaqiqInvoiceKinds.In(Localization2.UiStrings.Bay(), DaqiqInvoiceKinds.SaleKinds);

        /// <summary>
        /// Like SaleKindsI, each of these static strings is computed once, when the type
        /// initializes, by passing Bay() and one kind set from DaqiqInvoiceKinds to In.
        /// </summary>
        private static readonly string PurchaseKindsI =
            DaqiqInvoiceKinds.In(Localization2.UiStrings.Bay(), DaqiqInvoiceKinds.PurchaseKinds);

        /// <summary>
        /// QueryNetSaleRows splices SaleScopeI, not SaleKindsI, into its SQL after buv(). Changing
        /// this kind set therefore changes which invoices the net-sale rows cover.
        /// </summary>
        private static readonly string SaleScopeI =
            DaqiqInvoiceKinds.In(Localization2.UiStrings.Bay(), DaqiqInvoiceKinds.SaleScopeKinds);

        private static readonly string PurchaseScopeI =
            DaqiqInvoiceKinds.In(Localization2.UiStrings.Bay(), DaqiqInvoiceKinds.PurchaseScopeKinds);

        // مقدارهای علامت‌دار (منفی در فاکتور بازگشت): مبلغ و مبلغ پرداخت ثبت‌شده هر فاکتور
        private static readonly string NetSaleAmount =
            DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bVa());

        /// <summary>
        /// NetSalePaid uses the same helper as NetSaleAmount, with bVB() in place of bVa() as the
        /// second argument, so the two fragments differ only in the figure they sign.
        /// </summary>
        private static readonly string NetSalePaid =
            DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bVB());

        /// <summary>
        /// The purchase fragments pair SignedPurchaseAmount with the same second arguments as the
        /// sale side, bVa() and bVB(), and add bVb() for NetPurchaseLanded.
        /// </summary>
        private static readonly string NetPurchaseAmount =
            DaqiqInvoiceKinds.SignedPurchaseAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bVa());

        private static readonly string NetPurchasePaid =
            DaqiqInvoiceKinds.SignedPurchaseAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bVB());

        private static readonly string NetPurchaseLanded =
            DaqiqInvoiceKinds.SignedPurchaseAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bVb());

        /// <summary>
        /// Maps an exception signature (full type name, the kc() separator, then the message) to
        /// the trace code LogFailure received for it. Ordinal comparison keeps signatures that
        /// differ only in case apart. The map belongs to one service instance, so a new instance
        /// logs the same failure again.
        /// </summary>
        private readonly Dictionary<string, string> _partTraceBySignature =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The invariant culture keeps FormatPeriod's date text independent of the thread's current
        /// culture and calendar.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region بازه‌های جاری / سال مالی

        /// <summary>
        /// Fiscal-year record returned by FindFiscalYear. BalanceContext reads FiscalYearId from it
        /// to load account balances, and FinancialContext passes the whole record to each Apply
        /// step.
        /// </summary>
        private sealed class FiscalYearInfo
        {
            public int FiscalYearId { get; set; }
            public string FiscalYearName { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }

        /// <summary>
        /// Joins bVA(), the start date, aYe() and the end date, both dates formatted with the gv()
        /// pattern. The arguments are printed in the order given, so a from later than to appears
        /// as is.
        /// </summary>
        private static string FormatPeriod(DateTime from, DateTime to)
        {
            return Localization2.UiStrings.bVA() + from.ToString(Localization2.UiStrings.gv(), Inv)
                + Localization2.UiStrings.aYe() + to.ToString(Localization2.UiStrings.gv(), Inv);
        }

        #endregion

        #region داشبورد وضعیت (فاز ۲)

        /// <summary>
        /// Holds four balance-position figures. Each property is 0m until it is set.
        /// </summary>
        private sealed class BalancePositionTotals
        {
            public decimal CashAndEquivalents { get; set; }
            public decimal Receivables { get; set; }
            public decimal Payables { get; set; }
            public decimal InventoryValue { get; set; }
        }

        /// <summary>
        /// One cost center's project figures. MapProjectRow fills the nine stored properties from
        /// columns 0 to 8. NetProfit and MarginPercent are computed on every read rather than
        /// stored.
        /// </summary>
        private sealed class ProjectRow
        {
            public int CenterId { get; set; }
            public string CenterName { get; set; }
            public string ContractNo { get; set; }
            public decimal ContractValue { get; set; }
            public string ProjectStatus { get; set; }
            public decimal CompletionPercent { get; set; }
            public decimal Revenue { get; set; }
            public decimal Expenses { get; set; }
            public decimal WipBalance { get; set; }
            /// <summary>Net profit as a percent of revenue; 0 when there is no revenue.</summary>
            public decimal MarginPercent
            {
                // Example: Revenue 200 and Expenses 150 give NetProfit 50, then 50 / 200 * 100 =
                // 25. A loss gives a negative percent.
                get { return Revenue == 0m ? 0m : NetProfit / Revenue * 100m; }
            }
            public decimal NetProfit
            {
                // Negative when Expenses exceed Revenue. Several DelegateCache getters and
                // chart-point builders read this value.
                get { return Revenue - Expenses; }
            }
        }

        /// <summary>
        /// True only when the holder has a table, its ExtendedProperties contains the key, and the
        /// stored value is not null. The short-circuit order keeps the indexer from running on a
        /// null table. The holder is passed by ref but only read.
        /// </summary>
        private static bool HasExtendedValue(string key, ref BalanceSheetHolder holder)
        {
            return holder.Table != null
                && holder.Table.ExtendedProperties.ContainsKey(key)
                && holder.Table.ExtendedProperties[key] != null;
        }

        /// <summary>
        /// Returns 0m for a missing table, key or null value, so a stored zero and an absent entry
        /// read the same. A present value goes through Convert.ToDecimal, which throws if the
        /// object cannot be converted.
        /// </summary>
        private static decimal GetExtendedDecimal(string key, ref BalanceSheetHolder holder)
        {
            if (!HasExtendedValue(key, ref holder))
                return 0m;
            return Convert.ToDecimal(holder.Table.ExtendedProperties[key]);
        }

        #endregion

        #region حالة الأقسام

        // The loaders the analysis tabs hand to RunPart, each with the filter of its tab. A loader
        // that reads a service query calls it; a loader whose query is not in the repo throws
        // NotSupportedException, which RunPart records, so its block shows as unavailable with a
        // trace code instead of made-up figures.

        private sealed class PeriodComparisonContext
        {
            /// <summary>
            /// Service and both filters are plain fields set by the creator, and each method reads
            /// them when it is called. The filter field drives the current figures, and previous
            /// drives the comparison period. Each sales or cost-of-sales pair calls the same
            /// service query with the two filters, which keeps the current and previous figures
            /// comparable.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            public DashboardFilterDto previous;
            internal decimal CurrentTotal() { return Service.GetNetSalesTotal(filter); }
            internal decimal PreviousTotal() { return Service.GetNetSalesTotal(previous); }
            internal decimal CurrentCostOfSales() { return Service.GetCostOfSalesTotal(filter); }
            internal decimal PreviousCostOfSales() { return Service.GetCostOfSalesTotal(previous); }
            /// <summary>
            /// Run through RunPart, each expense loader yields a failed PartResult. A metric built
            /// with CombineResults from one of them carries that failure's reason and trace code.
            /// </summary>
            internal decimal CurrentExpenses() { throw new NotSupportedException(nameof(CurrentExpenses)); }
            internal decimal PreviousExpenses() { throw new NotSupportedException(nameof(PreviousExpenses)); }
            /// <summary>
            /// BuildFiscalContext reads only filter, never previous, so the fiscal year always
            /// comes from the current period.
            /// </summary>
            internal FiscalYearInfo BuildFiscalContext() { return Service.FindFiscalYear(filter); }
        }

        private sealed class BalanceContext
        {
            /// <summary>
            /// Set context and AsOf before LoadTrialBalance runs, since it passes
            /// context.FiscalYearId and AsOf to QueryAccountBalances. If context is null there, the
            /// call throws, and RunPart records that like any other failure.
            /// </summary>
            public DashboardDataService Service;
            public FiscalYearInfo context;
            public DashboardFilterDto filter;
            public DateTime AsOf;
            internal DataTable LoadTrialBalance() { return Service.QueryAccountBalances(context.FiscalYearId, AsOf); }
            internal decimal ReceivablesTotal() { throw new NotSupportedException(nameof(ReceivablesTotal)); }
            internal decimal PayablesTotal() { throw new NotSupportedException(nameof(PayablesTotal)); }
            /// <summary>
            /// InventoryTotal and StockValuationTotal both use filter but call different service
            /// queries: GetInventoryBalance and GetInventoryTotal.
            /// </summary>
            internal decimal InventoryTotal() { return Service.GetInventoryBalance(filter); }
            // Used when the ledger inventory is zero: the stock valuation at the period end.
            internal decimal StockValuationTotal() { return Service.GetInventoryTotal(filter); }
        }

        private sealed class InventoryLoadScope
        {
            /// <summary>
            /// Exposes only the stock-valuation query, the same call as
            /// BalanceContext.StockValuationTotal, for a block that needs no fiscal-year state.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal decimal StockValuationTotal() { return Service.GetInventoryTotal(filter); }
        }

        private sealed class ChartLoadScope
        {
            /// <summary>
            /// Each series loader here throws NotSupportedException with its own name as the
            /// message. The messages differ, so LogFailure builds a different signature and trace
            /// code for each series.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> RevenueSeries() { throw new NotSupportedException(nameof(RevenueSeries)); }
            internal List<DashboardChartPointDto> ExpenseSeries() { throw new NotSupportedException(nameof(ExpenseSeries)); }
            internal List<DashboardChartPointDto> ProfitSeries() { throw new NotSupportedException(nameof(ProfitSeries)); }
            internal List<DashboardChartPointDto> MonthlySeries() { throw new NotSupportedException(nameof(MonthlySeries)); }
            internal List<DashboardChartPointDto> SparklineSeries() { throw new NotSupportedException(nameof(SparklineSeries)); }
            internal List<DashboardChartPointDto> WeeklySeries() { throw new NotSupportedException(nameof(WeeklySeries)); }
            internal List<DashboardChartPointDto> DailySeries() { throw new NotSupportedException(nameof(DailySeries)); }
            internal List<DashboardChartPointDto> QuarterlySeries() { throw new NotSupportedException(nameof(QuarterlySeries)); }
        }

        /// <summary>
        /// The financial tab fills one DTO step by step with the same steps as
        /// LoadFinancialStatements: income, balance sheet, then breakdowns and rows. The trend is
        /// read from the DTO when the breakdown step already built it.
        /// </summary>
        private sealed class FinancialContext
        {
            /// <summary>
            /// Assign FiscalYear and Financial before the Apply steps run, because those steps pass
            /// both to the service. CreateContext only returns the fiscal year and stores nothing,
            /// so the caller must copy its result into FiscalYear. Returning true lets each step
            /// run through RunPart as a Func&lt;bool&gt;.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            public FiscalYearInfo FiscalYear;
            public DashboardFinancialDto Financial;
            public bool collections;
            internal FiscalYearInfo CreateContext() { return Service.FindFiscalYear(filter); }
            internal bool ApplyIncomeSnapshot() { Service.ApplyIncomeSnapshot(Financial, filter, FiscalYear); return true; }
            internal bool ApplyBalanceSheet() { Service.ApplyBalanceSheet(Financial, filter, FiscalYear); return true; }
            internal bool ApplyChartsAndRows() { Service.ApplyChartsAndRows(Financial, filter, FiscalYear); return true; }
            internal List<DashboardChartPointDto> TrendOrCached()
            {
                // The cached trend is reused only when collections is true and Trend is non-null
                // and non-empty. Otherwise BuildTrendPoints runs with filter, FiscalYear and 12.
                // Example: collections true with a Trend of 0 points still runs the query.
                if (collections && Financial.Trend != null && Financial.Trend.Count > 0) return Financial.Trend;
                return Service.BuildTrendPoints(filter, FiscalYear, 12);
            }
        }

        private sealed class ProjectRowsContext
        {
            /// <summary>
            /// Forwards to GetCenterResultList. The ProjectRow list it returns matches the
            /// Func&lt;ProjectRow, …&gt; slots in DelegateCache.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<ProjectRow> LoadProfitRows() { return Service.GetCenterResultList(filter); }
        }

        private sealed class ExpenseReportState
        {
            /// <summary>
            /// The state classes from here on share one pattern: the creator sets Service and
            /// filter, and each loader throws NotSupportedException named after itself. RunPart
            /// turns each throw into an Unavailable block with its own trace code.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadMainChart() { throw new NotSupportedException(nameof(LoadMainChart)); }
            internal List<DashboardChartPointDto> LoadSecondaryChart() { throw new NotSupportedException(nameof(LoadSecondaryChart)); }
            internal DataTable LoadRows() { throw new NotSupportedException(nameof(LoadRows)); }
        }

        private sealed class ProjectChartContext
        {
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadCostCenterChart() { throw new NotSupportedException(nameof(LoadCostCenterChart)); }
            internal List<DashboardChartPointDto> LoadStatusChart() { throw new NotSupportedException(nameof(LoadStatusChart)); }
            internal DataTable LoadProjectTable() { throw new NotSupportedException(nameof(LoadProjectTable)); }
        }

        private sealed class OutstandingState
        {
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadRevenueChart() { throw new NotSupportedException(nameof(LoadRevenueChart)); }
            internal List<DashboardChartPointDto> LoadExpenseChart() { throw new NotSupportedException(nameof(LoadExpenseChart)); }
            internal DataTable LoadRevenueTable() { throw new NotSupportedException(nameof(LoadRevenueTable)); }
        }

        private sealed class AgingState
        {
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadCashChart() { throw new NotSupportedException(nameof(LoadCashChart)); }
            internal List<DashboardChartPointDto> LoadTrendChart() { throw new NotSupportedException(nameof(LoadTrendChart)); }
            internal DataTable LoadStatementTable() { throw new NotSupportedException(nameof(LoadStatementTable)); }
        }

        private sealed class FirstTabState
        {
            /// <summary>
            /// PopulateOverviewTab uses this state. Its two chart loaders and one table loader are
            /// passed as method groups to AddChartBlock and AddTableBlock.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadInventoryChart() { throw new NotSupportedException(nameof(LoadInventoryChart)); }
            internal List<DashboardChartPointDto> LoadStockChart() { throw new NotSupportedException(nameof(LoadStockChart)); }
            internal DataTable LoadInventoryTable() { throw new NotSupportedException(nameof(LoadInventoryTable)); }
        }

        private sealed class SecondTabState
        {
            /// <summary>
            /// PopulateProfitTab uses this state, with one chart loader and one table loader.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadUsersChart() { throw new NotSupportedException(nameof(LoadUsersChart)); }
            internal DataTable LoadUsersTable() { throw new NotSupportedException(nameof(LoadUsersTable)); }
        }

        private sealed class SlowItemsContext
        {
            /// <summary>
            /// PopulateCountTab uses this state, with one chart loader and one table loader.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadSlowItemsChart() { throw new NotSupportedException(nameof(LoadSlowItemsChart)); }
            internal DataTable LoadSlowItemsTable() { throw new NotSupportedException(nameof(LoadSlowItemsTable)); }
        }

        private sealed class FourthTabState
        {
            /// <summary>
            /// PopulateTrendTab uses this state. Its chart loader feeds the two-series column chart
            /// and its table loader feeds the table.
            /// </summary>
            public DashboardDataService Service;
            public DashboardFilterDto filter;
            internal List<DashboardChartPointDto> LoadMixChart() { throw new NotSupportedException(nameof(LoadMixChart)); }
            internal DataTable LoadMixTable() { throw new NotSupportedException(nameof(LoadMixTable)); }
        }

        #endregion

        #region پشتیبان حالت بلوک‌محور

        /// <summary>
        /// نتیجهٔ تلاش محافظت‌شده.
        /// </summary>
        private sealed class PartResult<T>
        {
            /// <summary>
            /// When Ok is true, Value holds the loaded result and Reason and TraceCode stay null.
            /// When Ok is false, Value stays default(T). Reason and TraceCode then come from
            /// RunPart, or stay null when CombineResults creates the failure for a null operand.
            /// </summary>
            public bool Ok;
            public T Value;
            public string Reason;
            public string TraceCode;
        }

        /// <summary>
        /// هر بلوک به‌صورت جدا واکشی می‌شود؛ خطا همان لحظه در بلوک ثبت می‌گردد.
        /// </summary>
        private DashboardChartBlock AddChartBlock(DashboardTabView view, string key, string title,
            DashboardChartShape shape, DashboardNumberKind numberKind,
            Func<List<DashboardChartPointDto>> load, CancellationToken ct,
            params DashboardSeries[] series)
        {
            // Block metadata is set before loading, so a failed block still carries its key,
            // title, shape and series. With no series passed, one series named after the title
            // reads DashboardSeriesField.Value. Passing series, as PopulateTrendTab does, replaces
            // that default entirely.
            var block = new DashboardChartBlock
            {
                Key = key,
                Title = title,
                Shape = shape,
                NumberKind = numberKind,
                Series = (series == null || series.Length == 0)
                    ? new List<DashboardSeries> { new DashboardSeries(title, DashboardSeriesField.Value, false) }
                    : series.ToList()
            };
            // The part name is buy() followed by the key. It labels the failure entry and the log
            // entry so both can be traced to this block. The title goes along for the user-facing
            // failure list.
            var result = RunPart(view.Failures, Localization2.UiStrings.buy() + key, title, load, ct);
            if (result.Ok)
            {
                block.State = DashboardValueState.Ok;
                // A loader that returns null still gives an Ok block with an empty point list.
                // That block is distinct from an Unavailable one.
                block.Points = result.Value ?? new List<DashboardChartPointDto>();
            }
            else
            {
                block.State = DashboardValueState.Unavailable;
                block.StateText = result.Reason;
                block.TraceCode = result.TraceCode;
            }
            // The block is added to view.Charts whether or not loading succeeded. It is returned
            // so the caller can set Basis, EmptyText or Wide afterwards.
            view.Charts.Add(block);
            return block;
        }

        /// <summary>
        /// Builds a block from points already in hand, without RunPart, so nothing goes into a
        /// failure list. The points are copied into a new list, and null becomes an empty list.
        /// State is not assigned here.
        /// </summary>
        private static DashboardChartBlock CreateChartBlock(string key, string title,
            DashboardChartShape shape, DashboardNumberKind numberKind,
            IEnumerable<DashboardChartPointDto> points, bool isProfitFigure,
            string basis, string emptyText)
        {
            return new DashboardChartBlock
            {
                Key = key,
                Title = title,
                Shape = shape,
                NumberKind = numberKind,
                Points = (points ?? Enumerable.Empty<DashboardChartPointDto>()).ToList(),
                Series = new List<DashboardSeries> { new DashboardSeries(title, DashboardSeriesField.Value, false) },
                IsProfitFigure = isProfitFigure,
                Basis = basis,
                EmptyText = emptyText
            };
        }

        private DashboardTableBlock AddTableBlock(DashboardTabView view, string key,
            string title, string captionKey, string captionHeader, Func<DataTable> load,
            CancellationToken ct, string basis, string emptyText,
            params DashboardTableColumn[] columns)
        {
            // Follows the same guarded flow as AddChartBlock. Null columns become an empty list.
            var block = new DashboardTableBlock
            {
                Title = title,
                CaptionKey = captionKey,
                CaptionHeader = captionHeader,
                Basis = basis,
                EmptyText = emptyText,
                Columns = (columns ?? new DashboardTableColumn[0]).ToList()
            };
            // RunPart records a failure in view.Failures here as well, so table failures join the
            // same list as chart failures.
            var result = RunPart(view.Failures, Localization2.UiStrings.buy() + key, title, load, ct);
            if (result.Ok)
            {
                block.State = DashboardValueState.Ok;
                // Replacing null with an empty DataTable means Rows is never null on an Ok block
                // from this method.
                block.Rows = result.Value ?? new DataTable();
            }
            else
            {
                block.State = DashboardValueState.Unavailable;
                block.StateText = result.Reason;
                block.TraceCode = result.TraceCode;
            }
            // Unlike AddChartBlock, the block is not added to the view. Callers assign it to
            // view.Table.
            return block;
        }

        #endregion

        #region تبزیهٔ پشتیبان فاز ۱

        /// <summary>
        /// Adds two quantity bar charts and one table, each loaded through FirstTabState with
        /// filter q and token r. Basis and EmptyText are set after AddChartBlock returns, since
        /// that method takes neither. The charts land in o.Charts in call order.
        /// </summary>
        private void PopulateOverviewTab(DashboardTabView o, DashboardAnalysisRequest p,
            DashboardFilterDto q, CancellationToken r)
        {
            var state = new FirstTabState { Service = this, filter = q };
            var inventoryChart = AddChartBlock(o, Localization2.UiStrings.buE(),
                Localization2.UiStrings.bue(), DashboardChartShape.HorizontalBars, DashboardNumberKind.Quantity,
                state.LoadInventoryChart, r);
            inventoryChart.Basis = Localization2.UiStrings.buF();
            inventoryChart.EmptyText = Localization2.UiStrings.bsx();
            var stockChart = AddChartBlock(o, Localization2.UiStrings.buf(),
                Localization2.UiStrings.buG(), DashboardChartShape.HorizontalBars, DashboardNumberKind.Quantity,
                state.LoadStockChart, r);
            stockChart.Basis = Localization2.UiStrings.bug();
            stockChart.EmptyText = Localization2.UiStrings.bsx();
            // The table declares QuantityField() as a quantity column and three money columns,
            // with IF() marked as a cost figure and btZ() as a profit figure.
            // DelegateCache.BuildItemLineRow reads the same five column names.
            o.Table = AddTableBlock(o, Localization2.UiStrings.buH(),
                Localization2.UiStrings.buh(), Localization2.UiStrings.ItemCodeField(), Localization2.UiStrings.aDq(),
                state.LoadInventoryTable, r, Localization2.UiStrings.buI(), Localization2.UiStrings.bsx(),
                new DashboardTableColumn(Localization2.UiStrings.QuantityField(), Localization2.UiStrings.Xj(),
                    DashboardColumnKind.Quantity),
                new DashboardTableColumn(Localization2.UiStrings.TotalField(), Localization2.UiStrings.ItemCodeHeader(),
                    DashboardColumnKind.Money),
                new DashboardTableColumn(Localization2.UiStrings.IF(), Localization2.UiStrings.aXC(),
                    DashboardColumnKind.Money) { IsCostFigure = true },
                new DashboardTableColumn(Localization2.UiStrings.btZ(), Localization2.UiStrings.bUd(),
                    DashboardColumnKind.Money) { IsProfitFigure = true });
        }

        /// <summary>
        /// Adds one money donut and a table whose first column is a count. EmptyText differs
        /// between the chart, which uses bst(), and the table, which uses bTc().
        /// </summary>
        private void PopulateProfitTab(DashboardTabView o, DashboardAnalysisRequest p,
            DashboardFilterDto q, CancellationToken r)
        {
            var state = new SecondTabState { Service = this, filter = q };
            var usersChart = AddChartBlock(o, Localization2.UiStrings.bui(),
                Localization2.UiStrings.buJ(), DashboardChartShape.Donut, DashboardNumberKind.Money,
                state.LoadUsersChart, r);
            usersChart.Basis = Localization2.UiStrings.buj();
            usersChart.EmptyText = Localization2.UiStrings.bst();
            o.Table = AddTableBlock(o, Localization2.UiStrings.buK(),
                Localization2.UiStrings.aeE(), Localization2.UiStrings.mu(), Localization2.UiStrings.ih(),
                state.LoadUsersTable, r, Localization2.UiStrings.buk(), Localization2.UiStrings.bTc(),
                new DashboardTableColumn(Localization2.UiStrings.bUv(), Localization2.UiStrings.bUW(),
                    DashboardColumnKind.Count),
                new DashboardTableColumn(Localization2.UiStrings.buL(), Localization2.UiStrings.bul(),
                    DashboardColumnKind.Money),
                new DashboardTableColumn(Localization2.UiStrings.buM(), Localization2.UiStrings.bum(),
                    DashboardColumnKind.Money),
                new DashboardTableColumn(Localization2.UiStrings.buN(), Localization2.UiStrings.bun(),
                    DashboardColumnKind.Money));
        }

        /// <summary>
        /// Uses the same layout as PopulateProfitTab, but with count bars and three table columns.
        /// </summary>
        private void PopulateCountTab(DashboardTabView o, DashboardAnalysisRequest p,
            DashboardFilterDto q, CancellationToken r)
        {
            var state = new SlowItemsContext { Service = this, filter = q };
            var slowItemsChart = AddChartBlock(o, Localization2.UiStrings.buO(),
                Localization2.UiStrings.bTb(), DashboardChartShape.HorizontalBars, DashboardNumberKind.Count,
                state.LoadSlowItemsChart, r);
            slowItemsChart.Basis = Localization2.UiStrings.buo();
            slowItemsChart.EmptyText = Localization2.UiStrings.bTc();
            o.Table = AddTableBlock(o, Localization2.UiStrings.buP(),
                Localization2.UiStrings.bup(), Localization2.UiStrings.tr(), Localization2.UiStrings.aXN(),
                state.LoadSlowItemsTable, r, Localization2.UiStrings.buQ(), Localization2.UiStrings.bTc(),
                new DashboardTableColumn(Localization2.UiStrings.bUv(), Localization2.UiStrings.bUW(),
                    DashboardColumnKind.Count),
                new DashboardTableColumn(Localization2.UiStrings.buL(), Localization2.UiStrings.agg(),
                    DashboardColumnKind.Money),
                new DashboardTableColumn(Localization2.UiStrings.buN(), Localization2.UiStrings.aJP(),
                    DashboardColumnKind.Money));
        }

        /// <summary>
        /// The chart passes two series reading Value2 and Value3, so the default Value series is
        /// not added. Wide is set on the block. Among these four tab builders, only this one reads
        /// the request p.
        /// </summary>
        private void PopulateTrendTab(DashboardTabView o, DashboardAnalysisRequest p,
            DashboardFilterDto q, CancellationToken r)
        {
            var state = new FourthTabState { Service = this, filter = q };
            var trend = AddChartBlock(o, Localization2.UiStrings.buq(),
                Localization2.UiStrings.buR(), DashboardChartShape.Columns, DashboardNumberKind.Money,
                state.LoadMixChart, r,
                new DashboardSeries(Localization2.UiStrings.agg(), DashboardSeriesField.Value2, false),
                new DashboardSeries(Localization2.UiStrings.aJP(), DashboardSeriesField.Value3, false));
            trend.Wide = true;
            // Both this chart's Basis and the table's Basis embed p.GrainCaption, so the captions
            // follow the grain the request chose.
            trend.Basis = Localization2.UiStrings.bur() + p.GrainCaption + Localization2.UiStrings.buS();
            trend.EmptyText = Localization2.UiStrings.bTc();
            o.Table = AddTableBlock(o, Localization2.UiStrings.bus(),
                Localization2.UiStrings.buT(), Localization2.UiStrings.but(), Localization2.UiStrings.buU(),
                state.LoadMixTable, r,
                Localization2.UiStrings.buu() + p.GrainCaption, Localization2.UiStrings.bTc(),
                new DashboardTableColumn(Localization2.UiStrings.buL(), Localization2.UiStrings.agg(),
                    DashboardColumnKind.Money),
                new DashboardTableColumn(Localization2.UiStrings.buN(), Localization2.UiStrings.aJP(),
                    DashboardColumnKind.Money),
                new DashboardTableColumn(Localization2.UiStrings.bUv(), Localization2.UiStrings.bUW(),
                    DashboardColumnKind.Count));
        }

        #endregion

        /// <summary>
        /// BuildPeriodFilter appends its MySqlParameter values to the list and returns the matching
        /// clause text. The same list must therefore reach QueryChartPoints along with this exact
        /// SQL.
        /// </summary>
        private List<DashboardChartPointDto> QueryNetSaleRows(DashboardFilterDto filter)
        {
            var values = new List<MySqlParameter>();
            // The statement joins buV(), the NetSaleAmount expression, buv(), SaleScopeI, axl(),
            // the period clause and buW(), in that order. The values added by BuildPeriodFilter
            // travel as parameters.
            var scope = BuildPeriodFilter(filter, values, Localization2.UiStrings.Bay(), true);
            var sql = Localization2.UiStrings.buV()
                + NetSaleAmount + Localization2.UiStrings.buv() + SaleScopeI
                + Localization2.UiStrings.axl() + scope + Localization2.UiStrings.buW();
            return QueryChartPoints(sql, values);
        }

        #region دستهٔ چندبخشی محافظت‌شده

        private PartResult<T> RunPart<T>(ICollection<DashboardPartFailure> failures, string part,
            string title, Func<T> load, CancellationToken ct)
        {
            // Checking the token before load means a cancelled request runs no loader and adds
            // nothing to failures.
            ct.ThrowIfCancellationRequested();
            // Cancellation thrown by the loader, including TaskCanceledException, which derives
            // from OperationCanceledException, is rethrown rather than recorded. A cancelled load
            // therefore never becomes a block failure.
            try
            {
                T value = load();
                return new PartResult<T> { Ok = true, Value = value };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // If the token was cancelled while the loader failed with some other exception,
                // this throws cancellation instead. The failure is then neither logged nor shown.
                ct.ThrowIfCancellationRequested();
                // Reason is the user-facing text, and trace is the log reference. Both go into the
                // returned result, and also into failures when a list is given.
                string reason = DaqiqErrorHandling.ToUserFriendlyMessage(ex, Localization2.UiStrings.buw(),
                    DaqiqErrorCategory.Reporting);
                string trace = LogFailure(ex, part, title);
                if (failures != null)
                {
                    failures.Add(new DashboardPartFailure
                    {
                        Part = part,
                        Title = title,
                        Reason = reason,
                        TraceCode = trace
                    });
                }
                return new PartResult<T> { Ok = false, Reason = reason, TraceCode = trace };
            }
        }

        /// <summary>
        /// Example: two blocks that throw the same exception type with the same message share one
        /// signature, so the second call returns the first trace code without logging.
        /// ChartLoadScope's loaders throw NotSupportedException with different nameof messages, so
        /// each gets its own log entry.
        /// </summary>
        private string LogFailure(Exception ex, string part, string title)
        {
            // A null message is treated as empty, so the signature becomes the type name plus the
            // separator.
            string signature = ex.GetType().FullName + Localization2.UiStrings.kc() + (ex.Message ?? string.Empty);
            string cached;
            if (_partTraceBySignature.TryGetValue(signature, out cached))
                return cached;

            // If logging itself throws, the error goes to System.Diagnostics.Trace and trace stays
            // null.
            string trace = null;
            try
            {
                trace = DaqiqErrorHandling.LogException(ex, DaqiqErrorCategory.Reporting,
                    Localization2.UiStrings.buX() + part, null, Localization2.UiStrings.bQb(),
                    Localization2.UiStrings.bTf() + title + Localization2.UiStrings.bux(),
                    null, null, null, DaqiqErrorSeverity.Error);
            }
            catch (Exception logEx)
            {
                System.Diagnostics.Trace.WriteLine(Localization2.UiStrings.buY() + logEx.Message);
            }
            // Whatever trace holds is cached, null included, so later failures with the same
            // signature return that value without another logging attempt.
            _partTraceBySignature[signature] = trace;
            return trace;
        }

        /// <summary>
        /// An unavailable current value makes the whole metric unavailable. The returns argument
        /// only affects Previous or ComparisonNote. If it is Ok, Previous is set. If it failed, the
        /// note is buZ() followed by El() when there is no trace code, or by buz(), the code and
        /// eP() when there is one. If it is null, both stay unset.
        /// </summary>
        private static DashboardMetric BuildMetric(string key, string title,
            PartResult<decimal> sales, PartResult<decimal> returns, string basis)
        {
            if (!sales.Ok)
                return DashboardMetric.Unavailable(key, title, sales.Reason, sales.TraceCode);

            var m = new DashboardMetric
            {
                Key = key, Title = title,
                State = DashboardValueState.Ok,
                Value = ToRoundedDecimal(sales.Value),
                Basis = basis
            };
            // This else-if runs only for a non-null, failed comparison, so a caller that passes
            // null gets a metric with no comparison text at all.
            if (returns != null && returns.Ok)
                m.Previous = ToRoundedDecimal(returns.Value);
            else if (returns != null)
                m.ComparisonNote = Localization2.UiStrings.buZ()
                    + (string.IsNullOrWhiteSpace(returns.TraceCode)
                        ? Localization2.UiStrings.El()
                        : Localization2.UiStrings.buz() + returns.TraceCode + Localization2.UiStrings.eP());
            return m;
        }

        /// <summary>
        /// The first failed or null operand wins and is returned as is, keeping its Reason and
        /// TraceCode. A null operand becomes a failed result with neither. Example: a Ok at 1000
        /// and b failed returns b unchanged; both Ok at 1000 and 200 with a subtracting op return
        /// Ok 800.
        /// </summary>
        private static PartResult<decimal> CombineResults(PartResult<decimal> a, PartResult<decimal> b,
            Func<decimal, decimal, decimal> op)
        {
            // Checking a before b means that when both failed, the metric shows a's reason and
            // trace code.
            if (a == null || !a.Ok)
                return a ?? new PartResult<decimal> { Ok = false };
            if (b == null || !b.Ok)
                return b ?? new PartResult<decimal> { Ok = false };
            return new PartResult<decimal> { Ok = true, Value = op(a.Value, b.Value) };
        }

        /// <summary>
        /// The current pair becomes the metric value and the previous pair becomes its comparison,
        /// each combined through CombineResults. If either previous operand failed, the comparison
        /// note carries that operand's trace code.
        /// </summary>
        private static DashboardMetric BuildCombinedMetric(string key, string title,
            PartResult<decimal> sales, PartResult<decimal> returns,
            Func<decimal, decimal, decimal> op,
            PartResult<decimal> prevSales, PartResult<decimal> prevReturns,
            string basis)
        {
            var v = CombineResults(sales, returns, op);
            var p = CombineResults(prevSales, prevReturns, op);
            return BuildMetric(key, title, v, p, basis);
        }

        /// <summary>
        /// Works like BuildMetric without a comparison, so the metric never gets Previous or
        /// ComparisonNote.
        /// </summary>
        private static DashboardMetric BuildMetricFromResult(string key, string title,
            PartResult<decimal> value, string basis)
        {
            if (!value.Ok)
                return DashboardMetric.Unavailable(key, title, value.Reason, value.TraceCode);
            return new DashboardMetric
            {
                Key = key,
                Title = title,
                State = DashboardValueState.Ok,
                Value = ToRoundedDecimal(value.Value),
                Basis = basis
            };
        }

        /// <summary>
        /// Meant for values already computed without a guarded load. The metric is always Ok, and
        /// profit sets IsProfitFigure.
        /// </summary>
        private static DashboardMetric BuildDecimalMetric(string key, string title,
            decimal value, string basis, bool profit = false)
        {
            return new DashboardMetric
            {
                Key = key,
                Title = title,
                State = DashboardValueState.Ok,
                Value = ToRoundedDecimal(value),
                Basis = basis,
                IsProfitFigure = profit
            };
        }

        #endregion

        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// Static delegate slots with no initializer in this class body. Their shapes match the
            /// instance methods below.
            /// </summary>
            public static Func<string, string> Identity;
            public static Func<string, bool> StartsWithPrefix2;
            public static Predicate<DashboardFinancialRowDto> MatchesFirstItem;
            public static Predicate<DashboardFinancialRowDto> MatchesSecondItem;
            public static Func<DataRow, DashboardChartPointDto> LabelValuePointFromRow;
            public static Func<ProjectRow, decimal> RevenueOf;
            public static Func<ProjectRow, decimal> ExpensesOf;
            public static Func<ProjectRow, decimal> WipBalanceOf;
            public static Func<ProjectRow, decimal> NetProfitOf;
            public static Func<ProjectRow, decimal> NetProfitAmount;
            public static Func<ProjectRow, DashboardChartPointDto> CenterProfitPoint;
            public static Func<ProjectRow, decimal> CenterNetProfit;
            public static Func<ProjectRow, DashboardChartPointDto> CenterProfitChartPoint;
            public static Func<ProjectRow, decimal> CenterExpenseAmount;
            public static Func<ProjectRow, DashboardChartPointDto> CenterExpensePoint;
            public static Func<ProjectRow, decimal> CompletionPercentOf;
            public static Func<ProjectRow, DashboardChartPointDto> CompletionPoint2;
            public static Func<ProjectRow, string> ProjectStatusOf;
            public static Func<IGrouping<string, ProjectRow>, DashboardChartPointDto> CountByStatusPoint;
            public static Func<HomeTabChartPointDto, bool> HasValue;
            public static Func<HomeTabChartPointDto, DashboardChartPointDto> ArgumentValuePoint;
            public static Func<DataRow, DashboardChartPointDto> ProfitLinePoint;
            public static Func<DataRow, DashboardChartPointDto> ProfitFigurePoint;
            public static Func<DataRow, DashboardChartPointDto> CostLinePoint;
            public static Func<DataRow, DashboardChartPointDto> LabelTotalPoint;
            public static Func<DashboardChartPointDto, DashboardChartPointDto> MarkCostFigure;
            public static Func<DashboardChartPointDto, DashboardChartPointDto> FlagCostFigure;
            public static Func<DashboardChartPointDto, string> PointLabel;
            public static Func<DashboardChartPointDto, decimal> PointValue;
            public static Func<IGrouping<string, DashboardChartPointDto>, DashboardChartPointDto> GroupSumPoint;
            public static Func<DashboardChartPointDto, decimal> PointAmount;
            public static Func<DataRow, object> TrendRowTuple;
            public static Func<DataRow, object> ExpenseRowTuple;
            public static Func<DataRow, object> CashRowTuple;
            public static Func<DataRow, object> CountRowTuple;
            public static Func<DataRow, object> DetailRowTuple;
            public static Func<DataRow, object> DetailRowRecord;
            public static Func<DataRow, object> SummaryRowMapper;
            public static Func<DataRow, object> TotalRowMapper;
            public static Func<DataRow, ProjectRow> ProjectRowBuilder;
            public static Func<DataRow, DashboardChartPointDto> RowValuePoint;
            public static Func<decimal, decimal, decimal> CombineSum;
            public static Func<decimal, decimal, decimal> CombineDifference;
            public static Func<decimal, decimal, decimal> CombineProduct;
            public static Func<decimal, decimal, decimal> CombineRatio;
            public static Func<DashboardPartFailure, bool> IsRecordedFailure;
            public static Func<DashboardPartFailure, string> FailureTitle;
            public static Func<Tuple<DashboardMetric, string, bool, bool>, bool> HasMetricChange;
            public static Func<DashboardPartFailure, bool> IsCriticalFailure;
            public static Func<ProjectRow, decimal> ContractValueOf;
            public static Func<ProjectRow, decimal> RevenueAmountOf;
            public static Func<ProjectRow, decimal> ExpenseAmountOf;
            public static Func<ProjectRow, decimal> WipAmountOf;
            public static Func<ProjectRow, decimal> ProfitFigureOf;
            public static Func<ProjectRow, DashboardChartPointDto> ProfitCenterPoint;
            public static Func<ProjectRow, decimal> CompletionAmountOf;
            public static Func<ProjectRow, DashboardChartPointDto> CompletionCenterPoint;
            public static Func<ProjectRow, bool> HasExpenses2;
            public static Func<ProjectRow, decimal> BalanceAmountOf;
            public static Func<ProjectRow, DashboardChartPointDto> BalanceCenterPoint;
            public static Func<ProjectRow, decimal> ContractAmountOf;
            public static Func<ProjectRow, DashboardChartPointDto> ContractCenterPoint;
            public static Func<ProjectRow, string> CenterNameOf;
            public static Func<IGrouping<string, ProjectRow>, DashboardChartPointDto> CenterGroupPoint;

            /// <summary>
            /// Created once when the class initializes. The methods below read no instance state,
            /// so this one shared object serves every caller.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Returns text unchanged, null included.
            /// </summary>
            internal string ReturnText(string text)
            {
                return text;
            }

            /// <summary>
            /// Ordinal StartsWith compares characters exactly: it is case-sensitive and ignores
            /// culture. A null text throws, which StartsWithPrefix guards against.
            /// </summary>
            internal bool HasFiscalPrefix(string text)
            {
                return text.StartsWith(Localization2.UiStrings.BBt(), StringComparison.Ordinal);
            }

            /// <summary>
            /// This and IsSecondFinancialItem use string ==, an exact case-sensitive match on
            /// ItemName. A null ItemName compares false.
            /// </summary>
            internal bool IsFirstFinancialItem(DashboardFinancialRowDto row)
            {
                return row.ItemName == Localization2.UiStrings.bQr();
            }

            internal bool IsSecondFinancialItem(DashboardFinancialRowDto row)
            {
                return row.ItemName == Localization2.UiStrings.bQs();
            }

            /// <summary>
            /// Value is BVp() minus nj(), while Value2 and Value3 keep the two inputs. A two-series
            /// chart can then show both inputs while a single series shows the difference. Example:
            /// 500 and 300 give Value 200.
            /// </summary>
            internal DashboardChartPointDto BuildLabelValuePoint(DataRow row)
            {
                return new DashboardChartPointDto
                {
                    Label = Convert.ToString(row[Localization2.UiStrings.bUJ()]),
                    Value = ToDecimal(row[Localization2.UiStrings.BVp()]) - ToDecimal(row[Localization2.UiStrings.nj()]),
                    Value2 = ToDecimal(row[Localization2.UiStrings.BVp()]),
                    Value3 = ToDecimal(row[Localization2.UiStrings.nj()])
                };
            }

            /// <summary>
            /// Each of these getters reads one ProjectRow property, fitting the Func&lt;ProjectRow,
            /// decimal&gt; slots. GetNetProfit, GetNetProfitAmount and GetNetProfitValue return the
            /// same value.
            /// </summary>
            internal decimal GetRevenue(ProjectRow row)
            {
                return row.Revenue;
            }

            internal decimal GetExpenses(ProjectRow row)
            {
                return row.Expenses;
            }

            internal decimal GetWipBalance(ProjectRow row)
            {
                return row.WipBalance;
            }

            internal decimal GetNetProfit(ProjectRow row)
            {
                return row.NetProfit;
            }

            internal decimal GetNetProfitAmount(ProjectRow row)
            {
                return row.NetProfit;
            }

            /// <summary>
            /// Labels the point only by CenterName, so two centers with the same name give two
            /// points with equal labels.
            /// </summary>
            internal DashboardChartPointDto BuildCenterProfitPoint(ProjectRow row)
            {
                return new DashboardChartPointDto { Label = row.CenterName, Value = row.NetProfit };
            }

            internal decimal GetNetProfitValue(ProjectRow row)
            {
                return row.NetProfit;
            }

            internal DashboardChartPointDto BuildCenterProfitChartPoint(ProjectRow row)
            {
                return new DashboardChartPointDto { Label = row.CenterName, Value = row.NetProfit };
            }

            internal decimal GetExpenseAmount(ProjectRow row)
            {
                return row.Expenses;
            }

            internal DashboardChartPointDto BuildCenterExpensePoint(ProjectRow row)
            {
                return new DashboardChartPointDto { Label = row.CenterName, Value = row.Expenses };
            }

            internal decimal GetCompletionPercent(ProjectRow row)
            {
                return row.CompletionPercent;
            }

            /// <summary>
            /// Value is CompletionPercent exactly as the row holds it, with no scaling.
            /// </summary>
            internal DashboardChartPointDto BuildCompletionPoint(ProjectRow row)
            {
                return new DashboardChartPointDto { Label = row.CenterName, Value = row.CompletionPercent };
            }

            internal string GetProjectStatus(ProjectRow row)
            {
                return row.ProjectStatus;
            }

            /// <summary>
            /// Value is the row count of the group, converted from int. The label is the group key,
            /// so grouping by GetProjectStatus gives one point per status.
            /// </summary>
            internal DashboardChartPointDto CountCentersPerStatus(IGrouping<string, ProjectRow> group)
            {
                return new DashboardChartPointDto { Label = group.Key, Value = group.Count() };
            }

            /// <summary>
            /// True for any non-null point, even one whose Value is zero.
            /// </summary>
            internal bool HasPointValue(HomeTabChartPointDto point)
            {
                return point != null;
            }

            /// <summary>
            /// The HomeTab point's Argument becomes Label, and its Value is kept.
            /// </summary>
            internal DashboardChartPointDto BuildArgumentPoint(HomeTabChartPointDto point)
            {
                return new DashboardChartPointDto { Label = point.Argument, Value = point.Value };
            }

            /// <summary>
            /// Has the same shape as BuildLabelValuePoint, but reads bUL() and aJW(). Example: 900
            /// and 400 give Value 500, Value2 900 and Value3 400.
            /// </summary>
            internal DashboardChartPointDto BuildProfitLinePoint(DataRow row)
            {
                return new DashboardChartPointDto
                {
                    Label = Convert.ToString(row[Localization2.UiStrings.bUJ()]),
                    Value = ToDecimal(row[Localization2.UiStrings.bUL()]) - ToDecimal(row[Localization2.UiStrings.aJW()]),
                    Value2 = ToDecimal(row[Localization2.UiStrings.bUL()]),
                    Value3 = ToDecimal(row[Localization2.UiStrings.aJW()])
                };
            }

            /// <summary>
            /// Uses the same columns and arithmetic as BuildLabelValuePoint and also sets
            /// IsProfitFigure.
            /// </summary>
            internal DashboardChartPointDto BuildProfitFigurePoint(DataRow row)
            {
                return new DashboardChartPointDto
                {
                    Label = Convert.ToString(row[Localization2.UiStrings.bUJ()]),
                    Value = ToDecimal(row[Localization2.UiStrings.BVp()]) - ToDecimal(row[Localization2.UiStrings.nj()]),
                    Value2 = ToDecimal(row[Localization2.UiStrings.BVp()]),
                    Value3 = ToDecimal(row[Localization2.UiStrings.nj()]),
                    IsProfitFigure = true
                };
            }

            /// <summary>
            /// Value and Value2 both take buL(), and Value3 takes buN(). Unlike the profit mappers,
            /// no difference is computed. Label comes from but(), the caption key of
            /// PopulateTrendTab's table.
            /// </summary>
            internal DashboardChartPointDto BuildCostLinePoint(DataRow row)
            {
                return new DashboardChartPointDto
                {
                    Label = Convert.ToString(row[Localization2.UiStrings.but()]),
                    Value = ToDecimal(row[Localization2.UiStrings.buL()]),
                    Value2 = ToDecimal(row[Localization2.UiStrings.buL()]),
                    Value3 = ToDecimal(row[Localization2.UiStrings.buN()])
                };
            }

            /// <summary>
            /// Reads only the bUJ() label and the LUw() amount. Value2 and Value3 keep their
            /// defaults.
            /// </summary>
            internal DashboardChartPointDto BuildLabelTotalPoint(DataRow row)
            {
                return new DashboardChartPointDto
                {
                    Label = Convert.ToString(row[Localization2.UiStrings.bUJ()]),
                    Value = ToDecimal(row[Localization2.UiStrings.LUw()])
                };
            }

            /// <summary>
            /// Both cost-figure markers set the flag on the point passed in and return that same
            /// object, so the input point is changed rather than copied.
            /// </summary>
            internal DashboardChartPointDto MarkAsCostFigure(DashboardChartPointDto point)
            {
                point.IsCostFigure = true;
                return point;
            }

            internal DashboardChartPointDto FlagAsCostFigure(DashboardChartPointDto point)
            {
                point.IsCostFigure = true;
                return point;
            }

            /// <summary>
            /// Treats Label as a method kind and maps it through
            /// InvoicePaymentMethodRepository.MethodKindText.
            /// </summary>
            internal string GetPaymentMethodText(DashboardChartPointDto point)
            {
                return InvoicePaymentMethodRepository.MethodKindText(point.Label);
            }

            /// <summary>
            /// Sums Value across the group. The other value fields and flags of the grouped points
            /// are not carried over. Example: points of 100 and 50 under one label give one point
            /// of 150.
            /// </summary>
            internal DashboardChartPointDto BuildGroupSumPoint(IGrouping<string, DashboardChartPointDto> group)
            {
                return new DashboardChartPointDto { Label = group.Key, Value = group.Sum(point => point.Value) };
            }

            internal decimal GetPointValue(DashboardChartPointDto point)
            {
                return point.Value;
            }

            /// <summary>
            /// Returns false for a null failure or a null Part before reaching HasFiscalPrefix,
            /// which would throw on null.
            /// </summary>
            internal bool StartsWithPrefix(DashboardPartFailure failure)
            {
                return failure != null && failure.Part != null && HasFiscalPrefix(failure.Part);
            }

            /// <summary>
            /// Strictly positive, so a row with zero or negative expenses returns false.
            /// </summary>
            internal bool HasExpenses(ProjectRow row)
            {
                return row.Expenses > 0m;
            }

            // The column lists of these queries are hidden (UiStrings SQL), so rows are read in
            // query order: a chart point is label then value, a project row follows ProjectRow's
            // property order, and a grid row keeps its values as they come.
            internal DashboardChartPointDto MapChartPoint(DataRow row)
            {
                // Column 0 goes through Convert.ToString and column 1 through ToDecimal. A row
                // with fewer than two columns throws.
                return new DashboardChartPointDto { Label = Convert.ToString(row[0]), Value = ToDecimal(row[1]) };
            }

            internal ProjectRow MapProjectRow(DataRow row)
            {
                // Needs at least nine columns, read by index 0 to 8. Reordering the query's
                // columns silently shifts every field.
                return new ProjectRow
                {
                    CenterId = ToInt32(row[0]),
                    CenterName = Convert.ToString(row[1]),
                    ContractNo = Convert.ToString(row[2]),
                    ContractValue = ToDecimal(row[3]),
                    ProjectStatus = Convert.ToString(row[4]),
                    CompletionPercent = ToDecimal(row[5]),
                    Revenue = ToDecimal(row[6]),
                    Expenses = ToDecimal(row[7]),
                    WipBalance = ToDecimal(row[8])
                };
            }

            internal object MapSummaryRow(DataRow row)
            {
                // Returns the row's values as its ItemArray object array, in column order, without
                // converting them.
                return row.ItemArray;
            }

            internal object MapMetricRow(DataRow row)
            {
                // Does the same as MapSummaryRow and returns ItemArray.
                return row.ItemArray;
            }

            internal decimal GetPointAmount(DashboardChartPointDto point)
            {
                return point.Value;
            }

            internal object BuildTrendRow(DataRow row)
            {
                // The fourth value is bUL() minus aJW(), so the row carries both amounts and their
                // net. The date goes through ParseDate. Example: 900 and 400 give 500.
                return new AccountModels.CashFlowRow<DateTime, decimal, decimal, decimal>(
                    ParseDate(row[Localization2.UiStrings.bUJ()]),
                    ToDecimal(row[Localization2.UiStrings.bUL()]),
                    ToDecimal(row[Localization2.UiStrings.aJW()]),
                    ToDecimal(row[Localization2.UiStrings.bUL()]) - ToDecimal(row[Localization2.UiStrings.aJW()]));
            }

            internal object BuildSaleAgingRow(DataRow row)
            {
                // Reads the name from aa() and then five amounts in a fixed order ending with
                // TotalField(). The generic arguments must match these values position by
                // position.
                return new AccountModels.AgingRow<string, decimal, decimal, decimal, decimal, decimal>(
                    Convert.ToString(row[Localization2.UiStrings.aa()]),
                    ToDecimal(row[Localization2.UiStrings.bpV()]),
                    ToDecimal(row[Localization2.UiStrings.bRy()]),
                    ToDecimal(row[Localization2.UiStrings.bRz()]),
                    ToDecimal(row[Localization2.UiStrings.bra()]),
                    ToDecimal(row[Localization2.UiStrings.TotalField()]));
            }

            internal object BuildItemLineRow(DataRow row)
            {
                // Reads the same five column names that PopulateOverviewTab's table declares, in
                // the same order.
                return new AccountModels.InventoryRow<string, decimal, decimal, decimal, decimal>(
                    Convert.ToString(row[Localization2.UiStrings.ItemCodeField()]),
                    ToDecimal(row[Localization2.UiStrings.QuantityField()]),
                    ToDecimal(row[Localization2.UiStrings.TotalField()]),
                    ToDecimal(row[Localization2.UiStrings.IF()]),
                    ToDecimal(row[Localization2.UiStrings.btZ()]));
            }

            internal object BuildCountRow(DataRow row)
            {
                // Reads the caption mu() plus buL(), buN() and bUv(). These names also appear in
                // PopulateProfitTab's table. bUv() is the count, converted with ToInt32.
                return new AccountModels.CurrencyRow<string, decimal, decimal, int>(
                    Convert.ToString(row[Localization2.UiStrings.mu()]),
                    ToDecimal(row[Localization2.UiStrings.buL()]),
                    ToDecimal(row[Localization2.UiStrings.buN()]),
                    ToInt32(row[Localization2.UiStrings.bUv()]));
            }

            internal object BuildDetailRow(DataRow row)
            {
                // bUx() is the one column checked for DBNull. A missing date becomes null, and any
                // other value goes through Convert.ToDateTime.
                string name = Convert.ToString(row[Localization2.UiStrings.aa()]);
                int count = ToInt32(row[Localization2.UiStrings.bUv()]);
                decimal total = ToDecimal(row[Localization2.UiStrings.TotalField()]);
                decimal paid = ToDecimal(row[Localization2.UiStrings.aae()]);
                decimal remaining = ToDecimal(row[Localization2.UiStrings.aAj()]);
                decimal overdue = ToDecimal(row[Localization2.UiStrings.bUw()]);
                DateTime? lastDate = row[Localization2.UiStrings.bUx()] != DBNull.Value
                    ? Convert.ToDateTime(row[Localization2.UiStrings.bUx()])
                    : (DateTime?)null;
                return new AccountModels.PaymentSummary<string, int, decimal, decimal, decimal, decimal, DateTime?>(
                    name, count, total, paid, remaining, overdue, lastDate);
            }

            internal object BuildDetailRecord(DataRow row)
            {
                // Uses the same columns, conversions and result type as BuildDetailRow, including
                // the null date when bUx() is DBNull.
                string name = Convert.ToString(row[Localization2.UiStrings.aa()]);
                int count = ToInt32(row[Localization2.UiStrings.bUv()]);
                decimal total = ToDecimal(row[Localization2.UiStrings.TotalField()]);
                decimal paid = ToDecimal(row[Localization2.UiStrings.aae()]);
                decimal remaining = ToDecimal(row[Localization2.UiStrings.aAj()]);
                decimal overdue = ToDecimal(row[Localization2.UiStrings.bUw()]);
                DateTime? lastDate = row[Localization2.UiStrings.bUx()] != DBNull.Value
                    ? Convert.ToDateTime(row[Localization2.UiStrings.bUx()])
                    : (DateTime?)null;
                return new AccountModels.PaymentSummary<string, int, decimal, decimal, decimal, decimal, DateTime?>(
                    name, count, total, paid, remaining, overdue, lastDate);
            }
        }
    }
}
