/*
 * Builds the SQL for dashboard charts and tables, runs it, and turns the results into chart points
 * or row objects. Most methods follow the same path. They start a fresh parameter list and call
 * BuildPeriodFilter or BuildDateFilter, which fills that list and returns a WHERE fragment that
 * ends with the cost-center clause from WrapWithCostCenter. They then join fixed text pieces,
 * shared scope fragments and signed amount expressions into one statement and run it through
 * QueryTable or QueryChartPoints, each on its own short-lived DatabaseAccess. Row-producing
 * features pair a Query method that returns a DataTable with a Get method that maps each DataRow
 * through a DelegateCache delegate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public sealed partial class DashboardDataService
    {
        /// <summary>
        /// Builds its own parameters instead of calling a filter helper. It adds a store parameter
        /// and a single upper date bound, with no lower bound, then marks every returned point as a
        /// cost figure.
        /// </summary>
        private List<DashboardChartPointDto> GetStockBalancePoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            // The store parameter is added even when no store is chosen, with DBNull.Value as its
            // value, so it exists in both cases.
            p.Add(new MySqlParameter(Localization2.UiStrings.bRL(), filter.StoreId.HasValue
                ? (object)filter.StoreId.Value : DBNull.Value));
            // Upper bound is midnight after DateTo's date. A DateTo of day 10 at 15:30 gives
            // midnight starting day 11, so the time part of DateTo never cuts the last day short.
            p.Add(new MySqlParameter(Localization2.UiStrings.bRl(), MySqlDbType.DateTime)
            { Value = filter.DateTo.Date.AddDays(1) });

            // The extra store text is appended only when a store is selected; otherwise an empty
            // string leaves the statement unchanged.
            var storeLit = filter.StoreId.HasValue ? Localization2.UiStrings.bRM() : string.Empty;
            // The same alias text goes to BuildBucketExpression and AffectsStockClause, so both
            // fragments address the same table alias. The size is passed through ClampPageSize
            // before it is written into the SQL as an integer.
            var sql =
                Localization2.UiStrings.bRr()
                + BuildBucketExpression(Localization2.UiStrings.bRN())
                + Localization2.UiStrings.bRS()
                + InventoryBalanceSql.AffectsStockClause(Localization2.UiStrings.bRN())
                + storeLit
                + Localization2.UiStrings.bRG()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            // FlagAsCostFigure is applied to each mapped point after the query, so the flag is set
            // in memory and not by the SQL.
            return QueryChartPoints(sql, p)
                .Select(DelegateCache.Instance.FlagAsCostFigure)
                .ToList();
        }

        /// <summary>
        /// Uses the full date range and, because storeFilter is true, the store condition when a
        /// store is set, followed by the clamped size.
        /// </summary>
        private List<DashboardChartPointDto> GetPeriodPoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.bRs()
                + scope
                + Localization2.UiStrings.bRG()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Runs three totals for the same filter and derives a fourth. The four points come back in
        /// a fixed order: the second is flagged as a cost figure and the fourth as a profit figure.
        /// </summary>
        private List<DashboardChartPointDto> GetSummaryPoints(DashboardFilterDto filter)
        {
            var sales = GetNetSalesTotal(filter);
            var cost = GetNonGiftSalesTotal(filter);
            var deduction = GetCostOfSalesTotal(filter);
            // Net is sales minus both other totals. For example, sales 1000, non-gift 300 and cost
            // of sales 50 give 1000 - 300 - 50 = 650.
            var net = sales - cost - deduction;
            return new List<DashboardChartPointDto>
            {
                new DashboardChartPointDto { Label = Localization2.UiStrings.agg(), Value = sales },
                new DashboardChartPointDto { Label = Localization2.UiStrings.bQD(), Value = cost, IsCostFigure = true },
                new DashboardChartPointDto { Label = Localization2.UiStrings.bRT(), Value = deduction },
                new DashboardChartPointDto { Label = Localization2.UiStrings.bQF(), Value = net, IsProfitFigure = true }
            };
        }

        /// <summary>
        /// Checks for a table first and falls back to GetSalesKindPoints when it does not exist.
        /// The connection used for the check is disposed before the main query opens its own.
        /// </summary>
        private List<DashboardChartPointDto> GetGroupedSalesRanking(DashboardFilterDto filter, int limit)
        {
            using (var db = new DatabaseAccess())
            {
                // Both branches receive the same filter and size, so a caller gets kind-based
                // points instead of grouped ones on databases without this table.
                if (!HasTable(db, Localization2.UiStrings.bRt()))
                    return GetSalesKindPoints(filter, limit);
            }

            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.bRU()
                + DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bRu())
                + Localization2.UiStrings.bRV()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.bRG()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            // Points are grouped in memory by payment method text with ordinal comparison, so
            // labels that differ only in case stay separate. Each group is summed by
            // BuildGroupSumPoint and ordered by amount, highest first, replacing any order the SQL
            // produced.
            return QueryChartPoints(sql, p)
                .GroupBy(DelegateCache.Instance.GetPaymentMethodText, StringComparer.Ordinal)
                .Select(DelegateCache.Instance.BuildGroupSumPoint)
                .OrderByDescending(DelegateCache.Instance.GetPointAmount)
                .ToList();
        }

        /// <summary>
        /// Also serves as the fallback for GetGroupedSalesRanking, so its shape must remain usable
        /// wherever that method's result is shown.
        /// </summary>
        private List<DashboardChartPointDto> GetSalesKindPoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.bRv()
                + scope
                + Localization2.UiStrings.bRG()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Fetches item rows with the true flag and a size of 60, then reverses them before
        /// mapping. The list comes out in the opposite order of the table's rows.
        /// </summary>
        private List<object> GetRecentRows(DashboardFilterDto filter)
        {
            return QueryItemsTable(filter, true, 60)
                .AsEnumerable()
                .Reverse()
                .Select(DelegateCache.Instance.BuildTrendRow)
                .ToList();
        }

        /// <summary>
        /// Parses with one exact format under the invariant culture. A null or DBNull value
        /// converts to an empty string, which fails the parse, so any unparsable input yields
        /// DateTime.MinValue instead of an exception.
        /// </summary>
        private static DateTime ParseDate(object value)
        {
            DateTime parsed;
            if (!DateTime.TryParseExact(
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                    Localization2.UiStrings.gv(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsed))
                return DateTime.MinValue;
            return parsed;
        }

        /// <summary>
        /// Reads one summary row and maps four named columns to four points. An empty result gives
        /// an empty list, and only the first row is used if more come back.
        /// </summary>
        private List<DashboardChartPointDto> GetSaleTotalsSummary(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildDateFilter(filter, p, Localization2.UiStrings.Bay(), true);
            // An unset DateTo falls back to today's date. This matches the fallback in
            // BuildDateFilter, so this extra parameter and the scope's upper bound agree.
            p.Add(new MySqlParameter(Localization2.UiStrings.bRW(), MySqlDbType.DateTime)
            { Value = filter.DateTo != default(DateTime) ? filter.DateTo.Date : DateTime.Today });

            var sql =
                Localization2.UiStrings.bRw()
                + SaleKindsI
                + Localization2.UiStrings.bRX()
                + scope
                + Localization2.UiStrings.axF();
            var table = QueryTable(sql, p);
            if (table.Rows.Count == 0)
                return new List<DashboardChartPointDto>();

            var row = table.Rows[0];
            return new List<DashboardChartPointDto>
            {
                new DashboardChartPointDto { Label = Localization2.UiStrings.bRx(), Value = ToDecimal(row[Localization2.UiStrings.bpV()]) },
                new DashboardChartPointDto { Label = Localization2.UiStrings.bRY(), Value = ToDecimal(row[Localization2.UiStrings.bRy()]) },
                new DashboardChartPointDto { Label = Localization2.UiStrings.bRZ(), Value = ToDecimal(row[Localization2.UiStrings.bRz()]) },
                new DashboardChartPointDto { Label = Localization2.UiStrings.brA(), Value = ToDecimal(row[Localization2.UiStrings.bra()]) }
            };
        }

        /// <summary>
        /// Shares the scope and the SaleKindsI fragment with GetSaleTotalsSummary but returns one
        /// point per row, with the clamped size appended.
        /// </summary>
        private List<DashboardChartPointDto> GetSaleKindTotalPoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildDateFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brB()
                + SaleKindsI
                + Localization2.UiStrings.bRX()
                + scope
                + Localization2.UiStrings.bRG()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Maps each row of QuerySaleRows through BuildSaleAgingRow, keeping the SQL's row order.
        /// </summary>
        private List<object> GetSaleRows(DashboardFilterDto filter)
        {
            return QuerySaleRows(filter)
                .AsEnumerable()
                .Select(DelegateCache.Instance.BuildSaleAgingRow)
                .ToList();
        }

        /// <summary>
        /// Uses the same parameters as GetSaleTotalsSummary, the date-filter scope plus the extra
        /// date defaulting to today, but with a different statement ending, so it returns detail
        /// rows instead of one total row.
        /// </summary>
        private DataTable QuerySaleRows(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildDateFilter(filter, p, Localization2.UiStrings.Bay(), true);
            p.Add(new MySqlParameter(Localization2.UiStrings.bRW(), MySqlDbType.DateTime)
            { Value = filter.DateTo != default(DateTime) ? filter.DateTo.Date : DateTime.Today });

            var sql =
                Localization2.UiStrings.brb()
                + SaleKindsI
                + Localization2.UiStrings.bRX()
                + scope
                + Localization2.UiStrings.brC();
            return QueryTable(sql, p);
        }

        /// <summary>
        /// Maps each non-gift line row through BuildItemLineRow, keeping the SQL's order.
        /// </summary>
        private List<object> GetNonGiftLineRows(DashboardFilterDto filter)
        {
            return QueryNonGiftLines(filter)
                .AsEnumerable()
                .Select(DelegateCache.Instance.BuildItemLineRow)
                .ToList();
        }

        /// <summary>
        /// Calls BuildPeriodFilter with storeFilter false. The store parameter is still added, but
        /// the generic store condition is left out so a different store fragment can be used below.
        /// </summary>
        private DataTable QueryNonGiftLines(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), false);
            // This fragment relies on the store parameter that BuildPeriodFilter already added
            // whenever StoreId has a value.
            if (filter.StoreId.HasValue)
                scope += Localization2.UiStrings.bqw();
            // The non-gift line condition is joined to the scope with the shared connector, so it
            // narrows every row the scope lets through.
            scope = scope + Localization2.UiStrings.axl() + DaqiqInvoiceKinds.NonGiftLine(Localization2.UiStrings.wp());

            // The signed money and signed amount expressions each appear twice, with different
            // text between them, so both pairs must change together to keep the columns
            // consistent.
            var sql =
                Localization2.UiStrings.brc()
                + DaqiqInvoiceKinds.SignedSaleMoney(Localization2.UiStrings.Bay(), Localization2.UiStrings.wp(), Localization2.UiStrings.TotalField())
                + Localization2.UiStrings.brD()
                + DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bqX())
                + Localization2.UiStrings.brd()
                + DaqiqInvoiceKinds.SignedSaleMoney(Localization2.UiStrings.Bay(), Localization2.UiStrings.wp(), Localization2.UiStrings.TotalField())
                + Localization2.UiStrings.brE()
                + DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.bqX())
                + Localization2.UiStrings.bre()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.brF();
            return QueryTable(sql, p);
        }

        /// <summary>
        /// Applies no size clamp, so every grouped row the statement produces is returned.
        /// </summary>
        private List<DashboardChartPointDto> GetSaleAmountPoints(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brf()
                + DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.brG())
                + Localization2.UiStrings.brg()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.brH();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Maps each row of QueryNetSales through BuildCountRow.
        /// </summary>
        private List<object> GetNetRows(DashboardFilterDto filter)
        {
            return QueryNetSales(filter)
                .AsEnumerable()
                .Select(DelegateCache.Instance.BuildCountRow)
                .ToList();
        }

        /// <summary>
        /// Puts the net sale amount, the signed sale amount and the net purchase amount in one
        /// statement under one period scope.
        /// </summary>
        private DataTable QueryNetSales(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brh()
                + NetSaleAmount
                + Localization2.UiStrings.brI()
                + DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.brG())
                + Localization2.UiStrings.bri()
                + NetPurchaseAmount
                + Localization2.UiStrings.brJ()
                + scope
                + Localization2.UiStrings.brj();
            return QueryTable(sql, p);
        }

        /// <summary>
        /// Shares its prefix and scope with GetSignedSalePoints. The two differ only in the amount
        /// expression and in the text placed before the clamped size.
        /// </summary>
        private List<DashboardChartPointDto> GetNetSalePoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brK()
                + NetSaleAmount
                + Localization2.UiStrings.brk()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.bRG()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        private List<DashboardChartPointDto> GetSignedSalePoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brK()
                + DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.brL())
                + Localization2.UiStrings.brk()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.brl()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Maps each row of QueryNetSaleBalance through BuildDetailRow.
        /// </summary>
        private List<object> GetNetSaleRows(DashboardFilterDto filter)
        {
            return QueryNetSaleBalance(filter)
                .AsEnumerable()
                .Select(DelegateCache.Instance.BuildDetailRow)
                .ToList();
        }

        /// <summary>
        /// NetSaleAmount appears twice, once beside NetSalePaid and again later in the statement,
        /// so edits to that fragment change both uses.
        /// </summary>
        private DataTable QueryNetSaleBalance(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brM()
                + NetSaleAmount
                + Localization2.UiStrings.brD()
                + NetSalePaid
                + Localization2.UiStrings.brm()
                + DaqiqInvoiceKinds.SignedSaleAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.brL())
                + Localization2.UiStrings.brN()
                + NetSaleAmount
                + Localization2.UiStrings.brn()
                + SaleScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.brO();
            return QueryTable(sql, p);
        }

        /// <summary>
        /// Purchase counterpart of GetNetSalePoints: it uses the purchase scope and the net
        /// purchase amount with the same clamped size.
        /// </summary>
        private List<DashboardChartPointDto> GetNetPurchasePoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.bro()
                + NetPurchaseAmount
                + Localization2.UiStrings.brk()
                + PurchaseScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.bRG()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Purchase counterpart of GetSignedSalePoints, built with SignedPurchaseAmount.
        /// </summary>
        private List<DashboardChartPointDto> GetSignedPurchasePoints(DashboardFilterDto filter, int limit)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.bro()
                + DaqiqInvoiceKinds.SignedPurchaseAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.brL())
                + Localization2.UiStrings.brk()
                + PurchaseScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.brl()
                + ClampPageSize(limit).ToString()
                + Localization2.UiStrings.axF();
            return QueryChartPoints(sql, p);
        }

        /// <summary>
        /// Maps each row of QueryNetPurchases through BuildDetailRecord.
        /// </summary>
        private List<object> GetNetPurchaseRows(DashboardFilterDto filter)
        {
            return QueryNetPurchases(filter)
                .AsEnumerable()
                .Select(DelegateCache.Instance.BuildDetailRecord)
                .ToList();
        }

        /// <summary>
        /// Has the same layout as QueryNetSaleBalance with purchase fragments in place of sale
        /// ones, so the two must keep the same pieces in the same order.
        /// </summary>
        private DataTable QueryNetPurchases(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brP()
                + NetPurchaseAmount
                + Localization2.UiStrings.brD()
                + NetPurchasePaid
                + Localization2.UiStrings.brm()
                + DaqiqInvoiceKinds.SignedPurchaseAmount(Localization2.UiStrings.Bay(), Localization2.UiStrings.brL())
                + Localization2.UiStrings.brN()
                + NetPurchaseAmount
                + Localization2.UiStrings.brn()
                + PurchaseScopeI
                + Localization2.UiStrings.axl()
                + scope
                + Localization2.UiStrings.brO();
            return QueryTable(sql, p);
        }

        /// <summary>
        /// Maps each row of QueryPurchaseTotals through MapSummaryRow.
        /// </summary>
        private List<object> GetPurchaseTotalRows(DashboardFilterDto filter)
        {
            return QueryPurchaseTotals(filter)
                .AsEnumerable()
                .Select(DelegateCache.Instance.MapSummaryRow)
                .ToList();
        }

        /// <summary>
        /// Puts net sale and net purchase amounts side by side under one period scope.
        /// </summary>
        private DataTable QueryPurchaseTotals(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.brp()
                + NetSaleAmount
                + Localization2.UiStrings.brI()
                + NetPurchaseAmount
                + Localization2.UiStrings.brQ()
                + scope
                + Localization2.UiStrings.brq();
            return QueryTable(sql, p);
        }

        /// <summary>
        /// Maps each reversed result row through MapMetricRow.
        /// </summary>
        private List<object> GetCenterResultRows(DashboardFilterDto filter)
        {
            return QueryCenterResults(filter)
                .AsEnumerable()
                .Select(DelegateCache.Instance.MapMetricRow)
                .ToList();
        }

        /// <summary>
        /// Derives a select fragment and a join fragment from PeriodCode for the same column. The
        /// join fragment is inserted twice, and the rows are reversed before being returned.
        /// </summary>
        private DataTable QueryCenterResults(DashboardFilterDto filter)
        {
            var p = new List<MySqlParameter>();
            var periodSelect = BuildPeriodSelect(filter, Localization2.UiStrings.brR());
            var periodJoin = BuildPeriodJoin(filter, Localization2.UiStrings.brR());
            var scope = BuildPeriodFilter(filter, p, Localization2.UiStrings.Bay(), true);
            var sql =
                Localization2.UiStrings.bqe()
                + periodSelect
                + Localization2.UiStrings.brr()
                + NetSaleAmount
                + Localization2.UiStrings.brI()
                + NetPurchaseAmount
                + Localization2.UiStrings.brS()
                + scope
                + Localization2.UiStrings.bqg()
                + periodJoin
                + Localization2.UiStrings.brs()
                + periodJoin
                + Localization2.UiStrings.brT();
            return ReverseRows(QueryTable(sql, p));
        }

        /// <summary>
        /// Returns the same instance when the table is null or has fewer than two rows. Otherwise
        /// Clone copies only the schema and ImportRow copies rows from last to first, so rows A, B,
        /// C become C, B, A and the input table is not modified.
        /// </summary>
        private static DataTable ReverseRows(DataTable table)
        {
            if (table == null || table.Rows.Count < 2)
                return table;

            var reversed = table.Clone();
            for (int i = table.Rows.Count - 1; i >= 0; i--)
                reversed.ImportRow(table.Rows[i]);
            return reversed;
        }

        /// <summary>
        /// Resolves the parent code on a separate connection before building the SQL. It adds its
        /// own date and code parameters instead of calling BuildPeriodFilter, so neither the store
        /// condition nor WrapWithCostCenter applies here.
        /// </summary>
        private List<ProjectRow> GetCenterResultList(DashboardFilterDto filter)
        {
            string wipParentCode;
            using (var db = new DatabaseAccess())
            {
                wipParentCode = CenterResultSql.ResolveWipParentCode(db);
            }

            // The same condition text is embedded in the cost expression and again in the WHERE
            // part.
            var wipCondition = CenterResultSql.WipCondition(
                Localization2.UiStrings.brt(), Localization2.UiStrings.bqj(), Localization2.UiStrings.brU());
            var revenueExpr = CenterResultSql.RevenueExpr(
                Localization2.UiStrings.bru(), Localization2.UiStrings.brV(), Localization2.UiStrings.brv());
            var costExpr = CenterResultSql.CostExpr(
                Localization2.UiStrings.bru(), Localization2.UiStrings.brV(), Localization2.UiStrings.brv(), wipCondition);
            // The opening-kinds filter is built once and inserted twice, before the revenue
            // expression and before the cost expression.
            var openingFilter = Localization2.UiStrings.brW() + CenterResultSql.OpeningKindsList + Localization2.UiStrings.EU();

            var p = new List<MySqlParameter>();
            // Lower bound is DateFrom's date; the upper bound is midnight after DateTo's date. No
            // today fallback is applied for an unset DateTo here.
            p.Add(new MySqlParameter(Localization2.UiStrings.brw(), filter.DateFrom.Date));
            p.Add(new MySqlParameter(Localization2.UiStrings.brX(), filter.DateTo.Date.AddDays(1)));
            p.Add(new MySqlParameter(Localization2.UiStrings.brU(), MySqlDbType.VarChar) { Value = wipParentCode });

            var sql =
                Localization2.UiStrings.brx()
                + openingFilter
                + Localization2.UiStrings.brY()
                + revenueExpr
                + Localization2.UiStrings.bry()
                + openingFilter
                + Localization2.UiStrings.brY()
                + costExpr
                + Localization2.UiStrings.brZ()
                + wipCondition
                + Localization2.UiStrings.brz()
                + CenterResultSql.ProjectLifeToDateCondition(
                    Localization2.UiStrings.BDJ(), Localization2.UiStrings.bSA(), Localization2.UiStrings.bSa())
                + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.BDJ())
                + Localization2.UiStrings.bSB();
            return QueryTable(sql, p)
                .AsEnumerable()
                .Select(DelegateCache.Instance.MapProjectRow)
                .ToList();
        }

        /// <summary>
        /// Adds only an upper date bound. An unset DateTo falls back to today, giving midnight
        /// after today. The store parameter is added whenever StoreId has a value, but the store
        /// condition text is added only when storeFilter is true.
        /// </summary>
        private string BuildDateFilter(DashboardFilterDto filter, List<MySqlParameter> p, string alias, bool storeFilter)
        {
            var dateTo = filter.DateTo != default(DateTime) ? filter.DateTo.Date : DateTime.Today;
            p.Add(new MySqlParameter(Localization2.UiStrings.brX(), dateTo.AddDays(1)));

            // The returned fragment begins with the alias, so callers append it directly after
            // their own connecting text.
            var where = alias + Localization2.UiStrings.bSb() + WrapWithCostCenter(alias);
            if (filter.StoreId.HasValue)
            {
                p.Add(new MySqlParameter(Localization2.UiStrings.bRL(), filter.StoreId.Value));
                if (storeFilter)
                    where = where + Localization2.UiStrings.bSC() + alias + Localization2.UiStrings.bSc();
            }
            return where;
        }

        /// <summary>
        /// Adds an inclusive lower bound from DateFrom's date and an exclusive-looking upper bound
        /// at midnight after DateTo's date. For example, days 3 to 5 give bounds of day 3 and day
        /// 6. Unlike BuildDateFilter, it does not substitute today for an unset DateTo.
        /// </summary>
        private string BuildPeriodFilter(DashboardFilterDto filter, List<MySqlParameter> p, string alias, bool storeFilter)
        {
            p.Add(new MySqlParameter(Localization2.UiStrings.brw(), filter.DateFrom.Date));
            p.Add(new MySqlParameter(Localization2.UiStrings.brX(), filter.DateTo.Date.AddDays(1)));

            // The alias appears twice for the two date conditions, followed by the cost-center
            // clause.
            var where = alias + Localization2.UiStrings.bSD() + alias + Localization2.UiStrings.bSb() + WrapWithCostCenter(alias);
            if (filter.StoreId.HasValue)
            {
                p.Add(new MySqlParameter(Localization2.UiStrings.bRL(), filter.StoreId.Value));
                if (storeFilter)
                    where = where + Localization2.UiStrings.bSC() + alias + Localization2.UiStrings.bSc();
            }
            return where;
        }

        /// <summary>
        /// Builds the cost-center condition for an alias. The alias is trimmed and its trailing
        /// dots removed before the separator is added, so "t" and " t. " give the same prefix. A
        /// blank alias leaves columns unqualified.
        /// </summary>
        private static string WrapWithCostCenter(string alias)
        {
            var prefix = string.IsNullOrWhiteSpace(alias)
                ? string.Empty
                : alias.Trim().TrimEnd('.') + Localization2.UiStrings.El();
            // Read on every call, so a change to the locked center affects the next statement
            // built. Only values above zero add a clause; zero or negative values add nothing.
            var lockedCenterId = DaqiqCostCenterScope.LockedCenterId;
            var lockedClause = lockedCenterId > 0
                ? Localization2.UiStrings.bSd() + prefix + Localization2.UiStrings.bSE()
                    + lockedCenterId.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            return Localization2.UiStrings.bSe() + prefix + Localization2.UiStrings.bSF() + prefix
                + Localization2.UiStrings.bSf() + lockedClause;
        }

        /// <summary>
        /// A null PeriodCode takes the default code. Two codes get their own suffixes, and every
        /// other value uses the third suffix.
        /// </summary>
        private string BuildPeriodSelect(DashboardFilterDto filter, string column)
        {
            var period = filter.PeriodCode ?? Localization2.UiStrings.bSG();
            if (period == Localization2.UiStrings.Bev())
                return Localization2.UiStrings.bSg() + column + Localization2.UiStrings.bSH();
            if (period == Localization2.UiStrings.bSh())
                return Localization2.UiStrings.bSg() + column + Localization2.UiStrings.bSI();
            return Localization2.UiStrings.bSg() + column + Localization2.UiStrings.bSi();
        }

        /// <summary>
        /// The fallback branch returns the same text as BuildPeriodSelect's fallback, so both
        /// fragments are identical for unknown codes.
        /// </summary>
        private string BuildPeriodJoin(DashboardFilterDto filter, string column)
        {
            var period = filter.PeriodCode ?? Localization2.UiStrings.bSG();
            if (period == Localization2.UiStrings.Bev())
                return Localization2.UiStrings.bSJ() + column + Localization2.UiStrings.EU();
            if (period == Localization2.UiStrings.bSh())
                return Localization2.UiStrings.bSj() + column + Localization2.UiStrings.EU();
            return Localization2.UiStrings.bSg() + column + Localization2.UiStrings.bSi();
        }

        /// <summary>
        /// Builds a window of the same length that ends the day before the current one starts,
        /// copying the store, region, central order and period code.
        /// </summary>
        private DashboardFilterDto GetPreviousPeriodFilter(DashboardFilterDto filter)
        {
            // Day count is inclusive and at least 1. Days 8 to 14 give 7, so the previous window
            // is days 1 to 7. A DateTo before DateFrom still gives 1, which selects the single day
            // before DateFrom.
            var days = Math.Max(1, (filter.DateTo.Date - filter.DateFrom.Date).Days + 1);
            return new DashboardFilterDto
            {
                DateTo = filter.DateFrom.Date.AddDays(-1),
                DateFrom = filter.DateFrom.Date.AddDays(-days),
                PeriodCode = filter.PeriodCode,
                StoreId = filter.StoreId,
                RegionCode = filter.RegionCode,
                CentralOrderCode = filter.CentralOrderCode
            };
        }

        /// <summary>
        /// With a zero previous value the result is 100 when current is non-zero and 0 otherwise.
        /// Otherwise the difference is divided by the absolute previous value and rounded to two
        /// places, so 150 against 120 gives 25 and -30 against -60 gives 50.
        /// </summary>
        private decimal CalculateChangePercent(decimal current, decimal previous)
        {
            if (previous == 0m)
                return current != 0m ? 100m : 0m;
            return Math.Round((current - previous) / Math.Abs(previous) * 100m, 2);
        }

        /// <summary>
        /// Opens and disposes a DatabaseAccess for each call. A null parameter sequence is passed
        /// on as a null array rather than an empty one.
        /// </summary>
        private DataTable QueryTable(string sql, IEnumerable<MySqlParameter> parameters)
        {
            using (var db = new DatabaseAccess())
            {
                return db.GetData(sql, parameters == null ? null : parameters.ToArray());
            }
        }

        /// <summary>
        /// Converts the scalar result with ToDecimal on a connection that is disposed once the
        /// value is read.
        /// </summary>
        private decimal QueryScalarDecimal(string sql, IEnumerable<MySqlParameter> parameters)
        {
            using (var db = new DatabaseAccess())
            {
                return ToDecimal(db.ExecuteScalar(sql, parameters == null ? null : parameters.ToArray()));
            }
        }

        /// <summary>
        /// Maps every row through MapChartPoint in table order; an empty table gives an empty list.
        /// </summary>
        private List<DashboardChartPointDto> QueryChartPoints(string sql, IEnumerable<MySqlParameter> parameters)
        {
            return QueryTable(sql, parameters)
                .AsEnumerable()
                .Select(DelegateCache.Instance.MapChartPoint)
                .ToList();
        }
    }
}
