/*
 * Builds the home-page summary: it resolves a fiscal year, cost center and as-of date, then
 * queries the database for the item count, stock quantities, inventory value, balance-sheet and
 * income figures and a quarterly revenue/expense trend, and turns them into chart point lists.
 * LoadSummary is the public entry point. It keeps a single cached snapshot under _cacheLock, keyed
 * by database epoch, fiscal year, cost center and as-of date and valid for 45 seconds, and it only
 * ever hands out deep copies of it. ClearCache bumps a version counter so that a load already in
 * progress does not store its result. The loaders catch their query exceptions and add them to one
 * shared failure set, so a failing query leaves its figure at zero while the others still load.
 * NotifyFailures then logs each distinct failure signature once and reuses its trace code while
 * the same failures repeat.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// خدمة قراءة مؤشرات صفحة الرئيسية.
    /// </summary>
    public sealed class HomeTabDataService
    {
        /// <summary>
        /// Snapshot lifetime is compared with the inclusive &lt;= in LoadSummary: a snapshot made
        /// 45 seconds ago is still served, and one made 46 seconds ago is rebuilt.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Executes every query in this class; the constructor rejects null, so it is never null
        /// afterwards.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Guards _cache, _cacheVersion and _cacheEpoch together, so the cache check and the
        /// version capture in LoadSummary see one consistent state.
        /// </summary>
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Guards only the two last-failure fields, so failure logging never waits on the cache
        /// lock and the cache lock never waits on logging.
        /// </summary>
        private readonly object _failureLock = new object();
        /// <summary>
        /// Signature of the last failure set that was logged; an identical signature on a later
        /// call skips logging.
        /// </summary>
        private string _lastFailureSignature;
        /// <summary>
        /// Trace code the logger returned for _lastFailureSignature; it is copied onto later
        /// failure sets that have the same signature.
        /// </summary>
        private string _lastFailureTraceCode;
        /// <summary>
        /// Holds a private clone, never the object returned to a caller, so callers cannot change
        /// what later cache hits see.
        /// </summary>
        private global::App.HomeTabSnapshot _cache;
        /// <summary>
        /// Incremented by ClearCache; LoadSummary compares the value it read before querying with
        /// the current one to decide whether its fresh result may be cached.
        /// </summary>
        private int _cacheVersion;
        /// <summary>
        /// MelroliaDatabaseContext.Epoch at the time the cached snapshot was built; any other epoch
        /// on read forces a reload.
        /// </summary>
        private long _cacheEpoch;

        /// <summary>Texts of the home page by key: nothing is decoded, a key returns itself.</summary>
        private static class UiText
        {
            internal static string Text(string key) => key;
        }

        /// <summary>
        /// Throws ArgumentNullException when db is null.
        /// </summary>
        public HomeTabDataService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Returns a summary the caller owns. forceRefresh only skips the cache read: the freshly
        /// loaded result is still stored for later calls.
        /// </summary>
        public HomeTabSummaryDto LoadSummary(bool forceRefresh = false)
        {
            // Without an applied database no query runs. The placeholder summary carries one
            // Database failure, is not cached and does not go through NotifyFailures, so the
            // remembered failure signature is left as it was.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                HomeTabSummaryDto empty = new HomeTabSummaryDto
                {
                    AsOfDate = DateTime.Today,
                    LoadedAt = DateTime.Now,
                    CompanyName = SystemDefaults.FallbackCompanyName,
                    CurrencyName = SystemDefaults.FallbackCurrencyName
                };
                empty.Failures.Add(
                    MelroliaCardFailureKeys.Database,
                    UiText.Text("home_err_no_db"),
                    "ClsDb.IsDatabaseApplied=false");
                return empty;
            }

            // The epoch is read before any lookup, so the cache entry is tagged with the epoch
            // that was current when this load began.
            long epoch = MelroliaDatabaseContext.Epoch;
            // A fresh set for every call, so failures raised while resolving the keys are reported
            // even when the answer comes from the cache.
            MelroliaCardFailureSet failures = new MelroliaCardFailureSet();
            // Returns 0 when no fiscal year can be found; the as-of lookup below depends on this
            // id, so the order matters.
            int fyId = ResolveFiscalYearId(failures);
            int ccId = ResolveCostCenterId();
            DateTime asOf = ResolveAsOfDate(fyId, failures);

            HomeTabSummaryDto cacheHit = null;
            int versionAtRead;
            lock (_cacheLock)
            {
                // The version is captured inside the same lock as the cache check, so a ClearCache
                // between here and the store below is always detected.
                versionAtRead = _cacheVersion;
                // Every key must match. For example, a snapshot created at 10:00:00 for the same
                // year, center, day and epoch is served at 10:00:45 and rebuilt at 10:00:46.
                if (!forceRefresh
                    && _cache?.Data != null
                    && _cacheEpoch == epoch
                    && _cache.Data.FiscalYearId == fyId
                    && _cache.Data.CostCenterId == ccId
                    && _cache.Data.AsOfDate.Date == asOf.Date
                    && (DateTime.Now - _cache.CreatedAt) <= CacheDuration)
                {
                    // Cloned while still holding the lock, so a concurrent store cannot swap
                    // _cache halfway through the copy.
                    cacheHit = CloneSummary(_cache.Data);
                }
            }

            if (cacheHit != null)
            {
                // The clone already carries the failures stored with the snapshot; this call's
                // resolver failures are copied onto it, so a fiscal-year lookup that fails now is
                // still reported on a cache hit.
                cacheHit.Failures.CopyFrom(failures);
                NotifyFailures(cacheHit.Failures);
                return cacheHit;
            }

            // Loaded outside the lock so slow queries do not block other readers or ClearCache;
            // two concurrent misses may therefore both query, and the later store wins.
            HomeTabSummaryDto loaded = LoadSummaryCore(fyId, ccId, asOf, failures);
            lock (_cacheLock)
            {
                // A quick transaction or edit may complete while this reader builds this snapshot.
                // Caching it under the stale version would publish a temporarily impossible reading.
                if (versionAtRead == _cacheVersion)
                {
                    // Epoch and snapshot are written together under the lock. A clone is stored,
                    // so later changes the caller makes to the returned object cannot reach the
                    // cache.
                    _cacheEpoch = epoch;
                    _cache = new global::App.HomeTabSnapshot
                    {
                        CreatedAt = DateTime.Now,
                        Data = CloneSummary(loaded)
                    };
                }
            }
            // loaded.Failures is this same set object, so the trace code that NotifyFailures
            // assigns shows up on the returned summary.
            NotifyFailures(failures);
            return loaded;
        }

        /// <summary>
        /// Drops the snapshot and bumps the version; a LoadSummary that read the old version will
        /// then skip storing its result.
        /// </summary>
        public void ClearCache()
        {
            lock (_cacheLock)
            {
                _cacheVersion++;
                _cache = null;
            }
        }

        /// <summary>
        /// Runs the loaders in a fixed order. The summary's Failures is the set passed in, so every
        /// loader's failures land on the result. Balance-sheet figures must come before the
        /// TotalAssets sum and the income ratios, and the charts come last because they read every
        /// figure.
        /// </summary>
        private HomeTabSummaryDto LoadSummaryCore(int fyId, int ccId,
            DateTime asOf, MelroliaCardFailureSet failures)
        {
            HomeTabSummaryDto summary = new HomeTabSummaryDto
            {
                FiscalYearId = fyId,
                CostCenterId = ccId,
                AsOfDate = asOf,
                LoadedAt = DateTime.Now,
                Failures = failures
            };

            // The company header is loaded even when there is no fiscal year, so the page can
            // still show the name and currency.
            LoadCompanyHeader(summary, failures);

            // With no fiscal year the method stops after the header: KPIs, financial figures,
            // trend and chart lists keep whatever defaults the DTO gives them.
            if (fyId <= 0)
            {
                failures.Add(
                    MelroliaCardFailureKeys.Database,
                    UiText.Text("home_err_no_fy"),
                    UiText.Text("home_err_no_fy_detail"));
                return summary;
            }

            // A cost center of 0 or less becomes null, which the queries receive as DBNull.
            int? costCenterId = ccId <= 0 ? (int?)null : ccId;

            summary.Kpis.ItemsCount = LoadItemsCount(failures);
            summary.Kpis.TotalQuantities = LoadTotalQuantities(asOf, costCenterId, failures);
            summary.Kpis.InventoryValue = LoadInventoryValue(fyId, asOf, costCenterId, failures);

            LoadBalanceSheetKpis(summary, fyId, asOf, costCenterId, failures);
            // Derived here rather than queried: 1000 non-current plus 250 current gives 1250. If
            // the balance-sheet query failed, both parts keep their defaults.
            summary.Financial.TotalAssets = summary.Financial.NonCurrentAssets + summary.Financial.CurrentAssets;

            // Must follow the TotalAssets line, because the equity-to-assets ratio inside reads
            // TotalAssets.
            LoadIncomeKpis(summary, fyId, asOf, costCenterId, failures);
            summary.Trend = LoadTrend(fyId, asOf, costCenterId, failures);

            AttachBreakdownCharts(summary);
            return summary;
        }

        /// <summary>اسم الشركة والعملة من comInfo عبر SELECT صريح.</summary>
        private void LoadCompanyHeader(HomeTabSummaryDto summary, MelroliaCardFailureSet failures)
        {
            // An empty table, a blank value or an exception each fall back to text keys, but only
            // an exception records a Company failure.
            try
            {
                DataTable comInfo = _db.GetData(
                    "SELECT comName, CurrencyName FROM " + TableNames.ComInfo + " LIMIT 1", null);
                // An empty comInfo table is not treated as a failure; the placeholder name and
                // currency are enough.
                if (comInfo.Rows.Count == 0)
                {
                    summary.CompanyName = UiText.Text("home_err_no_company");
                    summary.CurrencyName = UiText.Text("home_err_no_currency");
                    return;
                }

                summary.CompanyName = Convert.ToString(comInfo.Rows[0]["comName"]);
                summary.CurrencyName = Convert.ToString(comInfo.Rows[0]["CurrencyName"]);
                if (string.IsNullOrWhiteSpace(summary.CompanyName))
                {
                    summary.CompanyName = UiText.Text("home_err_no_company");
                }
                if (string.IsNullOrWhiteSpace(summary.CurrencyName))
                {
                    summary.CurrencyName = UiText.Text("home_err_no_currency");
                }
            }
            catch (Exception ex)
            {
                AddFailure(failures, MelroliaCardFailureKeys.Company, UiText.Text("home_err_company_load"), ex);
                summary.CompanyName = UiText.Text("home_err_no_company");
                summary.CurrencyName = UiText.Text("home_err_no_currency");
            }
        }

        /// <summary>
        /// Tries sources in order and returns the first positive id: the ActiveFiscalYearID
        /// setting, then MelroliaFiscalYearContext.Resolve, then the highest id in the fiscal-years
        /// table, then the lowest. A result of 0 means none was found, and LoadSummaryCore then
        /// stops after the header.
        /// </summary>
        private int ResolveFiscalYearId(MelroliaCardFailureSet failures)
        {
            try
            {
                // A configuration read error is swallowed without recording a failure, so the
                // lookup moves on to the shared context.
                if (global::App.AppSettings2.Default.ActiveFiscalYearID > 0)
                {
                    return global::App.AppSettings2.Default.ActiveFiscalYearID;
                }
            }
            catch (global::System.Configuration.ConfigurationErrorsException)
            {
            }

            try
            {
                int shared = MelroliaFiscalYearContext.Resolve();
                if (shared > 0)
                {
                    return shared;
                }

                // Only a null or DBNull result falls through to the ascending lookup below.
                object latest = _db.ExecuteScalar($"SELECT MAX(id) FROM {TableNames.FiscalYears}", null);
                if (latest != null && latest != DBNull.Value)
                {
                    return Convert.ToInt32(latest, CultureInfo.InvariantCulture);
                }

                object firstRow = _db.ExecuteScalar($"SELECT id FROM {TableNames.FiscalYears} ORDER BY id LIMIT 1", null);
                return firstRow == null || firstRow == DBNull.Value
                    ? 0
                    : Convert.ToInt32(firstRow, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // Database errors here are recorded as FiscalYearLoad failures, and 0 makes the
                // summary skip every figure.
                AddFailure(failures, MelroliaCardFailureKeys.FiscalYearLoad, UiText.Text("home_err_fy_load"), ex);
                return 0;
            }
        }

        /// <summary>
        /// Returns the configured cost center when it is positive, otherwise 0, including when the
        /// setting cannot be read; LoadSummaryCore later turns 0 into null.
        /// </summary>
        private int ResolveCostCenterId()
        {
            try
            {
                return global::App.AppSettings2.Default.CurrentCostCenterID > 0 ? global::App.AppSettings2.Default.CurrentCostCenterID : 0;
            }
            catch (global::System.Configuration.ConfigurationErrorsException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the earlier of the fiscal year's end date and today. A year that ended last
        /// month gives its end date; one that ends next year gives today. With fyId 0 or no
        /// matching row the result is today and no failure is recorded.
        /// </summary>
        private DateTime ResolveAsOfDate(int fyId, MelroliaCardFailureSet failures)
        {
            try
            {
                object endValue = _db.ExecuteScalar(
                    "SELECT EndDate FROM " + TableNames.FiscalYears + " WHERE id=@fyId",
                    new[] { new MySqlParameter(Columns.FyId, MySqlDbType.Int32) { Value = fyId } });
                if (endValue != null && endValue != DBNull.Value)
                {
                    // The time part is dropped, so the comparison with DateTime.Today is by day
                    // only.
                    DateTime endDate = Convert.ToDateTime(endValue, CultureInfo.InvariantCulture).Date;
                    return endDate < DateTime.Today ? endDate : DateTime.Today;
                }
            }
            catch (Exception ex)
            {
                AddFailure(failures, MelroliaCardFailureKeys.FiscalYearEnd, UiText.Text("home_err_asof"), ex);
            }

            return DateTime.Today;
        }

        private int LoadItemsCount(MelroliaCardFailureSet failures)
        {
            try
            {
                object value = _db.ExecuteScalar(
                    $"SELECT COUNT(*) FROM {TableNames.Items} WHERE {Columns.ItemTrans} = 1", null);
                // COUNT(*) should always return a number; null and DBNull still map to 0 for
                // safety.
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                AddFailure(failures, MelroliaCardFailureKeys.ItemsCount, UiText.Text("home_err_itemscount"), ex);
                return 0;
            }
        }

        private decimal LoadTotalQuantities(DateTime asOf, int? costCenterId, MelroliaCardFailureSet failures)
        {
            try
            {
                // The SQL is assembled from shared fragments; the two InventoryBalanceSql calls
                // get null as their argument.
                string quantitiesSql = SqlFragments.TotalQuantitiesSelect
                    + InventoryBalanceSql.BalanceSum(null)
                    + SqlFragments.TotalQuantitiesFrom
                    + InventoryBalanceSql.AffectsStockClause(null)
                    + SqlFragments.NotDeletedHeader;
                // The date parameter is midnight at the start of the day after asOf, not asOf
                // itself. A missing sum becomes 0, and any value is rounded to 2 places.
                return ConvertCurrentValue(_db.ExecuteScalar(quantitiesSql, new[]
                {
                    new MySqlParameter(Columns.TransactionDate, MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                    new MySqlParameter(Columns.CostCenterId, MySqlDbType.Int32)
                    {
                        Value = costCenterId ?? (object)DBNull.Value
                    }
                }));
            }
            catch (Exception ex)
            {
                AddFailure(failures, MelroliaCardFailureKeys.StockQuantities, UiText.Text("home_kpi_qty"), ex);
                return 0;
            }
        }

        /// <summary>
        /// Delegates with the inventory account prefixes, so the inventory value comes from ledger
        /// balances rather than from stock quantities.
        /// </summary>
        private decimal LoadInventoryValue(int fyId, DateTime asOf, int? costCenterId, MelroliaCardFailureSet failures)
        {
            return LoadBalanceSheetAmountByPrefixes(fyId, asOf, costCenterId,
                UasChartMap.Position.Inventory.Prefixes, failures,
                UiText.Text("home_err_kpi_inventory"), UiText.Text("home_err_detail_inventory"));
        }

        /// <summary>
        /// Sums ledger balances for accounts whose number starts with any of the given prefixes. A
        /// null or empty prefix list returns 0 without running a query.
        /// </summary>
        private decimal LoadBalanceSheetAmountByPrefixes(int fyId, DateTime asOf, int? costCenterId,
            string[] prefixes, MelroliaCardFailureSet failures, string errorTitle, string errorDetailLabel)
        {
            if (prefixes == null || prefixes.Length == 0)
            {
                return 0;
            }

            // ToList gives a mutable copy of the three base parameters, to which
            // BuildPrefixesInClause appends one parameter per prefix.
            List<MySqlParameter> parameters = BuildBaseParameters(fyId, asOf, costCenterId).ToList();
            string prefixesSql = BuildPrefixesInClause(Columns.AccNo, prefixes, parameters);
            // The OR-joined prefix conditions are wrapped in parentheses; without them AND would
            // bind tighter than OR, and the date, center and header filters would apply only to
            // the last prefix.
            string aggregateSql = SqlAggregates.BalanceExpr + " FROM " + TableNames.CareMerged + " WHERE "
                + "(" + prefixesSql + ")" + SqlFragments.DateAndCenterAnd + LedgerBalanceSql.HeaderClause(TableNames.CareMerged, LedgerBalanceSql.LedgerScope.Position) + SqlFragments.NotDeletedHeader;
            return ExecuteAmount(aggregateSql, parameters, failures, errorTitle, errorDetailLabel);
        }

        /// <summary>
        /// Returns the SQL condition text from UasChartMap for a chart family; unlike
        /// BuildPrefixesInClause, it adds no parameters.
        /// </summary>
        private static string BuildPrefixCondition(ChartFamily chartFamily)
        {
            return UasChartMap.SqlPrefixCondition(Columns.AccNo, chartFamily);
        }

        /// <summary>
        /// Runs one aggregate query whose select list interleaves fixed fragments with the prefix
        /// condition for each position. It returns one row whose columns are read by name below, so
        /// the fragments and the column names must stay in step.
        /// </summary>
        private void LoadBalanceSheetKpis(HomeTabSummaryDto summary, int fyId, DateTime asOf,
            int? costCenterId, MelroliaCardFailureSet failures)
        {
            try
            {
                List<MySqlParameter> parameters = BuildBaseParameters(fyId, asOf, costCenterId).ToList();

                string offBalanceRootsSql = BuildPrefixCondition(UasChartMap.Position.OffBalanceRoots2026);
                string aggregateSql =
                      SqlFragments.BalanceSheetSelectList
                    + UasChartMap.SqlPrefixCondition(Columns.AccNo, CashFlowRuleRepository.GetCashAccountPrefixesForSql())
                    + SqlFragments.BalanceSheetCashSelectMiddle
                    + BuildPrefixCondition(UasChartMap.Position.Receivables)
                    + SqlFragments.BalanceSheetReceivablesSelectMiddle
                    + BuildPrefixCondition(UasChartMap.Position.Payables)
                    + SqlFragments.BalanceSheetPayablesSelectMiddle
                    + BuildPrefixCondition(UasChartMap.Position.HomeNonCurrentAssets)
                    + SqlFragments.BalanceSheetNonCurrentAssetsSelectClose
                    + BuildPrefixCondition(UasChartMap.Position.CurrentAssets)
                    + SqlFragments.BalanceSheetCurrentAssetsSelectMiddle
                    + BuildPrefixCondition(UasChartMap.Position.HomeOtherLiabilities)
                    + SqlFragments.BalanceSheetOtherLiabilitiesSelectMiddle
                    + offBalanceRootsSql
                    + SqlFragments.BalanceSheetEquitySelectMiddle
                    + BuildPrefixCondition(UasChartMap.Position.RegulatoryDeferralDebit)
                    + SqlFragments.BalanceSheetRegulatoryDeferralDebitSelectMiddle
                    + BuildPrefixCondition(UasChartMap.Position.RegulatoryDeferralCredit)
                    + SqlFragments.BalanceSheetRegulatoryDeferralCreditSelectClose
                    + LedgerBalanceSql.HeaderClause(TableNames.CareMerged, LedgerBalanceSql.LedgerScope.Position)
                    + SqlFragments.NotDeletedHeader;

                // An empty result records a BalanceSheetKpi failure and leaves every figure at its
                // default.
                DataTable result = _db.GetData(aggregateSql, parameters.ToArray());
                if (result == null || result.Rows.Count == 0)
                {
                    failures.Add(
                        MelroliaCardFailureKeys.BalanceSheetKpi,
                        UiText.Text("home_err_kpi_balance"),
                        UiText.Text("home_err_balance_empty"));
                    return;
                }

                DataRow row = result.Rows[0];
                // CashValue is first taken from the query, then replaced by the ledger cash figure
                // when GetLedgerCashSafe returns one. When it returns null, the query value stays
                // and a CashOperatingBalance failure is recorded; a null cost center is passed as
                // 0.
                summary.Kpis.CashValue = ConvertCurrentValue(Convert.ToDecimal(row["CashValue"]));
                decimal? cashOperatingBalance = global::App.CashCrossCheckHelper.GetLedgerCashSafe(_db, fyId, asOf, costCenterId ?? 0);
                if (cashOperatingBalance.HasValue)
                {
                    summary.Kpis.CashValue = ConvertCurrentValue(cashOperatingBalance.Value);
                }
                else
                {
                    failures.Add(
                        MelroliaCardFailureKeys.CashOperatingBalance,
                        UiText.Text("home_err_cash_balance"),
                        UiText.Text("home_err_cash_balance_empty"));
                }
                // Convert.ToDecimal throws on DBNull, so a NULL column jumps to the catch below,
                // and the fields already assigned above keep their new values.
                summary.Kpis.ReceivablesValue = ConvertCurrentValue(Convert.ToDecimal(row["ReceivablesValue"]));
                summary.Kpis.AccountsPayableValue = ConvertCurrentValue(Convert.ToDecimal(row["AccountsPayableValue"]));
                summary.Financial.NonCurrentAssets = ConvertCurrentValue(Convert.ToDecimal(row["NonCurrentAssets"]));
                summary.Financial.CurrentAssets = ConvertCurrentValue(Convert.ToDecimal(row["CurrentAssets"]));
                summary.Financial.OtherLiabilities = ConvertCurrentValue(Convert.ToDecimal(row["OtherLiabilities"]));
                summary.Financial.Liabilities = ConvertCurrentValue(Convert.ToDecimal(row["BalanceSheetLiabilities"]));
                summary.Financial.Equity = ConvertCurrentValue(Convert.ToDecimal(row["BalanceSheetEquity"]));
                summary.Financial.RegulatoryDeferralDebit = ConvertCurrentValue(Convert.ToDecimal(row["RegulatoryDeferralDebit"]));
                summary.Financial.RegulatoryDeferralCredit = ConvertCurrentValue(Convert.ToDecimal(row["RegulatoryDeferralCredit"]));
            }
            catch (Exception ex)
            {
                AddFailure(
                    failures,
                    MelroliaCardFailureKeys.BalanceSheetKpi,
                    UiText.Text("home_err_kpi_balance"),
                    ex);
            }
        }

        /// <summary>
        /// Takes revenue, cost of sales, expenses and net profit after tax from
        /// DashboardFinancialConsistencyService, then derives gross profit and two ratios. A
        /// failure anywhere leaves the later fields at their defaults.
        /// </summary>
        private void LoadIncomeKpis(HomeTabSummaryDto summary, int fyId, DateTime asOf,
            int? costCenterId, MelroliaCardFailureSet failures)
        {
            try
            {
                DashboardFinancialSnapshot snapshot = new DashboardFinancialConsistencyService(7).BuildIncomeSnapshot(fyId, asOf, costCenterId ?? 0);
                summary.Financial.Revenue = ConvertCurrentValue(snapshot.Revenue);
                summary.Financial.CostOfGoodsSold = ConvertCurrentValue(snapshot.CostOfSales);
                summary.Financial.OperatingExpenses = ConvertCurrentValue(snapshot.OperatingExpense);
                summary.Financial.OtherExpenses = ConvertCurrentValue(snapshot.OtherExpense);
                // Computed from the already rounded figures: revenue 1000.00 minus cost 600.00
                // gives 400.00. Net profit below is taken from the snapshot, not computed.
                summary.Financial.GrossProfit = ConvertCurrentValue(summary.Financial.Revenue - summary.Financial.CostOfGoodsSold);
                summary.Financial.NetProfit = ConvertCurrentValue(snapshot.NetProfitAfterTax);

                summary.Financial.NetProfitMargin = AnalyticsRatio.Percent(
                    summary.Financial.NetProfit, summary.Financial.Revenue);
                // Uses Equity and TotalAssets, which LoadBalanceSheetKpis and LoadSummaryCore set
                // before this method runs.
                summary.Financial.EquityToAssetsRatio = AnalyticsRatio.Percent(summary.Financial.Equity, summary.Financial.TotalAssets);
            }
            catch (Exception ex)
            {
                AddFailure(failures, MelroliaCardFailureKeys.IncomeKpi, UiText.Text("home_err_kpi_income"), ex);
            }
        }

        /// <summary>
        /// The base parameters are built outside the try block. Any query failure is recorded as a
        /// Trend failure, and a zero-filled fallback replaces the missing rows.
        /// </summary>
        private List<HomeTabTrendPointDto> LoadTrend(
            int fyId, DateTime asOf, int? costCenterId, MelroliaCardFailureSet failures)
        {
            List<HomeTabTrendPointDto> points = new List<HomeTabTrendPointDto>();
            MySqlParameter[] parameters = BuildBaseParameters(fyId, asOf, costCenterId).ToArray();

            try
            {
                // Builds a condition that leaves out the invoice kind pair that
                // ResolveGiftSellingPricePair returns, matched on the kind column.
                string giftPairExclusion = MelroliaInvoiceKinds.ExcludeGiftSellingPricePair(
                    LedgerActivityCoec.KindColumn, MelroliaInvoiceKinds.ResolveGiftSellingPricePair());
                string revenueExpenseTrendSql =
                      SqlFragments.TrendSelectWhere
                    + giftPairExclusion
                    + LedgerBalanceSql.HeaderClause(TableNames.CareMerged, LedgerBalanceSql.LedgerScope.Activity)
                    + SqlFragments.TrendGroupOrder;

                DataTable trendRows = _db.GetData(revenueExpenseTrendSql, parameters);
                foreach (DataRow trendRow in trendRows.Rows)
                {
                    HomeTabTrendPointDto point = new HomeTabTrendPointDto
                    {
                        PeriodLabel = Convert.ToString(trendRow["fiscal_year"], CultureInfo.InvariantCulture)
                                      + SqlFragments.TrendQuarterPrefix + Convert.ToString(trendRow["fiscal_quarter"], CultureInfo.InvariantCulture),
                        Revenue = ConvertCurrentValue(trendRow["Revenue"]),
                        Expenses = ConvertCurrentValue(trendRow["Expenses"])
                    };
                    points.Add(point);
                }
            }
            catch (Exception ex)
            {
                AddFailure(failures, MelroliaCardFailureKeys.Trend, UiText.Text("home_err_trend"), ex);
            }

            // An empty trend, whether from no rows or from a failure, becomes four zero points,
            // oldest first. Only the year and month of each shifted date are used: with asOf in
            // May, the shifts give August and November of the previous year, then February and
            // May, labelled Q3, Q4, Q1 and Q2.
            if (points.Count == 0)
            {
                for (int i = 3; i >= 0; i--)
                {
                    DateTime quarterStart = asOf.AddMonths(-i * 3);
                    int quarter = ((quarterStart.Month - 1) / 3) + 1;
                    points.Add(new HomeTabTrendPointDto
                    {
                        PeriodLabel = quarterStart.Year.ToString(CultureInfo.InvariantCulture)
                                      + SqlFragments.TrendQuarterPrefix + quarter,
                        Revenue = 0,
                        Expenses = 0
                    });
                }
            }

            return points;
        }

        /// <summary>
        /// Builds three chart lists from figures already on the summary, so it must run after every
        /// loader.
        /// </summary>
        private void AttachBreakdownCharts(HomeTabSummaryDto summary)
        {
            summary.IncomeBreakdown = new List<HomeTabChartPointDto>
            {
                CreateChartPoint(UiText.Text("home_kpi_revenue"), summary.Financial.Revenue),
                CreateChartPoint(UiText.Text("home_breakdown_cogs"), summary.Financial.CostOfGoodsSold),
                CreateChartPoint(UiText.Text("home_breakdown_opex"), summary.Financial.OperatingExpenses),
                CreateChartPoint(UiText.Text("home_breakdown_other"), summary.Financial.OtherExpenses),
                CreateChartPoint(summary.Financial.NetProfit >= 0 ? UiText.Text("home_kpi_netprofit") : UiText.Text("home_breakdown_loss"),
                    Math.Abs(summary.Financial.NetProfit))
            };

            // Cash and inventory value keep their sign, while receivables, payables and quantities
            // are shown as absolute values.
            summary.MainIndicators = new List<HomeTabChartPointDto>
            {
                CreateChartPoint(UiText.Text("home_kpi_cash"), summary.Kpis.CashValue),
                CreateChartPoint(UiText.Text("home_kpi_receivables"), Math.Abs(summary.Kpis.ReceivablesValue)),
                CreateChartPoint(UiText.Text("home_kpi_payable"), Math.Abs(summary.Kpis.AccountsPayableValue)),
                CreateChartPoint(UiText.Text("home_breakdown_items"), summary.Kpis.ItemsCount),
                CreateChartPoint(UiText.Text("home_kpi_qty"), Math.Abs(summary.Kpis.TotalQuantities)),
                CreateChartPoint(UiText.Text("home_kpi_inventory"), summary.Kpis.InventoryValue)
            };

            summary.FinancialPositionBreakdown = new List<HomeTabChartPointDto>
            {
                CreateChartPoint(UiText.Text("home_chart_nca"), Math.Abs(summary.Financial.NonCurrentAssets)),
                CreateChartPoint(UiText.Text("home_chart_ca"), Math.Abs(summary.Financial.CurrentAssets)),
                CreateChartPoint(UiText.Text("home_chart_liab"), Math.Abs(summary.Financial.Liabilities)),
                CreateChartPoint(UiText.Text("home_chart_equity"), Math.Abs(summary.Financial.Equity))
            };
        }

        /// <summary>
        /// Value is rounded to 2 places away from zero, so 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35. DisplayText is formatted from the unrounded value with invariant N2, so 1234.5
        /// shows as "1,234.50".
        /// </summary>
        private static HomeTabChartPointDto CreateChartPoint(string argument, decimal value)
        {
            return new HomeTabChartPointDto
            {
                Argument = argument,
                Value = Math.Round(value, 2, MidpointRounding.AwayFromZero),
                DisplayText = value.ToString("N2", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Returns the three parameters most queries share. The date is midnight after the as-of
        /// day, so an asOf of 14:00 on a day is sent as 00:00 of the next day.
        /// </summary>
        private List<MySqlParameter> BuildBaseParameters(int fyId, DateTime asOf, int? costCenterId)
        {
            return new List<MySqlParameter>
            {
                new MySqlParameter(Columns.FyId, MySqlDbType.Int32) { Value = fyId },
                new MySqlParameter(Columns.TransactionDate, MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                new MySqlParameter(Columns.CostCenterId, MySqlDbType.Int32)
                {
                    Value = costCenterId ?? (object)DBNull.Value
                }
            };
        }

        /// <summary>
        /// Each prefix gets its own parameter, named SqlParameterNames.PrefixPrefix plus its index,
        /// with the prefix and the wildcard suffix as its value, so prefix text is never placed in
        /// the SQL itself. Names restart at index 0 on every call, so one parameter list should
        /// pass through here only once.
        /// </summary>
        private static string BuildPrefixesInClause(string columnName, string[] prefixes, List<MySqlParameter> parameters)
        {
            List<string> placeholders = new List<string>();
            for (int i = 0; i < prefixes.Length; i++)
            {
                string parameterName = SqlParameterNames.PrefixPrefix + i.ToString(CultureInfo.InvariantCulture);
                placeholders.Add(columnName + SqlFragments.LikePrefixParam + parameterName);
                parameters.Add(new MySqlParameter(parameterName, MySqlDbType.VarChar) { Value = prefixes[i] + SqlFragments.LikeWildcardSuffix });
            }

            return string.Join(SqlFragments.OrSeparator, placeholders);
        }

        /// <summary>
        /// The errorTitle argument becomes the failure key and errorDetailLabel the failure title;
        /// the exception message is the detail. Any error returns 0.
        /// </summary>
        private decimal ExecuteAmount(string sql, List<MySqlParameter> parameters, MelroliaCardFailureSet failures,
            string errorTitle, string errorDetailLabel)
        {
            try
            {
                return ConvertCurrentValue(_db.ExecuteScalar(sql, parameters.ToArray()));
            }
            catch (Exception ex)
            {
                AddFailure(failures, errorTitle, errorDetailLabel, ex);
                return 0;
            }
        }
        /// <summary>
        /// Null and DBNull give 0. Anything else is converted with the invariant culture and
        /// rounded to 2 places away from zero, so 10.005 becomes 10.01.
        /// </summary>
        private static decimal ConvertCurrentValue(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            return Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Makes a deep copy so that the cached snapshot and the returned summaries share no
        /// mutable object. A null source gives an empty DTO, and null Kpis or Financial sections
        /// become zeros. The two ratios are copied as they are, so they can stay null.
        /// </summary>
        private static HomeTabSummaryDto CloneSummary(HomeTabSummaryDto source)
        {
            if (source == null)
            {
                return new HomeTabSummaryDto();
            }

            HomeTabSummaryDto clone = new HomeTabSummaryDto
            {
                FiscalYearId = source.FiscalYearId,
                CostCenterId = source.CostCenterId,
                AsOfDate = source.AsOfDate,
                LoadedAt = source.LoadedAt,
                CompanyName = source.CompanyName,
                CurrencyName = source.CurrencyName
            };

            clone.Kpis = new HomeTabKpiDto
            {
                ItemsCount = source.Kpis?.ItemsCount ?? 0,
                CashValue = source.Kpis?.CashValue ?? 0m,
                InventoryValue = source.Kpis?.InventoryValue ?? 0m,
                ReceivablesValue = source.Kpis?.ReceivablesValue ?? 0m,
                TotalQuantities = source.Kpis?.TotalQuantities ?? 0m,
                AccountsPayableValue = source.Kpis?.AccountsPayableValue ?? 0m
            };

            clone.Financial = new HomeTabFinancialSummaryDto
            {
                Revenue = source.Financial?.Revenue ?? 0m,
                CostOfGoodsSold = source.Financial?.CostOfGoodsSold ?? 0m,
                OperatingExpenses = source.Financial?.OperatingExpenses ?? 0m,
                OtherExpenses = source.Financial?.OtherExpenses ?? 0m,
                NetProfit = source.Financial?.NetProfit ?? 0m,
                GrossProfit = source.Financial?.GrossProfit ?? 0m,
                NonCurrentAssets = source.Financial?.NonCurrentAssets ?? 0m,
                CurrentAssets = source.Financial?.CurrentAssets ?? 0m,
                TotalAssets = source.Financial?.TotalAssets ?? 0m,
                Liabilities = source.Financial?.Liabilities ?? 0m,
                OtherLiabilities = source.Financial?.OtherLiabilities ?? 0m,
                Equity = source.Financial?.Equity ?? 0m,
                RegulatoryDeferralDebit = source.Financial?.RegulatoryDeferralDebit ?? 0m,
                RegulatoryDeferralCredit = source.Financial?.RegulatoryDeferralCredit ?? 0m,
                NetProfitMargin = source.Financial?.NetProfitMargin,
                EquityToAssetsRatio = source.Financial?.EquityToAssetsRatio
            };

            // A null list becomes an empty list rather than staying null.
            clone.IncomeBreakdown = source.IncomeBreakdown?.Select(CloneChart).ToList() ?? new List<HomeTabChartPointDto>();
            clone.MainIndicators = source.MainIndicators?.Select(CloneChart).ToList() ?? new List<HomeTabChartPointDto>();
            clone.FinancialPositionBreakdown = source.FinancialPositionBreakdown?.Select(CloneChart).ToList() ?? new List<HomeTabChartPointDto>();
            clone.Trend = source.Trend?.Select(CloneTrend).ToList() ?? new List<HomeTabTrendPointDto>();
            // Failures are copied into the clone's own set, so a later TraceCode assignment on one
            // copy does not reach the other.
            clone.Failures.CopyFrom(source.Failures);
            return clone;
        }

        private static HomeTabTrendPointDto CloneTrend(HomeTabTrendPointDto source)
        {
            return new HomeTabTrendPointDto
            {
                PeriodLabel = source.PeriodLabel,
                Revenue = source.Revenue,
                Expenses = source.Expenses
            };
        }

        /// <summary>
        /// The point is rebuilt through CreateChartPoint, so the clone's DisplayText is formatted
        /// from the already rounded Value rather than copied.
        /// </summary>
        private static HomeTabChartPointDto CloneChart(HomeTabChartPointDto source)
        {
            return CreateChartPoint(source.Argument, source.Value);
        }

        /// <summary>
        /// A null set is ignored; the detail is the exception message, or null when there is no
        /// exception.
        /// </summary>
        private static void AddFailure(MelroliaCardFailureSet failures, string key, string title, Exception ex)
        {
            if (failures == null)
            {
                return;
            }

            failures.Add(key, title, ex?.Message);
        }

        /// <summary>
        /// An empty set, or one holding only the Database failure, clears the remembered signature,
        /// so the next failing set is logged even if it matches one logged earlier.
        /// </summary>
        private void NotifyFailures(MelroliaCardFailureSet failures)
        {
            if (failures == null || !failures.Any)
            {
                lock (_failureLock)
                {
                    _lastFailureSignature = null;
                    _lastFailureTraceCode = null;
                }
                return;
            }

            // Do not flood the log file while the server is temporarily unavailable.
            if (failures.Count == 1 && failures.Has(MelroliaCardFailureKeys.Database))
            {
                lock (_failureLock)
                {
                    _lastFailureSignature = null;
                    _lastFailureTraceCode = null;
                }
                return;
            }

            // The signature is recorded inside the lock before logging, so a matching call
            // arriving now takes the repeat branch instead of logging again.
            string signature = failures.Signature;
            lock (_failureLock)
            {
                if (string.Equals(_lastFailureSignature, signature, StringComparison.Ordinal))
                {
                    failures.TraceCode = _lastFailureTraceCode;
                    return;
                }
                _lastFailureSignature = signature;
            }

            // LogError returns the trace code that is attached to this set and remembered for
            // repeats; the log entry is tagged with "HOME_DASHBOARD" and the signature.
            string traceCode = RalveDor.Models.DaqiqErrorHandling.LogError(
                "HOME_DASHBOARD " + signature,
                RalveDor.Models.DaqiqErrorCategory.Database,
                UiText.Text("home_trace_title"),
                null,
                UiText.Text("home_trace_message"),
                UiText.Text("home_trace_hint"));
            lock (_failureLock)
            {
                _lastFailureTraceCode = traceCode;
            }
            failures.TraceCode = traceCode;
        }

    }
}
