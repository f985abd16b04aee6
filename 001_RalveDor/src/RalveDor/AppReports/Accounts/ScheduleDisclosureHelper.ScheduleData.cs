/*
 * Builds the data tables behind financial-statement disclosure schedules. GetScheduleData is the
 * entry point: it resolves which source supplies the previous-period figures and caches that per
 * key, then takes an asset, matrix or standard path, and finally stamps the table's
 * ExtendedProperties with source, cost-center, note and total metadata. The matrix path goes
 * through BuildScheduleTable, which chooses a builder by definition kind or schedule number. Two
 * of those builders appear here: a matrix of expenses by usage and cost-center function, and a
 * revenue and cost schedule per cost center. Both read ledger rows through LoadLedgerRows and,
 * when no cost center is selected, add a reconciliation row if they differ from the income
 * statement comparison.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.FiscalYears;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>يحوّل صفوف التعريف إلى جدول إيضاح قابل للعرض.</summary>
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Maps an account to the usage row it feeds in the usage matrix, or to null when the
        /// account stays out of it. The checks run in order and the first match wins, so an account
        /// that falls in two ranges takes the earlier label.
        /// </summary>
        private static string ClassifyUsageFamily(string accountCode, string accountType)
        {
            // Blank codes, other-comprehensive-income accounts and income tax return null before
            // any range test, so they are never counted even if a later range would match them.
            if (string.IsNullOrWhiteSpace(accountCode) ||
                UasStatementMap.IncomeStatement.IsOciInResultAccount(accountCode) ||
                UasStatementMap.IncomeStatement.IncomeTax.Matches(accountCode))
                return null;
            if (UasStatementMap.IncomeStatement.Salaries.Matches(accountCode)) return Localization2.UiStrings.dEm();
            if (UasStatementMap.IncomeStatement.GoodsSupplies.Matches(accountCode)) return Localization2.UiStrings.dEN();
            if (UasStatementMap.IncomeStatement.ServiceSupplies.Matches(accountCode)) return Localization2.UiStrings.dEn();
            // Contracts and purchases-and-discounts share one usage label, so their amounts add
            // into the same row.
            if (UasStatementMap.IncomeStatement.Contracts.Matches(accountCode) ||
                UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts.Matches(accountCode)) return Localization2.UiStrings.dEO();
            if (UasStatementMap.IncomeStatement.CostOfSales.Matches(accountCode)) return Localization2.UiStrings.dEo();
            if (UasStatementMap.IncomeStatement.Depreciation.Matches(accountCode)) return Localization2.UiStrings.dEP();
            if (UasStatementMap.IncomeStatement.TransferAndOtherExpenses.Matches(accountCode)) return Localization2.UiStrings.dEp();
            // Fallback for accounts outside every listed range: an account whose type equals baU()
            // (case-insensitive) goes to the same usage as transfer and other expenses.
            if (string.Equals(accountType, Localization2.UiStrings.baU(), StringComparison.OrdinalIgnoreCase)) return Localization2.UiStrings.dEp();
            return null;
        }

        /// <summary>
        /// Builds the usage-by-function matrix. Each classified ledger amount is added into a usage
        /// × family cell, and the row and column totals are summed from those cells. It then adds
        /// an optional reconciliation row against the income statement, followed by a
        /// per-cost-center breakdown in which child amounts are rolled up into their parents. The
        /// definition parameter is not read here.
        /// </summary>
        private DataTable BuildUsageMatrixTable(
            DisclosureDefinition definition,
            int fiscalYearId,
            DateTime asOfDate,
            int costCenterId)
        {
            var nodes = CostCenterHierarchyService.Nodes();
            // The table has one column per family plus a final total column keyed by ddc().
            string[] columns = FamilyFields.Concat(new[] { Localization2.UiStrings.ddc() }).ToArray();
            var rows = new List<MatrixDisclosureRow>();
            int sortOrder = 0;

            // Every usage × family cell starts at zero, so usages and families with no ledger rows
            // still show as 0. Both indexers below throw KeyNotFoundException if a usage or
            // function label is missing from UsageFields or FamilyFields.
            Dictionary<string, Dictionary<string, decimal>> amounts = UsageFields.ToDictionary(
                usageKey => usageKey,
                usageKey => FamilyFields.ToDictionary(familyKey => familyKey, familyKey => 0m));
            // Raw amounts per cost center id. Id 0 collects rows with no center. These feed the
            // roll-up and the unassigned row further down.
            var centerAmounts = new Dictionary<int, decimal>();
            foreach (DataRow ledgerRow in LoadLedgerRows(fiscalYearId, asOfDate, costCenterId).Rows)
            {
                // The two ledger columns are passed as account code and account type, and rows
                // that classify to null are skipped. Because of that, centerAmounts holds only
                // amounts that also appear in the matrix.
                string usage = ClassifyUsageFamily(Convert.ToString(ledgerRow[Localization2.UiStrings.z()], InvCulture), Convert.ToString(ledgerRow[Localization2.UiStrings.eZ()], InvCulture));
                if (usage == null)
                    continue;
                int centerId = Convert.ToInt32(ledgerRow[Localization2.UiStrings.adj()], InvCulture);
                decimal amount = ToDecimalOrZero(ledgerRow[Localization2.UiStrings.bCy()]);
                // The family column is taken from the cost center's function. For example, a
                // center whose function is 3 adds into the column keyed dEt() + "3", and a row
                // with no center goes to the BxE() column.
                amounts[usage][FunctionLabelOf(nodes, centerId)] += amount;
                decimal previousAmount;
                // TryGetValue leaves previousAmount at 0 for a center seen for the first time, so
                // the first amount simply starts that center's sum.
                centerAmounts.TryGetValue(centerId, out previousAmount);
                centerAmounts[centerId] = previousAmount + amount;
            }

            var totals = FamilyFields.ToDictionary(key => key, key => 0m);
            // Rows are written in UsageRows order and numbered 1, 2, 3… by sortOrder. Cells are
            // rounded for display, but totals and rowTotal keep the unrounded values, so a rounded
            // total can differ from the sum of the rounded cells.
            foreach ((string usage, string guideNo, string description) in UsageRows)
            {
                var usageRow = new MatrixDisclosureRow
                {
                    GuideNo = guideNo,
                    Description = description,
                    SortOrder = ++sortOrder,
                    RowType = Localization2.UiStrings.DSv()
                };
                decimal rowTotal = 0m;
                foreach (string family in FamilyFields)
                {
                    decimal value = amounts[usage][family];
                    usageRow.Values[family] = RoundAmount(value);
                    totals[family] += value;
                    rowTotal += value;
                }

                usageRow.Values[Localization2.UiStrings.ddc()] = RoundAmount(rowTotal);
                rows.Add(usageRow);
            }

            // The grand total is the sum of the unrounded family totals, which equals the sum of
            // all cells.
            decimal grandTotal = FamilyFields.Sum(key => totals[key]);
            var totalRow = new MatrixDisclosureRow
            {
                Description = Localization2.UiStrings.dEQ(),
                SortOrder = ++sortOrder,
                RowType = Localization2.UiStrings.CUc(),
                IsBold = true,
                IsTotal = true
            };
            foreach (string family in FamilyFields)
                totalRow.Values[family] = RoundAmount(totals[family]);
            totalRow.Values[Localization2.UiStrings.ddc()] = RoundAmount(grandTotal);
            rows.Add(totalRow);
            // مقارنة مع ق.الدخل
            if (costCenterId <= 0)
            {
                DataTable comparison = new IncomeStatementComparisonService(database, _closingRegHeadType)
                    .GetIncomeStatementComparison(fiscalYearId, null, asOfDate.Date, null, 0, false, true);
                // Four income statement figures are added together and the matrix grand total is
                // subtracted. The result is rounded to 2 places, with midpoints away from zero.
                decimal difference = Math.Round(
                    ReadTableAmount(comparison, Localization2.UiStrings.CTa()) + ReadTableAmount(comparison, Localization2.UiStrings.CTA()) + ReadTableAmount(comparison, Localization2.UiStrings.CTB()) + ReadTableAmount(comparison, Localization2.UiStrings.DpF()) - grandTotal, 2,
                    MidpointRounding.AwayFromZero);
                // Differences of 0.5 or less are treated as rounding noise. For example, 0.40 adds
                // no row and 0.51 adds one. The difference is shown only in the total column.
                if (Math.Abs(difference) > 0.5m)
                {
                    var differenceRow = new MatrixDisclosureRow
                    {
                        Description = Localization2.UiStrings.dEq(),
                        SortOrder = ++sortOrder,
                        RowType = Localization2.UiStrings.DGP(),
                        IsBold = true
                    };
                    differenceRow.Values[Localization2.UiStrings.ddc()] = difference;
                    rows.Add(differenceRow);
                }
            }

            // تفصيل الأنشطة الفرعية (مراكز التكلفة): مساهمة كل مركز مباشرة في ربح/خسارة الفترة، مجمّعة حسب الوظيفة.
            Dictionary<int, decimal> rolledUp = CostCenterHierarchyService.RollUp(nodes, centerAmounts);
            var centerRows = new List<MatrixDisclosureRow>();
            // Centers are sorted by their joined code path using ordinal comparison, so the order
            // follows the codes character by character and does not depend on culture. A DBNull id
            // becomes 0 and is skipped below.
            foreach (DataRow center in LoadCostCenterData(costCenterId)
                         .Rows.Cast<DataRow>()
                         .OrderBy(
                             row => BuildCenterPath(
                                 nodes,
                                 row[Localization2.UiStrings.adj()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.adj()], InvCulture)),
                             StringComparer.Ordinal))
            {
                int centerId = center[Localization2.UiStrings.adj()] == DBNull.Value ? 0 : Convert.ToInt32(center[Localization2.UiStrings.adj()], InvCulture);
                decimal centerAmount;
                // Centers with id 0, with nothing in their subtree, or with a subtree total of
                // exactly zero get no row.
                if (centerId <= 0 || !rolledUp.TryGetValue(centerId, out centerAmount) || centerAmount == 0m)
                    continue;
                bool hasChildren = CostCenterHierarchyService.HasChildren(nodes, centerId);
                // A center is inactive only when the tR() column holds a value that converts to 0.
                // A DBNull there counts as active.
                bool isActive = !(center[Localization2.UiStrings.tR()] != DBNull.Value && Convert.ToInt32(center[Localization2.UiStrings.tR()], InvCulture) == 0);
                // A chain of length 1 gives depth 0 and no indent.
                int depth = CostCenterHierarchyService.AncestorChain(nodes, centerId).Count - 1;
                string centerName = Convert.ToString(center[Localization2.UiStrings.btw()], InvCulture) ?? string.Empty;
                // Indentation is two spaces per level, capped at 6 levels. For example, depth 3
                // gives 6 spaces and depth 9 gives 12. Parents and inactive centers get suffixes
                // from Localization2.UiStrings.
                string caption = new string(' ', Math.Max(0, Math.Min(depth, 6)) * 2) + centerName +
                                 (hasChildren ? Localization2.UiStrings.dER() : string.Empty) +
                                 (isActive ? string.Empty : Localization2.UiStrings.dEr());
                var centerRow = new MatrixDisclosureRow
                {
                    GuideNo = Convert.ToString(center[Localization2.UiStrings.CiD()], InvCulture),
                    Description = caption,
                    RowType = hasChildren ? Localization2.UiStrings.DTX() : Localization2.UiStrings.DSv(),
                    IsBold = hasChildren
                };
                // Every family cell starts as null rather than 0, so the center row shows a value
                // only in its own function column and in the total.
                foreach (string family in FamilyFields)
                    centerRow.Values[family] = null;
                centerRow.Values[FunctionLabelOf(nodes, centerId)] = RoundAmount(centerAmount);
                centerRow.Values[Localization2.UiStrings.ddc()] = RoundAmount(centerAmount);
                centerRows.Add(centerRow);
            }

            // Rows posted without a center get their own line in the same BxE() column that
            // FunctionLabelOf uses for id 0. This happens only for the whole entity, and only when
            // their sum is not zero.
            if (costCenterId <= 0 && centerAmounts.TryGetValue(0, out decimal unassignedAmount) && unassignedAmount != 0m)
            {
                var unassignedRow = new MatrixDisclosureRow
                {
                    Description = Localization2.UiStrings.dES(),
                    RowType = Localization2.UiStrings.DSv()
                };
                foreach (string family in FamilyFields)
                    unassignedRow.Values[family] = null;
                unassignedRow.Values[Localization2.UiStrings.BxE()] = RoundAmount(unassignedAmount);
                unassignedRow.Values[Localization2.UiStrings.ddc()] = RoundAmount(unassignedAmount);
                centerRows.Add(unassignedRow);
            }

            // Center rows are collected first so the header is added only when at least one
            // exists. Their SortOrder is assigned here so that they follow the header.
            if (centerRows.Count > 0)
            {
                rows.Add(CreateHeaderRow(ref sortOrder, Localization2.UiStrings.dEs()));
                foreach (MatrixDisclosureRow centerRow in centerRows)
                {
                    centerRow.SortOrder = ++sortOrder;
                    rows.Add(centerRow);
                }
            }

            DataTable table = MatrixDisclosureDataTableFactory.ToDataTable(rows, columns, Localization2.UiStrings.ddB());
            table.ExtendedProperties[Localization2.UiStrings.mm()] = Localization2.UiStrings.dET();
            return table;
        }

        /// <summary>
        /// Builds the sort key for a center: each node in the ancestor chain contributes its
        /// MainCode, or its Code when MainCode is blank, joined with the Lu() separator. Reversing
        /// the chain flips the order in which AncestorChain returns the nodes before they are
        /// joined.
        /// </summary>
        private static string BuildCenterPath(
            IReadOnlyDictionary<int, CostCenterHierarchyService.CenterNode> nodes,
            int centerId)
        {
            List<CostCenterHierarchyService.CenterNode> chain =
                CostCenterHierarchyService.AncestorChain(nodes, centerId);
            chain.Reverse();
            return string.Join(
                Localization2.UiStrings.Lu(),
                chain.Select(
                    node => string.IsNullOrWhiteSpace(node.MainCode) ? node.Code : node.MainCode));
        }

        /// <summary>
        /// Returns the matrix column for a center: dEt() followed by the function number in
        /// invariant culture. Ids of 0 or below, and centers with no function, fall back to BxE().
        /// </summary>
        private static string FunctionLabelOf(
            IReadOnlyDictionary<int, CostCenterHierarchyService.CenterNode> nodes,
            int centerId)
        {
            int? function = centerId > 0
                ? CostCenterHierarchyService.FunctionOf(nodes, centerId)
                : null;
            return function.HasValue
                ? Localization2.UiStrings.dEt() + function.Value.ToString(InvCulture)
                : Localization2.UiStrings.BxE();
        }

        /// <summary>
        /// Runs the balance query for ledger rows from the fiscal year start through asOfDate,
        /// optionally limited to one cost center's subtree. BuildUsageMatrixTable and
        /// BuildActivityScheduleTable both read its rows.
        /// </summary>
        private DataTable LoadLedgerRows(int fiscalYearId, DateTime asOfDate, int costCenterId)
        {
            // If the fiscal year start comes after asOfDate, the range starts instead on 1 January
            // of asOfDate's year. For example, a year starting 1 July with asOfDate 15 March in
            // the same calendar year reads from 1 January.
            DateTime fromDate = GetFiscalYearStart(fiscalYearId).Date;
            if (fromDate > asOfDate.Date)
                fromDate = new DateTime(asOfDate.Year, 1, 1);
            // Every value goes in as a MySqlParameter. The closing register head type is passed
            // along with the dates.
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(Localization2.UiStrings.bqp(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(Localization2.UiStrings.bqQ(), MySqlDbType.DateTime) { Value = fromDate },
                new MySqlParameter(Localization2.UiStrings.dEU(), MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter(Localization2.UiStrings.bgD(), MySqlDbType.Int32) { Value = _closingRegHeadType }
            };
            string centerCondition = string.Empty;
            // The subtree condition and its parameter are added only when a center is selected.
            // With 0 or a negative id the query covers every center, including rows with no
            // center.
            if (costCenterId > 0)
            {
                centerCondition = Localization2.UiStrings.CIz() + CostCenterHierarchyService.SubtreeCondition(Localization2.UiStrings.dEu(), costCenterId);
                parameters.Add(new MySqlParameter(Localization2.UiStrings.bDW(), MySqlDbType.Int32) { Value = costCenterId });
            }

            // The SQL is put together from fixed fragments, the opening-balance condition, the
            // optional center condition and the posted-entries filter. Only the order of these
            // fragments shapes the final statement.
            string balanceCte = Localization2.UiStrings.dEV()
                                + AccountBalanceAnchorSql.LedgerOpeningCondition(Localization2.UiStrings.CNk())
                                + Localization2.UiStrings.dEv()
                                + centerCondition
                                + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.CNk())
                                + Localization2.UiStrings.dEW();
            var dataTable = new DataTable();
            database.GetData(balanceCte, parameters.ToArray(), dataTable);
            return dataTable;
        }

        /// <summary>
        /// Sorts an account into one of four activity categories, or None. Checks run in order and
        /// the first match wins. That is why production fees, finance costs and scrap sales are
        /// tested before the broader cost, revenue and OCI ranges they might also fall in.
        /// </summary>
        private static ActivityCategory ClassifyActivityKind(
            string accountCode,
            string accountType)
        {
            // The same exclusions as ClassifyUsageFamily: a blank code, OCI-in-result and income
            // tax give None.
            if (string.IsNullOrWhiteSpace(accountCode) ||
                UasStatementMap.IncomeStatement.IsOciInResultAccount(accountCode) ||
                UasStatementMap.IncomeStatement.IncomeTax.Matches(accountCode))
                return ActivityCategory.None;
            if (UasStatementMapB3.IncomeStatement.ProductionFees.Matches(accountCode))
                return ActivityCategory.ActivityCost;
            if (UasStatementMapB3.IncomeStatement.FinanceCosts.Matches(accountCode))
                return ActivityCategory.OtherExpense;
            if (UasStatementMap.IncomeStatement.CostOfSales.Matches(accountCode) ||
                UasStatementMap.IncomeStatement.Salaries.Matches(
                    accountCode) ||
                UasStatementMap.IncomeStatement.GoodsSupplies.Matches(accountCode) ||
                UasStatementMap.IncomeStatement.ServiceSupplies.Matches(accountCode) ||
                UasStatementMap.IncomeStatement.Contracts.Matches(accountCode) ||
                UasStatementMapB3.IncomeStatement.PurchasesAndDiscounts.Matches(accountCode) ||
                UasStatementMap.IncomeStatement.Depreciation.Matches(accountCode))
                return ActivityCategory.ActivityCost;
            if (UasStatementMap.IncomeStatement.TransferAndOtherExpenses.Matches(accountCode))
                return ActivityCategory.OtherExpense;
            if (UasStatementMapB3.IncomeStatement.ScrapSales.Matches(accountCode))
                return ActivityCategory.ActivityCost;
            if (UasStatementMapB3.IncomeStatement.SelfConstructedWorks.Matches(accountCode) ||
                UasStatementMapB3.IncomeStatement.ProductionTransferredToStores.Matches(
                    accountCode))
                return ActivityCategory.ActivityRevenue;
            if (UasStatementMapB3.IncomeStatement.OtherRevenue.Matches(accountCode))
                return ActivityCategory.OtherRevenue;
            if (UasStatementMapB3.IncomeStatement.ActivityRevenueCore.Matches(accountCode))
                return ActivityCategory.ActivityRevenue;
            // The OCI root is tested only after the revenue ranges, so an account matching both
            // keeps its revenue category.
            if (UasStatementMap.IncomeStatement.OciRoot.Matches(accountCode))
                return ActivityCategory.None;
            // Fallbacks by account type, case-insensitive: BVp() counts as other revenue and baU()
            // as activity cost. Any other unmatched account is None.
            if (string.Equals(accountType, Localization2.UiStrings.BVp(), StringComparison.OrdinalIgnoreCase))
                return ActivityCategory.OtherRevenue;
            if (string.Equals(accountType, Localization2.UiStrings.baU(), StringComparison.OrdinalIgnoreCase))
                return ActivityCategory.ActivityCost;
            return ActivityCategory.None;
        }

        /// <summary>
        /// Builds a per-cost-center schedule of activity revenue, activity cost and their result,
        /// then other revenue, other expense and the net result. A grand total row follows, plus a
        /// reconciliation row when the whole entity is shown. Unlike the usage matrix, each center
        /// shows only the amounts posted directly to it, with no roll-up.
        /// </summary>
        private DataTable BuildActivityScheduleTable(
            int fiscalYearId,
            DateTime asOfDate,
            int costCenterId)
        {
            // state carries the rows, the running sort number and the four category totals. It is
            // passed by ref to AddSectionRows and CreateMatrixRow, so each call sees the updates
            // made by the previous ones.
            MatrixBuildState state;
            string[] columns = new string[6]
            {
                Localization2.UiStrings.ddJ(),
                Localization2.UiStrings.ddI(),
                Localization2.UiStrings.dEw(),
                Localization2.UiStrings.dEX(),
                Localization2.UiStrings.dEx(),
                Localization2.UiStrings.CUd()
            };
            state.rows = new List<MatrixDisclosureRow>();
            state.sort = 0;
            // One four-slot array per raw center id: [0] activity revenue, [1] activity cost, [2]
            // other revenue, [3] other expense.
            var buckets = new Dictionary<int, decimal[]>();
            foreach (DataRow ledgerRow in LoadLedgerRows(fiscalYearId, asOfDate, costCenterId).Rows)
            {
                ActivityCategory category = ClassifyActivityKind(Convert.ToString(
                    ledgerRow[Localization2.UiStrings.z()],
                    CultureInfo.InvariantCulture), Convert.ToString(
                    ledgerRow[Localization2.UiStrings.eZ()],
                    CultureInfo.InvariantCulture));
                if (category == ActivityCategory.None)
                    continue;
                int key = Convert.ToInt32(
                    ledgerRow[Localization2.UiStrings.adj()],
                    CultureInfo.InvariantCulture);
                decimal amount = ToDecimalOrZero(ledgerRow[Localization2.UiStrings.bCy()]);
                decimal[] bucket;
                if (!buckets.TryGetValue(
                        key,
                        out bucket))
                {
                    bucket = new decimal[4];
                    buckets[key] = bucket;
                }

                // Revenue slots subtract the amount and expense slots add it, so a negative ledger
                // amount on a revenue account shows as a positive figure. For example, an amount
                // of -1000 on activity revenue makes bucket[0] = 1000.
                switch (category)
                {
                    case ActivityCategory.ActivityRevenue:
                        bucket[0] -= amount;
                        break;
                    case ActivityCategory.ActivityCost:
                        bucket[1] += amount;
                        break;
                    case ActivityCategory.OtherRevenue:
                        bucket[2] -= amount;
                        break;
                    case ActivityCategory.OtherExpense:
                        bucket[3] += amount;
                        break;
                }
            }

            // Totals start at zero and are read only after the AddSectionRows calls below have
            // received state.
            state.total = new decimal[4];
            foreach (DataRow centerRow in LoadCostCenterData(costCenterId).Rows)
            {
                int centerId = centerRow[Localization2.UiStrings.adj()] == DBNull.Value
                    ? 0
                    : Convert.ToInt32(
                        centerRow[Localization2.UiStrings.adj()],
                        CultureInfo.InvariantCulture);
                decimal[] centerBucket;
                // Centers with no classified ledger rows are skipped, so they produce no section.
                if (!buckets.TryGetValue(
                        centerId,
                        out centerBucket))
                    continue;
                string centerName = Convert.ToString(
                                        centerRow[Localization2.UiStrings.btw()],
                                        CultureInfo.InvariantCulture) ??
                                    string.Empty;
                string subtitle = Convert.ToString(
                                      centerRow[Localization2.UiStrings.dEY()],
                                      CultureInfo.InvariantCulture) ??
                                  string.Empty;
                // As in the usage matrix, only a non-null tR() value equal to 0 marks the center
                // inactive.
                bool isActive = (object)centerRow[Localization2.UiStrings.tR()] == DBNull.Value || Convert.ToInt32(
                    centerRow[Localization2.UiStrings.tR()],
                    CultureInfo.InvariantCulture) != 0;
                // The caption joins name and subtitle with the pay-type separator when a subtitle
                // exists, then appends the inactive suffix.
                AddSectionRows(Convert.ToString(
                        centerRow[Localization2.UiStrings.CiD()],
                        CultureInfo.InvariantCulture),
                    (string.IsNullOrWhiteSpace(subtitle)
                        ? centerName
                        : centerName + Localization2.UiStrings.PayTypeSeparator() + subtitle) + (isActive
                        ? string.Empty
                        : Localization2.UiStrings.dEr()),
                    centerBucket,
                    ref state);
            }

            // Rows without a center get a final section with an empty guide number, shown only
            // when no center filter is set.
            if (costCenterId <= 0 && buckets.TryGetValue(
                    0,
                    out decimal[] unassignedBucket))
                AddSectionRows(string.Empty, Localization2.UiStrings.dEy(), unassignedBucket, ref state);
            // The total row derives its computed columns from the four sums. For example, revenue
            // 5000, cost 3000, other revenue 200 and other expense 100 give an activity result of
            // 2000 and a net result of 5000 − 3000 + 200 − 100 = 2100.
            state.rows.Add(CreateMatrixRow(ref state.sort, string.Empty, Localization2.UiStrings.bfi(), Localization2.UiStrings.CUc(), new[]
            {
                MakeValueEntry(Localization2.UiStrings.ddJ(), state.total[0]), MakeValueEntry(
                    Localization2.UiStrings.ddI(),
                    state.total[1]), MakeValueEntry(Localization2.UiStrings.dEw(),
                    state.total[0] - state.total[1]), MakeValueEntry(Localization2.UiStrings.dEX(), state.total[2]),
                MakeValueEntry(Localization2.UiStrings.dEx(), state.total[3]), MakeValueEntry(
                    Localization2.UiStrings.CUd(),
                    state.total[0] - state.total[1] + state.total[2] - state.total[3])
            }));
            if (costCenterId <= 0)
            {
                DataTable incomeStatementComparison = new IncomeStatementComparisonService(this.database, this._closingRegHeadType).GetIncomeStatementComparison(fiscalYearId, null, asOfDate.Date, null, 0, false, true);
                // One income statement figure is compared with the net result and the difference
                // is rounded to 2 places. It is shown only if it exceeds 0.5 in absolute value,
                // the same threshold as the usage matrix.
                decimal difference = Math.Round(ReadTableAmount(incomeStatementComparison, Localization2.UiStrings.CTC()) - (state.total[0] - state.total[1] + state.total[2] - state.total[3]), 2, MidpointRounding.AwayFromZero);
                if (Math.Abs(difference) > 0.5m)
                {
                    state.rows.Add(CreateMatrixRow(ref state.sort, string.Empty, Localization2.UiStrings.dEZ(), Localization2.UiStrings.DGP(), new[]
                    {
                        MakeValueEntry(Localization2.UiStrings.CUd(), difference)
                    }));
                }
            }

            DataTable dataTable = MatrixDisclosureDataTableFactory.ToDataTable(state.rows, columns, Localization2.UiStrings.ddB());
            dataTable.ExtendedProperties[Localization2.UiStrings.mm()] = Localization2.UiStrings.dEz();
            return dataTable;
        }

        /// <summary>
        /// Public entry point for one disclosure schedule. It works out the previous-period source,
        /// builds the table through one of three paths, and attaches metadata for the caller in the
        /// table's ExtendedProperties.
        /// </summary>
        public DataTable GetScheduleData(
            DisclosureDefinition definition,
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            int costCenterId = 0,
            bool hideZeroRows = false,
            bool forceUseManualPrevious = false)
        {
            // The cache key joins Epoch, the current year, the previous year, the previous date
            // (as dates only) and the center with kc(), using deA() for missing values.
            // currentAsOfDate is not in the key because ResolvePreviousSource does not receive it.
            // When Epoch changes, entries cached under the old value no longer match.
            string cacheKey = DaqiqDatabaseContext.Epoch.ToString(CultureInfo.InvariantCulture)
                              + Localization2.UiStrings.kc()
                              + currentFiscalYearId.ToString(CultureInfo.InvariantCulture)
                              + Localization2.UiStrings.kc()
                              + (previousFiscalYearId.HasValue
                                  ? previousFiscalYearId.Value.ToString(CultureInfo.InvariantCulture)
                                  : Localization2.UiStrings.deA())
                              + Localization2.UiStrings.kc()
                              + (previousAsOfDate.HasValue ? previousAsOfDate.Value.Date.ToString(Localization2.UiStrings.Py(), CultureInfo.InvariantCulture) : Localization2.UiStrings.deA())
                              + Localization2.UiStrings.kc()
                              + costCenterId.ToString(CultureInfo.InvariantCulture);
            // The resolution is computed once per key and reused from _comparisonSourceCache on
            // later calls with the same arguments.
            if (!_comparisonSourceCache.TryGetValue(cacheKey, out FinancialComparisonSourceResult resolution))
            {
                resolution = new FinancialComparisonSourceService(database)
                    .ResolvePreviousSource(currentFiscalYearId, previousFiscalYearId, previousAsOfDate, costCenterId);
                _comparisonSourceCache[cacheKey] = resolution;
            }

            bool useManualPrevious = resolution.UseManualPrevious;
            int? resolvedPreviousFiscalYearId = resolution.PreviousFiscalYearId;
            DateTime? resolvedPreviousAsOfDate = resolution.PreviousAsOfDate;
            // The forced manual-previous fallback applies only when the resolution found neither a
            // manual source nor a previous year, the current year has no active pre-closing
            // trial-balance journal, and it has no ledger activity.
            if (forceUseManualPrevious &&
                !useManualPrevious &&
                !resolvedPreviousFiscalYearId.HasValue &&
                !DaqiqFiscalYearPolicyService.HasActivePreClosingTbJournal(
                    database,
                    currentFiscalYearId,
                    null) &&
                !new FinancialComparisonSourceService(database).FiscalYearHasLedgerActivity(currentFiscalYearId))
            {
                DateTime? impliedPreviousDate = this.FindLatestEntryDate(
                    currentFiscalYearId,
                    previousAsOfDate,
                    costCenterId);
                // The switch to manual previous happens only if a latest entry date exists and
                // posted entries exist for it. The previous as-of date then becomes that date
                // without its time.
                if (impliedPreviousDate.HasValue && this.HasPostedEntries(
                        currentFiscalYearId,
                        impliedPreviousDate.Value,
                        costCenterId))
                {
                    useManualPrevious = true;
                    resolvedPreviousAsOfDate = impliedPreviousDate.Value.Date;
                }
            }

            // Set on the instance before any branch runs. It falls back to the current year when
            // the resolution names no manual-balances year.
            _manualPreviousFiscalYearId = resolution.ManualBalancesFiscalYearId ?? currentFiscalYearId;
            DataTable dataTable;
            // The asset path builds from current-year data only. Zero rows are pruned before
            // indenting, so the indent is applied only to the rows that remain.
            if (this.IsAssetSchedule(definition))
            {
                List<AssetDisclosureRow> uiRows = this.BuildRows(
                    definition,
                    currentFiscalYearId,
                    currentAsOfDate,
                    costCenterId);
                dataTable = AssetDisclosureDataTableFactory.ToDataTable(
                    uiRows,
                    Localization2.UiStrings.dea());
                AppendAmountColumns(dataTable, uiRows);
                if (hideZeroRows)
                    PruneRedundantRows(dataTable);
                AssetDisclosureDataTableFactory.ApplyIndent(dataTable);
                dataTable.ExtendedProperties[Localization2.UiStrings.dCP()] = true;
                dataTable.ExtendedProperties[Localization2.UiStrings.deB()] = definition?.Code ?? Localization2.UiStrings.EmptyValueText();
            }
            else if (this.IsMatrixDisclosure(definition))
            {
                dataTable = this.BuildScheduleTable(
                    definition,
                    currentFiscalYearId,
                    resolvedPreviousFiscalYearId,
                    currentAsOfDate,
                    resolvedPreviousAsOfDate,
                    costCenterId,
                    useManualPrevious);
                if (hideZeroRows)
                {
                    // Schedule 29 keeps its zero rows even when hideZeroRows is set.
                    if (definition == null || definition.ScheduleNumber != 29)
                        MatrixDisclosureDataTableFactory.RemoveZeroRows(dataTable);
                }

                MatrixDisclosureDataTableFactory.ApplyIndent(dataTable);
                dataTable.ExtendedProperties[Localization2.UiStrings.deb()] = true;
                dataTable.ExtendedProperties[Localization2.UiStrings.deC()] = definition?.Code ?? Localization2.UiStrings.EmptyValueText();
            }
            else
            {
                dataTable = DisclosureDataTableFactory.ToDataTable(
                    this.BuildStandardRows(
                        definition,
                        currentFiscalYearId,
                        resolvedPreviousFiscalYearId,
                        currentAsOfDate,
                        resolvedPreviousAsOfDate,
                        costCenterId,
                        useManualPrevious),
                    Localization2.UiStrings.dec());
                // Change columns are recalculated before zero rows are removed, so pruning judges
                // the final values.
                DisclosureDataTableFactory.RecalculateChanges(dataTable);
                if (hideZeroRows)
                {
                    DisclosureDataTableFactory.RemoveZeroRows(dataTable);
                }

                DisclosureDataTableFactory.ApplyIndent(dataTable);
                LinkMovementSheet(dataTable, definition, currentFiscalYearId, currentAsOfDate, costCenterId, hideZeroRows);
                string note = BuildScheduleTitle(definition, dataTable);
                // The title note is used only if nothing has already placed a note under mm(), for
                // example through LinkMovementSheet.
                if (!string.IsNullOrWhiteSpace(note) && !dataTable.ExtendedProperties.ContainsKey(Localization2.UiStrings.mm()))
                {
                    dataTable.ExtendedProperties[Localization2.UiStrings.mm()] = note;
                }
            }

            dataTable.ExtendedProperties[Localization2.UiStrings.Dfl()] = resolution.SourceCode;
            dataTable.ExtendedProperties[Localization2.UiStrings.DGy()] = resolution.SourceCaption;
            if (resolvedPreviousAsOfDate.HasValue)
                dataTable.ExtendedProperties[Localization2.UiStrings.DGu()] = resolvedPreviousAsOfDate.Value.Date;
            dataTable.ExtendedProperties[Localization2.UiStrings.adK()] = costCenterId;
            dataTable.ExtendedProperties[Localization2.UiStrings.deD()] = costCenterId > 0;
            // A non-empty smart note replaces whatever note was set before. An empty result leaves
            // the existing note in place.
            string smartNote = SmartDisclosureNarrativeBuilder.BuildOrEnrichNote(definition, dataTable, currentAsOfDate);
            if (!string.IsNullOrWhiteSpace(smartNote))
                dataTable.ExtendedProperties[Localization2.UiStrings.mm()] = smartNote;
            dataTable.ExtendedProperties[Localization2.UiStrings.DSF()] = definition?.ScheduleNumber ?? 0;
            dataTable.ExtendedProperties[Localization2.UiStrings.dbm()] = definition?.Name ?? Localization2.UiStrings.EmptyValueText();
            // The total is read last, after pruning, so it reflects the rows the caller will
            // actually see.
            dataTable.ExtendedProperties[Localization2.UiStrings.dCQ()] = ReadTotalAmount(dataTable);
            dataTable.DefaultView.Sort = Localization2.UiStrings.Crq();
            return dataTable;
        }

        /// <summary>
        /// Returns the statement-rounded amount of the last total row. It returns 0 when the table
        /// is null or empty, has none of the three amount columns, or has no qualifying row.
        /// </summary>
        private static decimal ReadTotalAmount(DataTable table)
        {
            if (table == null || table.Rows.Count == 0)
                return 0m;
            // Column priority is bpV(), then TotalField(), then ddc(). The matrix tables built
            // above use ddc().
            string amountColumn = table.Columns.Contains(Localization2.UiStrings.bpV()) ? Localization2.UiStrings.bpV() : (table.Columns.Contains(
                Localization2.UiStrings.TotalField())
                ? Localization2.UiStrings.TotalField()
                : (table.Columns.Contains(
                    Localization2.UiStrings.ddc())
                    ? Localization2.UiStrings.ddc()
                    : null));
            if (amountColumn == null)
                return 0m;
            // Rows are scanned from last to first, so a grand total appended after subtotals is
            // found before them.
            for (int index = table.Rows.Count - 1; index >= 0; index--)
            {
                DataRow dataRow = table.Rows[index];
                if ((table.Columns.Contains(Localization2.UiStrings.DGn()) &&
                     dataRow[Localization2.UiStrings.DGn()] !=
                     DBNull.Value &&
                     Convert.ToBoolean(
                         dataRow[Localization2.UiStrings.DGn()])) ||
                    (table.Columns.Contains(Localization2.UiStrings.DFk()) &&
                     string.Equals(
                         Convert.ToString(
                             dataRow[
                                 Localization2.UiStrings.DFk()]),
                         Localization2.UiStrings.CUc(),
                         StringComparison.OrdinalIgnoreCase)) &&
                    dataRow[amountColumn] != DBNull.Value)
                    return DaqiqDecimalPrecision.RoundStatement(Convert.ToDecimal(dataRow[amountColumn]));
            }

            return 0m;
        }

        /// <summary>
        /// Must agree with BuildScheduleTable: a schedule number listed here without a case there
        /// would fall through to an empty table. A null definition is never a matrix.
        /// </summary>
        private bool IsMatrixDisclosure(DisclosureDefinition definition)
        {
            if (definition == null) return false;
            if (IsContractReportKind(definition.Kind)) return true;
            if (IsSignOffSchedule(definition.Kind)) return true;
            switch (definition.ScheduleNumber) { case 21: case 22: case 24: case 25: case 26: case 29: return true; default: return false; }
        }

        /// <summary>
        /// Kind takes priority over schedule number. Contract kinds go to the six-argument
        /// overload, which receives no useManualPrevious, and sign-off kinds go to their own
        /// builder.
        /// </summary>
        private DataTable BuildScheduleTable(DisclosureDefinition definition, int currentFiscalYearId, int? previousFiscalYearId, DateTime currentAsOfDate, DateTime? previousAsOfDate, int costCenterId, bool useManualPrevious)
        {
            if (IsContractReportKind(definition.Kind)) return this.BuildScheduleTable(definition, currentFiscalYearId, previousFiscalYearId, currentAsOfDate, previousAsOfDate, costCenterId);
            if (IsSignOffSchedule(definition.Kind)) return BuildSignOffScheduleTable(definition, currentFiscalYearId, previousFiscalYearId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
            switch (definition.ScheduleNumber)
            {
                case 21: return this.BuildUsageMatrixTable(definition, currentFiscalYearId, currentAsOfDate, costCenterId);
                case 22: return this.BuildMatrixDisclosureTable(definition, currentFiscalYearId, currentAsOfDate, costCenterId);
                case 24: return this.BuildMatrixTable(definition, currentFiscalYearId, costCenterId);
                case 25: return BuildFixedCapitalTable(definition, currentFiscalYearId, previousFiscalYearId, currentAsOfDate, previousAsOfDate, costCenterId, useManualPrevious);
                case 26: return this.BuildComparativeTable(definition, currentFiscalYearId, previousFiscalYearId, currentAsOfDate, previousAsOfDate);
                case 29: return this.BuildInvestmentPropertyTable(definition, currentFiscalYearId, currentAsOfDate);
                // Unknown numbers produce an empty matrix table with no columns.
                default: return MatrixDisclosureDataTableFactory.CreateTable(new string[0], Localization2.UiStrings.ddB());
            }
        }
    }
}
