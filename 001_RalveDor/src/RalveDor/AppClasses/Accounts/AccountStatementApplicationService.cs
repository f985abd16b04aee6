/*
 * Builds account statements and their lookup lists in the background. BuildAsync checks the
 * request and can move the start date past the last approved reconciliation cutoff. It then splits
 * the range into fiscal-year periods read from tblFiscalYear. With more than one period, it builds
 * a KashfHisab statement for each period and joins the rows into one table, adding carry-forward
 * markers and new total and closing rows. Otherwise it copies one KashfHisab build into the
 * result. Database failures while finding periods or a fiscal year are logged and fall back to an
 * empty list or ID zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalveDor.Classes;
using RalveDor.Models;
namespace RalveDor.AppClasses.Accounts
{
    /// <summary>
    /// Plain property bag with no logic of its own; the nullable members let an unset value be told
    /// apart from false or zero.
    /// </summary>
    public sealed class FiscalYearStatementRecord
    {
        public int FiscalYearID { get; set; }
        public bool Supported { get; set; }
        public bool Exists { get; set; }
        public DateTime? AuthorisedForIssueDate { get; set; }
        public string AuthorisedBy { get; set; }
        public string AuthorityNote { get; set; }
        public bool? GoingConcernBasis { get; set; }
        public string GoingConcernNote { get; set; }
        public string SubsequentEventsNote { get; set; }
        public bool NoSubsequentEvents { get; set; }
        public decimal? KeyMgmtCompManual { get; set; }
        public string KeyMgmtCompSource { get; set; }
    }
    public sealed class AccountStatementApplicationService
    {
        /// <summary>
        /// Runs both lookup loads on the thread pool and checks cancellation before each load and
        /// before mapping. Each Data_Get call fills the table that is read afterwards
        /// (Dt_Get_LkpAcc, Dt_Get_Lkp), so mapping must come after both loads.
        /// </summary>
        public Task<AccountStatementLookupsDto> LoadLookupsAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                Account account = new Account();
                account.Data_Get_LkpAcc_All_Sub(null, false, false);
                cancellationToken.ThrowIfCancellationRequested();
                CostCenter costCenter = new CostCenter();
                costCenter.Data_Get_Lkp();
                cancellationToken.ThrowIfCancellationRequested();
                return new AccountStatementLookupsDto
                {
                    Accounts = MapAccounts(account.Dt_Get_LkpAcc),
                    CostCenters = MapCostCenters(costCenter.Dt_Get_Lkp)
                };
            }, cancellationToken);
        }
        /// <summary>
        /// Validation runs before Task.Run, so a null request, an AccountId of zero or less, or an
        /// end date before the start date throws straight to the caller, not through the returned
        /// task. Only the date parts are compared, so a one-day range is accepted.
        /// </summary>
        public Task<AccountStatementResult> BuildAsync(
            AccountStatementRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.AccountId <= 0) throw new InvalidOperationException("اختر الحساب أولاً.");
            if (request.DateTo.Date < request.DateFrom.Date)
                throw new InvalidOperationException("تاريخ النهاية يجب أن يكون بعد تاريخ البداية.");
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                DateTime effectiveFrom = request.DateFrom.Date;
                DateTime effectiveTo = request.DateTo.Date;

                // The start moves only when the cutoff falls on or after the start and before the
                // end. Example: a range from day 1 to day 90 with a cutoff on day 45 starts on day
                // 46. A cutoff before the start, or on or after the end, changes nothing, so this
                // step can never make the range empty.
                if (request.StartAfterLastApprovedReconciliation)
                {
                    RalveDor.Classes.AccountReconciliationService
                        .ReconciliationInfo lastApproved = new RalveDor.Classes.AccountReconciliationService()
                            .GetLastApproved(request.AccountId);
                    if (lastApproved != null
                        && lastApproved.CutoffDate.Date >= effectiveFrom
                        && lastApproved.CutoffDate.Date < effectiveTo)
                        effectiveFrom = lastApproved.CutoffDate.Date.AddDays(1);
                }

                IReadOnlyList<StatementPeriod> periods =
                    BuildStatementPeriods(effectiveFrom, effectiveTo);

                // More than one fiscal year overlaps the range, so each year is built separately
                // and then merged.
                if (periods.Count > 1)
                    return BuildMergedStatementResult(
                        request, periods, effectiveFrom, effectiveTo, cancellationToken);

                // With no period found, either because no fiscal year matched or because the
                // period query failed, the fiscal year is looked up again for the end date alone.
                // That lookup may also give 0.
                Classes.KashfHisab kashfHisab = BuildKashfHisab(
                    request,
                    effectiveFrom,
                    effectiveTo,
                    periods.Count == 1
                        ? periods[0].FiscalYearId
                        : GetFiscalYearId(effectiveTo));

                kashfHisab.Build_AccountStatement();
                cancellationToken.ThrowIfCancellationRequested();

                // Copy detaches the result from the KashfHisab instance. A missing table becomes
                // an empty table with the same name the merged path uses.
                DataTable rows = kashfHisab.Dt_AccountStatement == null
                    ? new DataTable("dt_AccountStatement")
                    : kashfHisab.Dt_AccountStatement.Copy();

                // Takes the opening from the statement's OpenningStr row if one exists, else works
                // it back from the closing balance and the totals.
                decimal opening = GetOpeningBalanceFromRows(
                    rows,
                    kashfHisab.Raseed,
                    kashfHisab.TotalDebit,
                    kashfHisab.TotalCredit);

                return new AccountStatementResult
                {
                    Rows = rows,
                    OpeningBalance = opening,
                    TotalDebit = kashfHisab.TotalDebit,
                    TotalCredit = kashfHisab.TotalCredit,
                    ClosingBalance = kashfHisab.Raseed,
                    EffectiveDateFrom = effectiveFrom,
                    EffectiveDateTo = effectiveTo
                };
            }, cancellationToken);
        }
        /// <summary>
        /// Every statement built here is for the single account only, since IncludeChildren is
        /// false. The cost center comes straight from the request.
        /// </summary>
        private static Classes.KashfHisab BuildKashfHisab(
            AccountStatementRequest request,
            DateTime from,
            DateTime to,
            int fiscalYearId)
        {
            Classes.KashfHisab kashfHisab = new Classes.KashfHisab
            {
                AccountIDFilter = request.AccountId,
                IncludeChildren = false,
                DateFrom = from.Date
            };

            // Extends the end to the last tick of that day, so entries timed later on the end date
            // are included. Example: a 'to' value of a day at midnight becomes that day at
            // 23:59:59.9999999.
            kashfHisab.DateTo = to.Date.AddDays(1).AddTicks(-1);
            kashfHisab.CurrentCostCenterID = request.CostCenterId;
            kashfHisab.CurrentFiscalYearID = fiscalYearId;

            return kashfHisab;
        }
        /// <summary>
        /// Builds one statement per period and copies their rows into one table. Each period's own
        /// total and closing rows are dropped, and a single total row and closing row are added at
        /// the end. Debit and credit totals are summed across periods. The closing balance is the
        /// last period's Raseed, and the opening is the first period's opening row.
        /// </summary>
        private static AccountStatementResult BuildMergedStatementResult(
            AccountStatementRequest request,
            IReadOnlyList<StatementPeriod> periods,
            DateTime effectiveFrom,
            DateTime effectiveTo,
            CancellationToken cancellationToken)
        {
            DataTable mergedRows = null;
            decimal totalDebit = 0m;
            decimal totalCredit = 0m;
            decimal closingBalance = 0m;
            decimal mergedOpening = 0m;
            bool isFirstPeriod = true;

            foreach (StatementPeriod period in periods)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Classes.KashfHisab kashfHisab = BuildKashfHisab(
                    request,
                    period.From,
                    period.To,
                    period.FiscalYearId);

                kashfHisab.Build_AccountStatement();
                cancellationToken.ThrowIfCancellationRequested();

                DataTable periodRows = kashfHisab.Dt_AccountStatement
                    ?? new DataTable("dt_AccountStatement");

                if (mergedRows == null)
                {
                    // Clone copies only the schema, so the first period's table sets the columns
                    // for the merged table.
                    mergedRows = periodRows.Clone();
                    mergedRows.TableName = "dt_AccountStatement";
                }

                foreach (DataRow row in periodRows.Rows)
                {
                    string rowType = GetText(row, "SmallMall_Type");
                    bool isTotalString = string.Equals(
                        rowType,
                        Localization2.UiStrings.TotalField(),
                        StringComparison.OrdinalIgnoreCase);
                    bool isClosingString = string.Equals(
                        rowType,
                        "ClosingStr",
                        StringComparison.OrdinalIgnoreCase);

                    // Total and closing rows are compared case-insensitively against the localized
                    // total string and "ClosingStr". They are left out here and rebuilt once after
                    // the loop.
                    if (isTotalString || isClosingString)
                        continue;

                    // Imported before the opening check, so every period's opening row stays in
                    // the output. Only later periods' opening rows are relabelled below.
                    mergedRows.ImportRow(row);

                    if (!string.Equals(
                        rowType,
                        "OpenningStr",
                        StringComparison.OrdinalIgnoreCase))
                        continue;

                    decimal rowDebit = GetDecimal(row, "Like_debit");
                    decimal rowCredit = GetDecimal(row, "Like_Cridit");
                    decimal computedRunningBalance = rowDebit - rowCredit;

                    // The first period's opening becomes the merged opening and gets no marker,
                    // because there is no previous period to carry forward from.
                    if (isFirstPeriod)
                    {
                        mergedOpening = computedRunningBalance;
                        continue;
                    }

                    // The row just imported is this period's opening row. It is tagged "NoRun" and
                    // its TransDetail is replaced with a marker built from the period name and
                    // start date.
                    DataRow lastRow = mergedRows.Rows[mergedRows.Rows.Count - 1];

                    if (mergedRows.Columns.Contains("Att5"))
                        lastRow["Att5"] = "NoRun";

                    if (mergedRows.Columns.Contains("TransDetail"))
                    {
                        string fiscalYearMarker =
                            "\u0627\u0644\u0628\u062f\u0627\u064a\u0629 "
                            + period.Name
                            + " \u0628\u062a\u0627\u0631\u064a\u062e "
                            + period.From.ToString(
                                "dd/MM/yyyy",
                                CultureInfo.InvariantCulture);

                        // closingBalance still holds the previous period's Raseed here, because it
                        // is only updated after this row loop. Example: the previous period closed
                        // at 1000 and this one opens at 950, so -50 is appended. Differences
                        // smaller than 0.005 in size are not shown.
                        decimal carryForwardAdjustment =
                            computedRunningBalance - closingBalance;

                        if (Math.Abs(carryForwardAdjustment) >= 0.005m)
                        {
                            fiscalYearMarker += " \u0627\u0644\u0641\u0631\u0642: "
                                + MelroliaMoneyPrint.FormatBase(
                                    carryForwardAdjustment);
                        }

                        lastRow["TransDetail"] = fiscalYearMarker;
                    }
                }

                // Totals add up across periods, while the closing balance is replaced by the
                // latest one. Clearing isFirstPeriod after the first pass turns on marker handling
                // for every later opening row.
                totalDebit += kashfHisab.TotalDebit;
                totalCredit += kashfHisab.TotalCredit;
                closingBalance = kashfHisab.Raseed;
                isFirstPeriod = false;
            }

            // Makes sure a table is always returned, even with an empty period list.
            if (mergedRows == null)
                mergedRows = new DataTable("dt_AccountStatement");

            // The summary rows are only added when all six columns exist. Otherwise the merged
            // table ends with no total or closing row.
            if (mergedRows.Columns.Contains("SmallMall_Type")
                && mergedRows.Columns.Contains("Att5")
                && mergedRows.Columns.Contains("TransDetail")
                && mergedRows.Columns.Contains("Like_debit")
                && mergedRows.Columns.Contains("Like_Cridit")
                && mergedRows.Columns.Contains("Raseed"))
            {
                // The total row gets the same localized type string the loop filtered out, so it
                // replaces the per-period totals. Raseed is left as DBNull.
                DataRow blueRow = mergedRows.NewRow();
                blueRow["Att5"] = Localization2.UiStrings.ItemCodeHeader();
                blueRow["TransDetail"] = "\u0631\u0635\u064a\u062f \u0627\u0644\u062d\u0633\u0627\u0628";
                blueRow["Like_debit"] = totalDebit;
                blueRow["Like_Cridit"] = totalCredit;
                blueRow["Raseed"] = DBNull.Value;
                blueRow["SmallMall_Type"] = Localization2.UiStrings.TotalField();
                mergedRows.Rows.Add(blueRow);

                DataRow summaryRow = mergedRows.NewRow();
                summaryRow["Att5"] = "\u0645\u062c\u0645\u0648\u0639 \u0635\u0627\u0641\u064a \u0627\u0644\u0631\u0635\u064a\u062f";
                // A closing balance of exactly zero counts as a debit. Example: -200 gives
                // Like_debit 0, Like_Cridit 200 and Raseed -200, and 300 gives Like_debit 300 and
                // Like_Cridit 0.
                summaryRow["TransDetail"] = (closingBalance >= 0m
                    ? "\u0631\u0635\u064a\u062f \u0645\u062f\u064a\u0646 \u0643\u0645\u0627  Ù…Ù† \u0622\u062e\u0631 \u062a\u0627\u0631\u064a\u062e "
                    : "\u0631\u0635\u064a\u062f \u062f\u0627\u0626\u0646 \u0643\u0645\u0627 Ù…Ù† \u0622\u062e\u0631 \u062a\u0627\u0631\u064a\u062e ")
                    + effectiveTo.ToString(
                        "dd/MM/yyyy",
                        CultureInfo.InvariantCulture);
                summaryRow["Like_debit"] = closingBalance >= 0m
                    ? closingBalance
                    : 0m;
                summaryRow["Like_Cridit"] = closingBalance < 0m
                    ? -closingBalance
                    : 0m;
                summaryRow["Raseed"] = closingBalance;
                summaryRow["SmallMall_Type"] = "ClosingStr";
                mergedRows.Rows.Add(summaryRow);
            }

            // Records how many fiscal-year periods were merged, for consumers of the table.
            mergedRows.ExtendedProperties["FiscalYearBreakCount"] = periods.Count;

            return new AccountStatementResult
            {
                Rows = mergedRows,
                OpeningBalance = mergedOpening,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                ClosingBalance = closingBalance,
                EffectiveDateFrom = effectiveFrom,
                EffectiveDateTo = effectiveTo
            };
        }
        /// <summary>
        /// Reads the fiscal years overlapping the range, ordered by start date and then ID, and
        /// clips each one to the range. Example: a range covering the last month of one fiscal year
        /// and the first month of the next gives two periods, each limited to the part inside the
        /// range.
        /// </summary>
        private static IReadOnlyList<StatementPeriod> BuildStatementPeriods(
            DateTime from,
            DateTime to)
        {
            List<StatementPeriod> periods = new List<StatementPeriod>();

            try
            {
                DataTable fiscalYears = new DataTable();
                DatabaseAccess database = new DatabaseAccess();

                database.GetData(
                    "SELECT ID, Naame, YearStrDt, YearEndDt FROM tblFiscalYear "
                    + "WHERE YearStrDt IS NOT NULL AND YearEndDt IS NOT NULL "
                    + "AND YearEndDt >= ?p1 AND YearStrDt <= ?p2 "
                    + "ORDER BY YearStrDt, ID",
                    new[]
                    {
                        new MySql.Data.MySqlClient.MySqlParameter(
                            "?p1",
                            from.Date),
                        new MySql.Data.MySqlClient.MySqlParameter(
                            "?p2",
                            to.Date)
                    },
                    fiscalYears);

                DateTime? lastPeriodEnd = null;

                foreach (DataRow row in fiscalYears.Rows)
                {
                    // Repeats the query's null filter, so a row without both dates is skipped
                    // instead of failing in the conversion.
                    if (row["YearStrDt"] == DBNull.Value
                        || row["YearEndDt"] == DBNull.Value)
                        continue;

                    DateTime fiscalStart = Convert.ToDateTime(
                        row["YearStrDt"],
                        CultureInfo.InvariantCulture).Date;

                    DateTime fiscalEnd = Convert.ToDateTime(
                        row["YearEndDt"],
                        CultureInfo.InvariantCulture).Date;

                    DateTime periodStart = fiscalStart > from.Date
                        ? fiscalStart
                        : from.Date;

                    DateTime periodEnd = fiscalEnd < to.Date
                        ? fiscalEnd
                        : to.Date;

                    // If a fiscal year overlaps the previous period, its start moves to the day
                    // after that period ends. Whatever is left, if anything, is used, so periods
                    // never overlap and stay in order.
                    if (lastPeriodEnd.HasValue && periodStart <= lastPeriodEnd.Value)
                        periodStart = lastPeriodEnd.Value.AddDays(1);

                    // Skips a year that is fully covered by earlier periods or that falls outside
                    // the range after clipping.
                    if (periodEnd < periodStart)
                        continue;

                    periods.Add(new StatementPeriod
                    {
                        FiscalYearId = GetInt(row, "ID"),
                        Name = GetText(row, "Naame"),
                        From = periodStart,
                        To = periodEnd
                    });

                    lastPeriodEnd = periodEnd;
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in the query or in a row conversion, is logged and not
                // rethrown.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "حدث خطأ أثناء تجهيز فترات السنوات المالية في كشف الحساب.",
                    null,
                    "كشف حساب",
                    "AccountStatementApplicationService.BuildStatementPeriods",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                // Discards periods added before the failure, so BuildAsync falls back to the
                // single-statement path and a fresh fiscal year lookup.
                periods.Clear();
            }

            return periods;
        }
        /// <summary>
        /// Returns the highest ID among fiscal years whose start and end dates contain the date. It
        /// returns 0 when none match or the query fails.
        /// </summary>
        private static int GetFiscalYearId(DateTime businessDate)
        {
            try
            {
                DatabaseAccess database = new DatabaseAccess();
                object value = database.ExecuteScalar(
                    "SELECT ID FROM tblFiscalYear WHERE ?p1 BETWEEN YearStrDt AND YearEndDt ORDER BY ID DESC LIMIT 1",
                    new[]
                    {
                        new MySql.Data.MySqlClient.MySqlParameter("?p1", businessDate.Date)
                    });

                // No row (null) and a NULL value both map to 0.
                return value == null || value == DBNull.Value
                    ? 0
                    : Convert.ToInt32(value);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Reporting,
                    "حدث خطأ أثناء قراءة السنة المالية الحالية في كشف الحساب.",
                    null,
                    "كشف حساب",
                    "AccountStatementApplicationService.GetFiscalYearId",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);

                return 0;
            }
        }
        /// <summary>
        /// A null table gives an empty list. Rows whose ID is missing, DBNull or not positive are
        /// dropped.
        /// </summary>
        private static IReadOnlyList<AccountStatementAccountDto> MapAccounts(DataTable table)
        {
            if (table == null)
                return new List<AccountStatementAccountDto>();

            return table.AsEnumerable()
                .Select(row => new AccountStatementAccountDto
                {
                    Id = GetInt(row, Account.I.ID),
                    Code = GetText(row, Account.I.Code),
                    Name = GetText(row, Account.I.Name),
                    Phone = GetText(row, Account.I.Phone)
                })
                .Where(item => item.Id > 0)
                .ToList();
        }
        /// <summary>
        /// The list always starts with an Id 0 entry with an empty code, even for a null table.
        /// Real cost centers are kept only with positive IDs, so this entry's 0 cannot clash with
        /// them.
        /// </summary>
        private static IReadOnlyList<AccountStatementLookupDto> MapCostCenters(DataTable table)
        {
            List<AccountStatementLookupDto> items = new List<AccountStatementLookupDto>
            {
                new AccountStatementLookupDto
                {
                    Id = 0,
                    Code = string.Empty,
                    Name = "كل مراكز التكلفة"
                }
            };

            if (table == null)
                return items;

            items.AddRange(table.AsEnumerable()
                .Select(row => new AccountStatementLookupDto
                {
                    Id = GetInt(row, CostCenter.I.ID),
                    Code = GetText(row, CostCenter.I.Code),
                    Name = GetText(row, CostCenter.I.Name)
                })
                .Where(item => item.Id > 0));

            return items;
        }
        /// <summary>
        /// Uses the first OpenningStr row, matched case-insensitively, if there is one. Otherwise
        /// the opening is worked back from the closing balance and the totals: for example, closing
        /// 500, debit 300 and credit 100 give 500 - 300 + 100 = 300.
        /// </summary>
        private static decimal GetOpeningBalanceFromRows(
            DataTable table,
            decimal fallbackClosing,
            decimal fallbackDebit,
            decimal fallbackCredit)
        {
            if (table != null && table.Columns.Contains("SmallMall_Type"))
            {
                DataRow row = table.AsEnumerable()
                    .FirstOrDefault(item => string.Equals(
                        Convert.ToString(
                            item["SmallMall_Type"],
                            CultureInfo.InvariantCulture),
                        "OpenningStr",
                        StringComparison.OrdinalIgnoreCase));

                if (row != null)
                {
                    decimal debit = GetDecimal(row, "Like_debit");
                    decimal credit = GetDecimal(row, "Like_Cridit");
                    return debit - credit;
                }
            }

            return fallbackClosing - fallbackDebit + fallbackCredit;
        }
        /// <summary>
        /// A missing column or DBNull gives an empty string. Text uses the current culture, unlike
        /// the number helpers below.
        /// </summary>
        private static string GetText(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return string.Empty;

            return Convert.ToString(row[column], CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// A missing column or DBNull gives 0. A value that cannot be converted throws.
        /// </summary>
        private static int GetInt(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;

            return Convert.ToInt32(row[column], CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A missing column or DBNull gives 0, so a row without debit or credit cells adds nothing
        /// to the balance sums.
        /// </summary>
        private static decimal GetDecimal(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;

            return Convert.ToDecimal(row[column], CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// From and To are date-only and inclusive, clipped to the effective range, and given to
        /// BuildKashfHisab as one statement's bounds.
        /// </summary>
        private sealed class StatementPeriod
        {
            public string Name = string.Empty;
            public DateTime From;
            public DateTime To;
            public int FiscalYearId;
        }
    }
}
