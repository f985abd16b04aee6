/*
 * Builds the figures for the home dashboard (income lines, financial position categories,
 * inventory, item count and a per-day activity trend) for one fiscal year, cost center and as-of
 * date, and caches each result for one minute in a static dictionary that all instances share.
 * GetSnapshot resolves the scope, serves a fresh cached copy or calls BuildSnapshot, then hands
 * out a clone so callers never hold the cached object. Each loading step catches its own
 * exception, records it in an ErrorCollector and leaves the affected figure at zero.
 * ReportDashboardFailureDiagnostic then logs the collected failures once for each distinct set of
 * failures.
 */
using App;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalveDor.Classes
{
    /// <summary>
    /// Sealed service that turns the income statement and financial position comparison tables into
    /// one HomeDashboardSnapshot of dashboard figures.
    /// </summary>
    public sealed class HomeDashboardDataService
    {
        /// <summary>
        /// Shared by both comparison services and by the direct queries below; the constructor
        /// rejects null.
        /// </summary>
        private readonly DatabaseAccess _db;
        private readonly IncomeStatementComparisonService _incomeService;
        private readonly BalanceSheetComparisonService _balanceService;
        /// <summary>
        /// Keyed by fiscal year, cost center and as-of date. Being static, it is shared by every
        /// instance and lives for the whole process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DashboardRecord> _cache = new ConcurrentDictionary<string, DashboardRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A cached snapshot older than this is rebuilt on the next GetSnapshot call, even without
        /// forceRefresh.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Guards _lastReportedFailureSignature, which any thread calling GetSnapshot may read or
        /// write.
        /// </summary>
        private static readonly object _failureSync = new object();
        /// <summary>
        /// Signature of the last failure set that was handled; an identical set is not logged again
        /// until the stored signature changes.
        /// </summary>
        private static string _lastReportedFailureSignature;

        /// <summary>
        /// Registers a callback under the Cto key that drops every cached snapshot and resets the
        /// failure signature, so the next failure set gets logged again.
        /// </summary>
        static HomeDashboardDataService()
        {
            MelroliaDatabaseContext.Register(Localization2.UiStrings.Cto(), () =>
            {
                _cache.Clear();
                lock (_failureSync)
                {
                    _lastReportedFailureSignature = null;
                }
            });
        }

        /// <summary>
        /// Logs a failure set only when its signature differs from the last one handled. A run with
        /// no failures and successful true stores an empty signature, which lets a later repeat of
        /// an earlier failure be logged again. A run with no failures and successful false changes
        /// nothing. For example, failure A is logged and stored, a second A is skipped, a clean
        /// build clears the stored value, and the next A is logged again.
        /// </summary>
        private static void ReportDashboardFailureDiagnostic(
            ErrorCollector failures,
            bool successful)
        {
            // A null collector counts as a run with no failures.
            string signature = failures == null ? string.Empty : failures.Signature;

            lock (_failureSync)
            {
                // A null stored value compares as empty, so the first clean run after start-up or
                // after a reset returns at this point.
                if (string.Equals(
                        signature,
                        _lastReportedFailureSignature ?? string.Empty,
                        StringComparison.Ordinal))
                {
                    return;
                }

                // Returning here keeps the stored signature, so a cache hit without failures does
                // not re-arm logging of the last failure.
                if (signature.Length == 0 && !successful)
                {
                    return;
                }

                // Stored inside the lock before logging, so two threads that see the same new
                // failure set log it only once.
                _lastReportedFailureSignature = signature;
            }

            // A clean, successful run only clears the stored signature; there is nothing to log.
            if (signature.Length == 0)
            {
                return;
            }

            string diagnosticText =
                "RalveDor home dashboard — ط£ط¬ط²ط§ط، ظ…طھط¹ط·ظ„ط©: " +
                failures.PartsText +
                "\nط§ظ„ظ‚ظٹظ… ط§ظ„طھظٹ طھط¹ط°ط± طھط­ظ…ظٹظ„ظ‡ط§ طھظ… ط¹ط±ط¶ظ‡ط§ ظƒظ€ 0 ظˆظ„ظ… طھط­ظپط¸ ظ…ظ† ط§ظ„ظ†طھظٹط¬ط©.";

            // BuildException returns the single exception itself, or an AggregateException when
            // several parts failed.
            MelroliaErrorHandling.TryLogException(
                failures.BuildException(diagnosticText),
                MelroliaErrorCategory.Reporting,
                Localization2.UiStrings.Ctp(),
                null,
                Localization2.UiStrings.Cto(),
                diagnosticText,
                null,
                null,
                null,
                MelroliaErrorSeverity.Error);
        }

        public HomeDashboardDataService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            // Both services are built with the Closing head kind, so every instance reads the same
            // kind of figures.
            _incomeService = new IncomeStatementComparisonService(_db, DaqiqRegHeadKinds.Closing);
            _balanceService = new BalanceSheetComparisonService(_db, DaqiqRegHeadKinds.Closing);
        }

        /// <summary>
        /// Returns a snapshot for the active scope. forceRefresh skips the cache lookup,
        /// includeRawTables adds copies of the income and position tables, and overrideCostCenterId
        /// replaces the configured cost center, with negative values clamped to 0 before
        /// MelroliaCostCenterScope.Enforce is applied.
        /// </summary>
        public HomeDashboardSnapshot GetSnapshot(bool forceRefresh = false, bool includeRawTables = false, int? overrideCostCenterId = null)
        {
            // Without an applied database, the result holds only today's date and every figure
            // stays zero. Nothing is cached or logged.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                return new HomeDashboardSnapshot { AsOfDate = DateTime.Today };
            }

            var failures = new ErrorCollector();
            // These resolutions run before the cache check, so even a cache hit queries the
            // database for the latest activity date, and their failures still reach the
            // diagnostic.
            int fiscalYearId = ResolveFiscalYearId(failures);
            int costCenterId = MelroliaCostCenterScope.Enforce(
                overrideCostCenterId.HasValue ? Math.Max(0, overrideCostCenterId.Value) : ResolveCostCenterId(), null);
            DateTime asOfDate = ResolveAsOfDate(fiscalYearId, failures);

            // The key joins year, cost center and date as yyyyMMdd with underscores; year 7 and
            // cost center 0, for example, give "7_0_" followed by the eight date digits.
            string cacheKey = $"{fiscalYearId}_{costCenterId}_{asOfDate:yyyyMMdd}";

            if (!forceRefresh && _cache.TryGetValue(cacheKey, out var cached) && cached?.Snapshot != null)
            {
                // Uses local DateTime.Now on both sides; an entry exactly one minute old still
                // counts as fresh.
                if ((DateTime.Now - cached.CreatedAt) <= CacheDuration)
                {
                    ReportDashboardFailureDiagnostic(failures, successful: false);
                    // The cache always keeps the raw tables, so the clone can include or drop them
                    // as this caller asks.
                    return CloneSnapshot(cached.Snapshot, includeRawTables);
                }
            }

            HomeDashboardSnapshot snapshot = BuildSnapshot(fiscalYearId, costCenterId, asOfDate, failures);
            ReportDashboardFailureDiagnostic(failures, successful: true);

            // A fresh build replaces any entry under the same key, including a stale or
            // force-refreshed one.
            _cache[cacheKey] = new DashboardRecord
            {
                CreatedAt = DateTime.Now,
                Snapshot = CloneSnapshot(snapshot, includeRawTables: true)
            };

            // The returned clone and the cached clone are separate copies of the new snapshot, so
            // changes by the caller do not reach the cache.
            return CloneSnapshot(snapshot, includeRawTables);
        }

        /// <summary>
        /// Builds the default snapshot in advance. Any exception is swallowed and recorded as a
        /// single-part failure, so a warm-up never throws to its caller.
        /// </summary>
        public void WarmUpCache()
        {
            try
            {
                GetSnapshot();
            }
            catch (Exception ex)
            {
                var failures = new ErrorCollector();
                failures.AddFailure("ط§ظ„ظ„ظ‚ط·ط© طھظ…ظٹظ‡ظٹط¯ظٹط© طµط§ظ…طھط© ظپظٹ اظ„ظ„ظˆط­ط©", ex);
                ReportDashboardFailureDiagnostic(failures, successful: true);
            }
        }

        public void RefreshCache()
        {
            // Rebuilds the default scope and overwrites its cache entry; the fresh snapshot is
            // discarded.
            GetSnapshot(forceRefresh: true);
        }

        public void ClearCache()
        {
            // Clears entries only; unlike the registered callback, it leaves the stored failure
            // signature in place.
            _cache.Clear();
        }

        /// <summary>
        /// Fills the snapshot in a fixed order: income table, position table, then the
        /// current-period adjustment, scalar figures, item count, inventory total and trend.
        /// </summary>
        private HomeDashboardSnapshot BuildSnapshot(int fiscalYearId, int costCenterId, DateTime asOfDate, ErrorCollector failures)
        {
            var snapshot = new HomeDashboardSnapshot
            {
                FiscalYearId = fiscalYearId,
                CostCenterId = costCenterId,
                AsOfDate = asOfDate
            };

            // With no resolved fiscal year, every figure stays zero, the trend is empty and no
            // failure is added.
            if (fiscalYearId <= 0)
            {
                return snapshot;
            }

            DataTable incomeTable = null;
            DataTable positionTable = null;

            try
            {
                // Requests the comparison up to asOfDate for the given cost center; the positional
                // flags are passed as-is.
                incomeTable = _incomeService.GetIncomeStatementComparison(
                    fiscalYearId,
                    null,
                    asOfDate,
                    null,
                    costCenterId,
                    false,
                    true);
            }
            catch (Exception ex)
            {
                failures.AddFailure("ظ‚ط§ط¦ظ…ط© ط§ظ„ط¯ط®ظ„ ط§ظ„ظ…ط¹ط±ظˆط¶ط©", ex);
                // An empty table lets the later lookups return 0 instead of failing on null.
                incomeTable = new DataTable();
            }

            try
            {
                positionTable = _balanceService.GetFinancialPositionTemplateComparison(
                    fiscalYearId,
                    0,
                    asOfDate,
                    null,
                    costCenterId,
                    false,
                    true,
                    true,
                    BalanceSheetThirdColumnMode.Auto,
                    true);
            }
            catch (Exception ex)
            {
                failures.AddFailure("ط§ظ„ظ…ط±ظƒط² ط§ظ„ظ…ط§ظ„ظٹ ط§ظ„ظ…ط¹ط±ظˆط¶", ex);
                positionTable = new DataTable();
            }

            // The current-period adjustment runs only when the position table has rows; an empty
            // or failed load skips it.
            if (positionTable != null && positionTable.Rows.Count > 0)
            {
                // May return null when the income table holds no usable profit; ApplyCurrentPeriod
                // then gets the note that the unclosed result is 0.
                var profit = MelroliaInterimBalanceSheet.ProfitFromIncomeStatement(incomeTable);

                MelroliaInterimBalanceSheet.ApplyCurrentPeriod(positionTable, profit,
                    profit == null ? "Profit not loaded → Unclosed Result = 0" : null);

                // Reads a flag that may be left in the table's ExtendedProperties; only a boxed
                // true counts, while a missing key or a value of another type does not.
                bool insufficientBalanceInputs =
                    positionTable.ExtendedProperties.ContainsKey("InsufficientBalanceInputs") &&
                    positionTable.ExtendedProperties["InsufficientBalanceInputs"] is bool missing &&
                    missing;

                if (insufficientBalanceInputs)
                {
                    // Records the shortfall as a failure even though no exception was thrown, so
                    // it reaches the diagnostic log.
                    failures.AddFailure(
                        "ط§ظ„ظ…ط±ظƒط² ط§ظ„ظ…ط§ظ„ظٹ ط§ظ„ظ…ط¹ط±ظˆط¶",
                        new InvalidOperationException(
                            "ظ„ط§ طھظˆط¬ط¯ ط¨ظٹط§ظ†ط§طھ ظƒط§ظپظٹط© ظ…ظ† ظ†ظˆط¹ ط¢ظ„ ظ„ظ„ظپطھط­ ظˆط¢ظ„ ظ„ظ„ظ…ظ‚ط§طھظ„ط© ظ„ظ„ط³ظ†ط©/ط§ظ„ظ…ط±ظƒط² ط§ظ„ظ…ط®طھط§ط±. ظ„ظ… طھظڈط¹ط±ط¶ الأرصدة الافتتاحية طŒ ظ„ط°ظ„ظƒ ظ„ظ… طھظڈط­ط³ط¨ ط§ظ„ط§ظ„طھط²ط§ظ…ط§طھ ظˆط§ظ„ط­ظ‚ظˆظ‚ العائدة ظ„طھط­ظپظٹط² العملاء ظˆظ„ظ… ظٹظڈط³طھط®ط±ط¬ المركز المالي."));
                }
            }

            snapshot.IncomeTable = incomeTable;
            snapshot.PositionTable = positionTable;

            // The income and position lookups share one try; an exception from any of them leaves
            // that figure and all later ones in this block at zero.
            try
            {
                // Each income figure is the FY1 value of the first row whose LineType matches the
                // key, or 0 when no row matches.
                snapshot.Revenue = GetCfValue(incomeTable, "All_Revenue");
                snapshot.Cogs = GetCfValue(incomeTable, "COGS");
                snapshot.TotalOpex = GetCfValue(incomeTable, "Total_OPEX");
                snapshot.OtherExpenses = GetCfValue(incomeTable, "OTHER_EXP");
                snapshot.NetProfit = GetCfValue(incomeTable, "NetProfit");

                try
                {
                    var giftTotals = DashboardFinancialConsistencyService.LoadGiftSellingPriceTotals(
                        _db, fiscalYearId, asOfDate, costCenterId);

                    // Gift selling-price parts are removed from revenue and other expenses; if
                    // loading them fails, the unadjusted values stay.
                    snapshot.Revenue -= giftTotals.ActivityRevenuePart;
                    snapshot.OtherExpenses -= giftTotals.TransferAndOtherExpensesPart;
                }
                catch (Exception ex)
                {
                    failures.AddFailure(Localization2.UiStrings.Cts(), ex);
                }
                // Computed after the gift adjustment. For example, revenue 1000 less a gift part
                // of 50 gives 950, and with COGS of 600 gross profit is 350.
                snapshot.GrossProfit = snapshot.Revenue - snapshot.Cogs;

                snapshot.NonCurrentAssets = GetPositionCategoryValue(positionTable, 11);
                snapshot.CurrentAssets = GetPositionCategoryValue(positionTable, 13);
                decimal currentLiabilities = GetPositionCategoryValue(positionTable, 21);
                decimal nonCurrentLiabilities = GetPositionCategoryValue(positionTable, 23);
                decimal category24Liabilities = GetPositionCategoryValue(positionTable, 24);
                decimal category25Liabilities = GetPositionCategoryValue(positionTable, 25);
                // Liabilities add the category totals for codes 21, 23, 24 and 25; a missing
                // category adds 0.
                snapshot.Liabilities = currentLiabilities + nonCurrentLiabilities + category24Liabilities + category25Liabilities;
                snapshot.Equity = GetPositionEquityValue(positionTable);

                // Tries the Balance total row first and only then looks for a total row with
                // sort_key 1.
                snapshot.TotalAssets = GetPositionValue(positionTable, 1);

                // A zero total falls back to the FY1 value of the second-to-last row; with 10 rows
                // that is row index 8.
                if (snapshot.TotalAssets == 0m && positionTable != null && positionTable.Rows.Count >= 2)
                {
                    DataRow previousRow = positionTable.Rows[positionTable.Rows.Count - 2];

                    if (TryReadDecimal(previousRow, "FY1", out decimal previousTotalAssets))
                    {
                        snapshot.TotalAssets = previousTotalAssets;
                    }
                }

                snapshot.InventoryValue = GetInventoryValue(positionTable);
                snapshot.CashValue = GetCashValue(positionTable);
                snapshot.ReceivablesValue = GetReceivablesValue(positionTable);
                snapshot.AccountsPayableValue = GetAccountsPayableValue(positionTable);
            }
            catch (Exception ex)
            {
                failures.AddFailure("ط§ظ„ط¹ظ†ط§طµط± ط§ظ„ط±ظ‚ظ…ظٹط© ظ„ظ„ظˆط­ط©", ex);
            }

            // These three steps record their own failures, so they still run when the block above
            // failed.
            snapshot.ItemsCount = GetItemsCount(failures);
            snapshot.TotalQuantities = GetInventoryTotalAsOf(asOfDate, costCenterId, failures);
            snapshot.TrendPeriods = GetTrendPeriods(fiscalYearId, asOfDate, costCenterId, failures);

            return snapshot;
        }

        /// <summary>
        /// The configured fiscal year wins when it is positive. Otherwise the locked, unarchived
        /// year with the latest EndDate is used, and 0 means no year could be found.
        /// </summary>
        private int ResolveFiscalYearId(ErrorCollector failures)
        {
            if (AppSettings2.Default.ActiveFiscalYearID > 0)
            {
                return AppSettings2.Default.ActiveFiscalYearID;
            }

            try
            {
                object result = _db.ExecuteScalar(
                    @"SELECT FiscalYearID
                      FROM fiscalyear
                      WHERE IsLocked = 1 AND IsArchived = 0
                      ORDER BY EndDate DESC LIMIT 1",
                    null);

                if (result != null && result != DBNull.Value)
                {
                    // ToInt gives 0 when the value cannot be read as an integer, which
                    // BuildSnapshot then handles as no year.
                    return ToInt(result);
                }
            }
            catch (Exception ex)
            {
                failures.AddFailure("ط§ظ„ط³ظ†ط© ط§ظ„ظ…ط§ظ„ظٹط© ط§ظ„ظ…ظپطھظˆط­ط©", ex);
            }

            return 0;
        }

        private int ResolveCostCenterId()
        {
            // Zero or negative settings map to 0, which the queries below treat as all cost
            // centers.
            if (AppSettings2.Default.CurrentCostCenterID <= 0)
            {
                return 0;
            }

            return AppSettings2.Default.CurrentCostCenterID;
        }

        /// <summary>
        /// Takes the earlier of the latest activity date and today, so a voucher dated in the
        /// future is capped at today. With no activity, or no fiscal year, today is used.
        /// </summary>
        private DateTime ResolveAsOfDate(int fiscalYearId, ErrorCollector failures)
        {
            DateTime? maxActivity = GetMaxActivityDate(fiscalYearId, failures);
            DateTime today = DateTime.Today;

            if (maxActivity.HasValue)
            {
                return maxActivity.Value.Date < today ? maxActivity.Value.Date : today;
            }

            return today;
        }

        /// <summary>
        /// Returns the latest date among cash and bank vouchers (transaction types 1 to 5, limited
        /// to vouchers with a matching buildingcompany row) and invoices of types 0, 1 and 2 in the
        /// year, or null when there are none or the query fails.
        /// </summary>
        private DateTime? GetMaxActivityDate(int fiscalYearId, ErrorCollector failures)
        {
            if (fiscalYearId <= 0)
            {
                return null;
            }

            try
            {
                const string sql = @"
SELECT MAX(Src.VoucherDate) AS MaxVoucherDate FROM (
  SELECT vh.VoucherDate AS VoucherDate
  FROM voucher vh
  INNER JOIN buildingcompany bc ON vh.BuildingCompany_ID = bc.BuildingCompanyID
  WHERE vh.FiscalYear_ID = @FiscalYearID AND vh.TransactionType IN (1, 2, 3, 4, 5)
  UNION ALL
  SELECT ih.InvoiceDate AS VoucherDate
  FROM invoiceheader ih
  WHERE ih.FiscalYear_ID = @FiscalYearID AND ih.InvoiceType IN (0, 1)
  UNION ALL
  SELECT ih.InvoiceDate AS VoucherDate
  FROM invoiceheader ih
  WHERE ih.FiscalYear_ID = @FiscalYearID AND ih.InvoiceType = 2
) AS Src";

                object result = _db.ExecuteScalar(sql, new[]
                {
                    new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId }
                });

                // The provider may return the MAX as a DateTime or as text; both are reduced to
                // the date part.
                if (result is DateTime dt)
                {
                    return dt.Date;
                }

                if (result != null && result != DBNull.Value &&
                    DateTime.TryParse(Convert.ToString(result, CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime parsed))
                {
                    return parsed.Date;
                }
            }
            catch (Exception ex)
            {
                failures.AddFailure("آخر نشاط مالي", ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the trimmed text of a column, or an empty string when the row, the column or the
        /// value is missing, so callers can compare without null checks.
        /// </summary>
        private static string GetText(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || string.IsNullOrEmpty(columnName) || !row.Table.Columns.Contains(columnName))
            {
                return string.Empty;
            }

            object value = row[columnName];
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Converts common numeric boxes and parsable text to decimal; null, DBNull and values that
        /// fall outside decimal's range fail with a result of 0.
        /// </summary>
        private static bool TryConvertToDecimal(object value, out decimal result)
        {
            result = 0m;

            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            if (value is decimal decimalValue)
            {
                result = decimalValue;
                return true;
            }

            // Every integral type fits in decimal, so these always convert.
            if (value is int || value is long || value is short || value is byte || value is sbyte ||
                value is ushort || value is uint || value is ulong)
            {
                result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }

            if (value is double doubleValue)
            {
                // Casting a double at or beyond decimal's range throws OverflowException, so such
                // values are rejected here, as are NaN and infinities.
                const double DecimalLimit = 7.922816251426434E+28;
                if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue) ||
                    Math.Abs(doubleValue) >= DecimalLimit)
                {
                    return false;
                }

                result = (decimal)doubleValue;
                return true;
            }

            if (value is float floatValue)
            {
                // The float bound follows the same rule as the double bound above.
                const float DecimalLimit = 7.9228163E+28f;
                if (float.IsNaN(floatValue) || float.IsInfinity(floatValue) ||
                    Math.Abs(floatValue) >= DecimalLimit)
                {
                    return false;
                }

                result = (decimal)floatValue;
                return true;
            }

            // The final fallback parses text with NumberStyles.Any, so group separators, signs and
            // parentheses are accepted, for example "1,234.50" becomes 1234.50.
            return decimal.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out result);
        }

        private static bool TryConvertToInt(object value, out int result)
        {
            result = 0;

            if (value is int intValue)
            {
                result = intValue;
                return true;
            }

            if (!TryConvertToDecimal(value, out decimal converted))
            {
                return false;
            }

            // Banker's rounding turns 2.5 into 2 and 3.5 into 4 before the range check.
            decimal rounded = Math.Round(converted, MidpointRounding.ToEven);

            // Values outside Int32 fail rather than wrap around.
            if (rounded < int.MinValue || rounded > int.MaxValue)
            {
                return false;
            }

            result = (int)rounded;
            return true;
        }

        private static bool TryReadDecimal(DataRow row, string columnName, out decimal result)
        {
            result = 0m;

            if (row == null || row.Table == null || string.IsNullOrEmpty(columnName) || !row.Table.Columns.Contains(columnName))
            {
                return false;
            }

            return TryConvertToDecimal(row[columnName], out result);
        }

        /// <summary>
        /// Used for sort_key matching; a missing or unreadable value becomes 0, which matches none
        /// of the category codes used here.
        /// </summary>
        private static int ReadInt(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || string.IsNullOrEmpty(columnName) || !row.Table.Columns.Contains(columnName))
            {
                return 0;
            }

            if (!TryConvertToInt(row[columnName], out int value))
            {
                return 0;
            }

            return value;
        }

        private static decimal ReadDecimal(DataRow row, string columnName)
        {
            if (!TryReadDecimal(row, columnName, out decimal value))
            {
                return 0m;
            }

            return value;
        }

        /// <summary>
        /// Income-statement lookup by LineType, compared without regard to case; the first matching
        /// row wins and its FY1 column is the current-year value.
        /// </summary>
        private decimal GetCfValue(DataTable table, string lineKey)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return 0m;
            }

            DataRow row = table.AsEnumerable().FirstOrDefault(r =>
                string.Equals(GetText(r, "LineType"), lineKey, StringComparison.OrdinalIgnoreCase));

            return row != null ? ReadDecimal(row, "FY1") : 0m;
        }

        /// <summary>
        /// Prefers the overall Balance total row of type TOTAL_VIRTUAL or CUc, whatever catCode is;
        /// only when that row is missing or unreadable does it look for a total row whose sort_key
        /// equals catCode.
        /// </summary>
        private decimal GetPositionValue(DataTable table, int catCode)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return 0m;
            }

            DataRow directRow = table.AsEnumerable().FirstOrDefault(r =>
                string.Equals(GetText(r, "LineType"), "Balance", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(GetText(r, "row_type"), "TOTAL_VIRTUAL", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(GetText(r, "row_type"), Localization2.UiStrings.CUc(), StringComparison.OrdinalIgnoreCase)));

            if (directRow != null && TryReadDecimal(directRow, "FY1", out decimal directValue))
            {
                return directValue;
            }

            DataRow row = table.AsEnumerable().FirstOrDefault(r =>
                ReadInt(r, "sort_key") == catCode &&
                (string.Equals(GetText(r, "row_type"), "TOTAL_VIRTUAL", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(GetText(r, "row_type"), Localization2.UiStrings.CUc(), StringComparison.OrdinalIgnoreCase)));

            return row != null ? ReadDecimal(row, "FY1") : 0m;
        }

        /// <summary>
        /// Finds a category total by its expected LineType first, then by sort_key equal to
        /// catCode, accepting CUc, TOTAL_VIRTUAL or DETAIL rows. A code without a mapping goes
        /// straight to the sort_key search.
        /// </summary>
        private decimal GetPositionCategoryValue(DataTable table, int catCode)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return 0m;
            }

            string preferredLine = null;

            switch (catCode)
            {
                case 11:
                    preferredLine = "Non_Current_Assets";
                    break;
                case 12:
                    preferredLine = "Emp_Group_Assets";
                    break;
                case 13:
                    preferredLine = "Current_Assets";
                    break;
                case 14:
                    preferredLine = "Margin_Advances_Payments";
                    break;
                case 15:
                    preferredLine = "Other_Current_Assets";
                    break;
                case 21:
                    preferredLine = "Current_Liabilities";
                    break;
                case 23:
                    preferredLine = "Non_Current_Liabilities";
                    break;
                case 24:
                    preferredLine = "key_25719005";
                    break;
                case 25:
                    preferredLine = "key_25719006";
                    break;
                case 26:
                    preferredLine = "Equity";
                    break;
            }

            if (!string.IsNullOrWhiteSpace(preferredLine))
            {
                DataRow preferredRow = table.AsEnumerable().FirstOrDefault(r =>
                    string.Equals(GetText(r, "LineType"), preferredLine, StringComparison.OrdinalIgnoreCase) &&
                    (string.Equals(GetText(r, "row_type"), Localization2.UiStrings.CUc(), StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetText(r, "row_type"), "TOTAL_VIRTUAL", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(GetText(r, "row_type"), "DETAIL", StringComparison.OrdinalIgnoreCase)));

                // A matching row whose FY1 cannot be read falls through to the sort_key search
                // instead of returning 0.
                if (preferredRow != null && TryReadDecimal(preferredRow, "FY1", out decimal preferredValue))
                {
                    return preferredValue;
                }
            }

            DataRow row = table.AsEnumerable().FirstOrDefault(r =>
                ReadInt(r, "sort_key") == catCode &&
                (string.Equals(GetText(r, "row_type"), Localization2.UiStrings.CUc(), StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(GetText(r, "row_type"), "TOTAL_VIRTUAL", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(GetText(r, "row_type"), "DETAIL", StringComparison.OrdinalIgnoreCase)));

            return row != null ? ReadDecimal(row, "FY1") : 0m;
        }

        /// <summary>
        /// Equity uses the Equity TOTAL_VIRTUAL row when there is one; otherwise rows with sort_key
        /// 26 are searched, preferring their TOTAL_VIRTUAL row and finally summing FY1 over the
        /// matched rows.
        /// </summary>
        private decimal GetPositionEquityValue(DataTable table)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return 0m;
            }

            DataRow directRow = table.AsEnumerable().FirstOrDefault(r =>
                GetText(r, "LineType") == "Equity" &&
                GetText(r, "row_type").Equals("TOTAL_VIRTUAL", StringComparison.OrdinalIgnoreCase));

            if (directRow != null && TryReadDecimal(directRow, "FY1", out decimal directValue))
            {
                return directValue;
            }

            List<DataRow> equityDetailRows = table.AsEnumerable().Where(r =>
            {
                string rowType = GetText(r, "row_type");
                return ReadInt(r, "sort_key") == 26 &&
                       (rowType.Equals("TOTAL_VIRTUAL", StringComparison.OrdinalIgnoreCase) ||
                        rowType.Equals("DETAIL", StringComparison.OrdinalIgnoreCase) ||
                        rowType.Equals("TOTAL_ACTUAL", StringComparison.OrdinalIgnoreCase));
            }).ToList();

            if (equityDetailRows.Count == 0)
            {
                return 0m;
            }

            DataRow equitySubgroupRow = equityDetailRows.FirstOrDefault(r =>
                GetText(r, "row_type").Equals("TOTAL_VIRTUAL", StringComparison.OrdinalIgnoreCase));

            if (equitySubgroupRow != null && TryReadDecimal(equitySubgroupRow, "FY1", out decimal equityValue))
            {
                return equityValue;
            }

            // Unreadable FY1 values add 0; two DETAIL rows of 100 and 50, for example, give 150.
            return equityDetailRows.Sum(r => ReadDecimal(r, "FY1"));
        }

        /// <summary>
        /// Returns FY1 of the first row matching every given criterion; a blank preferredLine, a
        /// null sortKey or an empty list leaves that criterion open. The lineTypes values are
        /// compared with the row_type column, not LineType.
        /// </summary>
        private decimal GetPositionRowValue(DataTable table, string preferredLine = null, int? sortKey = null, params string[] lineTypes)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return 0m;
            }

            // Blank entries are dropped, so a list made only of blanks accepts any row type.
            List<string> normalizedRowTypes = (lineTypes ?? Array.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .ToList();

            DataRow row = table.AsEnumerable().FirstOrDefault(r =>
            {
                string lineType = GetText(r, "LineType");
                string rowType = GetText(r, "row_type");
                int rowSortKey = ReadInt(r, "sort_key");

                bool lineMatches = string.IsNullOrWhiteSpace(preferredLine) ||
                                   string.Equals(lineType, preferredLine.Trim(), StringComparison.OrdinalIgnoreCase);
                bool sortKeyMatches = !sortKey.HasValue || rowSortKey == sortKey.Value;
                bool rowTypeMatches = normalizedRowTypes.Count == 0 ||
                                      normalizedRowTypes.Any(t => string.Equals(t, rowType, StringComparison.OrdinalIgnoreCase));

                return lineMatches & sortKeyMatches & rowTypeMatches;
            });

            return row != null ? ReadDecimal(row, "FY1") : 0m;
        }

        /// <summary>
        /// Tries three ever wider searches within sort_key 131 and rounds the result to two
        /// decimals.
        /// </summary>
        private decimal GetInventoryValue(DataTable table)
        {
            decimal value = GetPositionRowValue(
                table,
                preferredLine: "Total_Inventory_Balance_Assets",
                sortKey: 131,
                lineTypes: new[] { Localization2.UiStrings.CUc() });

            // A found row whose value is 0 also moves to the next search, since the result cannot
            // tell a zero value from a missing row.
            if (value == 0m)
            {
                value = GetPositionRowValue(
                    table,
                    preferredLine: "Detail_Inventory_Balance_Assets",
                    sortKey: 131,
                    lineTypes: new[] { "DETAIL" });
            }

            if (value == 0m)
            {
                value = GetPositionRowValue(
                    table,
                    preferredLine: null,
                    sortKey: 131,
                    lineTypes: new[] { "TOTAL_ACTUAL", "DETAIL", Localization2.UiStrings.CUc() });
            }

            return RoundMoney(value);
        }

        /// <summary>
        /// Cash uses sort_key 134, first the named DETAIL row and then any TOTAL_ACTUAL or DETAIL
        /// row under that key.
        /// </summary>
        private decimal GetCashValue(DataTable table)
        {
            decimal value = GetPositionRowValue(
                table,
                preferredLine: "Opening_Balances_And_Safe_Assets",
                sortKey: 134,
                lineTypes: new[] { "DETAIL" });

            if (value == 0m)
            {
                value = GetPositionRowValue(
                    table,
                    preferredLine: null,
                    sortKey: 134,
                    lineTypes: new[] { "TOTAL_ACTUAL", "DETAIL" });
            }

            return RoundMoney(value);
        }

        /// <summary>
        /// Receivables follow the same two-step search under sort_key 132.
        /// </summary>
        private decimal GetReceivablesValue(DataTable table)
        {
            decimal value = GetPositionRowValue(
                table,
                preferredLine: "Detail_Balance_Assets",
                sortKey: 132,
                lineTypes: new[] { "DETAIL" });

            if (value == 0m)
            {
                value = GetPositionRowValue(
                    table,
                    preferredLine: null,
                    sortKey: 132,
                    lineTypes: new[] { "TOTAL_ACTUAL", "DETAIL" });
            }

            return RoundMoney(value);
        }

        /// <summary>
        /// Accounts payable follow the same two-step search under sort_key 232.
        /// </summary>
        private decimal GetAccountsPayableValue(DataTable table)
        {
            decimal value = GetPositionRowValue(
                table,
                preferredLine: "Total_Current_Liabilities_Overdrafts",
                sortKey: 232,
                lineTypes: new[] { "DETAIL" });

            if (value == 0m)
            {
                value = GetPositionRowValue(
                    table,
                    preferredLine: null,
                    sortKey: 232,
                    lineTypes: new[] { "TOTAL_ACTUAL", "DETAIL" });
            }

            return RoundMoney(value);
        }

        /// <summary>
        /// Sums the stock balance expression over item balances whose invoice date is before the
        /// day after asOfDate, so the whole as-of day is included. A cost center of 0 is sent as
        /// NULL, which disables the cost center filter.
        /// </summary>
        private decimal GetInventoryTotalAsOf(DateTime asOfDate, int costCenterId, ErrorCollector failures)
        {
            try
            {
                string sql = @"
SELECT COALESCE(SUM(" + InventoryBalanceSql.BalanceSum() + @"), 0) AS TotalBalance
FROM itembalance ib
INNER JOIN invoiceheader ih
    ON ih.InvoiceHeaderID = ib.InvoiceHeaderID
INNER JOIN noninvoiceacc nia
    ON nia.NonInvoiceACID = ib.AccountID
WHERE ih.InvoiceDate < @AsOfDate
  AND (@CostCenterID IS NULL OR ih.CostCenterID = @CostCenterID)
  AND " + InventoryBalanceSql.AffectsStockClause() + @";";

                object result = _db.ExecuteScalar(sql, new[]
                {
                    new MySqlParameter("@AsOfDate", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                    new MySqlParameter("@CostCenterID", MySqlDbType.Int32) { Value = costCenterId > 0 ? (object)costCenterId : DBNull.Value }
                });

                // A NULL or unreadable total becomes 0 without a recorded failure; only exceptions
                // are recorded.
                if (TryConvertToDecimal(result, out decimal value))
                {
                    return RoundMoney(value);
                }
            }
            catch (Exception ex)
            {
                failures.AddFailure("قيمة المخزون", ex);
            }

            return 0m;
        }

        /// <summary>
        /// Fills a table with one row per day of the fiscal year, totalling sales, purchases,
        /// receipts and payments across vouchers, invoices and asset invoices. Receipts and
        /// payments are picked by pattern, so cash and bank kinds add into the same column.
        /// </summary>
        private DataTable GetTrendPeriods(int fiscalYearId, DateTime asOfDate, int costCenterId, ErrorCollector failures)
        {
            // The named empty table is returned as-is when there is no fiscal year or the query
            // fails, so callers always get a non-null table.
            var result = new DataTable("TrendPeriods");

            if (fiscalYearId <= 0)
            {
                return result;
            }

            try
            {
                string sql = @"
SELECT
    DATE(Src.VoucherDate)                                                    AS PeriodDate,
    SUM(CASE WHEN Src.EventType IN ('SalesInvoice','ReturnInvoice') THEN Src.Amount ELSE 0 END) AS Sales,
    SUM(CASE WHEN Src.EventType IN ('PurchaseInvoice','PurchaseReturnInvoice') THEN Src.Amount ELSE 0 END) AS Purchases,
    SUM(CASE WHEN Src.EventType LIKE '%Receipt%' THEN Src.Amount ELSE 0 END) AS Receipts,
    SUM(CASE WHEN Src.EventType LIKE '%Payment%' THEN Src.Amount ELSE 0 END) AS Payments,
    SUM(CASE WHEN Src.EventType = 'SalesInvoice'     THEN IFNULL(Src.Quantity, 0) ELSE 0 END)
    - SUM(CASE WHEN Src.EventType = 'ReturnInvoice'  THEN IFNULL(Src.Quantity, 0) ELSE 0 END) AS NetOutQty,
    SUM(CASE WHEN Src.EventType = 'PurchaseInvoice'  THEN IFNULL(Src.Quantity, 0) ELSE 0 END)
    - SUM(CASE WHEN Src.EventType = 'PurchaseReturnInvoice' THEN IFNULL(Src.Quantity, 0) ELSE 0 END) AS NetInQty
FROM (
    SELECT
        vh.VoucherDate         AS VoucherDate,
        'VoucherHeader'        AS SourceType,
        CASE vh.TransactionType
            WHEN 1 THEN 'CashReceipt'
            WHEN 2 THEN 'CashPayment'
            WHEN 3 THEN 'BankReceipt'
            WHEN 4 THEN 'BankPayment'
            WHEN 5 THEN 'CNCashBankTransfer'
            ELSE 'Other'
        END                    AS EventType,
        IFNULL(vh.VoucherAmount, 0) AS Amount,
        CAST(NULL AS DECIMAL(18,5)) AS Quantity
    FROM voucher vh
    INNER JOIN buildingcompany bc ON vh.BuildingCompany_ID = bc.BuildingCompanyID
    WHERE vh.FiscalYear_ID = @FiscalYearID
      AND vh.TransactionType IN (1, 2, 3, 4, 5)
      AND (@CostCenterID IS NULL OR vh.Branch_ID = @CostCenterID)

    UNION ALL

    SELECT
        ih.InvoiceDate         AS VoucherDate,
        'InvoiceHeader'        AS SourceType,
        CASE ih.InvoiceType
            WHEN 0 THEN 'PurchaseInvoice'
            WHEN 1 THEN 'SalesInvoice'
            WHEN 2 THEN 'ReturnInvoice'
            ELSE 'Other'
        END                    AS EventType,
        IFNULL(ih.InvoiceRemainderAmount, 0) AS Amount,
        CAST(NULL AS DECIMAL(18,5)) AS Quantity
    FROM invoiceheader ih
    WHERE ih.FiscalYear_ID = @FiscalYearID
      AND ih.InvoiceType IN (0, 1)
      AND " + MelroliaInvoiceKinds.ExcludeGiftSellingPricePair("ih", MelroliaInvoiceKinds.ResolveGiftSellingPricePair())
                    + LedgerBalanceSql.HeaderClause(Localization2.UiStrings.CNk(), LedgerBalanceSql.LedgerScope.Activity) + @"
      AND (@CostCenterID IS NULL OR ih.CostCenterID = @CostCenterID)

    UNION ALL

    SELECT
        ai.InvoiceDate         AS VoucherDate,
        'AssetInvoice'         AS SourceType,
        CASE
            WHEN ai.InvoiceType = 0 THEN 'PurchaseInvoice'
            WHEN ai.InvoiceType = 2 THEN 'PurchaseReturnInvoice'
            ELSE 'Other'
        END                    AS EventType,
        IFNULL(ai.TotalAmount, 0) AS Amount,
        CAST(NULL AS DECIMAL(18,5)) AS Quantity
    FROM all_invoices ai
    WHERE ai.FiscalYearID = @FiscalYearID
      AND ai.InvoiceType IN (0, 2)
      AND (@CostCenterID IS NULL OR ai.BranchID = @CostCenterID)
) AS Src

GROUP BY DATE(Src.VoucherDate)
ORDER BY PeriodDate;";

                // GetData loads the rows into the table created above, so rows loaded before a
                // failure may stay in the returned table.
                _db.GetData(sql, new[]
                {
                    new MySqlParameter("@FiscalYearID", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("@AsOfDate", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                    new MySqlParameter("@CostCenterID", MySqlDbType.Int32) { Value = costCenterId > 0 ? (object)costCenterId : DBNull.Value }
                }, result);
            }
            catch (Exception ex)
            {
                failures.AddFailure("الامتداد الزمني", ex);
            }

            return result;
        }

        /// <summary>
        /// Copies every scalar figure and always copies the trend table, so the cache and callers
        /// never share a DataTable. The income and position tables are copied only when asked for;
        /// otherwise they are null.
        /// </summary>
        private static HomeDashboardSnapshot CloneSnapshot(HomeDashboardSnapshot source, bool includeRawTables)
        {
            if (source == null)
            {
                // A null source yields an empty snapshot rather than null.
                return new HomeDashboardSnapshot();
            }

            return new HomeDashboardSnapshot
            {
                FiscalYearId = source.FiscalYearId,
                CostCenterId = source.CostCenterId,
                AsOfDate = source.AsOfDate,

                ItemsCount = source.ItemsCount,
                CashValue = source.CashValue,
                InventoryValue = source.InventoryValue,
                ReceivablesValue = source.ReceivablesValue,
                AccountsPayableValue = source.AccountsPayableValue,
                TotalQuantities = source.TotalQuantities,

                Revenue = source.Revenue,
                Cogs = source.Cogs,
                TotalOpex = source.TotalOpex,
                OtherExpenses = source.OtherExpenses,
                NetProfit = source.NetProfit,
                GrossProfit = source.GrossProfit,

                NonCurrentAssets = source.NonCurrentAssets,
                CurrentAssets = source.CurrentAssets,
                TotalAssets = source.TotalAssets,
                Liabilities = source.Liabilities,
                Equity = source.Equity,

                TrendPeriods = source.TrendPeriods != null ? source.TrendPeriods.Copy() : new DataTable("TrendPeriods"),
                IncomeTable = includeRawTables && source.IncomeTable != null ? source.IncomeTable.Copy() : null,
                PositionTable = includeRawTables && source.PositionTable != null ? source.PositionTable.Copy() : null
            };
        }

        /// <summary>
        /// Counts top-level items (no parent) first. Only if that query throws or returns nothing
        /// does it count all items, and a failure is recorded only when the second count throws
        /// too.
        /// </summary>
        private int GetItemsCount(ErrorCollector failures)
        {
            Exception lastException = null;

            try
            {
                object parentResult = _db.ExecuteScalar(
                    @"SELECT COUNT(*) AS ItemsCount
                      FROM item
                      WHERE PARENTITEMID IS NULL",
                    null);

                if (parentResult != null && parentResult != DBNull.Value)
                {
                    return ToInt(parentResult);
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
            }

            try
            {
                object result = _db.ExecuteScalar(
                    "SELECT COUNT(*) AS ItemsCount FROM item",
                    null);

                if (result != null && result != DBNull.Value)
                {
                    return ToInt(result);
                }
            }
            catch (Exception ex)
            {
                // When both queries threw, both exceptions go into one AggregateException.
                failures.AddFailure("عدد الأصناف", lastException == null ? ex : new AggregateException(
                    "فشل عدّ الأصناف الرئيسية وعدّ جدول الأصناف بالكامل.", lastException, ex));
            }

            return 0;
        }

        private static decimal ToDecimal(object value)
        {
            if (!TryConvertToDecimal(value, out decimal result))
            {
                return 0m;
            }

            return result;
        }

        private static int ToInt(object value)
        {
            if (!TryConvertToInt(value, out int result))
            {
                return 0;
            }

            return result;
        }

        /// <summary>
        /// Rounds to two decimals with midpoints away from zero, so 2.345 becomes 2.35 and -2.345
        /// becomes -2.35.
        /// </summary>
        private static decimal RoundMoney(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Collects failed parts and their exceptions in two lists that stay aligned by index; one
        /// collector lives for a single GetSnapshot or WarmUpCache call.
        /// </summary>
        private sealed class ErrorCollector
        {
            private readonly List<string> _parts = new List<string>();
            private readonly List<Exception> _exceptions = new List<Exception>();

            /// <summary>
            /// A null exception is ignored, which keeps both lists the same length; a blank part
            /// name is replaced with Lyo().
            /// </summary>
            public void AddFailure(string part, Exception exception)
            {
                if (exception == null)
                {
                    return;
                }

                _parts.Add(string.IsNullOrWhiteSpace(part) ? Localization2.UiStrings.Lyo() : part.Trim());
                _exceptions.Add(exception);
            }

            public string PartsText
            {
                get { return string.Join(Localization2.UiStrings.Lh(), _parts); }
            }

            /// <summary>
            /// Builds "part=ExceptionType:Message|" for each entry in order, for example
            /// "X=TimeoutException:msg|"; two runs compare equal only when the same parts fail with
            /// the same types and messages in the same order.
            /// </summary>
            public string Signature
            {
                get
                {
                    if (_parts.Count == 0)
                    {
                        return string.Empty;
                    }

                    var builder = new StringBuilder();
                    for (int i = 0; i < _parts.Count; i++)
                    {
                        builder.Append(_parts[i])
                            .Append('=')
                            .Append(_exceptions[i].GetType().Name)
                            .Append(':')
                            .Append(_exceptions[i].Message)
                            .Append('|');
                    }

                    return builder.ToString();
                }
            }

            /// <summary>
            /// A single failure returns the original exception unchanged; more than one are wrapped
            /// under the given message.
            /// </summary>
            public Exception BuildException(string message)
            {
                if (_exceptions.Count == 1)
                {
                    return _exceptions[0];
                }

                return new AggregateException(message, _exceptions);
            }
        }
    }
}
