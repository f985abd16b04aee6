/*
 * Reconciles the balance sheet, income statement, changes in equity and cash flow against each
 * other and against ledger totals, and records every gap as a check without changing any statement
 * figure. ReconcileStatement and ApplyFourStatementsCrossChecks both lead into ReconcileSet.
 * ReconcileSet loads the fiscal year, can load missing companion statements through a short-lived
 * static cache, gathers statement figures and ledger facts into a CrossCheckFigures bag, and
 * attaches comparative-year context and declared distributions. BuildLinks then appends every
 * check to a ReconciliationReport, and Publish writes that report and its issues into each table's
 * ExtendedProperties through AppendIssues. The companion cache, its lock and the ledger-cash
 * failure flag are static, so every instance of the service shares them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// تسوية الميزانية وقائمة الدخل والتغيُّرات في حقوق الملكية
    /// والتدفقات النقدية فيما بينها ومع الأستاذ. يطابق الروابط التي يجب
    /// أن تتساوى بين القوائم (FinancialStatementsInvariants) ويُبلِّغ عن
    /// كل فرق بقيمته ومصدره، دون تعديل أرقام القوائم.
    /// </summary>
    public sealed class FinancialStatementsCrossCheckService
    {
        /// <summary>Hidden extended-property key carried from one cash-flow table to the next: returns its own name.</summary>
        public const string ExtSaib = nameof(ExtSaib);

        /// <summary>
        /// Database gateway used for every query. The constructor rejects null, so instance methods
        /// use it without further checks.
        /// </summary>
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Static, so shared by all instances. It is set after the first failed ledger-cash query
        /// so that further consecutive failures are not logged again. The next success of either
        /// ledger-cash method clears it.
        /// </summary>
        private static bool _ledgerCashFailed;

        /// <summary>نوع قيود الإقفال السنوي في قيد اليومية.</summary>
        private const int ClosingRegHeadType = DaqiqRegHeadKinds.Closing;

        /// <summary>
        /// Largest number of entries the static companion cache holds. Once it is reached, the
        /// entry with the oldest load time is evicted before a new one is stored.
        /// </summary>
        private const int CompanionCacheLimit = 16;

        /// <summary>
        /// Skip reason attached to every equity, closing, opening and trial-balance-related check
        /// that cannot run when a cost center is selected.
        /// </summary>
        private const string CostCenterEquitySkip = "نطاق مركز كلفة: أرصدة حقوق الملكية وقيدا الافتتاح والإقفال عامة بلا مركز، فيُجرى هذا الفحص للشركة كلها.";

        /// <summary>عتبة السماح في المطابقة.</summary>
        private static decimal Tolerance
        {
            // Read on each access rather than cached, so every report takes the current base
            // value.
            get { return ReconciliationTolerance.Base; }
        }

        public FinancialStatementsCrossCheckService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException("db");
        }

        /// <summary>
        /// يضيف فجوات التطابق إلى خصائص الجدول ويحدِّث خلاصة الحالة
        /// والرسالة والتلميح. لا يلمس صفوف الجدول.
        /// </summary>
        public static void AppendIssues(DataTable table, IEnumerable<FinancialStatementValidationIssue> issues)
        {
            // A null table or a null issue list makes this a no-op. Null entries inside the list
            // are dropped below.
            if (table == null || issues == null)
            {
                return;
            }

            List<FinancialStatementValidationIssue> valid = issues
                .Where(i => i != null)
                .ToList();
            // An empty or all-null list leaves the table's properties untouched, so any earlier
            // summary stays as it was.
            if (valid.Count == 0)
            {
                return;
            }

            string baseMessage = Convert.ToString(table.ExtendedProperties[UiStrings.IntegrityMessageKey()]) ?? string.Empty;
            string baseTooltip = Convert.ToString(table.ExtendedProperties[UiStrings.IntegrityTooltipKey()]) ?? string.Empty;
            FinancialStatementValidationSeverity baseSeverity;
            // A missing or unparsable stored severity counts as Ok, so the new issues alone decide
            // the level.
            if (!Enum.TryParse(Convert.ToString(table.ExtendedProperties[UiStrings.IntegritySeverityKey()]) ?? string.Empty, out baseSeverity))
            {
                baseSeverity = FinancialStatementValidationSeverity.Ok;
            }

            // Severity only rises: the result is the larger of the stored level and the worst new
            // issue, using the enum's declared order. Example: stored Ok plus new Ok and Danger
            // issues gives Danger; stored Danger plus only Ok issues keeps Danger.
            FinancialStatementValidationSeverity maxSeverity = valid.Max(i => i.Severity);
            FinancialStatementValidationSeverity severity = maxSeverity > baseSeverity
                ? maxSeverity
                : baseSeverity;

            // New messages are appended on new lines after any existing message. Nothing is
            // deduplicated, so appending the same issues twice lists them twice.
            string message = string.IsNullOrWhiteSpace(baseMessage)
                ? string.Join(Environment.NewLine, valid.Select(i => i.Message))
                : baseMessage + Environment.NewLine + string.Join(Environment.NewLine, valid.Select(i => i.Message));
            // The tooltip collects issue codes, not messages, in the same order as the message
            // lines.
            string tooltip = string.IsNullOrWhiteSpace(baseTooltip)
                ? string.Join(Environment.NewLine, valid.Select(i => i.Code))
                : baseTooltip + Environment.NewLine + string.Join(Environment.NewLine, valid.Select(i => i.Code));

            table.ExtendedProperties[UiStrings.IntegritySeverityKey()] = severity.ToString();
            // The strict-schema flag is true only while the merged severity is below Danger. It is
            // recomputed from the merged level on every call.
            table.ExtendedProperties[UiStrings.IntegrityStrictSchemaKey()] = severity < FinancialStatementValidationSeverity.Danger;
            table.ExtendedProperties[UiStrings.IntegrityMessageKey()] = message;
            table.ExtendedProperties[UiStrings.IntegrityTooltipKey()] = tooltip;
        }

        /// <summary>
        /// رصيد حسابات النقدية والبنوك من الأستاذ حتى التاريخ المحدد:
        /// مجموع (مدين − دائن) للحسابات المرحَّلة التابعة لبادئات النقدية.
        /// </summary>
        public decimal GetLedgerCashClosing(int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            try
            {
                // The upper bound is the day after asOfDate and the query uses a strict less-than,
                // so every entry dated on the as-of day counts whatever its time. Example: as-of
                // 31 March at 15:00 gives a bound of 1 April 00:00.
                List<MySqlParameter> parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("@FiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("@AsOfDateDiarId", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) }
                };

                // Each configured cash prefix becomes its own LIKE parameter with a trailing
                // wildcard. An account qualifies when its code starts with any prefix, and the
                // prefix values never enter the SQL text itself.
                string[] prefixes = CashFlowRuleRepository.GetBalanceSheetCashPrefixes();
                List<string> prefixClauses = new List<string>();
                for (int p = 0; p < prefixes.Length; p++)
                {
                    string paramName = "@LedgerCashPrefix" + p.ToString();
                    prefixClauses.Add("a.ACC___AccountsChart___Code LIKE " + paramName);
                    parameters.Add(new MySqlParameter(paramName, MySqlDbType.VarChar)
                    {
                        Value = prefixes[p] + "%"
                    });
                }

                string prefixCondition = "(" + string.Join(" OR ", prefixClauses) + ")";

                string costCenterWhere = string.Empty;
                // A positive costCenterId keeps only lines whose center is non-zero, exists, is
                // not deleted, is posted and meets the hierarchy condition for the chosen center.
                // Zero or negative means the whole company, with no center filter.
                if (costCenterId > 0)
                {
                    costCenterWhere = " AND !(ISNULL(d.ACC___DailyRegDetails___DC__CostCentersChart__IND) OR d.ACC___DailyRegDetails___DC__CostCentersChart__IND = 0) AND EXISTS (SELECT 1 FROM ACC___CostCentersChart___CC c WHERE c.ACC___CostCentersChart___CC__IND = d.ACC___DailyRegDetails___DC__CostCentersChart__IND AND c.ACC___CostCentersChart___CC__IsDeleted___IND = 0 AND c.ACC___CostCentersChart___CC__IsPosted = 1 AND " + CostCenterHierarchyService.Condition("c.ACC___CostCentersChart___CC", costCenterId, "@CostCenterId") + ")";
                    parameters.Add(new MySqlParameter("@CostCenterId", MySqlDbType.Int32) { Value = costCenterId });
                }

                // Sums debit minus credit over every matching line of the fiscal year before the
                // bound. Only postable, non-deleted accounts count, plus the posted-entries filter
                // on the detail rows. COALESCE turns an empty set into zero.
                string query =
                    "SELECT COALESCE(SUM(d.ACC___DailyRegDetails___DRD__DebitAmount___AMOUNT - d.ACC___DailyRegDetails___DRD__CreditAmount___AMOUNT), 0) " +
                    "FROM ACC___DailyRegDetails___DRD d " +
                    "INNER JOIN ACC___DailyRegHD___DRH h ON h.ACC___DailyRegHD___DRH__IND = d.ACC___DailyRegDetails___DRD__DailyRegHD__IND " +
                    "INNER JOIN ACC___AccountsChart___a a ON a.ACC___AccountsChart___a__IND = d.ACC___DailyRegDetails___DRD__AccountsChart___a__IND " +
                    "WHERE " + prefixCondition +
                    " AND h.ACC___DailyRegHD___DRH__RegDate ___DATE < @AsOfDateDiarId " +
                    "AND h.ACC___DailyRegHD___DRH__FiscalYear__IND = @FiscalYearId" +
                    costCenterWhere + PostedEntriesSqlFilter.Clause("d") +
                    " AND IFNULL(a.ACC___AccountsChart___a__IND_Postable, 0) = 1 " +
                    "AND a.ACC___AccountsChart___IsDeleted___IND = 0";

                object res = _db.ExecuteScalar(query, parameters.ToArray());
                // Null or DBNull reads as zero. Any other value is rounded to two places away from
                // zero, so 10.005 becomes 10.01 and −10.005 becomes −10.01.
                decimal value = res == null || res == DBNull.Value
                    ? 0m
                    : Math.Round(Convert.ToDecimal(res), 2, MidpointRounding.AwayFromZero);
                // A success clears the shared failure flag so that the next failure is logged
                // again.
                _ledgerCashFailed = false;
                return value;
            }
            catch (Exception ex)
            {
                // Only the first failure in a run of consecutive failures, across all instances,
                // is logged. The exception is always rethrown wrapped, so callers see every
                // failure even when it was not logged.
                if (!_ledgerCashFailed)
                {
                    _ledgerCashFailed = true;
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Accounting,
                        "GetLedgerCashClosing",
                        null,
                        "FinancialStatementsCrossCheckService",
                        "تعذر حساب رصيد حساب النقدية والبنوك المطبوع.",
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                }

                throw new InvalidOperationException("تعذر حساب رصيد حساب النقدية والبنوك المطبوع.", ex);
            }
        }

        /// <summary>
        /// النقدية كما تُطبع: مجموع الأرصدة المدينة فقط لحسابات النقدية
        /// والبنوك حتى التاريخ المحدد.
        /// </summary>
        public decimal? GetLedgerCashAsPrinted(int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            try
            {
                // Same date bound as GetLedgerCashClosing: the day after asOfDate, compared with a
                // strict less-than.
                List<MySqlParameter> parameters = new List<MySqlParameter>
                {
                    new MySqlParameter("@FiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySqlParameter("@AsOfDateDiarId", MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) }
                };
                string[] prefixes = CashFlowRuleRepository.GetBalanceSheetCashPrefixes();
                List<string> clauses = new List<string>();
                for (int p = 0; p < prefixes.Length; p++)
                {
                    string name = "@LedgerCashPrefix" + p.ToString();
                    clauses.Add("a.ACC___AccountsChart___Code LIKE " + name);
                    parameters.Add(new MySqlParameter(name, MySqlDbType.VarChar) { Value = prefixes[p] + "%" });
                }

                // With no cash prefixes there is nothing to match, so zero is returned without
                // querying.
                if (clauses.Count == 0)
                {
                    return 0m;
                }

                string costCenterWhere = string.Empty;
                if (costCenterId > 0)
                {
                    costCenterWhere = " AND !(ISNULL(d.ACC___DailyRegDetails___DC__CostCentersChart__IND) OR d.ACC___DailyRegDetails___DC__CostCentersChart__IND = 0) AND EXISTS (SELECT 1 FROM ACC___CostCentersChart___CC c WHERE c.ACC___CostCentersChart___CC__IND = d.ACC___DailyRegDetails___DC__CostCentersChart__IND AND c.ACC___CostCentersChart___CC__IsDeleted___IND = 0 AND c.ACC___CostCentersChart___CC__IsPosted = 1 AND " + CostCenterHierarchyService.Condition("c.ACC___CostCentersChart___CC", costCenterId, "@CostCenterId") + ")";
                    parameters.Add(new MySqlParameter("@CostCenterId", MySqlDbType.Int32) { Value = costCenterId });
                }

                // Groups the net by account code so that each account's sign can be judged on its
                // own below.
                string sql =
                    "SELECT a.ACC___AccountsChart___Code AS Code, " +
                    "SUM(d.ACC___DailyRegDetails___DRD__DebitAmount___AMOUNT - d.ACC___DailyRegDetails___DRD__CreditAmount___AMOUNT) AS N " +
                    "FROM ACC___DailyRegDetails___DRD d " +
                    "INNER JOIN ACC___DailyRegHD___DRH h ON h.ACC___DailyRegHD___DRH__IND = d.ACC___DailyRegDetails___DRD__DailyRegHD__IND " +
                    "INNER JOIN ACC___AccountsChart___a a ON a.ACC___AccountsChart___a__IND = d.ACC___DailyRegDetails___DRD__AccountsChart___a__IND " +
                    "WHERE (" + string.Join(" OR ", clauses) +
                    ") AND h.ACC___DailyRegHD___DRH__RegDate ___DATE < @AsOfDateDiarId " +
                    "AND h.ACC___DailyRegHD___DRH__FiscalYear__IND = @FiscalYearId " +
                    "AND IFNULL(a.ACC___AccountsChart___a__IND_Postable, 0) = 1 AND a.ACC___AccountsChart___IsDeleted___IND = 0" +
                    costCenterWhere + PostedEntriesSqlFilter.Clause("d") +
                    " GROUP BY a.ACC___AccountsChart___Code";

                DataTable dt = new DataTable();
                _db.GetData(sql, parameters.ToArray(), dt);
                decimal cash = 0m;
                // Only accounts with a positive (debit) net are added; accounts with a credit
                // balance are left out. GetLedgerCashClosing nets everything instead. Example:
                // cash 500 and a bank at −200 give 500 here and 300 there.
                foreach (DataRow r in dt.Rows)
                {
                    decimal n = r["N"] == DBNull.Value ? 0m : Convert.ToDecimal(r["N"]);
                    if (n > 0m)
                    {
                        cash += n;
                    }
                }

                _ledgerCashFailed = false;
                // Rounding is left to the statement-precision helper rather than the fixed two
                // places used in GetLedgerCashClosing.
                return MelroliaDecimalPrecision.RoundStatement(cash);
            }
            catch (Exception ex)
            {
                // Shares the failure flag with GetLedgerCashClosing but returns null instead of
                // throwing. Callers must treat null as "could not compute", not as zero.
                if (!_ledgerCashFailed)
                {
                    _ledgerCashFailed = true;
                    MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "GetLedgerCashAsPrinted", null, "FinancialStatementsCrossCheckService", UiStrings.LedgerCashAsPrintedFailed(), null, null, null, MelroliaErrorSeverity.Error);
                }

                return null;
            }
        }

        /// <summary>1) فائدة الدخل بعد الضريبة = ربح الفترة في قائمة التغيرات في حقوق الملكية.</summary>
        public FinancialStatementValidationIssue CheckIncomeVsEquityProfit(decimal incomeProfitAfterTax, decimal equityPeriodProfit)
        {
            // The difference is rounded to two places before the tolerance test, so 0.004 becomes
            // 0.00. The result is Danger only when the rounded absolute difference exceeds
            // Tolerance; otherwise an Ok issue with the same code is returned.
            decimal diff = Math.Round(incomeProfitAfterTax - equityPeriodProfit, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(diff) > Tolerance)
            {
                return BuildDanger(
                    "income_profit_vs_equity_profit",
                    string.Format("فائدة الدخل بعد الضريبة {0:#,##0.00} لا تساوي مجموع بنود حقوق الملكية المنسوبة للفترة {1:#,##0.00} (الفرق {2:#,##0.00}).", incomeProfitAfterTax, equityPeriodProfit, diff));
            }

            return BuildOk("income_profit_vs_equity_profit", "فائدة الدخل متطابقة مع مجموع بنود حقوق الملكية.");
        }

        /// <summary>2) رصيد النقد الختامي في قائمة التدفقات = رصيد النقدية في الأستاذ.</summary>
        public FinancialStatementValidationIssue CheckCashFlowVsLedgerCash(decimal cashFlowClosingCash, decimal ledgerClosingCash)
        {
            // Same rounding and tolerance rule as CheckIncomeVsEquityProfit. The reported
            // difference is cash-flow minus ledger, so a positive value means the statement shows
            // more cash.
            decimal diff = Math.Round(cashFlowClosingCash - ledgerClosingCash, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(diff) > Tolerance)
            {
                return BuildDanger(
                    "cashflow_vs_ledger_cash",
                    string.Format("رصيد النقد الختامي في قائمة التدفقات {0:#,##0.00} لا يساوي رصيد حساب النقدية في الأستاذ {1:#,##0.00} (الفرق {2:#,##0.00}).", cashFlowClosingCash, ledgerClosingCash, diff));
            }

            return BuildOk("cashflow_vs_ledger_cash", "رقم قائمة التدفقات متطابق مع الأستاذ.");
        }

        /// <summary>3) إجمالي حقوق الملكية في قائمة التغيرات = الميزانية.</summary>
        public FinancialStatementValidationIssue CheckEquityTotalVsBalanceSheet(decimal equityStatementClosingTotal, decimal balanceSheetEquityTotal)
        {
            // A positive difference means the equity statement total exceeds the balance sheet
            // figure. Rounding and tolerance follow the other two direct checks.
            decimal diff = Math.Round(equityStatementClosingTotal - balanceSheetEquityTotal, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(diff) > Tolerance)
            {
                return BuildDanger(
                    "equity_statement_vs_balance_sheet",
                    string.Format("إجمالي حقوق الملكية في قائمة التغير {0:#,##0.00} لا يساوي إجمالي حقوق الملكية في الميزانية {1:#,##0.00} (الفرق {2:#,##0.00}).", equityStatementClosingTotal, balanceSheetEquityTotal, diff));
            }

            return BuildOk("equity_statement_vs_balance_sheet", "إجمالي حقوق الملكية متطابق مع الميزانية.");
        }

        /// <summary>
        /// التسوية الكاملة للقوائم الأربع المعطاة لسنة وتاريخ ومركز كلفة.
        /// ينشر التقرير في كل جدول ويرجع الفجوات.
        /// </summary>
        public List<FinancialStatementValidationIssue> ApplyFourStatementsCrossChecks(
            DataTable balanceSheet,
            DataTable incomeStatement,
            DataTable equityChanges,
            DataTable cashFlow,
            int fiscalYearId,
            DateTime asOfDate,
            int costCenterId)
        {
            // This path passes loadMissing false in ApplyLedgerChecks, so tables passed as null
            // are not fetched and their checks are reported as skips.
            return ApplyLedgerChecks(balanceSheet, incomeStatement, equityChanges, cashFlow, fiscalYearId, asOfDate, costCenterId);
        }

        /// <summary>قيمة عمود في الصف الذي يحمل مفتاح البند المطلوب.</summary>
        private static decimal? GetStatementNumber(DataTable table, string lineKey, string propertyName)
        {
            // Returns null when the table or the value column is absent, when no key column
            // exists, when no row matches, when the cell is DBNull, or when the value cannot be
            // converted.
            if (table == null || !table.Columns.Contains(propertyName))
            {
                return null;
            }

            // Prefers the line-key column and falls back to a column named "الرقم". Rows are
            // matched on their string form, ignoring case, and the first match wins.
            string keyColumn = table.Columns.Contains(UiStrings.LineKeyColumn())
                ? UiStrings.LineKeyColumn()
                : (table.Columns.Contains("الرقم") ? "الرقم" : null);
            if (keyColumn == null)
            {
                return null;
            }

            DataRow row = table.AsEnumerable().FirstOrDefault(r => string.Equals(Convert.ToString(r[keyColumn]), lineKey, StringComparison.OrdinalIgnoreCase));
            if (row == null || row[propertyName] == DBNull.Value)
            {
                return null;
            }

            try
            {
                return Convert.ToDecimal(row[propertyName]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>قيمة صف الإجمالي الأخير في القائمة.</summary>
        private static decimal? GetCumulativeStatementValue(DataTable table)
        {
            if (table == null)
            {
                return null;
            }

            // Three layouts are tried in order, and the first that yields a value wins. First, a
            // flagged total row with a current-year column. Second, a row whose label contains the
            // total marker, with a current-period column. Third, a flagged total row with a
            // net-equity column. In each layout the last matching row is taken.
            if (table.Columns.Contains(UiStrings.CurrentYearColumn()) && table.Columns.Contains(UiStrings.IsTotalRowColumn()))
            {
                DataRow totalRow = table.AsEnumerable().LastOrDefault(r => r[UiStrings.IsTotalRowColumn()] != DBNull.Value && Convert.ToBoolean(r[UiStrings.IsTotalRowColumn()]));
                if (totalRow != null && totalRow[UiStrings.CurrentYearColumn()] != DBNull.Value)
                {
                    return Convert.ToDecimal(totalRow[UiStrings.CurrentYearColumn()]);
                }
            }

            if (table.Columns.Contains(UiStrings.CurrentPeriodColumn()) && table.Columns.Contains(UiStrings.LineLabelColumn()))
            {
                DataRow totalRow = table.AsEnumerable().LastOrDefault(r => (Convert.ToString(r[UiStrings.LineLabelColumn()]) ?? string.Empty).Contains(UiStrings.TotalLabelMarker()));
                if (totalRow != null && totalRow[UiStrings.CurrentPeriodColumn()] != DBNull.Value)
                {
                    return Convert.ToDecimal(totalRow[UiStrings.CurrentPeriodColumn()]);
                }
            }

            if (table.Columns.Contains(UiStrings.NetEquityColumn()) && table.Columns.Contains(UiStrings.IsTotalRowColumn()))
            {
                DataRow totalRow = table.AsEnumerable().LastOrDefault(r => r[UiStrings.IsTotalRowColumn()] != DBNull.Value && Convert.ToBoolean(r[UiStrings.IsTotalRowColumn()]));
                if (totalRow != null && totalRow[UiStrings.NetEquityColumn()] != DBNull.Value)
                {
                    return Convert.ToDecimal(totalRow[UiStrings.NetEquityColumn()]);
                }
            }

            // Null when no layout applies or the chosen total cell is DBNull.
            return null;
        }

        /// <summary>
        /// Missing or unconvertible properties read as zero, so an absent value cannot be told
        /// apart from a real zero. GetDecimalProperty keeps that distinction.
        /// </summary>
        private static decimal ReadDecimal(DataTable table, string key)
        {
            return GetDecimalProperty(table, key).GetValueOrDefault();
        }

        /// <summary>
        /// Null for a null table, a missing key, or a value that Convert.ToDecimal rejects.
        /// </summary>
        private static decimal? GetDecimalProperty(DataTable table, string key)
        {
            if (table == null || !table.ExtendedProperties.ContainsKey(key))
            {
                return null;
            }

            try
            {
                return Convert.ToDecimal(table.ExtendedProperties[key]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ok and Danger issues differ only in severity; code and message pass through unchanged.
        /// </summary>
        private static FinancialStatementValidationIssue BuildOk(string code, string message)
        {
            return new FinancialStatementValidationIssue
            {
                Code = code,
                Message = message,
                Severity = FinancialStatementValidationSeverity.Ok
            };
        }

        private static FinancialStatementValidationIssue BuildDanger(string code, string message)
        {
            return new FinancialStatementValidationIssue
            {
                Code = code,
                Message = message,
                Severity = FinancialStatementValidationSeverity.Danger
            };
        }

        /// <summary>
        /// Wraps the four tables and the year, date and center into a package reconciliation
        /// without loading missing statements. It then publishes the single report into each table
        /// and returns report.ToIssues.
        /// </summary>
        private List<FinancialStatementValidationIssue> ApplyLedgerChecks(
            DataTable balanceSheet,
            DataTable incomeStatement,
            DataTable equityChanges,
            DataTable cashFlow,
            int fiscalYearId,
            DateTime asOfDate,
            int costCenterId)
        {
            FinancialStatementsSet set = new FinancialStatementsSet
            {
                BalanceSheet = balanceSheet,
                IncomeStatement = incomeStatement,
                EquityChanges = equityChanges,
                CashFlow = cashFlow
            };
            ReconciliationScope scope = new ReconciliationScope
            {
                FiscalYearId = fiscalYearId,
                AsOf = asOfDate.Date,
                CostCenterId = costCenterId
            };
            ReconciliationReport report = ReconcileSet(
                FinancialStatementKind.Package,
                set,
                scope,
                loadMissing: false,
                cancellationToken: CancellationToken.None);

            // Each of the four tables receives the same report object and all of its issues, not
            // only those about itself. Publish ignores tables passed as null.
            Publish(balanceSheet, report);
            Publish(incomeStatement, report);
            Publish(equityChanges, report);
            Publish(cashFlow, report);
            return report.ToIssues();
        }

        /// <summary>تخزين تقرير التسوية في خصائص جدول القائمة مع إضافة فجواته.</summary>
        public static void Publish(DataTable table, ReconciliationReport report)
        {
            if (table == null || report == null)
            {
                return;
            }

            // Stores both the report object and its BlocksOfficial flag before merging the issues.
            // Publishing twice to one table replaces the stored report but appends the issues a
            // second time.
            table.ExtendedProperties[UiStrings.ReconciliationReportKey()] = report;
            table.ExtendedProperties[UiStrings.BlocksOfficialKey()] = report.BlocksOfficial;
            AppendIssues(table, report.ToIssues());
        }

        /// <summary>
        /// تسوية قائمة واحدة مع القوائم المساندة المحمَّلة عند الحاجة،
        /// ونشر التقرير في جدولها.
        /// </summary>
        public ReconciliationReport ReconcileStatement(
            FinancialStatementKind primary,
            DataTable primaryTable,
            ReconciliationScope scope,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            FinancialStatementsSet set = new FinancialStatementsSet();
            // Only the slot for the primary kind is filled. Any other kind, Package included,
            // leaves all four slots empty, and ReconcileSet then loads every statement because
            // loadMissing is true.
            switch (primary)
            {
                case FinancialStatementKind.BalanceSheet:
                    set.BalanceSheet = primaryTable;
                    break;
                case FinancialStatementKind.IncomeStatement:
                    set.IncomeStatement = primaryTable;
                    break;
                case FinancialStatementKind.EquityChanges:
                    set.EquityChanges = primaryTable;
                    break;
                case FinancialStatementKind.CashFlow:
                    set.CashFlow = primaryTable;
                    break;
            }

            ReconciliationReport report = ReconcileSet(primary, set, scope, loadMissing: true, cancellationToken: cancellationToken);
            // Only the primary table receives the report; companion tables loaded along the way
            // are not published here.
            Publish(primaryTable, report);
            return report;
        }

        /// <summary>
        /// التسوية الكاملة للمجموعة المالية: يقرأ أرقام كل قائمة وحقائق
        /// الأستاذ وأرصدة المقارنة، ثم يبني الفحوص.
        /// </summary>
        public ReconciliationReport ReconcileSet(
            FinancialStatementKind primary,
            FinancialStatementsSet set,
            ReconciliationScope scope,
            bool loadMissing,
            CancellationToken cancellationToken)
        {
            // Tolerance is captured on the report once and BuildLinks reads it from there, so
            // every check in one run uses the same value.
            ReconciliationReport report = new ReconciliationReport
            {
                Primary = primary,
                Tolerance = Tolerance
            };
            // A missing set or scope, or a non-positive fiscal year id, returns an incomplete
            // report with no checks instead of throwing.
            if (set == null || scope == null || scope.FiscalYearId <= 0)
            {
                report.Completed = false;
                report.FailureMessage = "لا يمكن تسوية المجموعة المالية من دون سنة مالية محددة.";
                return report;
            }

            try
            {
                // A missing year row also yields an incomplete report rather than an exception.
                YearInfo year = LoadYearInfo(scope.FiscalYearId);
                if (year == null)
                {
                    report.Completed = false;
                    report.FailureMessage = "تعذر قراءة بيانات السنة المالية المحددة.";
                    return report;
                }

                DateTime asOf = scope.AsOf.Date;
                // The cash-flow period starts at scope.CashFlowFrom when one is given, otherwise
                // at the fiscal year start. Both are truncated to dates.
                DateTime cashFlowFrom = (scope.CashFlowFrom ?? year.Start).Date;
                report.ScopeCaption = BuildScopeCaption(year, asOf, scope.CostCenterId);

                if (loadMissing)
                {
                    // Fills only null tables. Statements that fail to load have their labels added
                    // to report.UnavailableStatements, stay null, and their checks become skips.
                    LoadMissingCompanions(set, scope, year, cashFlowFrom, report.UnavailableStatements, cancellationToken);
                }

                // Cancellation is checked between the costly steps. A cancelled run throws
                // OperationCanceledException to the caller rather than returning a partial report.
                cancellationToken.ThrowIfCancellationRequested();

                // Each Figures.From reader may receive a null table. BuildLinks uses their
                // Available flags to decide which checks run and which become skips.
                CrossCheckFigures figures = new CrossCheckFigures
                {
                    Year = year,
                    AsOf = asOf,
                    CashFlowFrom = cashFlowFrom,
                    CostCenterId = scope.CostCenterId,
                    Bs = BalanceSheetFigures.From(set.BalanceSheet),
                    Is = IncomeStatementFigures.From(set.IncomeStatement),
                    Eq = EquityChangesFigures.From(set.EquityChanges),
                    Cf = CashFlowFigures.From(set.CashFlow),
                    Facts = FinancialLedgerFacts.Load(_db, year.Id, asOf, scope.CostCenterId, true),
                    Uas2026 = ChartStandardResolver.Current == ChartStandard.Uas2026,
                    SummaryPreClosingYear = MelroliaFiscalYearPolicyService.IsSummaryPreClosingYear(_db, year.Id, null)
                };
                cancellationToken.ThrowIfCancellationRequested();
                // A cash-flow table without its own period bounds is taken to cover cashFlowFrom
                // to asOf. These bounds later decide whether the period-dependent cash-flow checks
                // run.
                if (figures.Cf.Available && !figures.Cf.PeriodFrom.HasValue)
                {
                    figures.Cf.PeriodFrom = cashFlowFrom;
                }

                if (figures.Cf.Available && !figures.Cf.PeriodTo.HasValue)
                {
                    figures.Cf.PeriodTo = asOf;
                }

                // Cash prefixes must be resolved before AttachPriorContext, because prior-year
                // printed cash is computed from figures.CashPrefixes.
                figures.CashPrefixes = ResolveCashPrefixes();
                AttachPriorContext(figures, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                AttachSettlementFigures(figures);
                cancellationToken.ThrowIfCancellationRequested();

                BuildLinks(report, figures);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "ReconcileSet", null, "FinancialStatementsCrossCheckService", "المجموعة المالية تعذر فحصها", null, null, null, MelroliaErrorSeverity.Error);
                report.Completed = false;
                report.FailureMessage = "تعذر تشغيل فحص تسوية المجموعة المالية.";
            }

            return report;
        }

        private YearInfo LoadYearInfo(int fiscalYearId)
        {
            DataTable dt = new DataTable();
            // Returns null when the id matches no row. Start and end dates are truncated to
            // midnight, and a null name becomes an empty string.
            _db.GetData(
                "SELECT ACC___FiscalYearsChart___FYear__IND AS Id, ACC___FiscalYearsChart___FYear AS Name, " +
                "ACC___FiscalYearsChart___RegDateFrom AS StartDate, ACC___FiscalYearsChart___RegDateTo AS EndDate " +
                "FROM ACC___FiscalYearsChart___FYears " +
                "WHERE ACC___FiscalYearsChart___FYear__IND = @FiscalYearId",
                new[] { new MySqlParameter("@FiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId } },
                dt);
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            DataRow row = dt.Rows[0];
            return new YearInfo
            {
                Id = fiscalYearId,
                Name = Convert.ToString(row["Name"], CultureInfo.InvariantCulture) ?? string.Empty,
                Start = Convert.ToDateTime(row["StartDate"], CultureInfo.InvariantCulture).Date,
                End = Convert.ToDateTime(row["EndDate"], CultureInfo.InvariantCulture).Date
            };
        }

        private int FindFiscalYearForDate(DateTime date)
        {
            // Among active years whose range covers the date inclusively, the highest id wins when
            // ranges overlap. Zero means no year was found, and callers then leave that
            // comparative context unavailable.
            object val = _db.ExecuteScalar(
                "SELECT ACC___FiscalYearsChart___FYear__IND FROM ACC___FiscalYearsChart___FYears " +
                "WHERE ACC___FiscalYearsChart___FYear___Active = 1 " +
                "AND ACC___FiscalYearsChart___RegDateFrom <= @DateValue " +
                "AND ACC___FiscalYearsChart___RegDateTo >= @DateValue " +
                "ORDER BY ACC___FiscalYearsChart___FYear__IND DESC LIMIT 1",
                new[] { new MySqlParameter("@DateValue", MySqlDbType.Date) { Value = date.Date } });
            return val != null && val != DBNull.Value
                ? Convert.ToInt32(val, CultureInfo.InvariantCulture)
                : 0;
        }

        private string BuildScopeCaption(YearInfo year, DateTime asOf, int costCenterId)
        {
            string centerText = "الشركة الموحدة";
            // A positive center id looks up the center's name and falls back to the numeric id
            // when the name is missing or blank. Otherwise the caption names the consolidated
            // company.
            if (costCenterId > 0)
            {
                object centerName = _db.ExecuteScalar(
                    "SELECT ACC___CostCentersChart___CC__Name FROM ACC___CostCentersChart___CC WHERE ACC___CostCentersChart___CC__IND = @CostCenterId",
                    new[] { new MySqlParameter("@CostCenterId", MySqlDbType.Int32) { Value = costCenterId } });
                string resolvedName = centerName == null || centerName == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(centerName, CultureInfo.InvariantCulture);
                centerText = "مركز: " + (string.IsNullOrWhiteSpace(resolvedName) ? costCenterId.ToString(CultureInfo.InvariantCulture) : resolvedName);
            }

            // The date uses dd/MM/yyyy with the invariant culture, so the caption does not vary
            // with the user's locale.
            return "سنة " + year.Name + " — " + asOf.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " — " + centerText;
        }

        /// <summary>بادئات النقدية من الإعداد، مع الجذور الافتراضية للدليل احتياطاً.</summary>
        private static string[] ResolveCashPrefixes()
        {
            try
            {
                // Falls back to the chart's default cash roots both when the repository returns
                // null and when it throws; in the second case the exception is logged first.
                return CashFlowRuleRepository.GetBalanceSheetCashPrefixes() ?? UasChartMap.CashFlow.DefaultCashRoots.Prefixes;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "ResolveCashPrefixes", null, "FinancialStatementsCrossCheckService", UiStrings.CashPrefixesFailed(), null, null, null, MelroliaErrorSeverity.Error);
                return UasChartMap.CashFlow.DefaultCashRoots.Prefixes;
            }
        }

        /// <summary>التوزيعات المعلنة للشركة كلها، لمقارنتها بقائمة التغيرات.</summary>
        private void AttachSettlementFigures(CrossCheckFigures figures)
        {
            // Runs only for whole-company scope and only when the equity statement is available.
            // Otherwise DistributionsDeclared stays null, and BuildLinks either adds a skip or
            // adds no distributions check.
            if (figures == null || !figures.Eq.Available || figures.CostCenterId > 0)
            {
                return;
            }

            try
            {
                string ignored;
                figures.DistributionsDeclared = new ScheduleDisclosureHelper().GetDeclaredDistributions(figures.Year.Id, figures.AsOf, figures.CostCenterId, out ignored);
                // When the helper returns no value, its out message becomes the skip reason shown
                // on the distributions check.
                if (!figures.DistributionsDeclared.HasValue)
                {
                    figures.DistributionsSkip = ignored;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and only replaces the skip reason, so the
                // reconciliation carries on.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "AttachSettlementFigures.Distributions", null, "FinancialStatementsCrossCheckService", UiStrings.DistributionsReadFailed(), null, null, null, MelroliaErrorSeverity.Warning);
                figures.DistributionsSkip = "تعذر قراءة الرسالة المنظمة للتوزيعات من القوائم الأسبوعية.";
            }
        }

        /// <summary>
        /// أرصدة المقارنة: من ميزان يدوي مثبت أو من أستاذ السنة السابقة،
        /// عند ختام السنة السابقة وعند تاريخ المقارنة في كل قائمة.
        /// </summary>
        private void AttachPriorContext(CrossCheckFigures figures, CancellationToken token)
        {
            // Locals shared with the local functions at the end. Each cache is created in its own
            // branch before the first call that uses it, and lives only for this call.
            PriorContext fromManual = null;
            Dictionary<string, PriorContext> manualCache = null;
            Dictionary<string, PriorContext> cache = null;

            FinancialComparisonSourceResult resolved;
            try
            {
                FinancialComparisonSourceService sources = new FinancialComparisonSourceService(_db);
                resolved = sources.ResolvePreviousSource(figures.Year.Id, null, null, figures.CostCenterId);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, "ResolvePriorClosing.Source", null, "FinancialStatementsCrossCheckService", UiStrings.PriorSourceFailed(), null, null, null, MelroliaErrorSeverity.Warning);
                figures.PriorSkipReason = "تعذر تحديد مصدر الرقم المقارن لفحص الارتحال.";
                return;
            }

            // No comparative source leaves the defaults in place, including the preset
            // PriorSkipReason text.
            if (resolved == null || resolved.Source == FinancialComparisonPreviousSource.None)
            {
                return;
            }

            if (resolved.Source == FinancialComparisonPreviousSource.Manual)
            {
                // Manual branch. The balances snapshot is loaded for the year the resolver names,
                // or the current year when it names none, and becomes the prior-closing context.
                // The branch returns before any ledger lookup.
                ManualBalanceFacts facts = ManualBalanceFacts.Load(_db, resolved.ManualBalancesFiscalYearId ?? figures.Year.Id, resolved.ManualSnapshotDate, figures.CostCenterId);
                fromManual = BuildManualPriorContext(facts, figures.CashPrefixes, resolved.ManualSnapshotDate);
                figures.PriorClosing = fromManual;

                manualCache = new Dictionary<string, PriorContext>(StringComparer.Ordinal);
                // Only statements whose comparative came from the manual source get a context at
                // their own comparison date. The others keep the unavailable default in this
                // branch.
                if (string.Equals(figures.Bs.PreviousSource, "manual", StringComparison.OrdinalIgnoreCase))
                {
                    figures.PriorAtBalanceSheetDate = ManualAt(figures.Bs.PreviousAsOf);
                }

                if (string.Equals(figures.Is.PreviousSource, "manual", StringComparison.OrdinalIgnoreCase))
                {
                    figures.PriorAtIncomeStatementDate = ManualAt(figures.Is.PreviousAsOf);
                }

                if (figures.Eq.HasPrevious && string.Equals(figures.Eq.PreviousSource, "manual", StringComparison.OrdinalIgnoreCase))
                {
                    figures.PriorAtEquityDate = ManualAt(figures.Eq.PreviousAsOf);
                }

                return;
            }

            // Ledger branch. Without a previous fiscal year id, or when that year's row cannot be
            // read, every prior context stays unavailable.
            if (!resolved.PreviousFiscalYearId.HasValue)
            {
                return;
            }

            YearInfo priorYear = LoadYearInfo(resolved.PreviousFiscalYearId.Value);
            if (priorYear == null)
            {
                return;
            }

            cache = new Dictionary<string, PriorContext>(StringComparer.Ordinal);
            // The prior closing is the previous year's ledger at its end date.
            figures.PriorClosing = LedgerAt(priorYear.Id, priorYear.End);

            // Each statement's comparative is looked up in whichever active year covers its
            // comparison date, which need not be the previous year. A date that falls in no year
            // leaves that context unavailable.
            if (figures.Bs.HasPrevious && string.Equals(figures.Bs.PreviousSource, "ledger", StringComparison.OrdinalIgnoreCase) && figures.Bs.PreviousAsOf.HasValue)
            {
                int fyId = FindFiscalYearForDate(figures.Bs.PreviousAsOf.Value);
                if (fyId > 0)
                {
                    figures.PriorAtBalanceSheetDate = LedgerAt(fyId, figures.Bs.PreviousAsOf.Value);
                }
            }

            if (figures.Is.ProfitAfterTaxPrevious.HasValue && string.Equals(figures.Is.PreviousSource, "ledger", StringComparison.OrdinalIgnoreCase) && figures.Is.PreviousAsOf.HasValue)
            {
                int fyId = FindFiscalYearForDate(figures.Is.PreviousAsOf.Value);
                if (fyId > 0)
                {
                    figures.PriorAtIncomeStatementDate = LedgerAt(fyId, figures.Is.PreviousAsOf.Value);
                }
            }

            if (figures.Eq.HasPrevious && string.Equals(figures.Eq.PreviousSource, "ledger", StringComparison.OrdinalIgnoreCase) && figures.Eq.PreviousAsOf.HasValue)
            {
                int fyId = FindFiscalYearForDate(figures.Eq.PreviousAsOf.Value);
                if (fyId > 0)
                {
                    figures.PriorAtEquityDate = LedgerAt(fyId, figures.Eq.PreviousAsOf.Value);
                }
            }

            PriorContext ManualAt(DateTime? asOf)
            {
                // Without a date the base manual context is reused. A date whose resolved source
                // is not manual also falls back to it.
                if (!asOf.HasValue)
                {
                    return fromManual;
                }

                FinancialComparisonSourceResult atDate = new FinancialComparisonSourceService(_db)
                    .ResolvePreviousSource(figures.Year.Id, null, asOf.Value.Date, figures.CostCenterId);
                if (atDate == null || atDate.Source != FinancialComparisonPreviousSource.Manual)
                {
                    return fromManual;
                }

                int manualYearId = atDate.ManualBalancesFiscalYearId ?? figures.Year.Id;
                // The cache key is the manual-balances year id plus the snapshot date as yyyyMMdd,
                // or a fixed marker when there is no snapshot. Statements sharing one snapshot
                // therefore load it only once.
                string key = manualYearId.ToString(CultureInfo.InvariantCulture) + "|"
                    + (atDate.ManualSnapshotDate.HasValue
                        ? atDate.ManualSnapshotDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                        : UiStrings.NoSnapshotKey());
                PriorContext cached;
                if (manualCache.TryGetValue(key, out cached))
                {
                    return cached;
                }

                // Cancellation is checked only before an uncached load, so cache hits still return
                // after cancellation is requested.
                token.ThrowIfCancellationRequested();
                PriorContext result = BuildManualPriorContext(
                    ManualBalanceFacts.Load(_db, manualYearId, atDate.ManualSnapshotDate, figures.CostCenterId),
                    figures.CashPrefixes,
                    atDate.ManualSnapshotDate);
                manualCache[key] = result;
                return result;
            }

            PriorContext LedgerAt(int priorFyId, DateTime date)
            {
                // The key combines year id and date, so the prior-closing lookup and any statement
                // comparative on the same day in the same year share one ledger load.
                string key = priorFyId.ToString(CultureInfo.InvariantCulture) + "|" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                PriorContext cached;
                if (cache.TryGetValue(key, out cached))
                {
                    return cached;
                }

                token.ThrowIfCancellationRequested();
                FinancialLedgerFacts priorFacts = FinancialLedgerFacts.Load(_db, priorFyId, date, figures.CostCenterId, false);
                // A ledger context is always marked available, even when the ledger holds no
                // lines. Its result is the pre-closing result, and its cash is printed cash over
                // the resolved prefixes.
                PriorContext result = new PriorContext
                {
                    Available = true,
                    Caption = "مقارنة بختامي السنة" + date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    NetAssets = priorFacts.NetAssets,
                    Cash = priorFacts.PrintedCash(figures.CashPrefixes),
                    Result = priorFacts.ResultBeforeClosing
                };
                cache[key] = result;
                return result;
            }
        }

        private static PriorContext BuildManualPriorContext(ManualBalanceFacts facts, string[] cashPrefixes, DateTime? snapshotDate)
        {
            // Available only when the snapshot holds at least one account, so an empty snapshot
            // gives the dependent checks no prior value. The caption gains the snapshot date when
            // there is one.
            return new PriorContext
            {
                Available = facts.Accounts.Count > 0,
                Caption = "ميزان تثبيتي" + (snapshotDate.HasValue ? " — " + snapshotDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : string.Empty),
                NetAssets = facts.NetAssets,
                Cash = facts.PrintedCash(cashPrefixes),
                Result = facts.Result
            };
        }

        /// <summary>تحميل القوائم المساندة غير المعطاة من خدماتها.</summary>
        private void LoadMissingCompanions(FinancialStatementsSet set, ReconciliationScope scope, YearInfo year, DateTime cashFlowFrom, List<string> unavailable, CancellationToken token)
        {
            // The stamp is read once and shared by all four loads. A null stamp turns the cache
            // off for this run.
            string stamp = LoadStamp(year.Id);

            // Statements load in the order income, balance sheet, equity changes, cash flow, each
            // only if its slot is null. Every loader builds a fresh service on the same connection
            // with the closing register-head type.
            if (set.IncomeStatement == null)
            {
                set.IncomeStatement = LoadCompanion(
                    "mfr-is",
                    UiStrings.IncomeStatementLabel(),
                    unavailable,
                    scope,
                    year,
                    cashFlowFrom,
                    stamp,
                    token,
                    () => new IncomeStatementComparisonService(_db, ClosingRegHeadType)
                        .GetIncomeStatementComparison(year.Id, null, scope.AsOf.Date, null, scope.CostCenterId, false, true));
            }

            if (set.BalanceSheet == null)
            {
                set.BalanceSheet = LoadCompanion(
                    "mfr-bs",
                    UiStrings.BalanceSheetLabel(),
                    unavailable,
                    scope,
                    year,
                    cashFlowFrom,
                    stamp,
                    token,
                    () => new BalanceSheetComparisonService(_db, ClosingRegHeadType)
                        .GetFinancialPositionTemplateComparison(year.Id, 0, scope.AsOf.Date, null, scope.CostCenterId, false, scope.IncludeClosingEntries, true, BalanceSheetThirdColumnMode.Auto, true));
            }

            if (set.EquityChanges == null)
            {
                set.EquityChanges = LoadCompanion(
                    "mfr-eq",
                    "قائمة التغيرات في حقوق الملكية",
                    unavailable,
                    scope,
                    year,
                    cashFlowFrom,
                    stamp,
                    token,
                    () => new EquityChangesComparisonService(_db, ClosingRegHeadType)
                        .GetEquityChangesStatementWithComparative(year.Id, scope.AsOf.Date, scope.CostCenterId, false, EquityChangesComparisonService.EquityChangesLayoutMode.Summary, true));
            }

            if (set.CashFlow == null)
            {
                set.CashFlow = LoadCompanion(
                    "mfr-cf",
                    UiStrings.CashFlowLabel(),
                    unavailable,
                    scope,
                    year,
                    cashFlowFrom,
                    stamp,
                    token,
                    () =>
                    {
                        // The cash-flow loader asks its service for the previous fiscal year
                        // itself. It applies the scope's method choice and cashFlowFrom, and both
                        // of these are also part of the cache key.
                        CashFlowStatementService service = new CashFlowStatementService(_db, ClosingRegHeadType);
                        int? priorYearId = service.ResolvePreviousFiscalYearId(year.Id);
                        return service.GetCashFlowStatementComparison(year.Id, priorYearId, cashFlowFrom, scope.AsOf.Date, scope.CashFlowIndirect ? CashFlowStatementService.CashFlowMethod.Indirect : CashFlowStatementService.CashFlowMethod.Direct, scope.CostCenterId, false, CashFlowStatementService.CashFlowLayoutMode.Official);
                    });
            }
        }

        private DataTable LoadCompanion(string cacheKind, string label, List<string> unavailable, ReconciliationScope scope, YearInfo year, DateTime cashFlowFrom, string stamp, CancellationToken token, Func<DataTable> loader)
        {
            token.ThrowIfCancellationRequested();
            // The key covers everything that changes the loaded table: connection, statement kind,
            // year, as-of and cash-flow start dates, center and its hierarchy scope, cash-flow
            // method, closing-entry inclusion, and the active chart standard.
            string cacheKey = string.Join("|", new[]
            {
                _db.ConnectionCacheKey,
                cacheKind,
                year.Id.ToString(CultureInfo.InvariantCulture),
                scope.AsOf.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                cashFlowFrom.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                scope.CostCenterId.ToString(CultureInfo.InvariantCulture),
                CostCenterHierarchyService.ScopeKey(scope.CostCenterId),
                scope.CashFlowIndirect ? UiStrings.IndirectMethodKey() : UiStrings.DirectMethodKey(),
                scope.IncludeClosingEntries ? UiStrings.WithClosingKey() : UiStrings.WithoutClosingKey(),
                ChartStandardResolver.Current.ToString()
            });

            // A hit needs the same key, the same stamp and an age under CompanionTtl. The lock
            // covers only the lookup, and the cached DataTable instance itself is returned, so all
            // hits share one object.
            if (stamp != null)
            {
                lock (CompanionSync)
                {
                    CompanionCacheEntry entry;
                    if (CompanionCache.TryGetValue(cacheKey, out entry) && entry.Stamp == stamp && DateTime.UtcNow - entry.LoadedAtUtc < CompanionTtl)
                    {
                        return entry.Table;
                    }
                }
            }

            // The loader runs outside the lock, so two concurrent misses for one key both load and
            // the later store replaces the earlier one.
            DataTable table;
            try
            {
                table = loader();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation is logged. The label is added to the
                // unavailable list when one was given, and null is returned so the statement's
                // checks become skips.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, UiStrings.LoadCompanionSource() + cacheKind, null, "FinancialStatementsCrossCheckService", UiStrings.CompanionFailedPrefix() + label + UiStrings.CompanionFailedSuffix(), null, null, null, MelroliaErrorSeverity.Error);
                if (unavailable != null)
                {
                    unavailable.Add(label);
                }

                return null;
            }

            // A cancellation that arrives after a successful load throws before anything is
            // cached.
            token.ThrowIfCancellationRequested();
            if (stamp != null && table != null)
            {
                lock (CompanionSync)
                {
                    // When the cache is full, the entry with the oldest LoadedAtUtc is removed
                    // before storing. This happens even when the key already exists and is about
                    // to be overwritten.
                    if (CompanionCache.Count >= CompanionCacheLimit)
                    {
                        string oldest = CompanionCache.OrderBy(e => e.Value.LoadedAtUtc).First().Key;
                        CompanionCache.Remove(oldest);
                    }

                    CompanionCache[cacheKey] = new CompanionCacheEntry
                    {
                        Table = table,
                        Stamp = stamp,
                        LoadedAtUtc = DateTime.UtcNow
                    };
                }
            }

            return table;
        }

        /// <summary>
        /// Static lock guarding CompanionCache, which is a plain dictionary and is read and written
        /// only inside this lock.
        /// </summary>
        private static readonly object CompanionSync = new object();
        /// <summary>
        /// Shared by all instances. Keys begin with the connection cache key, so entries from
        /// different databases cannot collide.
        /// </summary>
        private static readonly Dictionary<string, CompanionCacheEntry> CompanionCache = new Dictionary<string, CompanionCacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Entries older than sixty seconds are never served, even when the stamp still matches.
        /// </summary>
        private static readonly TimeSpan CompanionTtl = TimeSpan.FromSeconds(60);

        private string LoadStamp(int fiscalYearId)
        {
            try
            {
                // The stamp is the latest modification date among non-deleted journal headers of
                // the year, joined with the base tolerance. A newer modification or a tolerance
                // change yields a new stamp, and older cache entries stop matching.
                object maxModified = _db.ExecuteScalar(
                    "SELECT MAX(ACC___DailyRegHD___DRH__Modified___DATE) FROM ACC___DailyRegHD___DRH " +
                    "WHERE ACC___DailyRegHD___DRH__FiscalYear__IND = @FiscalYearId AND ACC___DailyRegHD___DRH__IsDeleted___IND = 0",
                    new[] { new MySqlParameter("@FiscalYearId", MySqlDbType.Int32) { Value = fiscalYearId } });
                // A year with no entries yields null, and so does a MySqlException, the only
                // exception caught here. A null stamp disables caching rather than failing the
                // run.
                if (maxModified == null || maxModified == DBNull.Value)
                {
                    return null;
                }

                return Convert.ToString(maxModified, CultureInfo.InvariantCulture) + "|" + ReconciliationTolerance.Base.ToString(CultureInfo.InvariantCulture);
            }
            catch (MySqlException)
            {
                return null;
            }
        }

        private static void BuildLinks(ReconciliationReport report, CrossCheckFigures f)
        {
            // Reads only from the figures bag and appends checks to the report in a fixed order;
            // it runs no queries itself. A missing statement still produces skips, so the report
            // shows what could not be compared.
            decimal tol = report.Tolerance;
            BalanceSheetFigures bs = f.Bs;
            IncomeStatementFigures iq = f.Is;
            EquityChangesFigures eq = f.Eq;
            CashFlowFigures cf = f.Cf;
            FinancialLedgerFacts led = f.Facts;
            // perCenter is true when no cost center is selected (id zero or negative). The
            // whole-company checks below run only while it is true; otherwise they add
            // CostCenterEquitySkip.
            bool perCenter = f.CostCenterId <= 0;

            // Null when the income statement is unavailable. The check builders receive that null
            // and report it their own way.
            decimal? profit = iq.Available ? iq.ProfitAfterTax : (decimal?)null;
            bool hasClosing = led != null && led.HasClosingEntry;
            // OCI booked in result accounts comes from the income statement when it carries that
            // line, otherwise from the ledger. It is zero when neither is present.
            decimal resultInIncomeStatement = iq.Available && iq.HasOciInResultLine
                ? iq.OciInResultAccounts.GetValueOrDefault()
                : (led != null ? led.OciInResultAccounts : 0m);
            bool withRegulatory = StatementClassifier.RegulatoryDeferralAffectsBalance();

            decimal profitForBalance = 0m;
            bool profitOk = true;
            // When the sheet's equity does not yet include the period profit, profit after tax is
            // added to the equity side. Example: assets 10,000, liabilities plus equity 9,200 and
            // profit 800 balance. Without an income statement, profitOk turns false and the
            // equation runs with zero profit, with a note attached.
            if (bs.Available && !bs.ProfitInEquity)
            {
                if (profit.HasValue)
                {
                    profitForBalance = profit.Value;
                }
                else
                {
                    profitOk = false;
                }
            }

            // True when the ledger has a closing entry but the sheet was built without closing
            // entries. The equity-total check is then skipped.
            bool ledgerProfitInBalance = bs.Available && !bs.IncludesClosingEntries && hasClosing;

            // ---- معادلة الميزانية ----
            if (bs.Available)
            {
                // Current-column equation. Regulatory deferral lines take part only when the
                // classifier says they affect the balance and the sheet actually has them.
                ReconciliationCheck bsCheck = FinancialStatementsInvariants.BalanceSheetBalances(
                    "mfr-bs",
                    "الميزانية مطابقة (أصول = خصوم + حقوق ملكية)",
                    bs.AssetsForBalance(false, withRegulatory),
                    bs.LiabilitiesAndEquityForBalance(false, withRegulatory),
                    profitForBalance,
                    tol,
                    withRegulatory && bs.HasRegulatoryDeferral(false));
                // Notes follow a priority. A missing profit explains the check first. Only a
                // failing check with an opening result balance above half a cent gets the
                // opening-result explanation, listing misposted codes when there are any.
                if (!profitOk)
                {
                    bsCheck.Note = "لم يُحتسب في الفحص لأن فائدة الدخل لهذه القائمة غير متوافرة. لا بد من شمول نتائج الدخول قبل الموازنة؛ Continue لا يفعل ذلك وحده.";
                }
                else if (bsCheck.IsFailure && led != null && led.OpeningResultMagnitude > 0.005m)
                {
                    bsCheck.Note = "رصيد حسابات نتائج الأعمال على أستاذ الافتتاح "
                        + ReconciliationCheck.FormatAmount(led.OpeningResultNet)
                        + UiStrings.OpeningResultSuffix()
                        + (led.MispostedOpeningCodes.Count > 0
                            ? " من حسابات " + string.Join("، ", led.MispostedOpeningCodes) + ")"
                            : string.Empty)
                        + "؛ عر- صر+، وقيد السنة لا يُرسله وحده.";
                }

                report.Checks.Add(bsCheck);
                if (bs.HasPrevious)
                {
                    // The comparative equation adds no profit when the sheet has an interim line,
                    // when the comparative already includes a closing entry, or when a manual
                    // comparative shows no result beyond tolerance.
                    bool priorWithoutProfit = bs.HasInterimLine
                        || bs.PreviousHasClosingEntry
                        || (string.Equals(bs.PreviousSource, "manual", StringComparison.OrdinalIgnoreCase)
                            && (!f.PriorAtBalanceSheetDate.Available || Math.Abs(f.PriorAtBalanceSheetDate.Result) <= tol));
                    decimal prevProfitForBalance = 0m;
                    string prevProfitSkip = null;
                    if (!priorWithoutProfit)
                    {
                        // Comparative profit comes from the income statement when its comparison
                        // date equals the sheet's, otherwise from a manual snapshot's result. When
                        // neither applies, the comparative equation becomes a skip.
                        if (iq.ProfitAfterTaxPrevious.HasValue && iq.PreviousAsOf.HasValue && bs.PreviousAsOf.HasValue && iq.PreviousAsOf.Value == bs.PreviousAsOf.Value)
                        {
                            prevProfitForBalance = iq.ProfitAfterTaxPrevious.Value;
                        }
                        else if (string.Equals(bs.PreviousSource, "manual", StringComparison.OrdinalIgnoreCase) && f.PriorAtBalanceSheetDate.Available)
                        {
                            prevProfitForBalance = f.PriorAtBalanceSheetDate.Result;
                        }
                        else
                        {
                            prevProfitSkip = "فائدة الدخل لسنة المقارنة غير متاحة — تعذر فحص المعادلة للسنة المقارنة.";
                        }
                    }

                    report.Checks.Add(prevProfitSkip != null
                        ? FinancialStatementsInvariants.Skip(UiStrings.BalanceSheetCheckGroup(), "mfr-bs-prev", "الميزانية المقارنة مطابقة", prevProfitSkip)
                        : FinancialStatementsInvariants.BalanceSheetBalances(
                            "mfr-bs-prev",
                            "الميزانية المقارنة مطابقة تاريخياً في سند الختام السابق",
                            bs.AssetsForBalance(true, withRegulatory),
                            bs.LiabilitiesAndEquityForBalance(true, withRegulatory),
                            prevProfitForBalance,
                            tol,
                            withRegulatory && bs.HasRegulatoryDeferral(true)));
                }
            }
            else
            {
                // A missing balance sheet still adds a skip under the same check code, so the gap
                // stays visible in the report.
                report.Checks.Add(FinancialStatementsInvariants.Skip(
                    UiStrings.BalanceSheetCheckGroup(),
                    "mfr-bs",
                    "الميزانية مطابقة (أصول = خصوم + حقوق ملكية)",
                    "تعذر قراءة قائمة الميزانية من المستند الموحَّد."));
            }

            // ---- فائدة الدخل = ربح الفترة في التغيرات في حقوق الملكية ----
            decimal? equityProfit = eq.Available ? (eq.ProfitTotal ?? eq.PeriodProfitProperty) : (decimal?)null;
            // The equity side prefers the equity statement's profit total and falls back to its
            // period-profit property. An unavailable equity statement passes a skip reason
            // instead.
            report.Checks.Add(FinancialStatementsInvariants.ProfitLink(
                "mfr-profit-eq",
                "قائمة التغيرات في حقوق الملكية",
                profit,
                "فائدة الدخل بعد الضريبة = صافي التغيرات في حقوق الملكية",
                equityProfit,
                tol,
                eq.Available ? null : "قائمة التغيرات في حقوق الملكية غير متوافرة"));

            // The cash-flow profit link runs only when the cash-flow period starts on the fiscal
            // year start and ends on the as-of date, so a partial period is never compared with
            // year-to-date profit.
            if (cf.Available && cf.PeriodProfitAfterTax.HasValue && cf.PeriodFrom.HasValue && cf.PeriodTo.HasValue
                && cf.PeriodFrom.Value.Date == f.Year.Start.Date && cf.PeriodTo.Value.Date == f.AsOf.Date)
            {
                report.Checks.Add(FinancialStatementsInvariants.ProfitLink(
                    "mfr-profit-cf",
                    "سند الفترة من أستاذ الدورة التراكمي",
                    profit,
                    "فائدة الدخل بعد الضريبة = صافي سند الفترة من أستاذ الدورة التراكمي",
                    cf.PeriodProfitAfterTax,
                    tol,
                    null));
            }

            // When the sheet shows an interim profit line, that line must equal profit after tax.
            if (bs.Available && bs.HasInterimLine)
            {
                report.Checks.Add(FinancialStatementsInvariants.ProfitLink(
                    UiStrings.InterimProfitCode(),
                    UiStrings.InterimProfitLabel(),
                    profit,
                    UiStrings.InterimProfitTitle(),
                    bs.InterimProfitLine,
                    tol,
                    null));
            }

            // ---- نتيجة قيد الإقفال ----
            if (hasClosing)
            {
                // The closing entry's result is compared with profit and OCI in result accounts
                // only for whole-company scope.
                report.Checks.Add(perCenter
                    ? FinancialStatementsInvariants.ClosingEntryResult(profit, resultInIncomeStatement, led.ClosingEntryProfit, tol)
                    : FinancialStatementsInvariants.Skip(UiStrings.ClosingResultCheckGroup(), "mfr-is-closing", "صفر النتائج قبل التسوية الدائمة متطابق مع قائمة الدخل", CostCenterEquitySkip));
            }

            // ---- إجمالي حقوق الملكية وبنودها ----
            if (!perCenter)
            {
                // The equity-total branches run in order: cost-center scope skips; a ledger
                // closing missing from the sheet skips; both statements present run the checks;
                // otherwise a read-failure skip is added.
                report.Checks.Add(FinancialStatementsInvariants.Skip(UiStrings.EquityTotalCheckGroup(), "mfr-eq-closing-scope", "الإغلاق النهائي داخل نطاق التغيرات العامة", CostCenterEquitySkip));
            }
            else if (ledgerProfitInBalance)
            {
                report.Checks.Add(FinancialStatementsInvariants.Skip(UiStrings.EquityTotalCheckGroup(), "mfr-eq-closing-scope", "الإغلاق النهائي داخل نطاق التغيرات العامة", UiStrings.LedgerProfitInBalanceReason()));
            }
            else if (eq.Available && bs.Available)
            {
                string sourceNote = eq.ManualOpening ? UiStrings.ManualOpeningNote() : null;
                // profitForBalance is passed so the sheet's equity can be lifted by profit it does
                // not yet contain, consistent with the equation above.
                report.Checks.Add(FinancialStatementsInvariants.EquityTotal(
                    eq.ClosingTotal, bs.EquityTotal, profitForBalance, tol, sourceNote));

                foreach (string key in EquityChangesFigures.ComponentKeys)
                {
                    EquityComponentFigures compFigures;
                    eq.Components.TryGetValue(key, out compFigures);
                    decimal eqComp = compFigures != null ? compFigures.Closing : 0m;
                    EquityComponentFigures companionComp;
                    // The statutory reserve is summed with its companion component, which matches
                    // MapEquityComponentToBalanceSheetKeys adding the companion's prefixes for the
                    // same key.
                    if (key == "statutoryReserve" && eq.Components.TryGetValue(UiStrings.StatutoryReserveCompanionKey(), out companionComp))
                    {
                        eqComp += companionComp.Closing;
                    }

                    string[] eqKeys = MapEquityComponentToBalanceSheetKeys(key);
                    decimal? bsValue = bs.Component(eqKeys, false);
                    decimal bsComp = bsValue.GetValueOrDefault();
                    if (key == "retainedEarnings")
                    {
                        bsComp += bs.InterimProfitLine + profitForBalance;
                    }

                    // Components that are zero on both sides are left out entirely, not reported
                    // as skips.
                    if (eqComp == 0m && bsComp == 0m)
                    {
                        continue;
                    }

                    // A component whose prefixes no sheet line covers would compare against
                    // nothing, so it becomes a skip instead.
                    if (!StatementClassifier.IsCoveredByBalanceSheetLines(eqKeys))
                    {
                        report.Checks.Add(FinancialStatementsInvariants.Skip(
                            UiStrings.EquityComponentCheckGroup(),
                            UiStrings.OrphanComponentCodePrefix() + key,
                            "تغير بند حقوق الملكية " + MapEquityComponentLabel(key) + UiStrings.OrphanComponentTitleSuffix(),
                            "بند موجود في إحدى القائمتين فقط — لا يُقاس عليه برابط بند مقابل"));
                        continue;
                    }

                    // The retained-earnings note is attached only when something was added to the
                    // sheet side, either an interim line or a non-zero profitForBalance.
                    report.Checks.Add(FinancialStatementsInvariants.EquityComponent(
                        key, MapEquityComponentLabel(key),
                        eqComp, bsComp, tol,
                        key == "retainedEarnings" && (bs.HasInterimLine || profitForBalance != 0m) ? "الختامي مع الفائدة الصافية هو ختامي العمود: صف النتيجة العائم مضاف إلى الجانب الآخر" : null));
                }
            }
            else
            {
                report.Checks.Add(FinancialStatementsInvariants.Skip(
                    UiStrings.EquityTotalCheckGroup(), "mfr-eq-closing-scope", "الإغلاق النهائي داخل نطاق التغيرات العامة",
                    "تعذر قراءة مستند التغيرات العامة."));
            }

            // ---- الدخل الشامل الآخر والاحتياطيات ----
            if (eq.Available)
            {
                // OCI in the income statement is compared with the equity statement's OCI total. A
                // missing income statement passes null.
                report.Checks.Add(FinancialStatementsInvariants.OtherComprehensiveIncome(
                    iq.Available ? iq.OtherComprehensiveIncome : (decimal?)null,
                    eq.OciTotal,
                    tol));

                // Both roll checks receive one component row's opening, adjustment, movements and
                // closing, first for the total-other row and later for retained earnings.
                EquityComponentFigures totalCompFigures = eq.Component("totalOther");
                report.Checks.Add(FinancialStatementsInvariants.ComponentRoll(
                    UiStrings.OtherComprehensiveCheckGroup(), "mfr-eq-totalcomp", "الرصيد التراكمي الختامي لبند الدخل الشامل الآخر",
                    totalCompFigures.Opening, totalCompFigures.Adjustment, totalCompFigures.Movements, totalCompFigures.Closing, tol));

                EquityComponentFigures reserveRow = eq.Component("reserveTotalOther");
                EquityComponentFigures retainedRow = eq.Component("retainedEarnings");
                // The reserve column of the reserve-total row is compared with the reserve column
                // of the retained-earnings row.
                report.Checks.Add(FinancialStatementsInvariants.ReserveRow(
                    reserveRow.Reserve, retainedRow.Reserve, tol));
                if (perCenter && led != null)
                {
                    string[] reservePrefixes = ResolveReservePrefixes();
                    // The expected reserve is the negated period-plus-closing net over the reserve
                    // prefixes, because nets are debit minus credit. Example: a net of −300 gives
                    // 300.
                    decimal expectedReserve = -led.Sum(code => FinancialLedgerFacts.StartsWithAny(code, reservePrefixes), a => a.PeriodNet + a.ClosingNet);
                    report.Checks.Add(FinancialStatementsInvariants.ReserveLedger(reserveRow.Reserve, expectedReserve, tol));
                }
                else if (!perCenter)
                {
                    // On cost-center scope the reserve-to-ledger check becomes a skip. With
                    // whole-company scope but no ledger facts, nothing is added.
                    report.Checks.Add(FinancialStatementsInvariants.Skip(UiStrings.ReserveLedgerCheckGroup(), "mfr-eq-reserveledger", "احتياطيات مجموع الدخل الشامل = صافي الأستاذ الختامي", CostCenterEquitySkip));
                }

                report.Checks.Add(FinancialStatementsInvariants.ComponentRoll(
                    UiStrings.RetainedEarningsCheckGroup(), "mfr-eq-other", "الرصيد التراكمي الختامي لبند تحولات السيطرة",
                    retainedRow.Opening, retainedRow.Adjustment, retainedRow.Movements, retainedRow.Closing, tol));
            }
            else
            {
                // Without the equity statement, a single skip stands for the whole OCI and reserve
                // group.
                report.Checks.Add(FinancialStatementsInvariants.Skip(
                    UiStrings.OtherComprehensiveCheckGroup(), "mfr-eq-reserveledger", "احتياطيات مجموع الدخل = بند الاحتياطي في الميزانية",
                    "قائمة التغيرات في حقوق الملكية غير متوافرة"));
            }

            // ---- التوزيعات المعلنة ----
            if (eq.Available)
            {
                // Declared distributions are compared only for whole-company scope.
                // DistributionsSkip carries the reason when no declared value could be read.
                report.Checks.Add(perCenter
                    ? FinancialStatementsInvariants.DistributionsDeclared(f.DistributionsDeclared, eq.DividendsTotal, tol, f.DistributionsSkip)
                    : FinancialStatementsInvariants.Skip(UiStrings.DistributionsCheckGroup(), UiStrings.DistributionsCode(), UiStrings.DistributionsTitle(), CostCenterEquitySkip));
            }

            // ---- النقدية الختامية ----
            if (cf.Available && bs.Available)
            {
                // Expected cash prefers the sheet's cash figure, then the ledger's printed cash.
                // The link needs the cash-flow period to end on the as-of date.
                decimal? cashExpected = bs.Cash ?? (led != null ? led.PrintedCash(f.CashPrefixes) : (decimal?)null);
                report.Checks.Add(cf.PeriodTo.HasValue && cf.PeriodTo.Value.Date == f.AsOf.Date
                    ? FinancialStatementsInvariants.CashLink(cf.Closing, cashExpected, tol)
                    : FinancialStatementsInvariants.Skip(UiStrings.CashLinkCheckGroup(), "mfr-cf-cash", "النقدية الختامية في الميزانية", "قائمة التدفقات بلا عمود ختامي لهذه القائمة"));
            }

            // ---- الربح قبل الضريبة والضريبة في قيد الإقفال ----
            if (hasClosing)
            {
                // Closing-entry profit and tax checks are skipped on cost-center scope. For the
                // whole company they need the income statement.
                if (!perCenter)
                {
                    report.Checks.Add(FinancialStatementsInvariants.Skip(UiStrings.ClosingProfitCheckGroup(), "mfr-cf-profit", "النتيجة قبل الإغلاق في قائمة التدفقات", CostCenterEquitySkip));
                }
                else if (iq.Available)
                {
                    // Tax is the negated closing net over the income-tax prefixes, and profit
                    // before tax is the closing-entry profit plus that tax. Example: closing
                    // profit 800 and tax 200 give 1,000.
                    decimal closingTax = led.Sum(
                        code => FinancialLedgerFacts.StartsWithAny(code, UasStatementMap.IncomeStatement.IncomeTax.Prefixes),
                        a => -a.ClosingNet);
                    report.Checks.Add(FinancialStatementsInvariants.ClosingEntryProfitBeforeTax(
                        iq.ProfitBeforeTax, led.ClosingEntryProfit + closingTax, tol, resultInIncomeStatement));
                    report.Checks.Add(FinancialStatementsInvariants.ClosingEntryTax(
                        iq.IncomeTax, closingTax, tol));
                }
            }

            // ---- التدفقات التشغيلية ----
            if (cf.Available)
            {
                // With both operating totals present, the two methods must agree. With only the
                // indirect method, its total is compared with its balancing line. The direct
                // method alone gives a skip.
                report.Checks.Add(
                    cf.OperatingIndirect.HasValue && cf.OperatingDirect.HasValue
                        ? FinancialStatementsInvariants.OperatingMethods(cf.OperatingIndirect, cf.OperatingDirect, tol)
                        : cf.Indirect
                            ? FinancialStatementsInvariants.IndirectOperating(cf.OperatingTotal, cf.OperatingBalancingLine, tol)
                            : FinancialStatementsInvariants.Skip(
                                UiStrings.OperatingCheckGroup(), "mfr-cf-operating", "اتفاق مجموع التدفقات التشغيلية مع حساب الطريقة المختارة",
                                "طريقة المباشرة لا تنضج*"));
            }

            // ---- افتتاحي حقوق الملكية = ختامي السنة السابقة ----
            PriorContext priorClosing = f.PriorClosing;
            // Ledger opening adjustments on equity accounts are subtracted from the statement's
            // opening before it is compared with the prior closing net assets. Cost-center scope
            // skips this check.
            if (!perCenter)
            {
                report.Checks.Add(FinancialStatementsInvariants.Skip(UiStrings.OpeningCheckGroup(), "mfr-cf-opening", "الفترة الافتتاحية ترحل من الختامي المعروف", CostCenterEquitySkip));
            }
            else if (eq.Available)
            {
                // Each sum is negated so that credit-balanced equity amounts come out positive.
                // Without ledger facts all three are zero and the opening is used as it is.
                decimal itemOpening = led != null
                    ? -led.Sum(code => code.StartsWith(UiStrings.EquityAccountPrefix(), StringComparison.Ordinal), a => a.ItemOpeningNet)
                    : 0m;
                decimal previousBalance = led != null
                    ? -led.Sum(code => code.StartsWith(UiStrings.EquityAccountPrefix(), StringComparison.Ordinal), a => a.PreviousBalanceNet)
                    : 0m;
                decimal goodsOpening = led != null
                    ? -led.Sum(code => code.StartsWith(UiStrings.EquityAccountPrefix(), StringComparison.Ordinal), a => a.GoodsOpeningNet)
                    : 0m;

                List<string> openingParts = new List<string>();
                if (itemOpening != 0m)
                {
                    openingParts.Add(UiStrings.OpeningItemsLabel() + ReconciliationCheck.FormatAmount(itemOpening));
                }

                if (goodsOpening != 0m)
                {
                    openingParts.Add(UiStrings.OpeningGoodsLabel() + ReconciliationCheck.FormatAmount(goodsOpening));
                }

                if (previousBalance != 0m)
                {
                    openingParts.Add(UiStrings.PriorBalanceLabel() + ReconciliationCheck.FormatAmount(previousBalance));
                }

                decimal openingAdjustments = itemOpening + goodsOpening + previousBalance;
                // The note lists only non-zero parts, in the order items, goods, prior balance.
                string adjustmentsNote = openingParts.Count > 0
                    ? UiStrings.OpeningAdjustmentsPrefix() + string.Join("، ", openingParts)
                    : null;
                // Example: a statement opening of 10,000 with item openings of 500 and no other
                // adjustments gives 9,500. That must match the prior closing net assets within
                // tolerance.
                decimal? adjustedOpening = eq.OpeningTotal.HasValue
                    ? eq.OpeningTotal.Value - openingAdjustments
                    : (decimal?)null;

                ReconciliationCheck openingCheck = FinancialStatementsInvariants.OpeningEqualsPriorClosing(
                    "mfr-cf-opening",
                    "الفترة الافتتاحية ترحل من الختامي المعروف",
                    UiStrings.EquityOpeningLabel(),
                    adjustedOpening,
                    UiStrings.PriorClosingCaptionPrefix() + priorClosing.Caption + ")",
                    priorClosing.Available ? priorClosing.NetAssets : (decimal?)null,
                    tol,
                    adjustmentsNote,
                    f.PriorSkipReason);
                // A failing check whose prior context caption carries the ledger-comparison marker
                // gets an extra hint appended to any existing note.
                if (openingCheck.IsFailure && priorClosing.Available && priorClosing.Caption.IndexOf(UiStrings.LedgerComparisonMarker(), StringComparison.Ordinal) >= 0)
                {
                    string hint = UiStrings.LedgerComparisonHint();
                    openingCheck.Note = string.IsNullOrWhiteSpace(openingCheck.Note)
                        ? hint
                        : openingCheck.Note + UiStrings.NoteSeparator() + hint;
                }

                report.Checks.Add(openingCheck);

                // The restated-opening check runs only when the sheet's comparative comes from the
                // ledger and is dated the day before the fiscal year start. It compares the
                // comparative equity total with the adjusted opening plus the restatement. It is
                // skipped unless the comparative includes a closing entry or the sheet has an
                // interim line.
                if (bs.Available && bs.HasPrevious && string.Equals(bs.PreviousSource, "ledger", StringComparison.OrdinalIgnoreCase) && bs.PreviousAsOf.HasValue
                    && bs.PreviousAsOf.Value.Date == f.Year.Start.AddDays(-1).Date)
                {
                    decimal? restatedOpening = adjustedOpening.HasValue
                        ? adjustedOpening.Value + bs.PreviousRestatementNetAssets
                        : (decimal?)null;
                    string restatedNote = bs.PreviousRestated
                        ? (string.IsNullOrWhiteSpace(adjustmentsNote) ? string.Empty : adjustmentsNote + UiStrings.NoteSeparator())
                          + UiStrings.RestatementNotePrefix() + ReconciliationCheck.FormatAmount(bs.PreviousRestatementNetAssets)
                        : adjustmentsNote;
                    report.Checks.Add(bs.PreviousHasClosingEntry || bs.HasInterimLine
                        ? FinancialStatementsInvariants.OpeningEqualsPriorClosing(
                            UiStrings.RestatedOpeningCode(),
                            UiStrings.RestatedOpeningTitle(),
                            UiStrings.EquityTotalPreviousLabel(),
                            bs.EquityTotalPrevious,
                            UiStrings.ComparativeEquityLabel() + (bs.PreviousRestated ? UiStrings.RestatedSuffix() : string.Empty),
                            restatedOpening,
                            tol,
                            restatedNote,
                            null)
                        : FinancialStatementsInvariants.Skip(UiStrings.OpeningCheckGroup(), UiStrings.RestatedOpeningCode(), UiStrings.RestatedOpeningTitle(), UiStrings.RestatedOpeningSkipReason()));
                }
            }

            // ---- افتتاحي النقدية = نقدية ختام السنة السابقة ----
            if (cf.Available)
            {
                // Cash opening is compared with prior printed cash only when the cash-flow period
                // starts on the fiscal year start.
                report.Checks.Add(cf.PeriodFrom.HasValue && cf.PeriodFrom.Value.Date == f.Year.Start.Date
                    ? FinancialStatementsInvariants.OpeningEqualsPriorClosing(
                        UiStrings.CashOpeningCode(),
                        UiStrings.CashOpeningTitle(),
                        UiStrings.CashOpeningLabel(),
                        cf.Opening,
                        UiStrings.PriorCashCaptionPrefix() + priorClosing.Caption + ")",
                        priorClosing.Available ? priorClosing.Cash : (decimal?)null,
                        tol,
                        null,
                        f.PriorSkipReason)
                    : FinancialStatementsInvariants.Skip(UiStrings.OpeningCheckGroup(), UiStrings.CashOpeningCode(), UiStrings.CashOpeningTitle(), "قائمة التدفقات بلا عمود بداية سنة لهذه القائمة"));
            }

            // ---- ميزان المراجعة ----
            if (led != null)
            {
                // Total debit and total credit over all ledger accounts (null filter) must
                // balance. The check is skipped for a cost center.
                report.Checks.Add(perCenter
                    ? FinancialStatementsInvariants.TrialBalanceBalanced(led.Sum(null, a => a.TotalDebit), led.Sum(null, a => a.TotalCredit), tol)
                    : FinancialStatementsInvariants.Skip(UiStrings.TrialBalanceCheckGroup(), UiStrings.TrialBalanceCode(), UiStrings.TrialBalanceTitle(), UiStrings.TrialBalanceSkipReason()));
            }

            // Needs both totals on the sheet. Ledger equity uses nets including closing entries
            // only when the sheet includes them, and is compared with sheet equity minus the
            // interim line.
            if (led != null && bs.Available && bs.TotalAssets.HasValue && bs.TotalLiabilities.HasValue)
            {
                bool regulatoryInBalance = withRegulatory && bs.HasRegulatoryDeferral(false);
                report.Checks.Add(FinancialStatementsInvariants.TrialBalanceGroups(
                    UiStrings.NetAssetsCode(),
                    UiStrings.NetAssetsTitle(),
                    UiStrings.NetAssetsLedgerLabel(),
                    led.NetAssets,
                    regulatoryInBalance ? UiStrings.NetAssetsWithRegulatoryLabel() : UiStrings.NetAssetsBalanceSheetLabel(),
                    bs.NetAssets(false, withRegulatory),
                    tol,
                    UiStrings.NetAssetsNote()));
                decimal ledgerEquity = -led.Sum(
                    code => code.StartsWith(UiStrings.EquityAccountPrefix(), StringComparison.Ordinal),
                    a => bs.IncludesClosingEntries ? a.NetAll : a.NetExcludingClosing);
                report.Checks.Add(FinancialStatementsInvariants.TrialBalanceGroups(
                    UiStrings.EquityLedgerCode(),
                    UiStrings.EquityLedgerTitle(),
                    UiStrings.EquityLedgerLabel(),
                    ledgerEquity,
                    UiStrings.EquityBalanceSheetLabel(),
                    bs.EquityTotal.GetValueOrDefault() - bs.InterimProfitLine,
                    tol,
                    null));
            }

            if (led != null && iq.Available)
            {
                // Note priority: a misposted opening result first, then OCI in result accounts,
                // then the default. On the income side that OCI is added to profit before
                // comparing.
                string resultNote = led.OpeningResultMagnitude > 0.005m
                    ? "رصيد حسابات نتائج الأعمال على أستاذ الافتتاح "
                      + ReconciliationCheck.FormatAmount(led.OpeningResultNet)
                      + UiStrings.ResultOpeningMiddle()
                      + (led.MispostedOpeningCodes.Count > 0
                          ? " من حسابات " + string.Join("، ", led.MispostedOpeningCodes) + ")"
                          : string.Empty)
                      + UiStrings.ResultOpeningTail()
                    : resultInIncomeStatement != 0m
                        ? UiStrings.ResultOciPrefix() + ReconciliationCheck.FormatAmount(resultInIncomeStatement) + UiStrings.ResultOciSuffix()
                        : UiStrings.ResultDefaultNote();
                report.Checks.Add(FinancialStatementsInvariants.TrialBalanceGroups(
                    UiStrings.ResultCode(),
                    UiStrings.ResultTitle(),
                    UiStrings.ResultLedgerLabel(),
                    led.ResultBeforeClosing,
                    resultInIncomeStatement != 0m ? UiStrings.ResultWithOciLabel() : UiStrings.ResultIncomeStatementLabel(),
                    profit.HasValue ? profit.Value + resultInIncomeStatement : (decimal?)null,
                    tol,
                    resultNote));
            }

            if (led != null)
            {
                // Added whenever ledger facts exist, whatever the scope.
                report.Checks.Add(FinancialStatementsInvariants.OpeningHasNoResultAccounts(led.OpeningResultMagnitude, led.MispostedOpeningCodes, tol));
            }

            // The journal-versus-trial-balance check runs only when the ledger facts carry a
            // journal debit total.
            if (led != null && led.JournalDebit.HasValue)
            {
                report.Checks.Add(FinancialStatementsInvariants.JournalEqualsTrialBalance(led.JournalDebit, led.Sum(null, a => a.TotalDebit), tol));
            }

            // ---- أعمدة المقارنة ----
            if (bs.Available && bs.HasPrevious)
            {
                // Comparative net assets are checked against the prior context at the sheet's
                // comparison date, plus the restatement when the comparative is restated. An
                // unavailable context passes null.
                PriorContext priorAtBs = f.PriorAtBalanceSheetDate;
                decimal restatement = bs.PreviousRestated ? bs.PreviousRestatementNetAssets : 0m;
                report.Checks.Add(FinancialStatementsInvariants.ComparativeEqualsPrior(
                    UiStrings.ComparativeNetAssetsCode(),
                    UiStrings.ComparativeNetAssetsTitle(),
                    withRegulatory && bs.HasRegulatoryDeferral(true) ? UiStrings.ComparativeNetAssetsWithRegulatoryLabel() : UiStrings.ComparativeNetAssetsLabel(),
                    bs.NetAssets(true, withRegulatory),
                    UiStrings.PriorCaptionPrefix() + priorAtBs.Caption + ")" + (bs.PreviousRestated ? UiStrings.RestatedCaptionSuffix() : string.Empty),
                    priorAtBs.Available ? priorAtBs.NetAssets + restatement : (decimal?)null,
                    tol,
                    null));
            }

            if (eq.Available && eq.HasPrevious)
            {
                if (!perCenter)
                {
                    report.Checks.Add(FinancialStatementsInvariants.Skip(UiStrings.EquityComparativeCheckGroup(), UiStrings.EquityComparativeCode(), UiStrings.EquityComparativeTitle(), CostCenterEquitySkip));
                }
                else
                {
                    // The restatement delta feeds only the fallback branch below. The same-date
                    // branch compares with the sheet's comparative equity directly.
                    decimal equityRestatement = eq.PreviousRestated ? eq.PreviousRestatementEquityDelta : 0m;
                    // "Same comparative" means the same date and the same source on both
                    // statements. The equity comparative must then equal the sheet's comparative
                    // equity plus the comparative profit.
                    bool sameComparative = bs.Available && bs.HasPrevious && bs.PreviousAsOf.HasValue && eq.PreviousAsOf.HasValue
                        && bs.PreviousAsOf.Value.Date == eq.PreviousAsOf.Value.Date
                        && string.Equals(bs.PreviousSource, eq.PreviousSource, StringComparison.OrdinalIgnoreCase);
                    if (sameComparative)
                    {
                        // Unlike the comparative equation, any manual comparative counts here as
                        // already carrying profit, without looking at the snapshot's result.
                        bool priorWithoutProfit = bs.HasInterimLine || bs.PreviousHasClosingEntry || string.Equals(bs.PreviousSource, "manual", StringComparison.OrdinalIgnoreCase);
                        decimal comparativeProfit = 0m;
                        string comparativeSkip = null;
                        if (!priorWithoutProfit)
                        {
                            if (iq.ProfitAfterTaxPrevious.HasValue && iq.PreviousAsOf.HasValue && iq.PreviousAsOf.Value.Date == bs.PreviousAsOf.Value.Date)
                            {
                                comparativeProfit = iq.ProfitAfterTaxPrevious.Value;
                            }
                            else
                            {
                                comparativeSkip = "فائدة الدخل لسنة المقارنة غير متاحة — تعذر فحص المعادلة للسنة المقارنة.";
                            }
                        }

                        report.Checks.Add(comparativeSkip == null
                            ? FinancialStatementsInvariants.ComparativeEqualsPrior(
                                UiStrings.EquityComparativeCode(),
                                UiStrings.EquityComparativeSameDateTitle(),
                                UiStrings.EquityComparativeLabel(),
                                eq.PreviousClosingTotal,
                                UiStrings.EquityTotalPreviousLabel() + (comparativeProfit != 0m ? UiStrings.ComparativeProfitSuffix() : string.Empty),
                                bs.EquityTotalPrevious.HasValue ? bs.EquityTotalPrevious.Value + comparativeProfit : (decimal?)null,
                                tol,
                                null)
                            : FinancialStatementsInvariants.Skip(UiStrings.EquityComparativeCheckGroup(), UiStrings.EquityComparativeCode(), UiStrings.EquityComparativeSameDateTitle(), comparativeSkip));
                    }
                    else
                    {
                        // Otherwise the equity comparative is compared with the prior context's
                        // net assets at the equity statement's comparison date.
                        PriorContext priorAtEquity = f.PriorAtEquityDate;
                        report.Checks.Add(FinancialStatementsInvariants.ComparativeEqualsPrior(
                            UiStrings.EquityComparativeCode(),
                            UiStrings.EquityComparativeTitle(),
                            UiStrings.EquityComparativeLabel(),
                            eq.PreviousClosingTotal,
                            UiStrings.PriorCaptionPrefix() + priorAtEquity.Caption + ")" + (eq.PreviousRestated ? UiStrings.RestatedCaptionSuffix() : string.Empty),
                            priorAtEquity.Available ? priorAtEquity.NetAssets + equityRestatement : (decimal?)null,
                            tol,
                            UiStrings.EquityComparativeNote()));
                    }
                }
            }

            if (iq.Available && iq.ProfitAfterTaxPrevious.HasValue)
            {
                PriorContext priorAtIncome = f.PriorAtIncomeStatementDate;
                // Comparative profit must match the prior context's result at the income
                // statement's comparison date.
                report.Checks.Add(FinancialStatementsInvariants.ComparativeEqualsPrior(
                    UiStrings.ComparativeProfitCode(),
                    UiStrings.ComparativeProfitTitle(),
                    UiStrings.ComparativeProfitLabel(),
                    iq.ProfitAfterTaxPrevious,
                    UiStrings.PriorResultCaptionPrefix() + priorAtIncome.Caption + ")",
                    priorAtIncome.Available ? priorAtIncome.Result : (decimal?)null,
                    tol,
                    null));
            }

            // ---- الإهلاك ----
            if (iq.Available)
            {
                // Fixed accumulated-depreciation prefixes. The ledger sums below use them for
                // period credit, opening credit balance and closing credit balance.
                string[] accumulated = { "221", "222", "223", "226", "227" };
                if (led != null)
                {
                    decimal periodCredit = led.Sum(code => FinancialLedgerFacts.StartsWithAny(code, accumulated), a => a.PeriodCredit);
                    decimal openingBalance = led.Sum(code => FinancialLedgerFacts.StartsWithAny(code, accumulated), a => a.OpeningCredit - a.OpeningDebit);
                    // The closing credit balance is opening plus period credit, minus opening plus
                    // period debit, over the same prefix filter.
                    decimal closingBalance = led.Sum(code => FinancialLedgerFacts.StartsWithAny(code, accumulated), a => a.OpeningCredit + a.PeriodCredit - (a.OpeningDebit + a.PeriodDebit));
                    // The check is skipped when income-statement depreciation is above tolerance,
                    // the ledger's closing balance covers it, and either the year is a summary
                    // pre-closing year or there was no opening balance and period credits exceed
                    // the expense. Otherwise the amounts are compared.
                    if (iq.Depreciation.HasValue && iq.Depreciation.Value > tol
                        && (f.SummaryPreClosingYear || (Math.Abs(openingBalance) <= tol && periodCredit > iq.Depreciation.Value + tol))
                        && closingBalance + tol >= iq.Depreciation.Value)
                    {
                        report.Checks.Add(FinancialStatementsInvariants.Skip(
                            UiStrings.DepreciationCheckGroup(),
                            "mfr-cf-dep",
                            UiStrings.DepreciationSkipTitle(),
                            UiStrings.DepreciationSkipPrefix() + ReconciliationCheck.FormatAmount(closingBalance)
                                + UiStrings.DepreciationSkipMiddle() + ReconciliationCheck.FormatAmount(iq.Depreciation.Value)
                                + UiStrings.DepreciationSkipSuffix()));
                    }
                    else
                    {
                        // For a summary pre-closing year with no period credits, the closing
                        // balance stands in as the year's depreciation. Example: period credit 0
                        // and closing balance 1,200 give 1,200; in every other case the period
                        // credit is used.
                        decimal ledgerDepreciation = f.SummaryPreClosingYear && periodCredit <= tol && closingBalance > 0m ? closingBalance : periodCredit;
                        report.Checks.Add(FinancialStatementsInvariants.Depreciation(
                            "mfr-cf-dep",
                            "الإهلاك أُضيف إلى تدفق التشغيل فلا يعدّ إنقاداً مزعوماً",
                            iq.Depreciation,
                            ledgerDepreciation,
                            tol,
                            UiStrings.DepreciationNote()));
                    }
                }

                if (cf.Available && cf.Indirect)
                {
                    // The indirect cash flow's depreciation add-back is compared with
                    // income-statement depreciation only when the cash-flow period starts on the
                    // fiscal year start.
                    report.Checks.Add(cf.PeriodFrom.HasValue && cf.PeriodFrom.Value.Date == f.Year.Start.Date
                        ? FinancialStatementsInvariants.Depreciation(
                            "mfr-cf-dirdep",
                            "الإهلاك أُضيف إلى تدفق التشغيل في عرض بداية السنة",
                            iq.Depreciation,
                            cf.AddDepreciation,
                            tol,
                            UiStrings.DepreciationNote())
                        : FinancialStatementsInvariants.Skip(UiStrings.DepreciationCheckGroup(), "mfr-cf-dirdep", "الإهلاك أُضيف إلى تدفق التشغيل في عرض بداية السنة", "قائمة التدفقات بلا عمود بداية سنة لهذه القائمة"));
                }
            }

            // ---- إقفال الحسابات الاسمية ----
            if (hasClosing)
            {
                // This is the last block, so returning on cost-center scope also skips the
                // chart-standard activity check.
                if (!perCenter)
                {
                    report.Checks.Add(FinancialStatementsInvariants.Skip(UiStrings.NominalAccountsCheckGroup(), "mfr-cf-nominal", "حسابات النتائج الوقتية مصفرة في قوائم الأستاذ", CostCenterEquitySkip));
                    return;
                }

                // Nets including closing entries for accounts under the two listed code prefixes
                // are passed to the closed-accounts test.
                report.Checks.Add(FinancialStatementsInvariants.NominalAccountsClosed(led.Accounts
                    .Where(a => a.Code.StartsWith("22", StringComparison.Ordinal) || a.Code.StartsWith("41", StringComparison.Ordinal))
                    .Select(a => new KeyValuePair<string, decimal>(a.Code, a.NetAll))));

                // The activity-account check runs only under the Uas2026 chart standard.
                if (f.Uas2026)
                {
                    string activity = UiStrings.ActivityAccountPrefix();
                    report.Checks.Add(FinancialStatementsInvariants.ActivityAccountClosed(
                        led.Sum(code => code.StartsWith(activity, StringComparison.Ordinal), a => a.NetAll),
                        tol));
                }
            }
        }

        /// <summary>بادئات حسابات الاحتياطيات من أوراق قائمة التغيرات في حقوق الملكية.</summary>
        internal static string[] ResolveReservePrefixes()
        {
            string[] keys =
            {
                UiStrings.ReserveLeafKey1(),
                UiStrings.ReserveLeafKey2(),
                UiStrings.ReserveLeafKey3(),
                UiStrings.ReserveLeafKey4(),
                UiStrings.ReserveLeafKey5()
            };
            // Collects the non-blank prefixes of the five named equity leaves, deduplicated
            // ordinally in leaf order. Keys that match no leaf add nothing.
            return UasStatementMap.EquityChanges.Leaves
                .Where(leaf => keys.Contains(leaf.Key))
                .SelectMany(leaf => leaf.Prefixes)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>بادئات الحسابات المقابلة لبند من بنود حقوق الملكية (مع بنوده الفرعية).</summary>
        internal static string[] MapEquityComponentToBalanceSheetKeys(string key)
        {
            // Recursive walk: an aggregate key expands into its children and a leaf contributes
            // its prefixes. The visited set stops cycles and repeated keys. Example: an aggregate
            // with children L1 and L2 yields L1's prefixes, then L2's.
            List<string> result = new List<string>();
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            Collect(key);
            if (key == "statutoryReserve")
            {
                Collect(UiStrings.StatutoryReserveCompanionKey());
            }

            return result
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            void Collect(string current)
            {
                if (string.IsNullOrWhiteSpace(current) || !visited.Add(current))
                {
                    return;
                }

                // Aggregates are checked before leaves, so a key defined as both is treated only
                // as an aggregate.
                UasStatementMap.EquityChanges.AggregateDef aggregate = UasStatementMap.EquityChanges.Aggregates.FirstOrDefault(a => a.Key == current);
                if (aggregate != null)
                {
                    foreach (string child in aggregate.Children)
                    {
                        Collect(child);
                    }

                    return;
                }

                UasStatementMap.EquityChanges.LeafDef leaf = UasStatementMap.EquityChanges.Leaves.FirstOrDefault(l => l.Key == current);
                if (leaf != null)
                {
                    // Leaf prefixes are appended as they are; blanks and duplicates are removed
                    // after the walk.
                    result.AddRange(leaf.Prefixes);
                }
            }
        }

        /// <summary>
        /// An unknown key is returned as its own label.
        /// </summary>
        private static string MapEquityComponentLabel(string key)
        {
            if (key == "statutoryReserve")
            {
                return UiStrings.StatutoryReserveLabel();
            }

            if (key == "reserveTotalOther")
            {
                return UiStrings.ReserveTotalOtherLabel();
            }

            if (key == "retainedEarnings")
            {
                return UiStrings.RetainedEarningsLabel();
            }

            if (key == "totalOther")
            {
                return UiStrings.TotalOtherLabel();
            }

            if (key == UiStrings.OtherEquityKey())
            {
                return UiStrings.OtherEquityLabel();
            }

            return key;
        }

        /// <summary>
        /// Fiscal-year row as read by LoadYearInfo, with dates truncated to midnight.
        /// </summary>
        private sealed class YearInfo
        {
            public int Id;
            public DateTime Start;
            public DateTime End;
            public string Name = string.Empty;
        }

        /// <summary>
        /// Comparative figures at one date. The default instance has Available false, which the
        /// checks treat as "no prior value".
        /// </summary>
        private sealed class PriorContext
        {
            public bool Available;
            public decimal NetAssets;
            public decimal Cash;
            public decimal Result;
            public string Caption = string.Empty;
        }

        /// <summary>
        /// Everything BuildLinks reads, filled in by ReconcileSet and the Attach methods. Prior
        /// contexts start unavailable and CashPrefixes starts empty until it is resolved.
        /// </summary>
        private sealed class CrossCheckFigures
        {
            public YearInfo Year;
            public DateTime AsOf;
            public DateTime CashFlowFrom;
            public int CostCenterId;
            public BalanceSheetFigures Bs;
            public IncomeStatementFigures Is;
            public EquityChangesFigures Eq;
            public CashFlowFigures Cf;
            public FinancialLedgerFacts Facts;
            public bool Uas2026;
            public bool SummaryPreClosingYear;
            public decimal? DistributionsDeclared;
            public string DistributionsSkip;
            public string[] CashPrefixes = new string[0];
            public PriorContext PriorClosing = new PriorContext();
            public PriorContext PriorAtBalanceSheetDate = new PriorContext();
            public PriorContext PriorAtIncomeStatementDate = new PriorContext();
            public PriorContext PriorAtEquityDate = new PriorContext();
            /// <summary>
            /// Preset skip reason passed to the opening checks; only a failed comparative-source
            /// resolution replaces it.
            /// </summary>
            public string PriorSkipReason = "ليست هذه أول سنة مالية في المنشأة.";
        }

        /// <summary>
        /// Cached companion table, with the stamp and UTC load time used to judge freshness and to
        /// choose what to evict.
        /// </summary>
        private sealed class CompanionCacheEntry
        {
            public DataTable Table;
            public string Stamp;
            public DateTime LoadedAtUtc;
        }
    }
}
