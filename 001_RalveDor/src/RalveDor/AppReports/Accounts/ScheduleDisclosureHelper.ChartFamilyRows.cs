/*
 * Builds disclosure-schedule rows for inventory, receivables and generic sections from ledger
 * balances grouped by chart-of-account code prefixes. BuildLedger loads current and previous
 * balances for a prefix set once, plus an optional chart tree read from the database. The row
 * builders then sum those balances per family, append rows through a sort counter passed by ref,
 * and may expand a single-prefix section into next-level children using the tree. A remainder row
 * catches balances under a root that the listed families do not cover, so the order of calls fixes
 * both row order and sort numbers before subtotal and total rows are appended.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppReports.Common;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppReports.Accounts
{
    public sealed partial class ScheduleDisclosureHelper
    {
        /// <summary>
        /// Adds every balance whose key matches at least one normalized prefix. Open and close
        /// amounts go through ApplyBalanceBasisSign with the account type, so the basis decides
        /// their sign, while the debit, credit and counter columns are summed as stored. A null
        /// dictionary or an empty prefix set returns all zeros.
        /// </summary>
        private static (decimal openRaw, decimal debit, decimal credit, decimal counterDebit, decimal counterCredit, decimal closeRaw)
            SumBalances(Dictionary<string, ScheduleDisclosureHelper.TrialBalanceRow> balances, IEnumerable<string> codes, BalanceBasis basis)
        {
            decimal openRaw = 0;
            decimal debit = 0;
            decimal credit = 0;
            decimal counterDebit = 0;
            decimal counterCredit = 0;
            decimal closeRaw = 0;
            // Prefixes are normalized by CollectChartPrefixes, and an empty result means nothing
            // can match.
            string[] prefixes = CollectChartPrefixes(codes);
            if (balances == null || prefixes.Length == 0)
                return (0, 0, 0, 0, 0, 0);

            // Any stops at the first matching prefix, so an account covered by two overlapping
            // prefixes is still added only once.
            foreach (var pair in balances)
            {
                // A fresh filter carries the current pair so that its MatchesPrefix method can
                // serve as the predicate for Any, and the match test itself lives there.
                var filter = new ScheduleDisclosureHelper.LedgerKeyFilter();
                filter.PrefixEntry = pair;
                if (prefixes.Any(filter.MatchesPrefix))
                {
                    var item = filter.PrefixEntry.Value;
                    openRaw += ApplyBalanceBasisSign(basis, item.AccountType, item.OpenRaw);
                    closeRaw += ApplyBalanceBasisSign(basis, item.AccountType, item.CloseRaw);
                    debit += item.Debit;
                    credit += item.Credit;
                    counterDebit += item.CounterDebit;
                    counterCredit += item.CounterCredit;
                }
            }
            return (openRaw, debit, credit, counterDebit, counterCredit, closeRaw);
        }
        /// <summary>
        /// Reads chart rows restricted to the given prefixes into a tree keyed by exact code under
        /// ordinal comparison. An empty prefix set returns an empty tree without querying the
        /// database.
        /// </summary>
        private Dictionary<string, ScheduleDisclosureHelper.ChartNode> BuildChartTree(IEnumerable<string> codes)
        {
            var tree = new Dictionary<string, ScheduleDisclosureHelper.ChartNode>(StringComparer.Ordinal);
            string[] prefixes = CollectChartPrefixes(codes);
            if (prefixes.Length == 0)
                return tree;

            // The SQL text is assembled from string-table parts around a prefix condition that
            // UasChartMap.SqlPrefixCondition builds over the code column.
            string sql = Localization2.UiStrings.dFq() + RalveDor.AppClasses.Accounts.Chart.UasChartMap.SqlPrefixCondition(Localization2.UiStrings.z(), prefixes) + Localization2.UiStrings.axF();
            var tb = new DataTable();
            database.GetData(sql, null, tb);
            foreach (DataRow r in tb.Rows)
            {
                string code = Convert.ToString(r[Localization2.UiStrings.z()]) ?? string.Empty;
                // Rows with an empty or null code are skipped, since they cannot serve as keys.
                if (code.Length == 0) continue;
                // A repeated code overwrites the earlier entry. A null level becomes 0, and
                // GetLineBreakdown treats level 0 as not expandable.
                tree[code] = new ScheduleDisclosureHelper.ChartNode
                {
                    Code = code,
                    Name = Convert.ToString(r[Localization2.UiStrings.aa()]) ?? string.Empty,
                    Level = r[Localization2.UiStrings.Dep()] == DBNull.Value ? 0 : Convert.ToInt32(r[Localization2.UiStrings.Dep()])
                };
            }
            return tree;
        }
        /// <summary>
        /// Loads current and previous balances for the same prefixes through the cached loader. The
        /// ProfitLoss basis switches that loader to income-statement mode, and the previous period
        /// may come from opening balances when previousFromOpening is set. With withTree false the
        /// tree stays empty, so later sections cannot expand into children.
        /// </summary>
        private ScheduleDisclosureHelper.BalancePair BuildLedger(IEnumerable<string> codes, BalanceBasis basis, int yearId, int? previousYearId, DateTime asOf, DateTime? previousAsOf, int branchId, bool previousFromOpening, bool withTree = true)
        {
            string[] prefixes = CollectChartPrefixes(codes);
            bool incomeStatement = basis == BalanceBasis.ProfitLoss;
            return new ScheduleDisclosureHelper.BalancePair
            {
                Kind = basis,
                Current = LoadLedgerBalancesCached(prefixes, yearId, asOf, branchId, incomeStatement, false, true),
                Previous = LoadLedgerBalancesCached(prefixes, previousYearId, previousAsOf, branchId, incomeStatement, previousFromOpening, true),
                Tree = withTree ? BuildChartTree(prefixes) : new Dictionary<string, ScheduleDisclosureHelper.ChartNode>(StringComparer.Ordinal)
            };
        }
        /// <summary>
        /// Only families passed by Disclosures.Active produce rows, each through AddSectionRows
        /// with the shared sort counter. The result is the sum of the section totals, and an empty
        /// or fully inactive list yields zeros and no rows.
        /// </summary>
        private (decimal current, decimal previous) AddFamilyRows(
            List<DisclosureStandardRow> rows,
            ref int sort,
            IEnumerable<RalveDor.AppClasses.Accounts.Chart.ChartFamily> families,
            ScheduleDisclosureHelper.BalancePair ledger,
            bool expandChildren = true)
        {
            decimal current = 0, previous = 0;
            foreach (var family in RalveDor.AppReports.Common.UasStatementMap.Disclosures.Active(families))
            {
                var sums = AddSectionRows(rows, ref sort, family.Title, family.Prefixes, ledger, expandChildren);
                current += sums.current;
                previous += sums.previous;
            }
            return (current, previous);
        }
        /// <summary>
        /// Sums both periods over the section's prefixes and builds the guide number by joining
        /// those prefixes with a string-table separator. A child breakdown is tried only when
        /// expandChildren is set and there is exactly one prefix.
        /// </summary>
        private (decimal current, decimal previous) AddSectionRows(
            List<DisclosureStandardRow> rows,
            ref int sort,
            string title,
            string[] codes,
            ScheduleDisclosureHelper.BalancePair ledger,
            bool expandChildren)
        {
            string[] prefixes = CollectChartPrefixes(codes);
            decimal current = SumBalances(ledger.Current, prefixes, ledger.Kind);
            decimal previous = SumBalances(ledger.Previous, prefixes, ledger.Kind);
            string guide = string.Join(Localization2.UiStrings.Lu(), prefixes);
            var children = expandChildren && prefixes.Length == 1 ? GetLineBreakdown(prefixes[0], ledger) : new List<(string code, string name, decimal current, decimal previous)>();

            // A single flat row is used when there are no children, or only one child whose code
            // equals the prefix itself. For example, with prefix "14", a breakdown of only "14"
            // stays flat, while a breakdown of only "141" still gets a header and one child row.
            // The Count check short-circuits, so children[0] is read only when a child exists.
            if (children.Count <= 1 && !(children.Count == 1 && !string.Equals(children[0].code, prefixes[0], StringComparison.Ordinal)))
            {
                rows.Add(CreateSectionRow(guide, title, ++sort, current, previous));
                return (current, previous);
            }
            // The header carries the section totals from the prefix sum, not a sum of the child
            // rows.
            rows.Add(new DisclosureStandardRow
            {
                GuideNo = guide,
                Description = title ?? string.Empty,
                Level = 1,
                SortOrder = ++sort,
                RowType = Localization2.UiStrings.DTX(),
                IsBold = true,
                CurrentAmount = current,
                PreviousAmount = previous
            });
            // Each child is demoted to level 2 and takes the next sort number in breakdown order.
            foreach (var child in children)
            {
                var row = CreateSectionRow(child.code, child.name, ++sort, child.current, child.previous);
                row.Level = 2;
                rows.Add(row);
            }
            return (current, previous);
        }
        /// <summary>
        /// Splits one line code into buckets at the next chart level, filled by AccumulateBuckets
        /// from the current and previous balances. The result is empty when the code is absent from
        /// the tree, its level is 0 or less, or the next level would exceed 5.
        /// </summary>
        private List<(string code, string name, decimal current, decimal previous)> GetLineBreakdown(string lineCode, BalancePair ledger)
        {
            BucketAccumulationContext context = default;
            context.lineCode = lineCode;
            context.ledger = ledger;
            var result = new List<(string code, string name, decimal current, decimal previous)>();
            ChartNode su;
            if (context.ledger.Tree == null || !context.ledger.Tree.TryGetValue(context.lineCode, out su))
                return result;

            // Buckets sit one level below the line. A line at level 3 groups by level-4 codes,
            // while a line at level 5 would need level 6 and so returns empty.
            context.targetLevel = su.Level + 1;
            if (su.Level <= 0 || context.targetLevel > 5)
                return result;

            context.buckets = new Dictionary<string, (decimal, decimal)>(StringComparer.Ordinal);
            // The boolean decides which slot of the bucket pair receives the amounts, so current
            // amounts fill the first slot and previous amounts fill the second.
            AccumulateBuckets(context.ledger.Current, true, ref context);
            AccumulateBuckets(context.ledger.Previous, false, ref context);

            // Ordinal ordering keeps child rows in code order. A bucket code missing from the tree
            // uses the code itself as its name.
            foreach (var pair in context.buckets.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                string name = context.ledger.Tree.TryGetValue(pair.Key, out var node) ? node.Name : pair.Key;
                result.Add((pair.Key, name, pair.Value.Item1, pair.Value.Item2));
            }
            return result;
        }
        /// <summary>
        /// Walks the code's prefixes from longest to shortest, stopping one character above the
        /// root's length. It returns the first prefix present in the tree at the requested level.
        /// For code "40105", root "40" and level 3, it tries "40105", "4010" and "401" in turn. If
        /// nothing matches, or the code is no longer than the root, rootCode is returned.
        /// </summary>
        private static string FindParentCode(string code, string rootCode, int level, Dictionary<string, ScheduleDisclosureHelper.ChartNode> tree)
        {
            string key = null;
            for (int i = code.Length; i > rootCode.Length; i--)
            {
                string candidate = code.Substring(0, i);
                if (tree.TryGetValue(candidate, out var node) && node.Level == level)
                {
                    key = candidate;
                    break;
                }
            }
            return key ?? rootCode;
        }
        /// <summary>
        /// Adds one row for balances under the family's root prefixes, summed by
        /// SumUncoveredBalances with the covered families' prefixes in the shared context. An
        /// inactive family returns zeros without adding a row.
        /// </summary>
        private (decimal current, decimal previous) AddFamilyWithTotal(
            List<DisclosureStandardRow> rows,
            ref int sort,
            RalveDor.AppClasses.Accounts.Chart.ChartFamily family,
            IEnumerable<RalveDor.AppClasses.Accounts.Chart.ChartFamily> coveredFamilies,
            ScheduleDisclosureHelper.BalancePair ledger)
        {
            FamilyContext context = default;
            context.ledger = ledger;
            if (!RalveDor.AppReports.Common.UasStatementMap.Disclosures.IsActive(family))
                return (0, 0);

            context.rootPrefixes = CollectChartPrefixes(family.Prefixes);
            context.covered = CollectChartPrefixes(coveredFamilies);
            decimal current = SumUncoveredBalances(context.ledger.Current, ref context);
            decimal previous = SumUncoveredBalances(context.ledger.Previous, ref context);
            // The row is added only when at least one period is non-zero, and its title is the
            // family title behind a string-table prefix.
            if (current != 0 || previous != 0)
            {
                rows.Add(CreateSectionRow(family.Join(Localization2.UiStrings.Lu()),
                    (Localization2.UiStrings.dFR()) + family.Title,
                    ++sort,
                    current,
                    previous));
            }
            return (current, previous);
        }
        /// <summary>
        /// Chooses between two queries depending on whether the fiscal year has a closing date. The
        /// date parameter, truncated to the day, is bound only in that case, and the result is one
        /// integer id per returned row.
        /// </summary>
        private List<int> LoadAccountIds(int yearId, int groupId)
        {
            var list = new List<int>();
            DateTime? fromD = FindFiscalYearClosingDate(yearId);
            string sql = fromD != null ? Localization2.UiStrings.dFS() : Localization2.UiStrings.dFr();
            var pars = new List<MySqlParameter> { new MySqlParameter(Localization2.UiStrings.dFs(), MySqlDbType.Int32) { Value = groupId } };
            if (fromD.HasValue) pars.Add(new MySqlParameter(Localization2.UiStrings.dFT(), MySqlDbType.Date) { Value = fromD.Value.Date });
            var tb = new DataTable();
            database.GetData(sql, pars.ToArray(), tb);
            foreach (DataRow r in tb.Rows) list.Add(Convert.ToInt32(r[Localization2.UiStrings.gC()]));
            return list;
        }
        /// <summary>
        /// Spreads a rounded amount over the line rows by weight and adds each share into
        /// fieldAmounts. Missing keys start at 0, so repeated calls accumulate. A zero amount, or a
        /// null or empty list, changes nothing.
        /// </summary>
        private void AllocateAmount(
          decimal amount,
          List<ScheduleDisclosureHelper.AllocationField> lineRows,
          Dictionary<string, decimal> weightSource,
          Dictionary<string, decimal> fieldAmounts)
        {
            var context = new ScheduleDisclosureHelper.AllocationContext();
            context.weightSource = weightSource;
            amount = RoundAmount(amount);
            if (amount == 0 || lineRows == null || lineRows.Count == 0) return;
            // Candidates are the rows accepted by HasSignificantWeight on the weight source.
            List<ScheduleDisclosureHelper.AllocationField> candidates = lineRows.Where(context.HasSignificantWeight).ToList();
            List<ScheduleDisclosureHelper.AllocationField> preferred, strongest;
            decimal sum;
            // With no weighted candidate, the whole amount goes to the first non-null row, and
            // nothing happens if every row is null.
            if (candidates.Count == 0)
            {
                ScheduleDisclosureHelper.AllocationField first = lineRows.FirstOrDefault(ScheduleDisclosureHelper.DelegateCache.Instance.IsNotNullEntry);
                if (first == null) return;
                if (!fieldAmounts.ContainsKey(first.FieldName)) fieldAmounts[first.FieldName] = 0;
                fieldAmounts[first.FieldName] = RoundAmount(fieldAmounts[first.FieldName] + amount);
                return;
            }
            preferred = candidates.Where(context.HasUnitWeight).ToList();
            strongest = preferred.Where(context.HasLargeWeight).ToList();
            // The set narrows to rows accepted by HasLargeWeight among those accepted by
            // HasUnitWeight, or else to the HasUnitWeight rows, and each step applies only when
            // that set is non-empty.
            if (strongest.Count > 0) candidates = strongest; else if (preferred.Count > 0) candidates = preferred;
            sum = candidates.Sum(context.AbsoluteWeight);
            // A zero weight sum would divide by zero, so the amount is left unallocated.
            if (sum == 0) return;
            decimal allocated = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                ScheduleDisclosureHelper.AllocationField row = candidates[i];
                decimal part;
                // The last candidate takes the remainder, so the parts add up exactly to the
                // rounded amount. If RoundAmount keeps two places, 100 over three equal weights
                // gives 33.33, 33.33 and 33.34.
                if (i == candidates.Count - 1) part = RoundAmount(amount - allocated);
                else
                {
                    // The indexer throws if a candidate's FieldName is not a key of weightSource.
                    decimal w = Math.Abs(context.weightSource[row.FieldName]);
                    part = RoundAmount(amount * (w / sum));
                    allocated += part;
                }
                if (!fieldAmounts.ContainsKey(row.FieldName)) fieldAmounts[row.FieldName] = 0;
                fieldAmounts[row.FieldName] = RoundAmount(fieldAmounts[row.FieldName] + part);
            }
        }
        /// <summary>
        /// One balance-sheet ledger covers the inventory root, the write-down allowance and the
        /// fair-value adjustment families. Rows follow in this order: possession lines, the
        /// uncovered remainder, an owned subtotal, consignment, a total, letters of credit, a
        /// total, then credit-natural deductions and a net row.
        /// </summary>
        private List<DisclosureStandardRow> BuildInventoryRows(
            DisclosureDefinition definition,
            int yearId, int? previousYearId, DateTime asOf, DateTime? previousAsOf, int branchId, bool previousFromOpening)
        {
            var rows = new List<DisclosureStandardRow>();
            int s = 0;

            var ledger = BuildLedger(
                CollectChartPrefixes(System.Linq.Enumerable.Concat(
            new[] {
        RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryRoot,
        RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryWriteDownAllowance },
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryFairValueAdjustments)),
                BalanceBasis.BalanceSheet,
                yearId, previousYearId, asOf, previousAsOf, branchId, previousFromOpening);

            // These families are excluded from the remainder row, so consignment and
            // letters-of-credit balances are not counted in the owned subtotal as well as in their
            // own sections.
            var possessionFamilies = RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryPossessionLines
            .Concat(new[]
        {
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryConsignment,
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryLettersOfCredit })
    .ToList();

            var owned = AddFamilyRows(
                rows, ref s,
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryPossessionLines, ledger);
            var b4 = AddFamilyWithTotal(
                rows, ref s,
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryRoot,
                possessionFamilies, ledger);
            // The owned subtotal is the possession lines plus the uncovered remainder of the
            // inventory root.
            decimal ownedCurrent = owned.current + b4.current;
            decimal ownedPrevious = owned.previous + b4.previous;
            rows.Add(CreateTotalRow(Localization2.UiStrings.dFt(), ++s, ownedCurrent, ownedPrevious));

            decimal consigned = 0, consignedPrevious = 0;
            if (RalveDor.AppReports.Common.UasStatementMap.Disclosures.IsActive(
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryConsignment))
            {
                var g = AddSectionRows(
                    rows, ref s,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryConsignment.Title,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryConsignment.Prefixes, ledger, true);
                consigned = g.current;
                consignedPrevious = g.previous;
            }
            // Consignment adds zero when its family is inactive, so this total can equal the owned
            // subtotal.
            decimal finalCurrent = ownedCurrent + consigned;
            decimal finalPrevious = ownedPrevious + consignedPrevious;
            rows.Add(CreateTotalRow(Localization2.UiStrings.dFU(), ++s, finalCurrent, finalPrevious));

            if (RalveDor.AppReports.Common.UasStatementMap.Disclosures.IsActive(
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryLettersOfCredit))
            {
                var lc = AddSectionRows(
                    rows, ref s,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryLettersOfCredit.Title,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryLettersOfCredit.Prefixes, ledger, true);
                finalCurrent += lc.current;
                finalPrevious += lc.previous;
            }
            rows.Add(CreateTotalRow(Localization2.UiStrings.CUC(), ++s, finalCurrent, finalPrevious));

            // Deductions are summed on the credit-natural basis, shown as their own rows and
            // subtracted from the final total.
            decimal lowerDeductions = 0, lowerDeductionsPrevious = 0;
            bool hasDeductions = false;

            if (RalveDor.AppReports.Common.UasStatementMap.Disclosures.IsActive(
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryWriteDownAllowance))
            {
                decimal currentAllowance = SumBalances(ledger.Current,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryWriteDownAllowance.Prefixes,
                    BalanceBasis.CreditNatural);
                decimal previousAllowance = SumBalances(ledger.Previous,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryWriteDownAllowance.Prefixes,
                    BalanceBasis.CreditNatural);
                // A row and the deduction flag are set only when either period is non-zero.
                if (currentAllowance != 0 || previousAllowance != 0)
                {
                    rows.Add(CreateSectionRow(
                        RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryWriteDownAllowance.Join(Localization2.UiStrings.Lu()),
                        RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryWriteDownAllowance.Title,
                        ++s, currentAllowance, previousAllowance));
                    lowerDeductions += currentAllowance;
                    lowerDeductionsPrevious += previousAllowance;
                    hasDeductions = true;
                }
            }

            // Each active fair-value family is handled like the allowance, with its own row when
            // non-zero.
            foreach (var fa in RalveDor.AppReports.Common.UasStatementMap.Disclosures.Active(
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.InventoryFairValueAdjustments))
            {
                decimal current = SumBalances(ledger.Current, fa.Prefixes, BalanceBasis.CreditNatural);
                decimal previous = SumBalances(ledger.Previous, fa.Prefixes, BalanceBasis.CreditNatural);
                if (current != 0 || previous != 0)
                {
                    rows.Add(CreateSectionRow(fa.Join(Localization2.UiStrings.Lu()), fa.Title, ++s, current, previous));
                    lowerDeductions += current;
                    lowerDeductionsPrevious += previous;
                    hasDeductions = true;
                }
            }

            // The net row appears only when at least one deduction row was added.
            if (hasDeductions)
                rows.Add(CreateTotalRow(Localization2.UiStrings.dFu(), ++s,
                    finalCurrent - lowerDeductions,
                    finalPrevious - lowerDeductionsPrevious));

            return rows;
        }

        /// <summary>
        /// Builds the receivables schedule from one balance-sheet ledger over the receivables root,
        /// its allowance and the rejected-cheque families. The closing row is the gross subtotal
        /// minus the allowance, supplier debit balances and netted offsets.
        /// </summary>
        private List<DisclosureStandardRow> BuildReceivablesRows(
            DisclosureDefinition definition,
            int yearId, int? previousYearId, DateTime asOf, DateTime? previousAsOf, int branchId, bool previousFromOpening)
        {
            var rows = new List<DisclosureStandardRow>();
            int s = 0;
            RalveDor.AppClasses.Accounts.Chart.ChartFamily[] rejectedCheques = GetRejectedChequeFamilies();
            var recRoots = new[] {
        RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesRoot,
        RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance };
            var ledger = BuildLedger(
                CollectChartPrefixes(recRoots.Concat(rejectedCheques)),
                BalanceBasis.BalanceSheet,
                yearId, previousYearId, asOf, previousAsOf, branchId, previousFromOpening);
            // These swept totals of all loaded balances are shown only at the end, through
            // AppendTotalRowIfNonZero, when non-zero.
            decimal arc = SweepBalancesToTotal(ledger.Current, true);
            decimal arp = SweepBalancesToTotal(ledger.Previous, true);

            var lines = AddFamilyRows(
                rows, ref s,
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivableLines, ledger);
            var remainder = AddFamilyWithTotal(
                rows, ref s,
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesRoot,
                RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivableLines, ledger);
            // Rejected-cheque families are added after the remainder row and are not in its
            // covered list.
            var rejected = AddFamilyRows(rows, ref s, rejectedCheques, ledger);
            decimal cur = lines.current + remainder.current + rejected.current;
            decimal prev = lines.previous + remainder.previous + rejected.previous;
            rows.Add(CreateTotalRow(Localization2.UiStrings.dFV(), ++s, cur, prev));

            decimal remCur = 0, remPrev = 0;
            if (RalveDor.AppReports.Common.UasStatementMap.Disclosures.IsActive(
            RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance))
            {
                remCur = SumBalances(
                    ledger.Current,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance.Prefixes,
                    BalanceBasis.CreditNatural);
                remPrev = SumBalances(
                    ledger.Previous,
                    RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance.Prefixes,
                    BalanceBasis.CreditNatural);
                // The allowance row is shown only when non-zero, but remCur and remPrev are
                // subtracted in the closing row either way.
                if (remCur != 0 || remPrev != 0)
                    rows.Add(CreateSectionRow(
                        RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance.Join(Localization2.UiStrings.Lu()),
                        RalveDor.AppReports.Common.UasStatementMap.Disclosures.ReceivablesAllowance.Title,
                        ++s, remCur, remPrev));
            }

            // Supplier debits are shown negated. The prior amount is skipped as zero when the
            // current amount is zero and a branch is selected.
            decimal supplierDebits = ComputeSupplierDebitAmount(yearId, new DateTime?(asOf), branchId, false);
            decimal supplierDebitsPrior = supplierDebits == 0 && branchId > 0 ? 0 : ComputeSupplierDebitAmount(previousYearId, previousAsOf, branchId, previousFromOpening);
            if (supplierDebits != 0 || supplierDebitsPrior != 0)
                rows.Add(CreateSectionRow(string.Empty, Localization2.UiStrings.dFv(), ++s, -supplierDebits, -supplierDebitsPrior));

            decimal netted = ComputeNettedOffset(yearId, asOf, branchId);
            // The prior netted offset needs both a previous year and a previous date, and is not
            // computed when the previous period comes from opening balances.
            decimal nettedPrior = !previousFromOpening && previousYearId.HasValue && previousAsOf.HasValue
                ? ComputeNettedOffset(previousYearId.Value, previousAsOf.Value, branchId)
                : 0;
            if (netted != 0 || nettedPrior != 0)
                rows.Add(CreateSectionRow(string.Empty, Localization2.UiStrings.dFW(), ++s, -netted, -nettedPrior));

            // The same deductions apply to each period. For example, 1,000 gross minus 50
            // allowance, 30 supplier debits and 20 netted gives a closing of 900.
            decimal closing = cur - remCur - supplierDebits - netted;
            decimal closingPrior = prev - remPrev - supplierDebitsPrior - nettedPrior;
            rows.Add(CreateTotalRow(Localization2.UiStrings.bvi(), ++s, closing, closingPrior));
            return AppendTotalRowIfNonZero(rows, Localization2.UiStrings.dFw(), arc, arp);
        }
        /// <summary>
        /// Builds a generic section in which family rows come first, then the root's uncovered
        /// remainder and a total row. The ledger uses the root's prefixes when the root is active,
        /// and otherwise the families' own prefixes. A null family list counts as empty.
        /// </summary>
        private List<DisclosureStandardRow> BuildSection(
            RalveDor.AppClasses.Accounts.Chart.ChartFamily root,
            IEnumerable<RalveDor.AppClasses.Accounts.Chart.ChartFamily> families,
            string totalTitle,
            BalanceBasis basis, int yearId, int? previousYearId, DateTime asOf, DateTime? previousAsOf, int branchId, bool previousFromOpening,
            Action<ScheduleDisclosureHelper.BalancePair> inspectLedger = null)
        {
            var rows = new List<DisclosureStandardRow>();
            int s = 0;
            var exclude = (families ?? Enumerable.Empty<RalveDor.AppClasses.Accounts.Chart.ChartFamily>())
            .ToList();
            string[] accounts = root != null && RalveDor.AppReports.Common.UasStatementMap.Disclosures.IsActive(root)
            ? CollectChartPrefixes(root.Prefixes)
            : CollectChartPrefixes(exclude);
            var o = BuildLedger(
            accounts, basis, yearId, previousYearId, asOf, previousAsOf, branchId, previousFromOpening);
            // The optional callback sees the loaded ledger before any rows are built.
            inspectLedger?.Invoke(o);
            var l = AddFamilyRows(rows, ref s, exclude, o);
            // Without a root there is no remainder row, and its contribution is zero.
            var m = root == null ? (current: 0m, previous: 0m) : AddFamilyWithTotal(rows, ref s, root, exclude, o);
            // The assignment s = s + 1 advances the counter just as ++s does elsewhere, so the
            // total row sorts after every section row.
            rows.Add(CreateTotalRow(totalTitle,
            s = s + 1,
            l.current + m.current,
            l.previous + m.previous));
            return rows;
        }
    }
}
