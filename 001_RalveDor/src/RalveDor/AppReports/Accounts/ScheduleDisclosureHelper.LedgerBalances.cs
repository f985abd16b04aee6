/*
 * Turns ledger voucher lines into the amounts and rows of a disclosure schedule. Queries join
 * reg_voucher to reg_transtype and group by account code into dictionaries keyed by code; amounts
 * are then summed over every code that starts with a requested prefix, with a sign rule chosen by
 * balance basis and account type. LoadLedgerBalancesCached keeps one full-ledger slice per year,
 * date, cost center and mode in _fullLedgerSliceCache, while LoadAccountBalances and
 * LoadTrialBalanceRows query each time. BuildRows and the row factories turn those sums into
 * section, total and header rows. All queries go through the shared database field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Picks one of three layouts. Column groups are handed whole to BuildGroupedRows. Sections
        /// give one row each plus a closing total row. A definition with neither gives a single
        /// bold header row and no amounts.
        /// </summary>
        private List<DisclosureStandardRow> BuildRows(
            DisclosureDefinition definition,
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            int costCenterId,
            bool useManualPrevious)
        {
            if (definition.ColumnGroups != null && definition.ColumnGroups.Count > 0)
            {
                return BuildGroupedRows(definition, currentFiscalYearId, previousFiscalYearId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
            }

            if (definition.Sections != null && definition.Sections.Count > 0)
            {
                var rows = new List<DisclosureStandardRow>();
                int sort = 0;
                decimal currentTotal = 0m;
                decimal previousTotal = 0m;
                foreach (var section in definition.Sections)
                {
                    // The current side goes through GetBalance, which needs currentFiscalYearId
                    // above zero and queries uncached. The previous side goes through the cache,
                    // or through the manual previous year when useManualPrevious is set, in which
                    // case previousFiscalYearId is not used.
                    decimal currentAmount = SumAccountAmounts(section.AccountCodes, code => GetBalance(code, currentFiscalYearId, currentAsOfDate, costCenterId));
                    decimal previousAmount = SumAccountAmounts(section.AccountCodes, code => GetBalanceSheetAmount(code, previousFiscalYearId, previousAsOfDate, costCenterId, true, useManualPrevious));
                    currentTotal += currentAmount;
                    previousTotal += previousAmount;
                    // Pre-increment numbers rows from 1. For example, sections worth 100 and 50
                    // become rows 1 and 2, and the total row is 3 with 150.
                    rows.Add(CreateSectionRow(section.SectionCode, section.SectionName, ++sort, currentAmount, previousAmount));
                }

                // The total row always comes last, even when every section sums to zero; a null
                // definition name falls back to a fixed Arabic label.
                rows.Add(CreateTotalRow(definition.Name ?? "الإجمالي", ++sort, currentTotal, previousTotal));
                return rows;
            }

            return new List<DisclosureStandardRow>
            {
                new DisclosureStandardRow
                {
                    // The header-only fallback uses RowType H at level 0 and sets no amounts.
                    GuideNo = "—",
                    Description = definition.Name ?? "—",
                    Level = 0,
                    SortOrder = 1,
                    RowType = "H",
                    IsBold = true
                }
            };
        }


        /// <summary>
        /// Detail row at level 1 with RowType D; null guide numbers and descriptions become a dash
        /// so the report never shows a blank cell.
        /// </summary>
        private DisclosureStandardRow CreateSectionRow(string guideNo, string description, int sort, decimal currentAmount, decimal previousAmount)
        {
            return new DisclosureStandardRow
            {
                GuideNo = guideNo ?? "—",
                Description = description ?? "—",
                Level = 1,
                SortOrder = sort,
                RowType = "D",
                CurrentAmount = currentAmount,
                PreviousAmount = previousAmount
            };
        }

        /// <summary>
        /// Bold level-0 row with RowType T and IsTotal set; its guide number is always a dash.
        /// </summary>
        private DisclosureStandardRow CreateTotalRow(string description, int sort, decimal currentAmount, decimal previousAmount)
        {
            return new DisclosureStandardRow
            {
                GuideNo = "—",
                Description = description ?? "الإجمالي",
                Level = 0,
                SortOrder = sort,
                RowType = "T",
                IsBold = true,
                IsTotal = true,
                CurrentAmount = currentAmount,
                PreviousAmount = previousAmount
            };
        }

        /// <summary>
        /// Null input gives 0. Blank codes are dropped and exact duplicates resolved once, but
        /// codes that overlap as prefixes, such as 12 and 1201, are each resolved on their own.
        /// </summary>
        private decimal SumAccountAmounts(IEnumerable<string> codes, Func<string, decimal> resolver)
        {
            if (codes == null)
                return 0m;

            decimal total = 0m;
            foreach (var code in codes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
                total += resolver(code);

            return total;
        }

        /// <summary>
        /// Balance-sheet basis over the uncached query; the resolver returns 0 for a fiscal year id
        /// of zero or below.
        /// </summary>
        private decimal GetBalance(string accountCode, int fiscalYearId, DateTime asOfDate, int costCenterId = 0)
        {
            return GetSignedAmount(accountCode, fiscalYearId, asOfDate, costCenterId, false);
        }

        /// <summary>
        /// Same as GetBalance but with the profit-and-loss sign rule, so only accounts of type R or
        /// E contribute.
        /// </summary>
        private decimal GetProfitLossBalance(string accountCode, int fiscalYearId, DateTime asOfDate, int costCenterId = 0)
        {
            return GetSignedAmount(accountCode, fiscalYearId, asOfDate, costCenterId, true);
        }

        /// <summary>
        /// Forwards to GetProfitLossAmount; with useManualPrevious set, the manual previous year
        /// replaces previousFiscalYearId.
        /// </summary>
        private decimal ResolveBalance(string accountCode, int? previousFiscalYearId, DateTime? previousAsOfDate, int costCenterId = 0, bool useManualPrevious = false)
        {
            return GetProfitLossAmount(accountCode, previousFiscalYearId, previousAsOfDate, costCenterId, useManualPrevious);
        }

        /// <summary>
        /// Adds the cost_center_id parameter to args as a side effect, so the caller must pass the
        /// same list it sends with the query. Zero or a negative id means no filter and an empty
        /// string. The returned clause starts with " AND (" so it can be appended after a WHERE.
        /// </summary>
        private string BuildCostCenterFilter(int costCenterId, List<MySqlParameter> args, string alias = "v")
        {
            if (costCenterId <= 0)
                return string.Empty;

            args.Add(new MySqlParameter("cost_center_id", MySqlDbType.Int32) { Value = costCenterId });
            return " AND (" + CostCenterHierarchyService.Condition(alias + ".reg_cost_center", costCenterId, "cost_center_id") + ")";
        }

        /// <summary>
        /// Counts voucher rows of the year dated on or before asOfDate, optionally within the cost
        /// center hierarchy; a null or DBNull count is treated as none.
        /// </summary>
        private bool HasPostedEntries(int fiscalYearId, DateTime asOfDate, int costCenterId = 0)
        {
            var args = new List<MySqlParameter>
            {
                new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("as_of", MySqlDbType.Date) { Value = asOfDate.Date }
            };

            string ccClause = string.Empty;
            if (costCenterId > 0)
            {
                ccClause = " AND (" + CostCenterHierarchyService.Condition("v.reg_cost_center", costCenterId, "cc_id") + ")";
                args.Add(new MySqlParameter("cc_id", MySqlDbType.Int32) { Value = costCenterId });
            }

            // The date parameter is typed Date, so the comparison covers the whole as-of day.
            object count = database.ExecuteScalar(
                "SELECT COUNT(*) FROM reg_voucher v WHERE v.fis_id = @fis_id AND v.reg_date <= @as_of" + ccClause + ";",
                args.ToArray());
            return count != null && count != DBNull.Value && Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// Returns only the date part of fis_end, or null when the year row is missing or the
        /// column is null.
        /// </summary>
        private DateTime? FindFiscalYearClosingDate(int fiscalYearId)
        {
            object value = database.ExecuteScalar(
                "SELECT fis_end FROM fis_year WHERE fis_id = @fis_id LIMIT 1;",
                new[] { new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId } });
            if (value != null && value != DBNull.Value)
                return Convert.ToDateTime(value).Date;

            return null;
        }

        /// <summary>
        /// Falls back to the numeric id as text, so callers always get a non-null label.
        /// </summary>
        private string GetFiscalYearName(int fiscalYearId)
        {
            object value = database.ExecuteScalar(
                "SELECT fis_name FROM fis_year WHERE fis_id = @fis_id LIMIT 1;",
                new[] { new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId } });
            if (value != null && value != DBNull.Value)
                return value.ToString();

            return fiscalYearId.ToString();
        }

        /// <summary>
        /// First tries the latest voucher date on or before asOfDate. If there is no date, or
        /// nothing matches, it falls back to the latest date in the whole fiscal year. The time
        /// part is kept, unlike the fiscal-year helpers.
        /// </summary>
        private DateTime? FindLatestEntryDate(int fiscalYearId, DateTime? asOfDate, int costCenterId = 0)
        {
            // The clause is built once and shared by both queries, but each query has its own
            // argument list, so cc_id is added to each list separately.
            string ccClause = costCenterId > 0
                ? " AND (" + CostCenterHierarchyService.Condition("v.reg_cost_center", costCenterId, "cc_id") + ")"
                : string.Empty;

            if (asOfDate.HasValue)
            {
                var boundedArgs = new List<MySqlParameter>
                {
                    new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("as_of", MySqlDbType.Date) { Value = asOfDate.Value.Date }
                };
                if (costCenterId > 0)
                    boundedArgs.Add(new MySqlParameter("cc_id", MySqlDbType.Int32) { Value = costCenterId });

                object bounded = database.ExecuteScalar(
                    "SELECT MAX(v.reg_date) FROM reg_voucher v WHERE v.fis_id = @fis_id AND v.reg_date <= @as_of" + ccClause + ";",
                    boundedArgs.ToArray());
                if (bounded != null && bounded != DBNull.Value)
                    return Convert.ToDateTime(bounded);
            }

            var args = new List<MySqlParameter>
            {
                new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                args.Add(new MySqlParameter("cc_id", MySqlDbType.Int32) { Value = costCenterId });

            object latest = database.ExecuteScalar(
                "SELECT MAX(v.reg_date) FROM reg_voucher v WHERE v.fis_id = @fis_id" + ccClause + ";",
                args.ToArray());
            if (latest != null && latest != DBNull.Value)
                return Convert.ToDateTime(latest);

            return null;
        }

        /// <summary>
        /// When no fis_year row matches, it falls back to 1 January of the machine's current year
        /// rather than failing; profit-and-loss slices then start from that date.
        /// </summary>
        private DateTime GetFiscalYearStart(int? fiscalYearId)
        {
            object value = database.ExecuteScalar(
                "SELECT fis_start FROM fis_year WHERE fis_id = @fis_id LIMIT 1;",
                new[] { new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId } });
            if (value != null && value != DBNull.Value)
                return Convert.ToDateTime(value).Date;

            return new DateTime(DateTime.Now.Year, 1, 1);
        }

        /// <summary>
        /// Negates raw for types L and C, compared without regard to case, and keeps it for every
        /// other type, including empty. For example, raw 500 with type "l" gives -500.
        /// </summary>
        private static decimal SignForDebitAccountType(string accountType, decimal raw)
        {
            if (!string.Equals(accountType, "L", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(accountType, "C", StringComparison.OrdinalIgnoreCase))
                return raw;

            return -raw;
        }

        /// <summary>
        /// Only types R and E survive: R is negated and E kept. Any other type gives 0, so
        /// profit-and-loss sums ignore accounts outside those two types.
        /// </summary>
        private static decimal SignForCreditAccountType(string accountType, decimal raw)
        {
            if (string.Equals(accountType, "R", StringComparison.OrdinalIgnoreCase))
                return -raw;

            if (string.Equals(accountType, "E", StringComparison.OrdinalIgnoreCase))
                return raw;

            return 0m;
        }

        /// <summary>
        /// When the chart flag is off, this uses the debit-type rule; when it is on, every raw
        /// value is negated whatever its type.
        /// </summary>
        private static decimal SignForChartVersion(string accountType, decimal raw)
        {
            if (!IsUas2026Chart)
                return SignForDebitAccountType(accountType, raw);

            return -raw;
        }

        /// <summary>
        /// CreditNatural and ProfitLoss have their own rules; BalanceSheet and any other basis
        /// value fall through to the debit-type rule.
        /// </summary>
        private static decimal ApplyBalanceBasisSign(BalanceBasis basis, string accountType, decimal raw)
        {
            if (basis == BalanceBasis.CreditNatural)
                return SignForChartVersion(accountType, raw);

            if (basis == BalanceBasis.ProfitLoss)
                return SignForCreditAccountType(accountType, raw);

            return SignForDebitAccountType(accountType, raw);
        }

        /// <summary>
        /// Negates raw unless the opening-balance service reports the type as debit-positive.
        /// LoadAccountBalances applies this to the stored Raw before any basis sign.
        /// </summary>
        private static decimal ApplyManualBalanceSign(string accountType, decimal raw)
        {
            if (!OpeningBalanceJournalService.IsManualBalanceDebitPositive(accountType))
                return -raw;

            return raw;
        }

        /// <summary>
        /// Null gives an empty array. Blank codes are dropped, and exact duplicates removed with
        /// ordinal comparison, keeping first-seen order. Codes are not trimmed, so " 12" and "12"
        /// stay distinct.
        /// </summary>
        private static string[] CollectChartPrefixes(IEnumerable<string> codes)
        {
            return (codes ?? Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Flattens the prefixes of the families that the disclosure map reports as active, then
        /// normalises them like the string overload.
        /// </summary>
        private static string[] CollectChartPrefixes(IEnumerable<ChartFamily> families)
        {
            return CollectChartPrefixes(UasStatementMap.Disclosures.Active(families).SelectMany(f => f.Prefixes));
        }

        /// <summary>
        /// Sums every cached account under accountCode with the balance-sheet sign. includeAllTypes
        /// false drops type M rows from the slice. previousComparison switches to the manual
        /// previous year and its uncached query.
        /// </summary>
        private decimal GetBalanceSheetAmount(string accountCode, int? fiscalYearId, DateTime? asOfDate, int costCenterId = 0, bool includeAllTypes = true, bool previousComparison = false)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return 0m;

            var balances = LoadLedgerBalancesCached(new[] { accountCode }, fiscalYearId, asOfDate, costCenterId, false, previousComparison, includeAllTypes);
            return SumLedgerSlice(balances, accountCode, BalanceBasis.BalanceSheet);
        }

        /// <summary>
        /// Uses the profit-and-loss slice, which counts from the fiscal year start and leaves out
        /// rows matching the ledger opening condition, with all account types included.
        /// </summary>
        private decimal GetProfitLossAmount(string accountCode, int? fiscalYearId, DateTime? asOfDate, int costCenterId = 0, bool previousComparison = false)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return 0m;

            var balances = LoadLedgerBalancesCached(new[] { accountCode }, fiscalYearId, asOfDate, costCenterId, true, previousComparison, true);
            return SumLedgerSlice(balances, accountCode, BalanceBasis.ProfitLoss);
        }

        /// <summary>
        /// Balance-sheet slice, all types included, signed by the chart-version rule.
        /// </summary>
        private decimal GetCreditNaturalAmount(string accountCode, int? fiscalYearId, DateTime? asOfDate, int costCenterId, bool previousComparison)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return 0m;

            var balances = LoadLedgerBalancesCached(new[] { accountCode }, fiscalYearId, asOfDate, costCenterId, false, previousComparison, true);
            return SumLedgerSlice(balances, accountCode, BalanceBasis.CreditNatural);
        }

        /// <summary>
        /// Its result already carries the manual sign from LoadAccountBalances. SumLedgerSlice then
        /// applies the basis sign on top, so the two rules combine. Despite the parameter name,
        /// GetBalance passes the current year here.
        /// </summary>
        private decimal GetSignedAmount(string accountCode, int previousFiscalYearId, DateTime asOfDate, int costCenterId, bool isProfitLossAccount)
        {
            if (string.IsNullOrWhiteSpace(accountCode) || previousFiscalYearId <= 0)
                return 0m;

            var balances = LoadAccountBalances(new[] { accountCode }, previousFiscalYearId, asOfDate, costCenterId);
            return SumLedgerSlice(balances, accountCode,
                isProfitLossAccount ? BalanceBasis.ProfitLoss : BalanceBasis.BalanceSheet);
        }

        /// <summary>
        /// Matches by ordinal prefix: code 12 picks up 12, 1201 and 120105 but not 112. The
        /// empty-code guard matters, since an empty prefix would match and sum every account.
        /// </summary>
        private static decimal SumLedgerSlice(
            Dictionary<string, AccountBalance> balances,
            string accountCode,
            BalanceBasis mode)
        {
            if (balances == null || string.IsNullOrEmpty(accountCode))
                return 0m;

            decimal balance = 0m;
            foreach (var kv in balances)
            {
                if (!kv.Key.StartsWith(accountCode, StringComparison.Ordinal))
                    continue;

                balance += ApplyBalanceBasisSign(mode, kv.Value.AccountType, kv.Value.Raw);
            }

            return balance;
        }

        /// <summary>
        /// Each distinct prefix is summed separately, so overlapping prefixes count the shared
        /// accounts more than once.
        /// </summary>
        private static decimal SumBalances(
            Dictionary<string, AccountBalance> balances,
            IEnumerable<string> accountCodes,
            BalanceBasis mode)
        {
            decimal total = 0m;
            foreach (var code in CollectChartPrefixes(accountCodes))
                total += SumLedgerSlice(balances, code, mode);

            return total;
        }

        /// <summary>
        /// Moves part of each balance out of the dictionary into the returned total. With
        /// isSupplier set, each raw goes to CustomerCreditPart; otherwise its negation goes to
        /// SupplierDebitPart. Any account with a nonzero part has its whole Raw set to zero, not
        /// just that part.
        /// </summary>
        private static decimal SweepBalancesToTotal(Dictionary<string, AccountBalance> balances, bool isSupplier)
        {
            decimal overpaymentCredit = 0m;
            if (balances == null)
                return overpaymentCredit;

            // Iterating a copied key list lets the loop replace entries while it walks them.
            foreach (var code in balances.Keys.ToList())
            {
                AccountBalance v = balances[code];
                decimal part = isSupplier
                    ? UasStatementMap.BalanceSheet.CustomerCreditPart(code, v.Raw)
                    : UasStatementMap.BalanceSheet.SupplierDebitPart(code, -v.Raw);
                if (part == 0m)
                    continue;

                overpaymentCredit += part;
                // The entry is replaced with a new object rather than changed in place. Because
                // LoadLedgerBalancesCached hands out a new dictionary, this replacement does not
                // reach the cached slice.
                balances[code] = new AccountBalance
                {
                    Code = v.Code,
                    Name = v.Name,
                    AccountType = v.AccountType,
                    Raw = 0m
                };
            }

            return overpaymentCredit;
        }

        /// <summary>
        /// Zeroes every negative Raw and returns the total removed. For example, raws -30, 20 and
        /// -5 return 35 and leave 0, 20 and 0.
        /// </summary>
        private static decimal SweepNegativeBalances(Dictionary<string, AccountBalance> balances)
        {
            decimal clamped = 0m;
            if (balances == null)
                return clamped;

            foreach (var code in balances.Keys.ToList())
            {
                var v = balances[code];
                if (v.Raw >= 0m)
                    continue;

                clamped += -v.Raw;
                balances[code] = new AccountBalance
                {
                    Code = v.Code,
                    Name = v.Name,
                    AccountType = v.AccountType,
                    Raw = 0m
                };
            }

            return clamped;
        }

        /// <summary>
        /// Both amounts are rounded to two places, half away from zero, before the zero test. So
        /// 0.004 is skipped while 0.005 rounds to 0.01 and adds a row. The list is changed in place
        /// and also returned.
        /// </summary>
        private List<DisclosureStandardRow> AppendTotalRowIfNonZero(
            List<DisclosureStandardRow> rows,
            string labelAr,
            decimal currentAmount,
            decimal previousAmount)
        {
            if (Math.Round(currentAmount, 2, MidpointRounding.AwayFromZero) == 0m
                && Math.Round(previousAmount, 2, MidpointRounding.AwayFromZero) == 0m)
                return rows;

            // New rows sort after the highest existing SortOrder, not after the count, so gaps in
            // numbering are kept. An empty list gives sort 1.
            int sort = rows.Count == 0 ? 0 : rows.Max(r => r.SortOrder);
            // Built with CreateSectionRow, so this total is a level-1 D row, not bold and without
            // IsTotal. The label is an Arabic prefix followed by labelAr.
            rows.Add(CreateSectionRow(string.Empty, "إجمالي " + labelAr, ++sort, currentAmount, previousAmount));
            return rows;
        }

        /// <summary>
        /// One ledger scan per cost center + date window (balance-sheet / P&amp;L / credit mode).
        /// Schedules filter to their own codes in C# — replaces per-code SQL round-trips.
        /// </summary>
        private Dictionary<string, AccountBalance> LoadLedgerBalancesCached(
            IEnumerable<string> exactCodes,
            int? fiscalYearId,
            DateTime? asOfDate,
            int costCenterId,
            bool useProfitLossMode,
            bool previousComparison,
            bool includeAllTypes)
        {
            // The result is always a new dictionary, even on a cache hit, so callers may replace
            // its entries freely.
            var result = new Dictionary<string, AccountBalance>(StringComparer.Ordinal);
            var codes = CollectChartPrefixes(exactCodes);
            if (codes.Length == 0 || !asOfDate.HasValue)
                return result;

            // The previous-comparison path ignores fiscalYearId and the mode flags. It queries the
            // manual previous year uncached, with manual signs already applied to Raw.
            if (previousComparison)
                return LoadAccountBalances(codes, _manualPreviousFiscalYearId, asOfDate.Value, costCenterId);

            if (!fiscalYearId.HasValue)
                return result;

            // The key covers the database context's Epoch, year, as-of date, cost center, mode and
            // type flag. A different Epoch value gives different keys, so slices stored before it
            // changes are no longer hit.
            string fysBounds = MelroliaDatabaseContext.Epoch.ToString(CultureInfo.InvariantCulture) + "|"
                + fiscalYearId.Value.ToString(CultureInfo.InvariantCulture) + "|"
                + asOfDate.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|"
                + costCenterId.ToString(CultureInfo.InvariantCulture) + "|"
                + (useProfitLossMode ? "1" : "0") + "|"
                + (includeAllTypes ? "P" : "X");

            if (!_fullLedgerSliceCache.TryGetValue(fysBounds, out var fullSlice))
            {
                fullSlice = new Dictionary<string, AccountBalance>(StringComparer.Ordinal);
                // date_to is the day after asOfDate, used with a strict less-than, so any time of
                // day on the as-of date is included.
                var args = new List<MySqlParameter>
                {
                    new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId.Value },
                    new MySqlParameter("date_to", MySqlDbType.DateTime) { Value = asOfDate.Value.Date.AddDays(1d) }
                };

                string openBuf = string.Empty;
                // Profit-and-loss mode adds the fiscal-year start and the closing head type as
                // parameters, and leaves out rows matching the ledger opening condition.
                if (useProfitLossMode)
                {
                    args.Add(new MySqlParameter("date_from", MySqlDbType.DateTime) { Value = GetFiscalYearStart(fiscalYearId.Value).Date });
                    args.Add(new MySqlParameter("reg_head_type", MySqlDbType.Int32) { Value = _closingRegHeadType });
                    openBuf = " AND NOT (" + AccountBalanceAnchorSql.LedgerOpeningCondition("v") + ")";
                }

                // Type S rows are always left out; type M rows are left out only when
                // includeAllTypes is false.
                string typeClause = includeAllTypes ? string.Empty : " AND r.account_type <> 'M'";
                string ccClause = BuildCostCenterFilter(costCenterId, args, "v");
                // The query has no account-code filter, so one slice holds every account and
                // serves any later code list with the same key. Only entries that pass the posted
                // filter are counted.
                string ledgerSql = @"
SELECT r.ac_code, MIN(r.ac_name) AS ac_name, MIN(r.account_type) AS account_type,
       SUM(r.reg_value_m1) AS open_raw
FROM reg_voucher v
         INNER JOIN reg_transtype r ON v.reg_busCode = r.reg_busCode
WHERE v.fis_id = @fis_id
  AND v.reg_date < @date_to
  AND r.account_type <> 'S'" + openBuf + typeClause + " " + ccClause + PostedEntriesSqlFilter.Clause("v") + @"
GROUP BY r.ac_code
ORDER BY r.ac_code;";

                DataTable dt = new DataTable();
                database.GetData(ledgerSql, args.ToArray(), dt);
                foreach (DataRow row in dt.Rows)
                {
                    string rawCode = Convert.ToString(row["ac_code"]) ?? string.Empty;
                    // Rows with an empty code are skipped; a null sum becomes 0.
                    if (rawCode.Length == 0)
                        continue;

                    fullSlice[rawCode] = new AccountBalance
                    {
                        Code = rawCode,
                        Name = Convert.ToString(row["ac_name"]) ?? string.Empty,
                        AccountType = Convert.ToString(row["account_type"]) ?? string.Empty,
                        Raw = row["open_raw"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(row["open_raw"])
                    };
                }

                // Slices are only ever added, so the cache grows with each new key for the life of
                // this helper.
                _fullLedgerSliceCache[fysBounds] = fullSlice;
            }

            // Copies each cached account whose code starts with any requested prefix. The break
            // stops once a match is found, so an account under two prefixes is added once.
            foreach (var kv in fullSlice)
            {
                for (int i = 0; i < codes.Length; i++)
                {
                    if (kv.Key.StartsWith(codes[i], StringComparison.Ordinal))
                    {
                        result[kv.Key] = kv.Value;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Uncached, with codes filtered in SQL by prefix. The date is typed Date and compared with
        /// &lt;=, so the as-of day is included. There is no posted-entry filter and no type
        /// exclusion. A fiscal year id of zero or below gives an empty result.
        /// </summary>
        private Dictionary<string, AccountBalance> LoadAccountBalances(IEnumerable<string> exactCodes, int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            var result = new Dictionary<string, AccountBalance>(StringComparer.Ordinal);
            var codes = CollectChartPrefixes(exactCodes);
            if (codes.Length == 0 || fiscalYearId <= 0)
                return result;

            var args = new List<MySqlParameter>
            {
                new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("date_to", MySqlDbType.Date) { Value = asOfDate.Date }
            };

            string ccClause = string.Empty;
            if (costCenterId > 0)
            {
                ccClause = " AND (" + CostCenterHierarchyService.Condition("v.reg_cost_center", costCenterId, "cost_center_id") + ")";
                args.Add(new MySqlParameter("cost_center_id", MySqlDbType.Int32) { Value = costCenterId });
            }

            // Only lines with reg_cost of 1 or less are summed. An account with only other lines
            // still appears, with Raw 0.
            string ledgerSql = @"
SELECT r.ac_code, MIN(r.ac_name) AS ac_name, MIN(r.account_type) AS account_type,
       SUM(CASE WHEN r.reg_cost <= 1 THEN r.reg_value_m1 ELSE 0 END) AS open_raw
FROM reg_voucher v
         INNER JOIN reg_transtype r ON v.reg_busCode = r.reg_busCode
WHERE v.fis_id = @fis_id
  AND v.reg_date <= @date_to
  AND " + UasChartMap.SqlPrefixCondition("r.ac_code", codes) + " " + ccClause + @"
GROUP BY r.ac_code
ORDER BY r.ac_code;";

            DataTable dt = new DataTable();
            database.GetData(ledgerSql, args.ToArray(), dt);
            foreach (DataRow row in dt.Rows)
            {
                string code = Convert.ToString(row["ac_code"]) ?? string.Empty;
                if (code.Length == 0)
                    continue;

                string type = Convert.ToString(row["account_type"]) ?? string.Empty;
                decimal raw = row["open_raw"] == DBNull.Value ? 0m : Convert.ToDecimal(row["open_raw"]);
                // Raw stores the manual-signed value, not the raw SQL sum.
                result[code] = new AccountBalance
                {
                    Code = code,
                    Name = Convert.ToString(row["ac_name"]) ?? string.Empty,
                    AccountType = type,
                    Raw = ApplyManualBalanceSign(type, raw)
                };
            }

            return result;
        }

        /// <summary>
        /// Splits each account into an opening amount and movements. Opening rows feed open_raw.
        /// Other rows inside the bucket condition go to debit and credit by reg_money_type, and
        /// their reg_value_m2 goes to the counter columns. Values are returned unsigned.
        /// </summary>
        private Dictionary<string, TrialBalanceRow> LoadTrialBalanceRows(
            IEnumerable<string> exactCodes,
            int fiscalYearId,
            DateTime asOfDate,
            int costCenterId,
            string balanceBucketSql,
            bool excludeClosingEntries)
        {
            var result = new Dictionary<string, TrialBalanceRow>(StringComparer.Ordinal);
            var codes = CollectChartPrefixes(exactCodes);
            if (codes.Length == 0 || fiscalYearId <= 0)
                return result;

            var args = new List<MySqlParameter>
            {
                new MySqlParameter("fis_id", MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter("date_to", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1d) }
            };

            string closingClause = string.Empty;
            // Closing entries are left out by head type only when asked; otherwise they count as
            // ordinary movements.
            if (excludeClosingEntries)
            {
                args.Add(new MySqlParameter("reg_head_type", MySqlDbType.Int32) { Value = _closingRegHeadType });
                closingClause = " AND v.reg_head_type <> @reg_head_type";
            }

            string openingCondition = "(" + MelroliaRegHeadKinds.OpeningClause("v", "r") + ")";
            // A blank bucket becomes 1 = 1, so every non-opening row is counted as a movement.
            string bucketCondition = string.IsNullOrWhiteSpace(balanceBucketSql) ? "1 = 1" : "(" + balanceBucketSql + ")";
            string ccClause = BuildCostCenterFilter(costCenterId, args, "v");
            string ledgerSql = @"
SELECT
    r.ac_code,
    MIN(r.ac_name) AS ac_name,
    MIN(r.account_type) AS account_type,
    SUM(CASE WHEN " + openingCondition + @" THEN r.reg_value_m1 ELSE 0 END) AS open_raw,
    SUM(CASE WHEN NOT " + openingCondition + " AND " + bucketCondition + @" AND r.reg_money_type = 0 THEN r.reg_value_m1 ELSE 0 END) AS debit,
    SUM(CASE WHEN NOT " + openingCondition + " AND " + bucketCondition + @" AND r.reg_money_type = 1 THEN r.reg_value_m1 ELSE 0 END) AS credit,
    SUM(CASE WHEN NOT " + openingCondition + " AND " + bucketCondition + @" AND r.reg_money_type = 0 THEN r.reg_value_m2 ELSE 0 END) AS counter_debit,
    SUM(CASE WHEN NOT " + openingCondition + " AND " + bucketCondition + @" AND r.reg_money_type = 1 THEN r.reg_value_m2 ELSE 0 END) AS counter_credit
FROM reg_voucher v
         INNER JOIN reg_transtype r ON v.reg_busCode = r.reg_busCode
WHERE v.fis_id = @fis_id
  AND v.reg_date < @date_to
  AND " + UasChartMap.SqlPrefixCondition("r.ac_code", codes) + " " + closingClause + " " + ccClause + PostedEntriesSqlFilter.Clause("v") + @"
GROUP BY r.ac_code
ORDER BY r.ac_code;";

            DataTable dt = new DataTable();
            database.GetData(ledgerSql, args.ToArray(), dt);
            foreach (DataRow row in dt.Rows)
            {
                string code = Convert.ToString(row["ac_code"]) ?? string.Empty;
                if (code.Length == 0)
                    continue;

                result[code] = new TrialBalanceRow
                {
                    Code = code,
                    Name = Convert.ToString(row["ac_name"]) ?? string.Empty,
                    AccountType = Convert.ToString(row["account_type"]) ?? string.Empty,
                    OpenRaw = ToDecimalOrZero(row["open_raw"]),
                    Debit = ToDecimalOrZero(row["debit"]),
                    Credit = ToDecimalOrZero(row["credit"]),
                    CounterDebit = ToDecimalOrZero(row["counter_debit"]),
                    CounterCredit = ToDecimalOrZero(row["counter_credit"])
                };
            }

            return result;
        }

        private static decimal ToDecimalOrZero(object value)
        {
            // Treats null and DBNull as 0 so that missing aggregate columns do not throw.
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
        }

        /// <summary>
        /// Returns a SQL fragment that assumes the reg_transtype alias r. A null family or one with
        /// no prefixes gives 1 = 1, which matches every row. Otherwise it requires reg_cost of 10
        /// or more, unlike the reg_cost of 1 or less used by LoadAccountBalances.
        /// </summary>
        private static string BuildChartFamilyCondition(ChartFamily family, int direction)
        {
            string[] prefixes = family == null ? Array.Empty<string>() : CollectChartPrefixes(family.Prefixes);
            if (prefixes.Length == 0)
                return "1 = 1";

            // A positive direction keeps money type 0, a negative one keeps 1, and zero keeps
            // both. For example, -1 with prefix 21 gives reg_cost >= 10 AND reg_money_type = 1 AND
            // the prefix test.
            string directionClause = direction > 0
                ? " AND r.reg_money_type = 0"
                : direction < 0 ? " AND r.reg_money_type = 1" : string.Empty;
            return "r.reg_cost >= 10" + directionClause + " AND (" + UasChartMap.SqlPrefixCondition("r.ac_code", prefixes) + ")";
        }
    }
}
