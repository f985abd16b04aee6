/*
 * Builds the data behind each dashboard tab, plus the single figures used with it. It does this by
 * joining SQL text taken from resource strings with shared clause builders, and it passes every
 * filter value in as a MySQL parameter. Each public Load method checks the cancellation token once
 * and then calls chart and row helpers in order. It packs their results into a single DTO. Date
 * ranges start at the start of DateFrom's day and stop, exclusive, at midnight after DateTo, so
 * the whole last day is counted. Helpers that take a caller's parameter list all add to that one
 * list, so the names they create must not clash within a query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        /// <summary>
        /// Returns the stock balance as of the end of the filter's last day, rounded to two places.
        /// When no store is chosen, the store parameter is still bound but carries DBNull, so one
        /// SQL text serves both the single-store case and the unfiltered case.
        /// </summary>
        private decimal GetInventoryBalance(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            // The exclusive end bound is DateTo's date plus one day. A DateTo of the 31st at 15:00
            // becomes midnight at the start of the 1st, so rows timed late on the 31st still
            // count.
            p.Add(new MySqlParameter(Localization2.UiStrings.bqL(), filter.DateTo.Date.AddDays(1)));
            p.Add(new MySqlParameter(Localization2.UiStrings.BzO(), filter.StoreId.HasValue ? (object)filter.StoreId.Value : DBNull.Value));
            string sql = Localization2.UiStrings.aYS()
                + InventoryBalanceSql.BalanceSum(null)
                + Localization2.UiStrings.bqM()
                + InventoryBalanceSql.AffectsStockClause(null)
                + Localization2.UiStrings.axF();
            return ToRoundedDecimal(QueryScalarDecimal(sql, p));
        }

        /// <summary>
        /// Runs a query with no parameters. Its scalar goes through the decimal reader and is then
        /// converted to int.
        /// </summary>
        private int GetRecordCount()
        {
            return ToInt32(QueryScalarDecimal(Localization2.UiStrings.bqm(), null));
        }

        private FiscalYearInfo FindFiscalYear(DashboardFilterDto filter)
        {
            var p = new[] { new MySqlParameter(Localization2.UiStrings.bqN(), filter.DateTo.Date) };
            DataTable t = QueryTable(Localization2.UiStrings.bqn(), p);
            if (t.Rows.Count == 0) t = QueryTable(Localization2.UiStrings.bqO(), p);
            if (t.Rows.Count == 0)
            {
                // This fallback has id 0 and an empty name, and it uses the filter's own dates as
                // the window. Callers that bind window.FiscalYearId will therefore send 0.
                return new FiscalYearInfo { FiscalYearId = 0, FiscalYearName = string.Empty, StartDate = filter.DateFrom.Date, EndDate = filter.DateTo.Date };
            }
            DataRow row = t.Rows[0];
            return new FiscalYearInfo
            {
                FiscalYearId = ToInt32(row[Localization2.UiStrings.gC()]),
                FiscalYearName = Convert.ToString(row[Localization2.UiStrings.gN()]),
                StartDate = ToDateTime(row[Localization2.UiStrings.gX()]),
                EndDate = ToDateTime(row[Localization2.UiStrings.gY()])
            };
        }

        /// <summary>
        /// Returns the stored currency code. A null, DBNull, empty or whitespace result falls back
        /// to the default from resources, because Convert.ToString turns null and DBNull into an
        /// empty string.
        /// </summary>
        private string GetCurrencyCode()
        {
            string c = Convert.ToString(RunScalarQuery(Localization2.UiStrings.bqo()));
            if (!string.IsNullOrWhiteSpace(c)) return c;
            return Localization2.UiStrings.bfk();
        }

        /// <summary>
        /// Works like GetCurrencyCode but reads the currency name, and falls back to a different
        /// resource default.
        /// </summary>
        private string GetCurrencyName()
        {
            string c = Convert.ToString(RunScalarQuery(Localization2.UiStrings.bqP()));
            if (!string.IsNullOrWhiteSpace(c)) return c;
            return Localization2.UiStrings.iI();
        }

        /// <summary>
        /// Opens a fresh DatabaseAccess for each call, runs the scalar without parameters and
        /// disposes the connection before returning.
        /// </summary>
        private object RunScalarQuery(string sql)
        {
            using (var db = new DatabaseAccess()) { return db.ExecuteScalar(sql, null); }
        }

        /// <summary>
        /// Binds three typed parameters: the window's fiscal year id, the start of DateFrom's day,
        /// and the exclusive end after DateTo. The end parameter has the same name as the one in
        /// GetInventoryBalance, so SQL fragments can refer to one name for the end bound.
        /// </summary>
        private List<MySqlParameter> BuildFiscalYearParameters(DashboardFilterDto filter, FiscalYearInfo window)
        {
            return new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.bqp(), MySqlDbType.Int32) { Value = window.FiscalYearId },
                new MySqlParameter(Localization2.UiStrings.bqQ(), MySqlDbType.DateTime) { Value = filter.DateFrom.Date },
                new MySqlParameter(Localization2.UiStrings.bqL(), MySqlDbType.DateTime) { Value = filter.DateTo.Date.AddDays(1) }
            };
        }

        /// <summary>
        /// The requested center id first passes through MelroliaCostCenterScope.EnforceNullable,
        /// and whatever that returns is what gets bound. A null result is sent as DBNull rather
        /// than left out, so the parameter always exists.
        /// </summary>
        private List<MySqlParameter> BuildCostCenterParameters(int fiscalYearId, DateTime to, int? centerFilterId)
        {
            centerFilterId = MelroliaCostCenterScope.EnforceNullable(centerFilterId, null);
            return new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.bqp(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(Localization2.UiStrings.bqL(), MySqlDbType.DateTime) { Value = to.Date.AddDays(1) },
                new MySqlParameter(Localization2.UiStrings.BCz(), MySqlDbType.Int32) { Value = (object)centerFilterId ?? DBNull.Value }
            };
        }

        /// <summary>
        /// The object initializer runs its three helper calls one after another. Cancellation is
        /// checked only before the first call, so a cancel that arrives mid-way takes effect only
        /// if a helper checks for it itself. Here the main chart asks for 20 points and the
        /// secondary chart for 8.
        /// </summary>
        public DashboardTabDataDto LoadCashTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetItemSalesChart(filter, 20),
                SecondaryChart = GetGroupedSalesRanking(filter, 8),
                Rows = GetRecentRows(filter)
            };
        }

        /// <summary>
        /// Gets a totals summary, up to 10 sale-kind points and the sale rows, in that order.
        /// </summary>
        public DashboardTabDataDto LoadDebtsTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetSaleTotalsSummary(filter),
                SecondaryChart = GetSaleKindTotalPoints(filter, 10),
                Rows = GetSaleRows(filter)
            };
        }

        /// <summary>
        /// Both charts ask for 12 points: net sale points first, then signed sale points, then the
        /// rows.
        /// </summary>
        public DashboardTabDataDto LoadCustomersTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetNetSalePoints(filter, 12),
                SecondaryChart = GetSignedSalePoints(filter, 12),
                Rows = GetNetSaleRows(filter)
            };
        }

        /// <summary>
        /// Calls the same quantity chart twice and changes only the ordering flag. The first call
        /// orders by quantity and the second uses the other ordering, each with 10 points.
        /// </summary>
        public DashboardTabDataDto LoadItemsTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetSalesQuantityChart(filter, true, 10),
                SecondaryChart = GetSalesQuantityChart(filter, false, 10),
                Rows = GetNonGiftLineRows(filter)
            };
        }

        /// <summary>
        /// Leaves SecondaryChart unset, so it keeps whatever default DashboardTabDataDto gives it.
        /// </summary>
        public DashboardTabDataDto LoadCurrenciesTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetSaleAmountPoints(filter),
                Rows = GetNetRows(filter)
            };
        }

        /// <summary>
        /// Both purchase charts ask for 10 points. The rows come from the net purchase query.
        /// </summary>
        public DashboardTabDataDto LoadSuppliersTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetNetPurchasePoints(filter, 10),
                SecondaryChart = GetSignedPurchasePoints(filter, 10),
                Rows = GetNetPurchaseRows(filter)
            };
        }

        /// <summary>
        /// Fills only the main chart, with 12 period points, and the purchase total rows.
        /// </summary>
        public DashboardTabDataDto LoadUsersTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetPeriodPoints(filter, 12),
                Rows = GetPurchaseTotalRows(filter)
            };
        }

        /// <summary>
        /// The main chart and the rows come from separate helpers, GetTimeChart and
        /// GetCenterResultRows.
        /// </summary>
        public DashboardTabDataDto LoadTimeTab(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return new DashboardTabDataDto
            {
                MainChart = GetTimeChart(filter),
                Rows = GetCenterResultRows(filter)
            };
        }

        /// <summary>
        /// Checks on a short-lived connection that two tables exist, and disposes that connection
        /// before loading data. If either table is missing, it returns at once with a single
        /// placeholder status point of value 1 and nothing else filled. Otherwise it loads the
        /// center results once and derives every total and ranking from that one list.
        /// </summary>
        public DashboardProjectsDto LoadProjects(DashboardFilterDto filter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var output = new DashboardProjectsDto();
            using (var db = new DatabaseAccess())
            {
                if (!HasTable(db, Localization2.UiStrings.bqq()) || !HasTable(db, Localization2.UiStrings.BjN()))
                {
                    output.StatusDistribution.Add(new DashboardChartPointDto { Label = Localization2.UiStrings.bqR(), Value = 1 });
                    return output;
                }
            }

            var rows = GetCenterResultList(filter);
            output.Rows = rows.Cast<object>().ToList();
            // The totals are plain sums over every row. With no rows each total is 0.
            output.TotalRevenue = rows.Sum(r => r.Revenue);
            output.TotalExpenses = rows.Sum(r => r.Expenses);
            output.TotalWip = rows.Sum(r => r.WipBalance);
            output.TotalProfit = rows.Sum(r => r.NetProfit);
            // Each ranking takes at most 8 rows, or every row when there are fewer. LINQ ordering
            // is stable, so rows that tie keep the order they came in. Profit, expenses and
            // completion are sorted high to low; margin is sorted low to high to pick the weakest.
            output.TopProfitable = rows.OrderByDescending(r => r.NetProfit).Take(8).Select(r => new DashboardChartPointDto { Label = r.ContractNo, Secondary = r.CenterName, Value = r.NetProfit }).ToList();
            output.LowProfitable = rows.OrderBy(r => r.MarginPercent).Take(8).Select(r => new DashboardChartPointDto { Label = r.ContractNo, Secondary = r.CenterName, Value = r.MarginPercent }).ToList();
            output.CostCenterExpenses = rows.OrderByDescending(r => r.Expenses).Take(8).Select(r => new DashboardChartPointDto { Label = r.ContractNo, Secondary = r.CenterName, Value = r.Expenses }).ToList();
            output.CompletionPercent = rows.OrderByDescending(r => r.CompletionPercent).Take(8).Select(r => new DashboardChartPointDto { Label = r.ContractNo, Secondary = r.CenterName, Value = r.CompletionPercent }).ToList();
            // This replaces the status list with one point per distinct ProjectStatus, holding the
            // count of rows with that status. With no rows the list ends up empty, not holding the
            // placeholder.
            output.StatusDistribution = rows.GroupBy(r => r.ProjectStatus).Select(g => new DashboardChartPointDto { Label = g.Key, Value = g.Count() }).ToList();
            return output;
        }

        private static string BuildIndexedParameterList(string prefix, string[] values, MySqlDbType type, List<MySqlParameter> p)
        {
            var names = new List<string>();
            for (int i = 0; i < values.Length; i++)
            {
                string name = prefix + i.ToString();
                names.Add(name);
                p.Add(new MySqlParameter(name, type) { Value = values[i] });
            }
            return string.Join(Localization2.UiStrings.ld(), names);
        }

        /// <summary>
        /// Makes one condition per prefix, combining alias, fragment, parameter name and fragment,
        /// and binds each prefix as a VarChar parameter. With no prefixes it returns a fixed
        /// fragment instead of an empty join. Callers that use the same list twice must pass
        /// different paramBase values, as QueryItemsTable does, or the parameter names clash.
        /// </summary>
        private static string BuildNamedInClause(string alias, string[] prefixes, List<MySqlParameter> p, string paramBase = "@Prefix")
        {
            var clauses = new List<string>();
            for (int i = 0; i < prefixes.Length; i++)
            {
                string name = paramBase + i.ToString();
                clauses.Add(alias + Localization2.UiStrings.bqr() + name + Localization2.UiStrings.bHB());
                p.Add(new MySqlParameter(name, MySqlDbType.VarChar) { Value = prefixes[i] });
            }
            if (clauses.Count == 0) return Localization2.UiStrings.bqS();
            return string.Join(Localization2.UiStrings.MQ(), clauses);
        }

        /// <summary>
        /// Rounds to two decimals with midpoints away from zero, so 2.345 gives 2.35 and -2.345
        /// gives -2.35.
        /// </summary>
        private static decimal ToRoundedDecimal(object v)
        {
            return Math.Round(ToDecimal(v), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A null sequence gives an empty list, and null items are skipped. Argument becomes Label,
        /// DisplayText becomes Secondary, and Value is copied as it is.
        /// </summary>
        private List<DashboardChartPointDto> ToChartPoints(IEnumerable<HomeTabChartPointDto> values)
        {
            if (values == null) return new List<DashboardChartPointDto>();
            return values.Where(x => x != null).Select(x => new DashboardChartPointDto
            {
                Label = x.Argument,
                Secondary = x.DisplayText,
                Value = x.Value
            }).ToList();
        }

        /// <summary>
        /// Sums the NetSaleAmount expression within SaleScopeI under the period filter, with its
        /// flag set to true. Unlike cost of sales, the result is returned without rounding.
        /// </summary>
        private decimal GetNetSalesTotal(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            string filterClause = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            string sql = Localization2.UiStrings.bqs()
                + NetSaleAmount
                + Localization2.UiStrings.bqT()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + filterClause
                + Localization2.UiStrings.axF();
            return QueryScalarDecimal(sql, p);
        }

        /// <summary>
        /// Totals cost of sales for the period. Accounts are matched on the configured
        /// cost-of-sales prefixes, the gift and selling-price pair is excluded, and the ledger
        /// header clause uses Activity scope. The result is rounded to two places.
        /// </summary>
        private decimal GetCostOfSalesTotal(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            p.Add(new MySqlParameter(Localization2.UiStrings.bqt(), MySqlDbType.DateTime) { Value = filter.DateFrom.Date });
            p.Add(new MySqlParameter(Localization2.UiStrings.bqU(), MySqlDbType.DateTime) { Value = filter.DateTo.Date.AddDays(1) });
            string outflowSql = BuildNamedInClause(Localization2.UiStrings.bqj(), GetCostOfSalesPrefixes(), p, Localization2.UiStrings.bqu());
            // A locked center is added only when its id is positive. The id goes into the SQL text
            // as a literal, formatted with invariant culture, and not as a parameter.
            string centerClause = MelroliaCostCenterScope.LockedCenterId > 0 ? Localization2.UiStrings.bqV() + MelroliaCostCenterScope.LockedCenterId.ToString(CultureInfo.InvariantCulture) : string.Empty;
            string sql = Localization2.UiStrings.bqv()
                + centerClause
                + Localization2.UiStrings.bqW()
                + outflowSql
                + Localization2.UiStrings.EU()
                + MelroliaInvoiceKinds.ExcludeGiftSellingPricePair(Localization2.UiStrings.bqf(), GiftPair)
                + LedgerBalanceSql.HeaderClause(Localization2.UiStrings.bqG(), LedgerBalanceSql.LedgerScope.Activity)
                + Localization2.UiStrings.axF();
            return ToRoundedDecimal(QueryScalarDecimal(sql, p));
        }

        /// <summary>
        /// Resolves the pair on first read and keeps it in _giftPair. Later reads from this service
        /// instance reuse the cached value.
        /// </summary>
        private MelroliaInvoiceKinds.GiftSellingPricePair GiftPair
        {
            get { return _giftPair ?? (_giftPair = MelroliaInvoiceKinds.ResolveGiftSellingPricePair()); }
        }

        /// <summary>
        /// A null prefix array becomes an empty one, so BuildNamedInClause falls back to its fixed
        /// fragment for "no prefixes".
        /// </summary>
        private static string[] GetCostOfSalesPrefixes()
        {
            return RalveDor.AppReports.Common.UasStatementMap.IncomeStatement.CostOfSales.Prefixes
                ?? new string[0];
        }

        /// <summary>
        /// Builds the filter in a fixed order: the period filter with its flag set to false, then
        /// the store fragment only when a store is chosen, then a connector and the non-gift line
        /// condition. GetSalesMoneyChart and GetSalesQuantityChart repeat this same order, so a
        /// change to one should be made in all three.
        /// </summary>
        private decimal GetNonGiftSalesTotal(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            string filterClause = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), false);
            if (filter.StoreId.HasValue) filterClause += Localization2.UiStrings.bqw();
            filterClause = filterClause + Localization2.UiStrings.axl() + MelroliaInvoiceKinds.NonGiftLine(Localization2.UiStrings.wp());
            string sql = Localization2.UiStrings.bqs()
                + MelroliaInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bqX())
                + Localization2.UiStrings.bqx()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + filterClause
                + Localization2.UiStrings.axF();
            return QueryScalarDecimal(sql, p);
        }

        /// <summary>
        /// Runs the items query without the fixed-center fragments and turns each row into a point
        /// with BuildProfitLinePoint.
        /// </summary>
        private List<DashboardChartPointDto> GetItemSalesChart(DashboardFilterDto filter, int pageSize)
        {
            return QueryItemsTable(filter, false, pageSize).AsEnumerable().Select(DelegateCache.Instance.BuildProfitLinePoint).ToList();
        }

        /// <summary>
        /// Binds the two date bounds, then turns the cash prefixes into two named clauses with
        /// different parameter bases so that no names repeat. useFixedCenter picks between fixed
        /// fragments and the filter's period select and join. The join text is inserted twice, and
        /// the row limit goes through ClampPageSize.
        /// </summary>
        private DataTable QueryItemsTable(DashboardFilterDto filter, bool useFixedCenter, int pageSize)
        {
            var p = new List<MySqlParameter>();
            p.Add(new MySqlParameter(Localization2.UiStrings.bqY(), MySqlDbType.DateTime) { Value = filter.DateFrom.Date });
            p.Add(new MySqlParameter(Localization2.UiStrings.bqy(), MySqlDbType.DateTime) { Value = filter.DateTo.Date.AddDays(1) });

            string[] slugs = BalanceSheetCashPrefixes();
            string accountDim = BuildNamedInClause(Localization2.UiStrings.bqj(), slugs, p, Localization2.UiStrings.bqZ());
            string centerDim = BuildNamedInClause(Localization2.UiStrings.bqz(), slugs, p, Localization2.UiStrings.bRA());
            string centerFilterClause = useFixedCenter ? Localization2.UiStrings.bRa() : BuildPeriodSelect(filter, Localization2.UiStrings.bqE());
            string groupCenterClause = useFixedCenter ? Localization2.UiStrings.bRB() : BuildPeriodJoin(filter, Localization2.UiStrings.bqE());
            string sql = Localization2.UiStrings.bqe()
                + centerFilterClause
                + Localization2.UiStrings.bRb()
                + accountDim
                + Localization2.UiStrings.bRC()
                + 1.ToString()
                + Localization2.UiStrings.jw()
                + 7.ToString()
                + Localization2.UiStrings.bRc()
                + centerDim
                + Localization2.UiStrings.bRD()
                + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.bqG())
                + Localization2.UiStrings.bqg()
                + groupCenterClause
                + Localization2.UiStrings.bqH()
                + groupCenterClause
                + Localization2.UiStrings.bqh()
                + ClampPageSize(pageSize).ToString()
                + Localization2.UiStrings.axF();

            // The table is passed through ReverseRows before it is returned to callers.
            return ReverseRows(QueryTable(sql, p));
        }

        /// <summary>
        /// Uses the same query shape as QueryItemsTable but has no account prefix conditions.
        /// Instead it excludes the gift pair and adds the Activity ledger header clause, then maps
        /// rows with BuildProfitFigurePoint.
        /// </summary>
        private List<DashboardChartPointDto> GetPostedEntriesChart(DashboardFilterDto filter, int pageSize)
        {
            var p = new List<MySqlParameter>();
            p.Add(new MySqlParameter(Localization2.UiStrings.bRd(), MySqlDbType.DateTime) { Value = filter.DateFrom.Date });
            p.Add(new MySqlParameter(Localization2.UiStrings.bRE(), MySqlDbType.DateTime) { Value = filter.DateTo.Date.AddDays(1) });
            string centerFilterClause = BuildPeriodSelect(filter, Localization2.UiStrings.bqE());
            string groupCenterClause = BuildPeriodJoin(filter, Localization2.UiStrings.bqE());
            string sql = Localization2.UiStrings.bqe()
                + centerFilterClause
                + Localization2.UiStrings.bRe()
                + MelroliaInvoiceKinds.ExcludeGiftSellingPricePair(Localization2.UiStrings.bqf(), GiftPair)
                + LedgerBalanceSql.HeaderClause(Localization2.UiStrings.bqG(), LedgerBalanceSql.LedgerScope.Activity)
                + Localization2.UiStrings.bqg()
                + groupCenterClause
                + Localization2.UiStrings.bqH()
                + groupCenterClause
                + Localization2.UiStrings.bqh()
                + ClampPageSize(pageSize).ToString()
                + Localization2.UiStrings.axF();

            return ReverseRows(QueryTable(sql, p)).AsEnumerable().Select(DelegateCache.Instance.BuildProfitFigurePoint).ToList();
        }

        /// <summary>
        /// Maps each center result row with BuildCostLinePoint, with no limit on the number of
        /// points.
        /// </summary>
        private List<DashboardChartPointDto> GetTimeChart(DashboardFilterDto filter)
        {
            return QueryCenterResults(filter).AsEnumerable().Select(DelegateCache.Instance.BuildCostLinePoint).ToList();
        }

        /// <summary>
        /// Uses the same filter chain as GetNonGiftSalesTotal, but measures SignedSaleMoney on the
        /// total field. The number of points is clamped through ClampPageSize.
        /// </summary>
        private List<DashboardChartPointDto> GetSalesMoneyChart(DashboardFilterDto filter, int topN)
        {
            var p = new List<MySqlParameter>();
            string filterClause = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), false);
            if (filter.StoreId.HasValue) filterClause += Localization2.UiStrings.bqw();
            filterClause = filterClause + Localization2.UiStrings.axl() + MelroliaInvoiceKinds.NonGiftLine(Localization2.UiStrings.wp());

            string sql = Localization2.UiStrings.bRF()
                + MelroliaInvoiceKinds.SignedSaleMoney(Localization2.UiStrings.Bay(), Localization2.UiStrings.wp(), Localization2.UiStrings.TotalField())
                + Localization2.UiStrings.bRf()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + filterClause
                + Localization2.UiStrings.bRG()
                + ClampPageSize(topN).ToString()
                + Localization2.UiStrings.axF();

            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Uses the period filter with its flag set to true, like GetNetSalesTotal, passes the rows
        /// through ReverseRows and maps them with BuildLabelTotalPoint.
        /// </summary>
        private List<DashboardChartPointDto> GetNetSalesChart(DashboardFilterDto filter, int topN)
        {
            var p = new List<MySqlParameter>();
            string filterClause = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            string sql = Localization2.UiStrings.bRg() + NetSaleAmount + Localization2.UiStrings.bRH() + SaleScopeI + Localization2.UiStrings.axl() + filterClause + Localization2.UiStrings.bRh() + ClampPageSize(topN).ToString() + Localization2.UiStrings.axF();
            return ReverseRows(QueryTable(sql, p)).AsEnumerable().Select(DelegateCache.Instance.BuildLabelTotalPoint).ToList();
        }

        private List<DashboardChartPointDto> GetSalesQuantityChart(DashboardFilterDto filter, bool byQuantity, int topN)
        {
            var p = new List<MySqlParameter>();
            string filterClause = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), false);
            if (filter.StoreId.HasValue) filterClause += Localization2.UiStrings.bqw();
            filterClause = filterClause + Localization2.UiStrings.axl() + MelroliaInvoiceKinds.NonGiftLine(Localization2.UiStrings.wp());
            string measure = MelroliaInvoiceKinds.SignedSaleQuantity(Localization2.UiStrings.Bay(), Localization2.UiStrings.wp(), Localization2.UiStrings.QuantityField());
            // This ordering fragment is the only part of the query that byQuantity changes. The
            // measure and the filter stay the same.
            string orderBy = byQuantity ? Localization2.UiStrings.bRK() : Localization2.UiStrings.bRj();
            string sql = Localization2.UiStrings.bRI()
                + measure
                + Localization2.UiStrings.bRi()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + filterClause
                + Localization2.UiStrings.bRJ()
                + orderBy
                + Localization2.UiStrings.bRk()
                + ClampPageSize(topN).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// The store parameter is always bound, as DBNull when no store is chosen. The store
        /// fragment is added only when a store is chosen. Each point is then passed through
        /// MarkAsCostFigure.
        /// </summary>
        private List<DashboardChartPointDto> GetInventoryChart(DashboardFilterDto filter, int topN)
        {
            var p = new List<MySqlParameter>();
            p.Add(new MySqlParameter(Localization2.UiStrings.bRL(), filter.StoreId.HasValue ? (object)filter.StoreId.Value : DBNull.Value));
            p.Add(new MySqlParameter(Localization2.UiStrings.bRl(), MySqlDbType.DateTime) { Value = filter.DateTo.Date.AddDays(1) });
            string portal = filter.StoreId.HasValue ? Localization2.UiStrings.bRM() : string.Empty;
            string sql = Localization2.UiStrings.bRm()
                + BuildBucketExpression(Localization2.UiStrings.bRN())
                + Localization2.UiStrings.bRn()
                + InventoryBalanceSql.AffectsStockClause(Localization2.UiStrings.bRN())
                + portal
                + Localization2.UiStrings.bRG()
                + ClampPageSize(topN).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p).Select(DelegateCache.Instance.MarkAsCostFigure).ToList();
        }

        /// <summary>
        /// Places the column reference, with its suffix, between fixed fragments eight times, and
        /// two of those fragment pairs repeat. The column text is spliced straight into the SQL, so
        /// it must be a valid expression in every one of those positions.
        /// </summary>
        private static string BuildBucketExpression(string stockQtyColumn)
        {
            string c = stockQtyColumn + Localization2.UiStrings.El();
            return Localization2.UiStrings.bRO() + c + Localization2.UiStrings.bRo() + c
                + Localization2.UiStrings.bRP() + c + Localization2.UiStrings.bRp() + c
                + Localization2.UiStrings.bRQ() + c + Localization2.UiStrings.bRq() + c
                + Localization2.UiStrings.bRP() + c + Localization2.UiStrings.bRp() + c
                + Localization2.UiStrings.bRR();
        }
    }
}
