/*
 * Gathers the ledger and trial-balance figures that a financial statement is checked against, and
 * decides whether a statement may be issued as official. FinancialLedgerFacts.Load runs one
 * grouped query over the registry. It splits each account's postings into opening, goods-opening,
 * closing, period and previous-balance debit and credit columns. When asked, it also collects
 * codes whose opening entries straddle the cutoff and a total for head type 7. Its properties
 * re-sum those rows by account-code prefix, and ManualBalanceFacts exposes similar totals from the
 * trialbalance table. FinancialStatementOfficialGate turns reasons stored on a statement DataTable
 * and its reconciliation report into a short bulleted text, and can stamp a report with a
 * not-approved watermark.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using App;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using BalanceSheetMap = RalveDor.AppReports.Common.UasStatementMap.BalanceSheet;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Per-account ledger totals for one fiscal year, cutoff and optional cost center, filled only
    /// by Load; the computed properties re-scan Accounts on every read.
    /// </summary>
    public sealed class FinancialLedgerFacts
    {
        public const int ClosingRegHeadType = DaqiqRegHeadKinds.Closing;

        public int FiscalYearId;
        /// <summary>
        /// Holds the date part only; the queries compare against the following midnight instead.
        /// </summary>
        public DateTime AsOf;
        public int CostCenterId;

        public readonly List<LedgerAccountFacts> Accounts = new List<LedgerAccountFacts>();
        /// <summary>
        /// Filled only when Load runs with withJournal and the surplus accounts carry an opening
        /// balance.
        /// </summary>
        public readonly List<string> MispostedOpeningCodes = new List<string>();

        /// <summary>
        /// Stays null when Load skips the journal step, and becomes 0 when that step finds no rows,
        /// so null means not loaded rather than zero.
        /// </summary>
        public decimal? JournalDebit;

        /// <summary>
        /// Sign is flipped so a credit balance on the surplus accounts reads as a positive result,
        /// e.g. opening debit 0 and credit 500 gives 500.
        /// </summary>
        public decimal OpeningResultNet =>
            -Sum(match: code => code.StartsWith(BalanceSheetMap.AccumulatedSurplusPrefix, StringComparison.Ordinal)
                             || code.StartsWith(BalanceSheetMap.CurrentPeriodSurplusPrefix, StringComparison.Ordinal),
                 value: f => f.OpeningDebit - f.OpeningCredit);

        /// <summary>
        /// Adds absolute values, so balances of +200 and -200 on two surplus accounts give 400 here
        /// while OpeningResultNet gives 0.
        /// </summary>
        public decimal OpeningResultMagnitude =>
            Sum(match: code => code.StartsWith(BalanceSheetMap.AccumulatedSurplusPrefix, StringComparison.Ordinal)
                             || code.StartsWith(BalanceSheetMap.CurrentPeriodSurplusPrefix, StringComparison.Ordinal),
                value: f => Math.Abs(f.OpeningDebit - f.OpeningCredit));

        /// <summary>
        /// The 0.005 tolerance ignores sub-cent rounding left on any account.
        /// </summary>
        public bool HasClosingEntry =>
            Accounts.Any(f => Math.Abs(f.ClosingNet) > 0.005m);

        /// <summary>
        /// A null match includes every account; value is called only for accounts that pass.
        /// </summary>
        public decimal Sum(Func<string, bool> match, Func<LedgerAccountFacts, decimal> value)
        {
            decimal total = 0m;
            foreach(LedgerAccountFacts item in Accounts)
            {
                if(match == null || match(item.Code))
                    total += value(item);
            }
            return total;
        }

        /// <summary>
        /// Only accounts with a positive NetAll count, so cash accounts of +100 and -30 give 100,
        /// not 70.
        /// </summary>
        public decimal PrintedCash(IEnumerable<string> cashPrefixes)
        {
            string[] prefixes = (cashPrefixes ?? Enumerable.Empty<string>()).ToArray();
            decimal total = 0m;
            foreach(LedgerAccountFacts item in Accounts)
            {
                if(StartsWithAny(item.Code, prefixes) && item.NetAll > 0m)
                    total += item.NetAll;
            }
            return total;
        }

        /// <summary>
        /// Ordinal, case-sensitive prefix match; blank prefixes are skipped and a blank code never
        /// matches.
        /// </summary>
        public static bool StartsWithAny(string code, IEnumerable<string> prefixes)
        {
            if(string.IsNullOrWhiteSpace(code) || prefixes == null)
                return false;
            foreach(string prefix in prefixes)
            {
                if(!string.IsNullOrWhiteSpace(prefix) && code.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public decimal NetAssets =>
            Sum(StatementClassifier.IsNetAssetAccount, f => f.NetAll);

        /// <summary>
        /// Same surplus accounts and sign as OpeningResultNet, but over each account's balance
        /// without closing entries.
        /// </summary>
        public decimal ResultBeforeClosing =>
            -Sum(match: code => code.StartsWith(BalanceSheetMap.AccumulatedSurplusPrefix, StringComparison.Ordinal)
                             || code.StartsWith(BalanceSheetMap.CurrentPeriodSurplusPrefix, StringComparison.Ordinal),
                 value: f => f.NetExcludingClosing);

        /// <summary>
        /// Not negated, unlike ResultBeforeClosing, so the two properties carry opposite sign
        /// conventions.
        /// </summary>
        public decimal ClosingEntryProfit =>
            Sum(match: code => code.StartsWith(BalanceSheetMap.AccumulatedSurplusPrefix, StringComparison.Ordinal)
                             || code.StartsWith(BalanceSheetMap.CurrentPeriodSurplusPrefix, StringComparison.Ordinal),
                value: f => f.ClosingNet);

        public decimal OciInResultAccounts =>
            -Sum(RalveDor.AppReports.Common.UasStatementMap.IncomeStatement.IsOciInResultAccount, f => f.NetExcludingClosing);

        /// <summary>
        /// Throws on a null db, while a non-positive fiscal year id returns facts with no accounts,
        /// no misposted codes and a null JournalDebit.
        /// </summary>
        public static FinancialLedgerFacts Load(DatabaseAccess db, int fiscalYearId, DateTime asOf, int costCenterId, bool withJournal)
        {
            if(db == null)
                throw new ArgumentNullException(nameof(db));

            FinancialLedgerFacts facts = new FinancialLedgerFacts
            {
                FiscalYearId = fiscalYearId,
                AsOf = asOf.Date,
                CostCenterId = costCenterId
            };
            if(fiscalYearId <= 0)
                return facts;

            // Type lists are built from integer constants in invariant culture, so the IN lists
            // are plain digits joined by commas.
            string manualOpeningTypes = string.Join(",", RalveDor.Classes.DaqiqRegHeadKinds.OpeningKinds.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            string openingHead = "RegHeadType IN (" + manualOpeningTypes + ")";

            // The stock and batch kinds feed the GoodsOpening columns, while OpeningGoods feeds
            // the ItemOpening columns.
            string batchKinds = RalveDor.Classes.DaqiqRegHeadKinds.OpeningItemStock.ToString(CultureInfo.InvariantCulture) + "," + RalveDor.Classes.DaqiqRegHeadKinds.OpeningItemBatch.ToString(CultureInfo.InvariantCulture);
            string batchHead = "RegHeadType IN (" + batchKinds + ")";
            string itemOpeningHead = "RegHeadType = " + RalveDor.Classes.DaqiqRegHeadKinds.OpeningGoods.ToString(CultureInfo.InvariantCulture);
            // The template is written with a bare RegNum and rewritten to E.RegNum so it targets
            // the entry alias in the main query.
            string headCond = "RegNum IN (SELECT DISTINCT RegID FROM registry WHERE RegType = 1 AND RegDate < @AsOf AND FromBoxID IN (SELECT BoxID FROM boxes WHERE ACC_StatementPrint IN (4, 5, 6)))".Replace("RegNum", "E.RegNum");
            string entryCond = "RegNum IN (SELECT DISTINCT RegID FROM registry WHERE RegType = 2 AND RegDate < @AsOf AND ToBoxID IN (SELECT BoxID FROM boxes WHERE ACC_StatementPrint IN (4, 5, 6)))".Replace("RegNum", "E.RegNum");
            // Exclusive or: an entry counts as period activity when its number matches the type-1
            // test or the type-2 test, but not both.
            string periodCond = " (" + headCond + " OR " + entryCond + ") AND NOT (" + headCond + " AND " + entryCond + ")";

            List<MySql.Data.MySqlClient.MySqlParameter> parameters = new List<MySql.Data.MySqlClient.MySqlParameter>
            {
                new MySql.Data.MySqlClient.MySqlParameter("@FiscalYearId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fiscalYearId },
                new MySql.Data.MySqlClient.MySqlParameter("@AsOf", MySql.Data.MySqlClient.MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                new MySql.Data.MySqlClient.MySqlParameter("@ClosingRegHeadType", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = ClosingRegHeadType }
            };
            string costCond = string.Empty;
            // The cost-center filter and its parameter are added together and only for a positive
            // id; zero or less means all cost centers.
            if(costCenterId > 0)
            {
                costCond = " AND " + CostCenterHierarchyService.Condition("E.RegCostCenterID", costCenterId, "@CostCenterId");
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@CostCenterId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = costCenterId });
            }

            // One row per account code; COALESCE turns a SUM over no matching entries into 0.
            // Previous balance takes opening-kind entries by head date and every other entry by
            // its own entry date.
            string sql =
                "SELECT A.AccountCode,"
                + " COALESCE(SUM(CASE WHEN E." + openingHead + " AND E.RegHeadDate < @AsOf THEN E.RegDebit ELSE 0 END), 0) AS OpeningDebit,"
                + " COALESCE(SUM(CASE WHEN E." + openingHead + " AND E.RegHeadDate < @AsOf THEN E.RegCredit ELSE 0 END), 0) AS OpeningCredit,"
                + " COALESCE(SUM(CASE WHEN E." + batchHead + " AND E.RegHeadDate < @AsOf THEN E.RegDebit ELSE 0 END), 0) AS GoodsOpeningDebit,"
                + " COALESCE(SUM(CASE WHEN E." + batchHead + " AND E.RegHeadDate < @AsOf THEN E.RegCredit ELSE 0 END), 0) AS GoodsOpeningCredit,"
                + " COALESCE(SUM(CASE WHEN E." + itemOpeningHead + " AND E.RegHeadDate < @AsOf THEN E.RegDebit ELSE 0 END), 0) AS ItemOpeningDebit,"
                + " COALESCE(SUM(CASE WHEN E." + itemOpeningHead + " AND E.RegHeadDate < @AsOf THEN E.RegCredit ELSE 0 END), 0) AS ItemOpeningCredit,"
                + " COALESCE(SUM(CASE WHEN E.RegHeadType = @ClosingRegHeadType AND E.RegHeadDate < @AsOf THEN E.RegDebit ELSE 0 END), 0) AS ClosingDebit,"
                + " COALESCE(SUM(CASE WHEN E.RegHeadType = @ClosingRegHeadType AND E.RegHeadDate < @AsOf THEN E.RegCredit ELSE 0 END), 0) AS ClosingCredit,"
                + " COALESCE(SUM(CASE WHEN" + periodCond + " THEN E.RegDebit ELSE 0 END), 0) AS PeriodDebit,"
                + " COALESCE(SUM(CASE WHEN" + periodCond + " THEN E.RegCredit ELSE 0 END), 0) AS PeriodCredit,"
                + " COALESCE(SUM(CASE WHEN (E." + openingHead + " AND E.RegHeadDate < @AsOf) OR (NOT E." + openingHead + " AND E.RegDate < @AsOf) THEN E.RegDebit ELSE 0 END), 0) AS PreviousBalanceDebit,"
                + " COALESCE(SUM(CASE WHEN (E." + openingHead + " AND E.RegHeadDate < @AsOf) OR (NOT E." + openingHead + " AND E.RegDate < @AsOf) THEN E.RegCredit ELSE 0 END), 0) AS PreviousBalanceCredit"
                + " FROM accounts A"
                + " LEFT JOIN boxes B ON B.ACC_ID = A.AccountID AND B.ACC_StatementPrint IN (4, 5, 6) AND B.ACC_LevelAcc <= 0"
                + " LEFT JOIN registry HEAD ON HEAD.RegID = B.ACC_ID"
                + " LEFT JOIN registry E ON E.RegNum = HEAD.RegNum AND E.RegType = 1"
                + " WHERE A.FinYearID = @FiscalYearId"
                + costCond
                + RalveDor.Classes.PostedEntriesSqlFilter.Clause("E.RegHeadType")
                + " GROUP BY A.AccountCode"
                + " ORDER BY A.AccountCode";

            DataTable dt = new DataTable();
            db.GetData(sql, parameters.ToArray(), dt);
            // Missing or null decimals fall back to 0, so every LedgerAccountFacts field is
            // populated.
            foreach(DataRow row in dt.Rows)
            {
                facts.Accounts.Add(new LedgerAccountFacts
                {
                    Code = DataValueReader.GetRowString(row, "AccountCode"),
                    OpeningDebit = DataValueReader.GetRowDecimal(row, "OpeningDebit") ?? 0m,
                    OpeningCredit = DataValueReader.GetRowDecimal(row, "OpeningCredit") ?? 0m,
                    ClosingDebit = DataValueReader.GetRowDecimal(row, "ClosingDebit") ?? 0m,
                    ClosingCredit = DataValueReader.GetRowDecimal(row, "ClosingCredit") ?? 0m,
                    PeriodDebit = DataValueReader.GetRowDecimal(row, "PeriodDebit") ?? 0m,
                    PeriodCredit = DataValueReader.GetRowDecimal(row, "PeriodCredit") ?? 0m,
                    ItemOpeningDebit = DataValueReader.GetRowDecimal(row, "ItemOpeningDebit") ?? 0m,
                    ItemOpeningCredit = DataValueReader.GetRowDecimal(row, "ItemOpeningCredit") ?? 0m,
                    GoodsOpeningDebit = DataValueReader.GetRowDecimal(row, "GoodsOpeningDebit") ?? 0m,
                    GoodsOpeningCredit = DataValueReader.GetRowDecimal(row, "GoodsOpeningCredit") ?? 0m,
                    PreviousBalanceDebit = DataValueReader.GetRowDecimal(row, "PreviousBalanceDebit") ?? 0m,
                    PreviousBalanceCredit = DataValueReader.GetRowDecimal(row, "PreviousBalanceCredit") ?? 0m
                });
            }

            // Without the journal step, MispostedOpeningCodes stays empty and JournalDebit stays
            // null.
            if(!withJournal)
                return facts;

            // Magnitude is used instead of the net, so surplus balances that cancel across
            // accounts still trigger the misposting search.
            if(facts.OpeningResultMagnitude > 0.005m)
            {
                List<MySql.Data.MySqlClient.MySqlParameter> mispostParams = new List<MySql.Data.MySqlClient.MySqlParameter>
                {
                    new MySql.Data.MySqlClient.MySqlParameter("@FiscalYearId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fiscalYearId },
                    new MySql.Data.MySqlClient.MySqlParameter("@AsOf", MySql.Data.MySqlClient.MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) }
                };
                string mispostCostCond = string.Empty;
                if(costCenterId > 0)
                {
                    mispostCostCond = " AND " + CostCenterHierarchyService.Condition("RegCostCenterID", costCenterId, "@CostCenterId");
                    mispostParams.Add(new MySql.Data.MySqlClient.MySqlParameter("@CostCenterId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = costCenterId });
                }
                DataTable mispostings = new DataTable();
                // Finds opening-kind entries dated before the cutoff whose head is dated on or
                // after it. GROUP BY lists each code once, and the filter column is unqualified
                // because this query has no alias.
                db.GetData("SELECT RegAccountCode FROM registry WHERE FinYearID = @FiscalYearId AND RegDate < @AsOf"
                           + mispostCostCond
                           + RalveDor.Classes.PostedEntriesSqlFilter.Clause("RegHeadType")
                           + " AND " + RalveDor.Classes.DaqiqRegHeadKinds.OpeningClause("RegHeadType", "RegHeadID")
                           + " AND RegHeadDate >= @AsOf"
                           + " GROUP BY RegAccountCode", mispostParams.ToArray(), mispostings);
                foreach(DataRow posting in mispostings.Rows)
                {
                    string code = DataValueReader.GetRowString(posting, "RegAccountCode");
                    // Blank codes are dropped, so the list holds only non-empty codes.
                    if(!string.IsNullOrWhiteSpace(code))
                        facts.MispostedOpeningCodes.Add(code);
                }
            }

            // Each query gets its own parameter list because its SQL binds its own set of names.
            List<MySql.Data.MySqlClient.MySqlParameter> adjParams = new List<MySql.Data.MySqlClient.MySqlParameter>
            {
                new MySql.Data.MySqlClient.MySqlParameter("@FiscalYearId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fiscalYearId },
                new MySql.Data.MySqlClient.MySqlParameter("@AsOf", MySql.Data.MySqlClient.MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) }
            };
            string adjCostCond = string.Empty;
            if(costCenterId > 0)
            {
                adjCostCond = " AND " + CostCenterHierarchyService.Condition("RegCostCenterID", costCenterId, "@CostCenterId");
                adjParams.Add(new MySql.Data.MySqlClient.MySqlParameter("@CostCenterId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = costCenterId });
            }
            // Sums credit minus debit, so the stored figure is positive when credits exceed
            // debits.
            object result = db.ExecuteScalar("SELECT SUM(RegCredit - RegDebit) FROM registry WHERE FinYearID = @FiscalYearId AND RegHeadType = 7 AND RegHeadDate < @AsOf" + adjCostCond + RalveDor.Classes.PostedEntriesSqlFilter.Clause("RegHeadType"), adjParams.ToArray());
            // SUM over no rows returns NULL, which is stored as 0 rather than left null.
            facts.JournalDebit = result == null || result == DBNull.Value
                ? 0m
                : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
            return facts;
        }
    }

    /// <summary>
    /// Per-account balances read from the trialbalance table, offering the same NetAssets, result
    /// and cash totals as FinancialLedgerFacts.
    /// </summary>
    public sealed class ManualBalanceFacts
    {
        /// <summary>
        /// Code and summed TBDebit pairs; GROUP BY in Load keeps one pair per code.
        /// </summary>
        public readonly List<KeyValuePair<string, decimal>> Accounts = new List<KeyValuePair<string, decimal>>();

        public decimal Sum(Func<string, bool> match)
        {
            return Accounts.Where(f => match == null || match(f.Key)).Sum(f => f.Value);
        }

        public decimal NetAssets => Sum(StatementClassifier.IsNetAssetAccount);

        /// <summary>
        /// Negated like FinancialLedgerFacts.OpeningResultNet, so credit balances on the surplus
        /// accounts read as positive.
        /// </summary>
        public decimal Result => -Sum(code => code.StartsWith(BalanceSheetMap.AccumulatedSurplusPrefix, StringComparison.Ordinal)
                                              || code.StartsWith(BalanceSheetMap.CurrentPeriodSurplusPrefix, StringComparison.Ordinal));

        /// <summary>
        /// Only positive balances count; prefixes are matched through
        /// FinancialLedgerFacts.StartsWithAny.
        /// </summary>
        public decimal PrintedCash(IEnumerable<string> cashPrefixes)
        {
            string[] prefixes = (cashPrefixes ?? Enumerable.Empty<string>()).ToArray();
            return Accounts.Where(f => FinancialLedgerFacts.StartsWithAny(f.Key, prefixes) && f.Value > 0m).Sum(f => f.Value);
        }

        /// <summary>
        /// Unlike the ledger loader, a null db returns empty facts instead of throwing.
        /// </summary>
        public static ManualBalanceFacts Load(DatabaseAccess db, int fiscalYearId, DateTime? snapshotDate, int costCenterId)
        {
            ManualBalanceFacts facts = new ManualBalanceFacts();
            if(db == null || fiscalYearId <= 0)
                return facts;

            List<MySql.Data.MySqlClient.MySqlParameter> parameters = new List<MySql.Data.MySqlClient.MySqlParameter>
            {
                new MySql.Data.MySqlClient.MySqlParameter("@FiscalYearId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = fiscalYearId }
            };
            string dateCond = string.Empty;
            // This cutoff is inclusive on the date itself, whereas the ledger query uses "before
            // the next day"; with no snapshot date, every row for the year is summed.
            if(snapshotDate.HasValue)
            {
                dateCond += " AND T.TBDate <= @AsOf";
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@AsOf", MySql.Data.MySqlClient.MySqlDbType.Date) { Value = snapshotDate.Value.Date });
            }
            string costCond = string.Empty;
            if(costCenterId > 0)
            {
                costCond = " AND " + CostCenterHierarchyService.Condition("T.TBCostCenterId", costCenterId, "@CostCenterId");
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@CostCenterId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = costCenterId });
            }

            DataTable dt = new DataTable();
            db.GetData("SELECT T.TBAccountCode AS AccountCode, SUM(T.TBDebit) AS DebitBalance FROM trialbalance T WHERE T.FinYearID = @FiscalYearId" + dateCond + costCond + " GROUP BY T.TBAccountCode ORDER BY T.TBAccountCode", parameters.ToArray(), dt);
            foreach(DataRow row in dt.Rows)
                facts.Accounts.Add(new KeyValuePair<string, decimal>(DataValueReader.GetRowString(row, "AccountCode"), DataValueReader.GetRowDecimal(row, "DebitBalance") ?? 0m));
            return facts;
        }
    }

    /// <summary>
    /// Decides whether a generated statement may print as official and builds the text shown when
    /// it may not.
    /// </summary>
    public static class FinancialStatementOfficialGate
    {
        public const string NotApprovedMark = "غير معتمدة";
        private const int MaxReasonLines = 4;

        /// <summary>
        /// Returns null when the table is null or the authorisation property is not the required
        /// value. Otherwise it always returns text, falling back to the generic banner when no
        /// reason survives.
        /// </summary>
        public static string BlockReason(DataTable table)
        {
            if(table == null)
                return null;
            if(!string.Equals(GetExtended(table, BalanceSheetPackageAuthorisation.Ext), BalanceSheetPackageAuthorisation.Required, StringComparison.OrdinalIgnoreCase))
                return null;

            List<string> reasons = new List<string>();
            ReconciliationReport report = ReconciliationReport.From(table);
            // Only non-skipped checks of Danger severity are listed, and only when the report
            // itself blocks official output.
            if(report != null && report.BlocksOfficial)
                reasons.AddRange(report.Checks.Where(f => !f.IsSkipped && f.Severity == FinancialStatementValidationSeverity.Danger).Select(f => f.ToMessage()));

            // Messages and codes are paired by position. An empty property yields no messages, and
            // a message beyond the last code gets an empty code and is kept.
            string[] messages = GetExtended(table, FiscalYearStatementPackage.IncompleteReasonsExt).Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] codes = GetExtended(table, FiscalYearStatementPackage.IncompleteReasonCodesExt).Split(',');
            for(int i = 0; i < messages.Length; i++)
            {
                string code = i < codes.Length ? codes[i].Trim() : string.Empty;
                // Reasons tagged with either repair marker are left out of the block text.
                if(code.EndsWith(FiscalYearStatementPackage.BalanceSheetRepairMarker, StringComparison.OrdinalIgnoreCase)
                   || code.EndsWith(FiscalYearStatementPackage.BalanceSheetRepairResetMarker, StringComparison.OrdinalIgnoreCase))
                    continue;

                string message = messages[i].Trim();
                // Exact duplicates are dropped here; Compose then trims and removes duplicates
                // again across the whole list.
                if(message.Length > 0 && !reasons.Contains(message))
                    reasons.Add(message);
            }

            return Compose(reasons);
        }

        /// <summary>
        /// Returns null when the service reports no incomplete reasons; otherwise the reasons are
        /// passed to Compose.
        /// </summary>
        public static string PackageAuthorisationBlockReason(FiscalYearStatementRecord record, DateTime fiscalYearEnd, bool fiscalYearClosed = true)
        {
            IList<string> reasons = FiscalYearStatementService.IncompleteReasons(record, fiscalYearEnd, fiscalYearClosed);
            return reasons.Count == 0 ? null : Compose(reasons);
        }

        /// <summary>
        /// Blank entries are removed, the rest trimmed and de-duplicated by ordinal comparison,
        /// keeping first-seen order.
        /// </summary>
        public static string Compose(IEnumerable<string> messages)
        {
            List<string> distinct = (messages ?? Enumerable.Empty<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // With nothing left, the generic not-approved banner text is returned instead of an
            // empty string.
            if(distinct.Count == 0)
                return Localization.Text(CoreText.WorkspaceStatementReportNotApprovedBanner);

            // At most four bullet lines are shown; for six reasons, four bullets are followed by a
            // line that formats the remaining count of 2.
            List<string> shown = distinct.Take(MaxReasonLines).Select(f => "• " + f).ToList();
            if(distinct.Count > MaxReasonLines)
                shown.Add(Localization.Text(CoreText.PortalMoreReasonsFormat, distinct.Count - MaxReasonLines));
            return string.Join(Environment.NewLine, shown);
        }

        /// <summary>
        /// Sets only the watermark; a null report is ignored.
        /// </summary>
        public static void MarkNotApproved(DevExpress.XtraReports.UI.XtraReport report)
        {
            if(report == null)
                return;

            report.Watermark.Text = NotApprovedMark;
            report.Watermark.TextDirection = DevExpress.XtraPrinting.Drawing.DirectionMode.ForwardDiagonal;
            report.Watermark.Font = new DevExpress.Drawing.DXFont("Arial", 54, DevExpress.Drawing.DXFontStyle.Bold);
            report.Watermark.ForeColor = System.Drawing.Color.FromArgb(192, 57, 43);
            report.Watermark.TextTransparency = 190;
            // Draws the watermark in front of the report content instead of behind it.
            report.Watermark.ShowBehind = false;
        }

        /// <summary>
        /// A missing or null property comes back as an empty string, so callers can split and
        /// compare without null checks.
        /// </summary>
        private static string GetExtended(DataTable table, string name)
        {
            return table != null && table.ExtendedProperties.ContainsKey(name) ? Convert.ToString(table.ExtendedProperties[name]) ?? string.Empty : string.Empty;
        }
    }
}
