/*
 * Builds the related-party disclosure schedule as a matrix DataTable with a current period column
 * and an optional previous period column. LoadAccounts supplies the ledger accounts tagged with a
 * recognised related-party kind. LoadBalances or LoadManualBalances supply per-account balances as
 * at each date, and LoadFlows supplies per-kind transaction totals from the fiscal year start to
 * the as-of date. BuildStatementTable calls all of these against the shared database object and
 * lays out the balance, flow and key-compensation sections under one sort order. It then attaches
 * the as-of labels, the classified total and a reconciliation message to the table's extended
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Keeps only rows whose kind RelatedPartyKinds.Normalize turns into a non-null value, so
        /// every returned account has a recognised kind. A null code, name or account type becomes
        /// an empty string, so later string handling never meets null.
        /// </summary>
        private List<LedgerAccount> LoadAccounts()
        {
            DataTable dataTable = database.GetData(UasStatementMap.Queries.RelatedPartyAccounts);
            List<LedgerAccount> accounts = new List<LedgerAccount>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                string kind = RelatedPartyKinds.Normalize(Convert.ToString(dataRow[UasStatementMap.Queries.RelatedPartyKind], InvCulture));
                if (kind != null)
                {
                    accounts.Add(new LedgerAccount
                    {
                        Id = Convert.ToInt32(dataRow[UasStatementMap.Queries.EndAccId], InvCulture),
                        Code = (Convert.ToString(dataRow[UasStatementMap.Queries.EndAccCode], InvCulture) ?? string.Empty),
                        Name = (Convert.ToString(dataRow[UasStatementMap.Queries.EndAccName], InvCulture) ?? string.Empty),
                        AccountType = (Convert.ToString(dataRow[UasStatementMap.Queries.AccountTypesParentName], InvCulture) ?? string.Empty),
                        Kind = kind
                    });
                }
            }
            return accounts;
        }

        private Dictionary<int, decimal> LoadBalances(int fyId, DateTime asOn, int costCenterId)
        {
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UasStatementMap.Queries.FyId, MySqlDbType.Int32) { Value = fyId },
                new MySqlParameter(UasStatementMap.Queries.AsOnPlusOne, MySqlDbType.DateTime) { Value = asOn.Date.AddDays(1.0) }
            };
            string costCenterFilter = BuildCostCenterFilter(costCenterId, parameters, UasStatementMap.Strings.DailyAlias);
            DataTable dataTable = new DataTable();
            // Only posted entries under the daily alias are summed, and GROUP BY yields one row
            // per account, so each dictionary key is written once.
            database.GetData("\r\n                SELECT v.end_acc_id,\r\n                       COALESCE(SUM(v.debit_amount),0) - COALESCE(SUM(v.credit_amount),0) AS bal\r\n                FROM report.vw_transaction_general v\r\n                WHERE v.fy_id = @fy AND v.posted_date < @d" + costCenterFilter + PostedEntriesSqlFilter.Clause(UasStatementMap.Strings.DailyAlias) + "\r\n                GROUP BY v.end_acc_id;", parameters.ToArray(), dataTable);
            Dictionary<int, decimal> dictionary = new Dictionary<int, decimal>();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                dictionary[Convert.ToInt32(dataRow[UasStatementMap.Queries.EndAccId], InvCulture)] = ToDecimalOrZero(dataRow[UasStatementMap.Queries.Bal]);
            }
            return dictionary;
        }

        /// <summary>
        /// Reads stored running balances instead of summing postings. BuildStatementTable uses it
        /// for a previous period held as manual figures. A fiscal year id of zero or less returns
        /// an empty map, so every previous balance then reads as zero.
        /// </summary>
        private Dictionary<int, decimal> LoadManualBalances(int fyId, DateTime asOn, int costCenterId)
        {
            Dictionary<int, decimal> dictionary = new Dictionary<int, decimal>();
            if (fyId <= 0)
            {
                return dictionary;
            }
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UasStatementMap.Queries.FyId, MySqlDbType.Int32) { Value = fyId },
                new MySqlParameter(UasStatementMap.Queries.AsOn, MySqlDbType.Date) { Value = asOn.Date }
            };
            string costCenterFilter = string.Empty;
            // With a positive cost center, the hierarchy condition is bound through the r_max
            // parameter, which is set to the same id. With zero or less, no cost-center
            // restriction is added.
            if (costCenterId > 0)
            {
                costCenterFilter = " AND " + CostCenterHierarchyService.Condition(UasStatementMap.Queries.CcId, costCenterId, "r_max") + " ";
                parameters.Add(new MySqlParameter("r_max", MySqlDbType.Int32) { Value = costCenterId });
            }
            DataTable dataTable = new DataTable();
            // Fetches every stored row up to and including asOn. Rows that share a date are
            // ordered by map_id descending, so the row with the higher map_id is read first for
            // that account.
            database.GetData($"SELECT r.acc_id, r.cal_south\r\n                  FROM report.accounts_running_balance r\r\n                  WHERE r.fy_id = @fy{costCenterFilter} AND r.running_balance_date <= @asOn\r\n                  ORDER BY r.running_balance_date DESC, r.map_id DESC;", parameters.ToArray(), dataTable);
            foreach (DataRow dataRow in dataTable.Rows)
            {
                int key = Convert.ToInt32(dataRow[UasStatementMap.Queries.EndAccId], InvCulture);
                // Rows arrive newest first, so the first row seen per account is its latest balance.
                if (dictionary.ContainsKey(key))
                {
                    continue;
                }
                // The amount is stored with the sign that ApplyManualBalanceSign derives from the
                // account type's parent name, not the raw stored sign.
                dictionary[key] = ApplyManualBalanceSign(Convert.ToString(dataRow[UasStatementMap.Queries.AccountTypesParentName], InvCulture) ?? string.Empty, ToDecimalOrZero(dataRow[UasStatementMap.Queries.CalAmt]));
            }
            return dictionary;
        }

        /// <summary>
        /// Returns flow totals per related-party kind for the period from the given start date
        /// through asOn, keyed by normalised kind with ordinal comparison. Rows whose kind does not
        /// normalise are dropped. A later row with the same normalised kind replaces an earlier
        /// one.
        /// </summary>
        private Dictionary<string, AccountFlows> LoadFlows(int fyId, DateTime from, DateTime asOn, int costCenterId)
        {
            // The R2 bound is the day after asOn, matching the way LoadBalances covers the whole
            // of asOn. The closing head type comes from the _closingRegHeadType field.
            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UasStatementMap.Queries.FyId, MySqlDbType.Int32) { Value = fyId },
                new MySqlParameter(UasStatementMap.Queries.From, MySqlDbType.DateTime) { Value = from.Date },
                new MySqlParameter(UasStatementMap.Queries.R2, MySqlDbType.DateTime) { Value = asOn.Date.AddDays(1.0) },
                new MySqlParameter(UasStatementMap.Queries.RbhTypeId, MySqlDbType.Int32) { Value = _closingRegHeadType }
            };
            string costCenterFilter = BuildCostCenterFilter(costCenterId, parameters, UasStatementMap.Strings.DailyAlias);
            // Loan lines are matched by chart-code prefixes under alias A. One condition covers
            // the loans-granted lines and the other covers the loans-received lines.
            string chartFilter = UasChartMap.SqlPrefixCondition(UasStatementMap.Strings.A, CollectChartPrefixes(UasStatementMap.Disclosures.LoansGrantedLines));
            string chartFilter2 = UasChartMap.SqlPrefixCondition(UasStatementMap.Strings.A, CollectChartPrefixes(UasStatementMap.Disclosures.LoansReceivedLines));
            string orExistsPrefix = UasStatementMap.Strings.OrExistsPrefix;
            // These integers are formatted with the invariant culture, so they are spliced into
            // the SQL as plain digits.
            string text = 8.ToString(InvCulture);
            string text2 = 9.ToString(InvCulture);
            string text3 = 10.ToString(InvCulture);
            string text4 = 11.ToString(InvCulture);
            string text5 = 2.ToString(InvCulture);
            string text6 = 1.ToString(InvCulture);
            string avAlias = UasStatementMap.Strings.Av;
            // The fragments are concatenated in a fixed order. First come the select, then the
            // EXISTS-based flow conditions and the two loan prefix conditions. After those come
            // the fiscal-year and ledger-opening conditions, then the cost-center and posted-entry
            // filters, and finally the grouping.
            string sql = UasStatementMap.Queries.AjSelectTxRel
                + orExistsPrefix + UasStatementMap.Strings.FlowTypePrefix + text + UasStatementMap.Strings.KPrefix
                + orExistsPrefix + UasStatementMap.Strings.FlowTypePrefix + text2 + UasStatementMap.Strings.LPrefix
                + orExistsPrefix + UasStatementMap.Strings.FlowTypePrefix + text3 + UasStatementMap.Strings.MPrefix
                + orExistsPrefix + UasStatementMap.Strings.FlowTypePrefix + text4 + UasStatementMap.Strings.NPrefix
                + orExistsPrefix + UasStatementMap.Strings.FlowSourcePrefix + text5 + UasStatementMap.Strings.OPrefix
                + orExistsPrefix + UasStatementMap.Strings.FlowSourcePrefix + text6 + UasStatementMap.Strings.PPrefix
                + orExistsPrefix + " AND " + chartFilter + UasStatementMap.Queries.Q1
                + orExistsPrefix + " AND " + chartFilter2 + UasStatementMap.Queries.Q2
                + avAlias + UasStatementMap.Queries.Q3
                + avAlias + UasStatementMap.Queries.AskFyIdEqFyId
                + AccountBalanceAnchorSql.LedgerOpeningCondition(UasStatementMap.Strings.DailyAlias)
                + costCenterFilter
                + PostedEntriesSqlFilter.Clause(UasStatementMap.Strings.DailyAlias)
                + UasStatementMap.Queries.AskGroupByA;
            DataTable dataTable = new DataTable();
            database.GetData(sql, parameters.ToArray(), dataTable);
            Dictionary<string, AccountFlows> dictionary = new Dictionary<string, AccountFlows>(StringComparer.Ordinal);
            foreach (DataRow dataRow in dataTable.Rows)
            {
                string kind = RelatedPartyKinds.Normalize(Convert.ToString(dataRow[UasStatementMap.Queries.Kind], InvCulture));
                if (kind != null)
                {
                    // Each field is read from its own result column. The return amounts are kept
                    // apart from sales and purchases so BuildStatementTable can net them.
                    dictionary[kind] = new AccountFlows
                    {
                        SalesDebit = ToDecimalOrZero(dataRow[UasStatementMap.Queries.ScheduleTransactionsRecordType]),
                        SaleReturnCredit = ToDecimalOrZero(dataRow[UasStatementMap.Queries.CscDefaultAddress]),
                        PurchaseCredit = ToDecimalOrZero(dataRow[UasStatementMap.Queries.AmbFlowKeyTraderDefaultLocation]),
                        PurchaseReturnDebit = ToDecimalOrZero(dataRow[UasStatementMap.Queries.AodKeyTraderDefaultEntryId]),
                        Receipts = ToDecimalOrZero(dataRow[UasStatementMap.Queries.Debit]),
                        Payments = ToDecimalOrZero(dataRow[UasStatementMap.Queries.Credit]),
                        LoansGranted = ToDecimalOrZero(dataRow[UasStatementMap.Queries.AohTraderDefaultName]),
                        LoansReceived = ToDecimalOrZero(dataRow[UasStatementMap.Queries.AqlTraderDefaultContactPerson]),
                        OtherRevenue = ToDecimalOrZero(dataRow[UasStatementMap.Queries.AscTxStatusTypeId]),
                        OtherExpense = ToDecimalOrZero(dataRow[UasStatementMap.Queries.AuAutoReminderEnabled]),
                        KeyCompensation = ToDecimalOrZero(dataRow[UasStatementMap.Queries.AwCostPriceFormula])
                    };
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Produces three sections: balances per kind and per account, flow totals, and
        /// key-management compensation. Each has a current column and, when available, a previous
        /// one. When useManualPrevious is true, previous balances come from the stored running
        /// balances of _manualPreviousFiscalYearId, and the previous flow and compensation cells
        /// are left null.
        /// </summary>
        private DataTable BuildStatementTable(int fyId, int? prevFyId, DateTime asOn, DateTime? prevAsOn, int costCenterId, bool useManualPrevious)
        {
            string[] periodColumns = new string[2]
            {
                UasStatementMap.Queries.CurrentPeriod,
                UasStatementMap.Queries.PreviousPeriod
            };
            List<MatrixDisclosureRow> rows = new List<MatrixDisclosureRow>();
            // One counter orders the whole table. Row builders receive it by ref, and note rows
            // use ++sort, so the final order follows the order in which rows are added.
            int sort = 0;
            // A previous balance column needs prevAsOn plus either manual mode or prevFyId.
            // Previous flows are read from the ledger only, so they are never loaded in manual
            // mode.
            bool hasPrev = (prevAsOn.HasValue && (useManualPrevious || prevFyId.HasValue));
            bool hasPrevFlows = (hasPrev && !useManualPrevious);
            List<LedgerAccount> accounts = LoadAccounts();
            Dictionary<int, decimal> curBalances = LoadBalances(fyId, asOn, costCenterId);
            Dictionary<int, decimal> prevBalances = (hasPrev ? (useManualPrevious ? LoadManualBalances(_manualPreviousFiscalYearId, prevAsOn.Value, costCenterId) : LoadBalances(prevFyId.Value, prevAsOn.Value, costCenterId)) : new Dictionary<int, decimal>());
            // Flows run from the start of each fiscal year to its own as-of date, so they are
            // year-to-date figures.
            Dictionary<string, AccountFlows> curFlows = LoadFlows(fyId, GetFiscalYearStart(fyId).Date, asOn, costCenterId);
            Dictionary<string, AccountFlows> prevFlows = ((!hasPrevFlows) ? new Dictionary<string, AccountFlows>(StringComparer.Ordinal) : LoadFlows(prevFyId.Value, GetFiscalYearStart(prevFyId.Value).Date, prevAsOn.Value, costCenterId));
            // These return null instead of zero when a period is unavailable, so the cell is left
            // empty. Balances are gated by hasPrev, while flows and compensation use the stricter
            // hasPrevFlows.
            Func<decimal, decimal?> previousOrNull = (decimal value) => hasPrev ? (decimal?)value : null;
            Func<decimal, decimal?> prevFlowOnly = (decimal value) => hasPrevFlows ? (decimal?)value : null;
            // An account missing from a balance map counts as zero.
            Func<Dictionary<int, decimal>, int, decimal> balanceOf = (Dictionary<int, decimal> balances, int accountId) => balances.TryGetValue(accountId, out var found) ? found : 0m;
            rows.Add(CreateHeaderRow(ref sort, UasStatementMap.Disclosures.HeadRelatedPartyTransactions));
            decimal currentReceivable = 0m;
            decimal currentPayable = 0m;
            decimal previousReceivable = 0m;
            decimal previousPayable = 0m;
            int accountRows = 0;
            string[] all = RelatedPartyKinds.All;
            // Kinds are visited in RelatedPartyKinds.All order and matched case-insensitively. An
            // account whose kind is not listed there never gets a row.
            foreach (string kind in all)
            {
                // Accounts that are zero in both periods are hidden. A kind left with no accounts
                // gets no subtotal row either.
                List<LedgerAccount> kindAccounts = (from a in accounts.Where((LedgerAccount a) => a.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
                    where balanceOf(curBalances, a.Id) != 0m || balanceOf(prevBalances, a.Id) != 0m
                    select a).ToList();
                if (kindAccounts.Count == 0)
                {
                    continue;
                }
                decimal kindCurrent = kindAccounts.Sum((LedgerAccount a) => balanceOf(curBalances, a.Id));
                decimal kindPrevious = kindAccounts.Sum((LedgerAccount a) => balanceOf(prevBalances, a.Id));
                rows.Add(CreateMatrixRow(ref sort, string.Empty, RelatedPartyKinds.Label(kind), UasStatementMap.Disclosures.Group2, new[] { MakeValueEntry(periodColumns[0], kindCurrent), MakeValueEntry(periodColumns[1], previousOrNull(kindPrevious)) }));
                foreach (LedgerAccount item in kindAccounts)
                {
                    decimal accountCurrent = balanceOf(curBalances, item.Id);
                    decimal accountPrevious = balanceOf(prevBalances, item.Id);
                    rows.Add(CreateMatrixRow(ref sort, item.Code, item.Name, UasStatementMap.Disclosures.Group3, new[] { MakeValueEntry(periodColumns[0], accountCurrent), MakeValueEntry(periodColumns[1], previousOrNull(accountPrevious)) }));
                    accountRows++;
                    // Each account is classified separately in each period: a positive balance
                    // counts as receivable, and zero or negative counts as payable, so payable
                    // totals stay negative. For example, balances of +100 and -40 give receivable
                    // 100, payable -40 and net 60. An account can be receivable in one period and
                    // payable in the other.
                    if (accountCurrent > 0m)
                    {
                        currentReceivable += accountCurrent;
                    }
                    else
                    {
                        currentPayable += accountCurrent;
                    }
                    if (accountPrevious > 0m)
                    {
                        previousReceivable += accountPrevious;
                    }
                    else
                    {
                        previousPayable += accountPrevious;
                    }
                }
            }
            // If no account is visible, a single note row replaces the receivable, payable and net
            // rows.
            if (accountRows == 0)
            {
                rows.Add(new MatrixDisclosureRow
                {
                    Description = UasStatementMap.Disclosures.NoRelatedAccountsNote,
                    SortOrder = ++sort,
                    RowType = UasStatementMap.Disclosures.Group3
                });
            }
            else
            {
                rows.Add(CreateMatrixRow(ref sort, string.Empty, UasStatementMap.Disclosures.RelatedGroupReceivable, UasStatementMap.Disclosures.Group2, new[] { MakeValueEntry(periodColumns[0], currentReceivable), MakeValueEntry(periodColumns[1], previousOrNull(previousReceivable)) }));
                rows.Add(CreateMatrixRow(ref sort, string.Empty, UasStatementMap.Disclosures.RelatedGroupPayable, UasStatementMap.Disclosures.Group2, new[] { MakeValueEntry(periodColumns[0], currentPayable), MakeValueEntry(periodColumns[1], previousOrNull(previousPayable)) }));
                rows.Add(CreateMatrixRow(ref sort, string.Empty, UasStatementMap.Disclosures.RelatedGroupNet, UasStatementMap.Disclosures.Group1, new[] { MakeValueEntry(periodColumns[0], currentReceivable + currentPayable), MakeValueEntry(periodColumns[1], previousOrNull(previousReceivable + previousPayable)) }));
            }
            // These reconciliation figures cover every loaded account with a positive id,
            // including accounts hidden for zero balances and accounts whose kind is outside
            // RelatedPartyKinds.All. unshownBalance sums the current balances of all accounts
            // outside that set.
            HashSet<int> shownIds = new HashSet<int>(accounts.Where((LedgerAccount a) => a.Id > 0).Select((LedgerAccount a) => a.Id));
            decimal classifiedTotal = accounts.Where((LedgerAccount a) => a.Id > 0).Sum((LedgerAccount a) => balanceOf(curBalances, a.Id));
            decimal unshownBalance = curBalances.Where((KeyValuePair<int, decimal> kv) => !shownIds.Contains(kv.Key)).Sum((KeyValuePair<int, decimal> kv) => kv.Value);
            decimal shownNet = currentReceivable + currentPayable;
            rows.Add(CreateHeaderRow(ref sort, UasStatementMap.Disclosures.HeadBenefitsOtherSchedule));
            int flowRows = 0;
            // Each call adds one Group3 row that sums a flow across all kinds, for the current
            // period and, in ledger mode, the previous one. The delegate captures rows, sort and
            // flowRows from this method.
            Action<string, Func<AccountFlows, decimal>> action = delegate(string description, Func<AccountFlows, decimal> getValue)
            {
                decimal flowCurrent = curFlows.Values.Sum(getValue);
                decimal flowPrevious = (hasPrevFlows ? prevFlows.Values.Sum(getValue) : 0m);
                rows.Add(CreateMatrixRow(ref sort, string.Empty, description, UasStatementMap.Disclosures.Group3, new[] { MakeValueEntry(periodColumns[0], flowCurrent), MakeValueEntry(periodColumns[1], prevFlowOnly(flowPrevious)) }));
                flowRows++;
            };
            // Sales are shown net of sale returns and purchases net of purchase returns. For
            // example, a sales debit of 500 and a return credit of 50 give 450.
            action(UasStatementMap.Disclosures.BenefitsSales, (AccountFlows f) => f.SalesDebit - f.SaleReturnCredit);
            action(UasStatementMap.Disclosures.BenefitsPurchase, (AccountFlows f) => f.PurchaseCredit - f.PurchaseReturnDebit);
            action(UasStatementMap.Disclosures.BenefitsReceipt, (AccountFlows f) => f.Receipts);
            action(UasStatementMap.Disclosures.BenefitsPayment, (AccountFlows f) => f.Payments);
            action(UasStatementMap.Disclosures.BenefitsLoansGranted, (AccountFlows f) => f.LoansGranted);
            action(UasStatementMap.Disclosures.BenefitsLoansReceived, (AccountFlows f) => f.LoansReceived);
            action(UasStatementMap.Disclosures.BenefitsOtherRevenue, (AccountFlows f) => f.OtherRevenue);
            action(UasStatementMap.Disclosures.BenefitsOtherExpense, (AccountFlows f) => f.OtherExpense);
            if (flowRows == 0)
            {
                rows.Add(new MatrixDisclosureRow
                {
                    Description = UasStatementMap.Disclosures.NoLedgerFlowsNote,
                    SortOrder = ++sort,
                    RowType = UasStatementMap.Disclosures.Group3
                });
            }
            // The previous statement record is loaded only in ledger mode. In manual mode the
            // previous manual compensation therefore stays zero, and its cell is null through
            // prevFlowOnly anyway.
            FiscalYearStatementRecord statement = FiscalYearStatementService.Load(database, fyId);
            FiscalYearStatementRecord previousStatement = (hasPrevFlows ? FiscalYearStatementService.Load(database, prevFyId.Value) : null);
            decimal ledgerCompensation = curFlows.Values.Sum((AccountFlows f) => f.KeyCompensation);
            decimal previousLedgerCompensation = (hasPrevFlows ? prevFlows.Values.Sum((AccountFlows f) => f.KeyCompensation) : 0m);
            // A null manual figure counts as zero.
            decimal manualCompensation = statement.KeyMgmtCompManual ?? 0m;
            decimal previousManualCompensation = ((previousStatement != null) ? (previousStatement.KeyMgmtCompManual ?? 0m) : 0m);
            bool hasKeyCompAccounts = accounts.Any((LedgerAccount a) => a.Kind.Equals("KEY_MGMT_COMP", StringComparison.OrdinalIgnoreCase));
            rows.Add(CreateHeaderRow(ref sort, UasStatementMap.Disclosures.HeadProfessionalFeesDisclosure));
            // Amounts below half a cent are treated as zero. The ledger row still appears, even
            // with zero amounts, whenever any account of kind KEY_MGMT_COMP was loaded.
            if (Math.Abs(ledgerCompensation) >= 0.005m || Math.Abs(previousLedgerCompensation) >= 0.005m || hasKeyCompAccounts)
            {
                rows.Add(CreateMatrixRow(ref sort, string.Empty, UasStatementMap.Disclosures.ProfessionalFeesLedger, UasStatementMap.Disclosures.Group3, new[] { MakeValueEntry(periodColumns[0], ledgerCompensation), MakeValueEntry(periodColumns[1], prevFlowOnly(previousLedgerCompensation)) }));
            }
            if (manualCompensation != 0m || previousManualCompensation != 0m)
            {
                // The source text is appended to the label only when it is not blank.
                string sourceSuffix = (string.IsNullOrWhiteSpace(statement.KeyMgmtCompSource) ? string.Empty : (UasStatementMap.Disclosures.SourcePrefix + statement.KeyMgmtCompSource));
                rows.Add(CreateMatrixRow(ref sort, string.Empty, UasStatementMap.Disclosures.ProfessionalFeesStatement + sourceSuffix, UasStatementMap.Disclosures.Group3, new[] { MakeValueEntry(periodColumns[0], manualCompensation), MakeValueEntry(periodColumns[1], prevFlowOnly(previousManualCompensation)) }));
            }
            // The total adds the ledger and manual amounts. It appears when key-compensation
            // accounts exist, when a manual amount is non-zero, or when the current ledger amount
            // reaches half a cent. Otherwise a note row takes its place.
            if (hasKeyCompAccounts || manualCompensation != 0m || previousManualCompensation != 0m || Math.Abs(ledgerCompensation) >= 0.005m)
            {
                rows.Add(CreateMatrixRow(ref sort, string.Empty, UasStatementMap.Disclosures.ProfessionalFeesTotal, UasStatementMap.Disclosures.Group1, new[] { MakeValueEntry(periodColumns[0], ledgerCompensation + manualCompensation), MakeValueEntry(periodColumns[1], prevFlowOnly(previousLedgerCompensation + previousManualCompensation)) }));
            }
            else
            {
                rows.Add(new MatrixDisclosureRow
                {
                    Description = UasStatementMap.Disclosures.NoProfessionalFeesNote,
                    SortOrder = ++sort,
                    RowType = UasStatementMap.Disclosures.Group3
                });
            }
            // Converts the row list into a table with one column per period plus the description
            // column.
            DataTable dataTable = MatrixDisclosureDataTableFactory.ToDataTable(rows, periodColumns, UasStatementMap.Disclosures.MatrixDescriptionColumn);
            dataTable.ExtendedProperties[UasStatementMap.Disclosures.ScheduleCurrentAsOn] = FormatAsOfLabel(asOn);
            // The previous label is set whenever prevAsOn is given, even if the previous column
            // holds only nulls.
            if (prevAsOn.HasValue)
            {
                dataTable.ExtendedProperties[UasStatementMap.Disclosures.SchedulePreviousAsOn] = FormatAsOfLabel(prevAsOn.Value);
            }
            // Rounded to two places away from zero, so 12.345 becomes 12.35.
            dataTable.ExtendedProperties[UasStatementMap.Disclosures.ClassifiedRelatedPartyTotal] = Math.Round(classifiedTotal, 2, MidpointRounding.AwayFromZero);
            string issue = string.Empty;
            // A mismatch is raised in two cases: the loaded accounts' total differs from the shown
            // net by half a cent or more, or the balances of all other accounts add up to half a
            // cent or more. The reported figure is classifiedTotal - shownNet + unshownBalance.
            // For example, 60 - 60 + 0.01 gives 0.01.
            if (Math.Abs(classifiedTotal - shownNet) >= 0.005m || Math.Abs(unshownBalance) >= 0.005m)
            {
                issue = UasStatementMap.Disclosures.BalanceMismatchStop + Math.Round(classifiedTotal - shownNet + unshownBalance, 2, MidpointRounding.AwayFromZero).ToString(UasStatementMap.Disclosures.NumericFormat, InvCulture) + UasStatementMap.Disclosures.MatrixDoNotUsePrefix;
                MelroliaErrorHandling.LogWarning(UasStatementMap.Disclosures.RpBalanceMismatchPrefix + issue, MelroliaErrorCategory.Reporting, UasStatementMap.Disclosures.UsPfsExportCaller, null, UasStatementMap.Disclosures.RpBalanceMismatchTitle, UasStatementMap.Disclosures.RpBalanceMismatchHint, null, null, null);
            }
            // The summary property is always written. With no mismatch it holds only the prefix,
            // because issue stays empty.
            dataTable.ExtendedProperties[UasStatementMap.Disclosures.HtmlValidationSummary] = UasStatementMap.Disclosures.IssueSummaryPrefix + issue;
            return dataTable;
        }
    }
}
