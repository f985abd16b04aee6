/*
 * Produces a comparative statement of financial position as a DataTable.
 * GetFinancialPositionTemplateComparison loads the chart tree and accounts, reads per-account
 * balances for the current period, an optional comparison period and an optional third column,
 * adjusts those tables in place for restatement and netting, and passes them to ClassifyRows,
 * which assigns each account a section and bucket. BuildStatement then emits heading, line, net
 * and total rows through local functions that share running totals, a row counter and a set of
 * consumed account IDs, so the order of line calls decides which line takes an account. Totals and
 * diagnostics reach callers through ExtendedProperties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using AccountModels;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using Localization2;
using MySql.Data.MySqlClient;
using static RalveDor.AppReports.Common.UasStatementMap.BalanceSheet;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Keeps only the database handle and the closing head type between calls; every table, tree
    /// and total for a report is local to the call that builds it.
    /// </summary>
    public sealed class BalanceSheetComparisonService
    {
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Head type value bound to the closing-head parameter in both the closing-entries query
        /// and the posted-entries count query.
        /// </summary>
        private readonly int _closingRegHeadType;
        private readonly FiscalYear _fiscalYear = new FiscalYear();
        /// <summary>
        /// A null database handle throws ArgumentNullException at once; the closing head type
        /// defaults to DaqiqRegHeadKinds.Closing when the caller gives none.
        /// </summary>
        public BalanceSheetComparisonService(DatabaseAccess db, int closingRegHeadType = DaqiqRegHeadKinds.Closing)
        { _db = db ?? throw new ArgumentNullException(nameof(db)); _closingRegHeadType = closingRegHeadType; }
        /// <summary>
        /// Working copy of one section definition from UasStatementMap.BalanceSheet.Sections;
        /// ClassifyRows maps its LineCodes to its SectionCode, and BuildStatement uses its titles
        /// and flags to lay the section out.
        /// </summary>
        private sealed class BalanceSheetSection
        {
            /// <summary>
            /// Section code that ClassifyRows assigns and that BuildStatement compares against
            /// fixed codes such as 11, 13 and 26 to pick a layout.
            /// </summary>
            public int SectionCode { get; set; }
            public string SectionName { get; set; }
            /// <summary>
            /// Chart codes whose accounts belong to this section; starts as an empty array rather
            /// than null.
            /// </summary>
            public int[] LineCodes { get; set; } = Array.Empty<int>();
            /// <summary>
            /// Title of the row that collects the section's leftover accounts; when blank,
            /// ComputeSectionTotalRow and ComputeSectionOtherTotal take nothing, so leftovers stay
            /// unconsumed and are counted as unpresented.
            /// </summary>
            public string OtherTitle { get; set; }
            /// <summary>
            /// When false, the section's accounts are left out of the trial-difference sums and its
            /// totals are not added to the asset, liability, equity, guarantee or contribution
            /// totals.
            /// </summary>
            public bool AffectsBalance { get; set; } = true;
            /// <summary>
            /// Title for the grand-total rows of sections 18 and 28; when null, fixed titles from
            /// UiStrings are used.
            /// </summary>
            public string GrandTotalTitle { get; set; }
            /// <summary>
            /// For off-balance sections, adds a closing section-total row; in summary mode the
            /// section's lines are also folded into that total without printing them.
            /// </summary>
            public bool IsMemorandum { get; set; }
        }
        /// <summary>
        /// Net definition keyed by its gross code; ClassifyRows reads only ContraCodes and
        /// SectionCode so that accounts under a contra code land in the contra's section.
        /// </summary>
        private sealed class BalanceSheetNetRule
        {
            public int GrossCode { get; set; }
            public int SectionCode { get; set; }
            /// <summary>
            /// Codes of contra accounts presented against the gross code; each is mapped to
            /// SectionCode.
            /// </summary>
            public int[] ContraCodes { get; set; } = Array.Empty<int>();
            public string NetTitle { get; set; }
        }
        /// <summary>
        /// Chart node used for ancestry lookups; Children are sorted by CatCode and Level counts
        /// the ancestors present in the loaded chart.
        /// </summary>
        private sealed class AccountNode { public int Id; public string Name; public int? ParentId; public int CatCode; public List<int> Children = new List<int>(); public int Level; }
        /// <summary>
        /// One account's balances and classification; the three balances are in the account's
        /// normal-side sign (debit minus credit when DMType is 0, credit minus debit otherwise),
        /// and BuildStatement may set them to 0 when it moves advances to another line.
        /// </summary>
        private sealed class AccountBalance
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public int AccountCatID { get; set; }
            public string AccountType { get; set; }
            /// <summary>
            /// 0 marks a debit-normal account and 1 a credit-normal one for the balance and sign
            /// rules in this class.
            /// </summary>
            public int DMType { get; set; }
            public decimal CurrentBalance { get; set; }
            /// <summary>
            /// Balance for the comparison column; 0 when no comparison was loaded or the account
            /// had no entries there.
            /// </summary>
            public decimal PreviousBalance { get; set; }
            /// <summary>
            /// Balance for the optional third column; 0 when no such column was loaded.
            /// </summary>
            public decimal OpeningPreviousBalance { get; set; }
            /// <summary>
            /// Chart node found from the account's own node id or, failing that, from its code; 0
            /// when neither resolves.
            /// </summary>
            public int ResolvedNodeId { get; set; }
            /// <summary>
            /// Section the account is presented in; the line helpers in BuildStatement only take
            /// accounts whose section matches their own.
            /// </summary>
            public int SectionCode { get; set; }
            /// <summary>
            /// Contra, line or section code that decided SectionCode; for OCI-in-result accounts it
            /// is OciInResultLineCode.
            /// </summary>
            public int BucketCode { get; set; }
            /// <summary>
            /// Only rows whose bucket type equals the presented-account value reach SortRows'
            /// output.
            /// </summary>
            public string BucketType { get; set; }
            /// <summary>
            /// Copied from the section definition; false keeps the account out of the
            /// trial-difference sums and out of SortRows.
            /// </summary>
            public bool AffectsBalance { get; set; }
        }
        /// <summary>
        /// Reduced copy of a presented account; the caller only stores how many SortRows returns.
        /// </summary>
        private sealed class AccountBalanceRow
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public int SectionCode { get; set; }
            public decimal CurrentBalance { get; set; }
            public decimal PreviousBalance { get; set; }
            public decimal OpeningPreviousBalance { get; set; }
        }
        /// <summary>
        /// Reads the closed flag for a fiscal year; a null or DBNull result means not closed. Any
        /// query failure is logged and rethrown as a user-facing InvalidOperationException wrapping
        /// the original, so the report stops instead of assuming the year is open.
        /// </summary>
        private bool IsFiscalYearClosed(int fiscalYearId)
        {
            try
            {
                object result = _db.ExecuteScalar(UiStrings.FiscalYearClosedQuery(), new[] { new MySqlParameter(UiStrings.FiscalYearClosedParameter(), MySqlDbType.Int32) { Value = fiscalYearId } });
                return result != null && result != DBNull.Value && Convert.ToBoolean(result);
            }
            catch (Exception ex)
            {
                // Stays empty if logging fails, in which case the message uses the no-reference
                // text instead of the reference prefix and suffix.
                string errorReference = string.Empty;
                try
                {
                    errorReference = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Reporting, UiStrings.FiscalYearClosedCheckFailed(), null, UiStrings.ServiceSourceName(), UiStrings.FiscalYearClosedOperation(), null, null, null, MelroliaErrorSeverity.Error);
                }
                catch (Exception logEx)
                {
                    // A failure of the logger itself is recorded at Info level and swallowed, so
                    // the user-facing exception below is still thrown.
                    MelroliaErrorHandling.LogNonCritical(logEx, UiStrings.ErrorLogFailed(), MelroliaErrorCategory.Reporting, null, UiStrings.ServiceSourceName(), MelroliaErrorSeverity.Info);
                }
                // The message joins the user text, a new line, the support text and the error
                // reference part; the original exception is kept as the inner exception.
                throw MelroliaErrorHandling.MarkUserFacing<InvalidOperationException>(new InvalidOperationException(
                    UiStrings.FiscalYearClosedUserMessage() + Environment.NewLine + UiStrings.ContactSupportText() +
                    (string.IsNullOrWhiteSpace(errorReference) ? UiStrings.NoErrorReferenceText() : UiStrings.ErrorReferencePrefix() + errorReference + UiStrings.ErrorReferenceSuffix()), ex));
            }
        }
        /// <summary>
        /// Builds a fresh section list on each call from the static map; LineCodes arrays are
        /// assigned by reference, so they are shared with the map rather than copied.
        /// </summary>
        private List<BalanceSheetSection> BuildSections()
        {
            return Sections.Select(m => new BalanceSheetSection
            {
                SectionCode = m.SectionCode,
                SectionName = m.SectionName,
                OtherTitle = m.OtherTitle,
                LineCodes = m.LineCodes,
                AffectsBalance = m.AffectsBalance,
                GrandTotalTitle = m.GrandTotalTitle,
                IsMemorandum = m.IsMemorandum
            }).ToList();
        }
        /// <summary>
        /// Maps each net definition by its gross code; ToDictionary throws if two definitions share
        /// a gross code.
        /// </summary>
        private Dictionary<int, BalanceSheetNetRule> BuildContraData()
        {
            return NetDefinitions.ToDictionary(m => m.GrossCode, m => new BalanceSheetNetRule
            {
                GrossCode = m.GrossCode,
                SectionCode = m.SectionCode,
                ContraCodes = m.ContraCodes,
                NetTitle = m.NetTitle
            });
        }
        /// <summary>
        /// Copies the label pairs into a new dictionary keyed by code.
        /// </summary>
        private Dictionary<int, string> BuildLabelConfig()
        {
            return UasStatementMap.BalanceSheet.Labels.ToDictionary(m => m.Key, m => m.Value);
        }
        /// <summary>
        /// Loads every chart node row; BuildChartTree reads the node id, name, category code and
        /// parent id columns from it.
        /// </summary>
        private DataTable GetChartNodes()
        {
            DataTable dt = new DataTable();
            string sql = UiStrings.ChartNodesQuery();
            // The query runs with no parameters; an empty table gives an empty chart, and every
            // account then falls back to code-prefix matching in ClassifyRows.
            _db.GetData(sql, null, dt);
            return dt;
        }
        /// <summary>
        /// Builds the chart in passes after loading: link each node to a parent present in the
        /// table, sort every child list by CatCode, then compute each node's depth. A later row
        /// with the same id replaces an earlier one, a null CatCode becomes 0, which excludes the
        /// node from code matching, and a node whose parent is absent acts as a root.
        /// </summary>
        private Dictionary<int, AccountNode> BuildChartTree(DataTable chartDt)
        {
            var nodes = new Dictionary<int, AccountNode>();
            foreach (DataRow r in chartDt.Rows)
            {
                // Convert.ToInt32 throws on DBNull, so the chart query must return an id for every
                // row.
                int id = Convert.ToInt32(r[UiStrings.NodeIdColumn()]);
                nodes[id] = new AccountNode
                {
                    Id = id,
                    Name = Convert.ToString(r[UiStrings.NodeNameColumn()]) ?? UiStrings.EmptyValueText(),
                    CatCode = r[UiStrings.CatCodeColumn()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.CatCodeColumn()]),
                    ParentId = r[UiStrings.ParentIdColumn()] != DBNull.Value ? Convert.ToInt32(r[UiStrings.ParentIdColumn()]) : (int?)null
                };
            }
            foreach (var n in nodes.Values)
            {
                // Parents missing from the table are skipped, so such nodes become roots here and
                // in LocalTreeLevel.
                if (n.ParentId.HasValue && nodes.ContainsKey(n.ParentId.Value))
                    nodes[n.ParentId.Value].Children.Add(n.Id);
            }
            foreach (var n in nodes.Values)
                n.Children.Sort((a, b) => nodes[a].CatCode.CompareTo(nodes[b].CatCode));
            foreach (var n in nodes.Values)
                n.Level = LocalTreeLevel(nodes, n.Id);
            return nodes;
        }
        /// <summary>
        /// Counts the ancestors reachable through parents present in the dictionary. For a root
        /// with child 11 and grandchild 111, node 111 gets level 2 and the root level 0.
        /// </summary>
        private int LocalTreeLevel(Dictionary<int, AccountNode> nodes, int id)
        {
            int lvl = 0; var cur = nodes[id];
            while (cur.ParentId.HasValue && nodes.ContainsKey(cur.ParentId.Value))
            {
                lvl++; cur = nodes[cur.ParentId.Value];
            }
            return lvl;
        }
        /// <summary>
        /// Line code for accounts counted in other comprehensive income within the result: the
        /// first entry of OciInResultPrefixes parsed with the invariant culture. Returns 0 when the
        /// list is empty or that entry is not an integer, and BuildStatement then adds no line for
        /// it.
        /// </summary>
        private static int OciInResultLineCode
        {
            get
            {
                string[] prefixes = UasStatementMap.IncomeStatement.OciInResultPrefixes;
                if (prefixes.Length == 0 || !int.TryParse(prefixes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                    return 0;
                return code;
            }
        }

        /// <summary>
        /// Returns SQL predicate text that keeps leaf accounts under the given alias. When
        /// OCI-in-result prefixes exist, the leaf condition is OR-ed with a code-prefix condition
        /// on the alias-qualified account code and the whole is wrapped in parentheses, so accounts
        /// under those prefixes stay in scope whether or not they meet the leaf condition.
        /// </summary>
        private static string LeafInScope(string alias)
        {
            // A null alias yields unqualified column names.
            string prefix = alias ?? string.Empty;
            string condition = prefix + UiStrings.LeafNodeCondition();
            string[] ociPrefixes = UasStatementMap.IncomeStatement.OciInResultPrefixes;
            // Without OCI prefixes the plain leaf condition is returned with no parentheses.
            if (ociPrefixes.Length == 0) return condition;
            return UiStrings.OpenParenthesis() + condition + UiStrings.OrOperator()
                + UasChartMap.SqlPrefixCondition(prefix + UiStrings.AccountCodeColumn(), ociPrefixes) + UiStrings.CloseParenthesis();
        }

        /// <summary>
        /// Loads the in-scope accounts; ClassifyRows reads id, code, name, type, DMType and node id
        /// from this table.
        /// </summary>
        private DataTable GetAccounts()
        {
            DataTable dt = new DataTable();
            string sql = UiStrings.AccountsQueryHead() + LeafInScope(string.Empty) + UiStrings.AccountsQueryTail();
            _db.GetData(sql, null, dt);
            return dt;
        }
        /// <summary>
        /// Reads per-account debit and credit totals for a fiscal year up to the given end value,
        /// restricted to posted lines, the leaf scope and, when given, a cost centre; the two flags
        /// go to the query as 1 or 0 to include opening and closing entries. Each row then gets
        /// Balance and BalanceSide columns computed from its DMType.
        /// </summary>
        private DataTable GetClosingEntries(int fiscalYearId, DateTime asOf, int costCenterId = 0, bool includeOpeningEntries = true, bool includeClosingEntries = true)
        {
            var dt = new DataTable();
            // Parameters for year, end value, closing head type and the two include flags;
            // AddCostCenterCondition may append one more.
            var all = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.DateToParameter(), MySqlDbType.DateTime) { Value = asOf },
                new MySqlParameter(UiStrings.ClosingRegHeadTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType },
                new MySqlParameter(UiStrings.IncludeOpeningParameter(), MySqlDbType.Int32) { Value = includeOpeningEntries ? 1 : 0 },
                new MySqlParameter(UiStrings.IncludeClosingParameter(), MySqlDbType.Int32) { Value = includeClosingEntries ? 1 : 0 }
            };
            // Must run before all.ToArray() below because it appends the cost-centre parameter to
            // the same list; with no cost centre it adds nothing and returns empty text.
            string costCenterAnd = AddCostCenterCondition(costCenterId, all, UiStrings.PostedLineAlias());
            string postedFilter = PostedEntriesSqlFilter.Clause(UiStrings.PostedLineAlias());
            // The SQL is joined from fixed fragments, the posted filter, the optional cost-centre
            // condition and the leaf scope on the node alias; only values travel as parameters.
            string sql = UiStrings.ClosingEntriesQueryHead() + postedFilter + UiStrings.EntriesCostCenterPart() + costCenterAnd
                + UiStrings.EntriesLeafPart() + LeafInScope(UiStrings.NodeAlias()) + UiStrings.EntriesQueryTail();
            _db.GetData(sql, all.ToArray(), dt);
            // The columns are added only when the query did not return them, so the loop below can
            // always write to them.
            if (!dt.Columns.Contains(UiStrings.BalanceColumn()))
                dt.Columns.Add(UiStrings.BalanceColumn(), typeof(decimal));
            if (!dt.Columns.Contains(UiStrings.BalanceSideColumn()))
                dt.Columns.Add(UiStrings.BalanceSideColumn(), typeof(string));
            foreach (DataRow closingRow in dt.Rows)
            {
                int dmType = closingRow[UiStrings.DmTypeColumn()] == DBNull.Value ? 0 : Convert.ToInt32(closingRow[UiStrings.DmTypeColumn()]);
                // Null totals read as 0, so an account with only debits has creditTotal 0.
                decimal debitTotal = closingRow[UiStrings.DebitTotalColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(closingRow[UiStrings.DebitTotalColumn()]);
                decimal creditTotal = closingRow[UiStrings.CreditTotalColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(closingRow[UiStrings.CreditTotalColumn()]);
                // A null DMType counts as 0, that is debit-normal. With debit 500 and credit 200
                // the balance is 300 for a debit-normal account and -300 for a credit-normal one.
                bool debitControl = dmType == 0;
                decimal balance = debitControl ? debitTotal - creditTotal : creditTotal - debitTotal;
                closingRow[UiStrings.BalanceColumn()] = balance;
                // BalanceSide records which side the Balance is measured on, decided by DMType
                // alone.
                closingRow[UiStrings.BalanceSideColumn()] = debitControl ? UiStrings.DebitSideText() : UiStrings.CreditSideText();
            }
            return dt;
        }
        /// <summary>
        /// Same shape as GetClosingEntries but limited to the year's opening entries by the opening
        /// clause, with no date bound, so it gives the opening position of that year.
        /// </summary>
        private DataTable GetOpeningEntries(int fiscalYearId, int costCenterId = 0)
        {
            var dt = new DataTable();
            var all = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            };
            string costCenterAnd = AddCostCenterCondition(costCenterId, all, UiStrings.PostedLineAlias());
            string postedFilter = PostedEntriesSqlFilter.Clause(UiStrings.PostedLineAlias());
            // The opening clause is built for the posted-line alias and wrapped in an opening
            // parenthesis; its closing part comes from OpeningClauseSuffix.
            string openingClause = UiStrings.OpenParenthesis() + MelroliaRegHeadKinds.OpeningClause(UiStrings.PostedLineAlias(), UiStrings.OpeningKindArgument()) + UiStrings.OpeningClauseSuffix();
            string sql = UiStrings.OpeningEntriesQueryHead() + openingClause + UiStrings.OpeningEntriesPostedPart() + postedFilter
                + UiStrings.EntriesCostCenterPart() + costCenterAnd + UiStrings.EntriesLeafPart() + LeafInScope(UiStrings.NodeAlias()) + UiStrings.EntriesQueryTail();
            _db.GetData(sql, all.ToArray(), dt);
            if (!dt.Columns.Contains(UiStrings.BalanceColumn()))
                dt.Columns.Add(UiStrings.BalanceColumn(), typeof(decimal));
            if (!dt.Columns.Contains(UiStrings.BalanceSideColumn()))
                dt.Columns.Add(UiStrings.BalanceSideColumn(), typeof(string));
            foreach (DataRow openingRow in dt.Rows)
            {
                int dmType = openingRow[UiStrings.DmTypeColumn()] == DBNull.Value ? 0 : Convert.ToInt32(openingRow[UiStrings.DmTypeColumn()]);
                decimal debitTotal = openingRow[UiStrings.DebitTotalColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(openingRow[UiStrings.DebitTotalColumn()]);
                decimal creditTotal = openingRow[UiStrings.CreditTotalColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(openingRow[UiStrings.CreditTotalColumn()]);
                bool debitControl = dmType == 0;
                // Balance uses the same rule as closing entries: debit minus credit for DMType 0
                // and credit minus debit otherwise.
                openingRow[UiStrings.BalanceColumn()] = debitControl ? debitTotal - creditTotal : creditTotal - debitTotal;
                openingRow[UiStrings.BalanceSideColumn()] = debitControl ? UiStrings.DebitSideText() : UiStrings.CreditSideText();
            }
            return dt;
        }
        /// <summary>
        /// Reads manually entered balances for a fiscal year, optionally for one cost centre and
        /// one snapshot date, and turns each amount into a normal-side Balance. The table's
        /// PrevCloseDate property gets the snapshot date, or the latest snapshot date on record
        /// when none was given; the caller reads it back as the comparison date.
        /// </summary>
        private DataTable GetManualSnapshot(int fiscalYearId, int costCenterId = 0, DateTime? snapshotDate = null)
        {
            var dt = new DataTable();
            // With a cost centre, the same hierarchy condition is applied to the account table and
            // to the balance table; both use one shared parameter added below.
            string accountCostCenter = costCenterId > 0
                ? UiStrings.SqlAndPrefix() + CostCenterHierarchyService.Condition(UiStrings.ManualAccountCostCenterColumn(), costCenterId, UiStrings.CostCenterParameter()) + UiStrings.FieldSeparator()
                : UiStrings.EmptyValueText();
            string balanceCostCenter = costCenterId > 0
                ? UiStrings.SqlAndPrefix() + CostCenterHierarchyService.Condition(UiStrings.ManualBalanceCostCenterColumn(), costCenterId, UiStrings.CostCenterParameter()) + UiStrings.FieldSeparator()
                : UiStrings.EmptyValueText();
            // The snapshot-date condition is appended to the balance filter only when a date is
            // given, matching the date parameter added further down.
            if (snapshotDate.HasValue)
                balanceCostCenter += UiStrings.ManualSnapshotDateCondition();
            // The balance filter, with its optional date condition, goes before the account part,
            // and the leaf scope uses the node alias.
            string sql = UiStrings.ManualSnapshotQueryHead() + balanceCostCenter + UiStrings.ManualSnapshotAccountPart() + accountCostCenter
                + UiStrings.ManualSnapshotLeafPart() + LeafInScope(UiStrings.NodeAlias()) + UiStrings.ManualSnapshotQueryTail();
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.ManualFiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            if (snapshotDate.HasValue)
                parameters.Add(new MySqlParameter(UiStrings.SnapshotDateParameter(), MySqlDbType.Date) { Value = snapshotDate.Value.Date });
            _db.GetData(sql, parameters.ToArray(), dt);
            if (!dt.Columns.Contains(UiStrings.BalanceColumn()))
                dt.Columns.Add(UiStrings.BalanceColumn(), typeof(decimal));
            foreach (DataRow row in dt.Rows)
            {
                // A null amount reads as 0.
                decimal amount = row[UiStrings.ManualAmountColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(row[UiStrings.ManualAmountColumn()]);
                string accountType = Convert.ToString(row[UiStrings.AccountTypeColumn()]);
                if (accountType == null)
                    accountType = UiStrings.EmptyValueText();
                int dmType = row[UiStrings.DmTypeColumn()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.DmTypeColumn()]);
                // The amount is split into debit and credit by account type, then reduced to a
                // normal-side balance as for posted entries: debit 0 and credit 750 give 750 for a
                // credit-normal account and -750 for a debit-normal one.
                OpeningBalanceJournalService.ManualBalanceToDebitCredit(accountType, amount, out decimal debit, out decimal credit);
                row[UiStrings.BalanceColumn()] = dmType == 0 ? debit - credit : credit - debit;
            }
            // When no snapshot date was passed, a second query finds the latest one; if none
            // exists the date property is not set.
            DateTime? closeDate = snapshotDate.HasValue ? snapshotDate : GetLatestManualSnapshotDate(fiscalYearId, costCenterId);
            if (closeDate.HasValue)
                dt.ExtendedProperties[UiStrings.PrevCloseDateProperty()] = closeDate.Value.Date;
            // Records the cost centre used, 0 meaning no cost-centre filter.
            dt.ExtendedProperties[UiStrings.ManualCostCenterProperty()] = costCenterId;
            return dt;
        }
        /// <summary>
        /// Returns the latest snapshot date for the year and optional cost centre, without time of
        /// day; null when the query gives no value.
        /// </summary>
        private DateTime? GetLatestManualSnapshotDate(int fiscalYearId, int costCenterId = 0)
        {
            string costCenterCondition = costCenterId > 0
                ? UiStrings.SqlAndPrefix() + CostCenterHierarchyService.Condition(UiStrings.ManualBalanceCostCenterColumn(), costCenterId, UiStrings.CostCenterParameter()) + UiStrings.FieldSeparator()
                : UiStrings.EmptyValueText();
            // The optional cost-centre condition is appended after the query text.
            string sql = UiStrings.LatestManualSnapshotDateQuery() + costCenterCondition;
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.ManualFiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            };
            if (costCenterId > 0)
                parameters.Add(new MySqlParameter(UiStrings.CostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            object result = _db.ExecuteScalar(sql, parameters.ToArray());
            if (result == null || result == DBNull.Value)
                return null;
            return Convert.ToDateTime(result).Date;
        }
        /// <summary>
        /// True only when the pending-entries query returns exactly 0; a null result or a query
        /// error gives false, and the error is logged at Error level rather than thrown.
        /// </summary>
        private bool HasNoPendingEntries(int fiscalYearId)
        {
            try
            {
                object result = _db.ExecuteScalar(UiStrings.PendingEntriesQuery(), new[] { new MySqlParameter(UiStrings.ManualFiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId } });
                return result != null && result != DBNull.Value && Convert.ToInt32(result) == 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Reporting, UiStrings.PendingEntriesCheckFailed(), null, UiStrings.ServiceSourceName(), UiStrings.PendingEntriesOperation(), null, null, null, MelroliaErrorSeverity.Error);
                return false;
            }
        }
        /// <summary>
        /// A table counts as holding data only when some row has a non-null, non-zero Balance; null
        /// tables, empty tables and tables without the column count as empty. The caller uses this
        /// to decide whether the comparison and third columns exist.
        /// </summary>
        private bool HasData(DataTable entries)
        {
            if (entries == null || entries.Rows.Count == 0) return false;
            if (!entries.Columns.Contains(UiStrings.BalanceColumn())) return false;
            return entries.AsEnumerable().Any(row => row[UiStrings.BalanceColumn()] != DBNull.Value && Convert.ToDecimal(row[UiStrings.BalanceColumn()]) != 0m);
        }
        /// <summary>
        /// Finds the chart node whose CatCode is the longest prefix of the account code. With code
        /// 13210 and nodes coded 13 and 132, the node coded 132 wins. Nodes with CatCode 0 never
        /// match, a blank code returns 0, and nodes sharing a CatCode resolve to the first in the
        /// ordered list, since OrderByDescending is stable.
        /// </summary>
        private int ResolveNodeByCode(string code, Dictionary<int, AccountNode> chartDict)
        {
            if (string.IsNullOrWhiteSpace(code)) return 0;
            // Candidates are rebuilt from the chart on every call, longest CatCode text first, so
            // the first prefix match found is the longest.
            var candidates = chartDict.Values
                .Where(n => n.CatCode > 0)
                .Select(n => new IdCode<int, string>(n.Id, n.CatCode.ToString()))
                .OrderByDescending(x => x.Code.Length)
                .ToList();
            foreach (var candidate in candidates)
            {
                if (code.StartsWith(candidate.Code))
                    return candidate.Id;
            }
            return 0;
        }
        private int GetResolvedNodeId(DataRow row, Dictionary<int, AccountNode> chartDict)
        {
            // A null node id reads as 0, which forces the code-prefix fallback.
            int nodeId = row[UiStrings.NodeIdColumn()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.NodeIdColumn()]);
            string accCode = Convert.ToString(row[UiStrings.AccountCodeColumn()]) ?? UiStrings.EmptyValueText();
            // The row's own node id wins when it exists in the chart; otherwise the account code
            // is matched by prefix.
            if (nodeId > 0 && chartDict.ContainsKey(nodeId))
                return nodeId;
            return ResolveNodeByCode(accCode, chartDict);
        }
        /// <summary>
        /// Collects CatCodes from the resolved node up to its root, nearest first, so a
        /// FirstOrDefault over the list finds the most specific match. Nodes with CatCode 0 add
        /// nothing but the walk continues through them.
        /// </summary>
        private List<int> BuildAncestry(Dictionary<int, AccountNode> chartDict, int resolvedId)
        {
            List<int> list = new List<int>();
            // An id of 0 or one missing from the chart gives an empty ancestry, so ClassifyRows
            // then matches by account code only.
            if (resolvedId <= 0 || !chartDict.ContainsKey(resolvedId)) return list;
            int cur = resolvedId;
            while (chartDict.ContainsKey(cur))
            {
                var n = chartDict[cur];
                if (n.CatCode > 0) list.Add(n.CatCode);
                // Stops at a root or at a parent that is not in the chart.
                if (!n.ParentId.HasValue || !chartDict.ContainsKey(n.ParentId.Value)) break;
                cur = n.ParentId.Value;
            }
            return list;
        }
        /// <summary>
        /// Turns each account with any non-zero balance into an AccountBalance with a section and
        /// bucket. For every account it tries, in order, a contra code, a line code and a section
        /// code, each first from the chart ancestry and then by longest code prefix, and finally
        /// the fallback by type and code; OCI-in-result accounts are then forced into section 26.
        /// Only currentEntries is required; the previous and third-column tables may be null.
        /// </summary>
        private List<AccountBalance> ClassifyRows(DataTable accounts, DataTable currentEntries, DataTable previousEntries, Dictionary<int, AccountNode> chartDict, DataTable openPrevEntries = null)
        {
            var sections = BuildSections();
            // Section and contra definitions are rebuilt per call and turned into lookups from
            // line or contra code to section code.
            var contraData = BuildContraData();
            var lineSections = new Dictionary<int, int>();
            // If a line code appears in two sections, the later section in the list wins.
            foreach (var sec in sections)
                foreach (int lc in sec.LineCodes) lineSections[lc] = sec.SectionCode;
            var contraSections = new Dictionary<int, int>();
            foreach (var pair in contraData)
                foreach (int cc in pair.Value.ContraCodes) contraSections[cc] = pair.Value.SectionCode;
            // Contra code 25121 is mapped to section 13 after the net rules are read, overriding
            // any section they give it.
            contraSections[25121] = 13;
            // Sets of section, line and contra codes, used both for ancestry matching and for
            // code-prefix matching.
            var sectionSet = new HashSet<int>(sections.Select(s => s.SectionCode));
            var lineSet = new HashSet<int>(lineSections.Keys);
            var contraSet = new HashSet<int>(contraSections.Keys);
            // Balances are indexed by account id with null balances read as 0; ToDictionary throws
            // if an entries table holds the same account id twice.
            var currentById = currentEntries.AsEnumerable().ToDictionary(
                x => Convert.ToInt32(x[UiStrings.AccountIdColumn()]),
                x => x[UiStrings.BalanceColumn()] != DBNull.Value ? Convert.ToDecimal(x[UiStrings.BalanceColumn()]) : 0m);
            // Optional tables default to empty lookups, which give 0 for every account.
            var previousById = new Dictionary<int, decimal>();
            if (previousEntries != null)
                previousById = previousEntries.AsEnumerable().ToDictionary(
                    x => Convert.ToInt32(x[UiStrings.AccountIdColumn()]),
                    x => x[UiStrings.BalanceColumn()] != DBNull.Value ? Convert.ToDecimal(x[UiStrings.BalanceColumn()]) : 0m);
            var openPrevById = new Dictionary<int, decimal>();
            if (openPrevEntries != null)
                openPrevById = openPrevEntries.AsEnumerable().ToDictionary(
                    x => Convert.ToInt32(x[UiStrings.AccountIdColumn()]),
                    x => x[UiStrings.BalanceColumn()] != DBNull.Value ? Convert.ToDecimal(x[UiStrings.BalanceColumn()]) : 0m);
            var rows = new List<AccountBalance>();
            foreach (DataRow r in accounts.Rows)
            {
                int accountId = Convert.ToInt32(r[UiStrings.AccountIdColumn()]);
                // Code and name are trimmed; the trimmed code is what prefix matching and the
                // statement use.
                string code = Convert.ToString(r[UiStrings.AccountCodeColumn()])?.Trim() ?? UiStrings.EmptyValueText();
                string name = Convert.ToString(r[UiStrings.AccountNameColumn()])?.Trim() ?? UiStrings.EmptyValueText();
                string type = Convert.ToString(r[UiStrings.AccountTypeColumn()]) ?? UiStrings.EmptyValueText();
                int dmType = r[UiStrings.DmTypeColumn()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.DmTypeColumn()]);
                // The account's own node id, kept as AccountCatID; 0 when null.
                int catId = r[UiStrings.NodeIdColumn()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.NodeIdColumn()]);
                // Accounts absent from an entries table get 0 for that column.
                decimal currRaw = currentById.ContainsKey(accountId) ? currentById[accountId] : 0m;
                decimal prevRaw = previousById.ContainsKey(accountId) ? previousById[accountId] : 0m;
                decimal openRaw = openPrevById.ContainsKey(accountId) ? openPrevById[accountId] : 0m;
                // Accounts with zero in all three columns produce no row, so they never reach the
                // statement or the unpresented count.
                if (currRaw == 0m && prevRaw == 0m && openRaw == 0m) continue;
                int resolvedNodeId = GetResolvedNodeId(r, chartDict);
                List<int> chain = BuildAncestry(chartDict, resolvedNodeId);
                // The nearest contra code in the ancestry wins; only when none exists is the code
                // matched against contra codes by longest prefix.
                int contraCode = chain.FirstOrDefault(c => contraSet.Contains(c));
                if (contraCode == 0) contraCode = FindLongestPrefixMatch(code, contraSet);
                int lineCode = 0;
                // Line codes are looked up only when no contra code matched, so a contra account
                // never gets a line bucket.
                if (contraCode == 0)
                {
                    lineCode = chain.FirstOrDefault(c => lineSet.Contains(c));
                    if (lineCode == 0) lineCode = FindLongestPrefixMatch(code, lineSet);
                }
                // The section code is looked up in every case but only used when neither a contra
                // nor a line code matched.
                int sectionItem = chain.FirstOrDefault(c => sectionSet.Contains(c));
                if (sectionItem == 0) sectionItem = FindLongestPrefixMatch(code, sectionSet);
                int sectionCode = 0;
                string bucketType = UiStrings.PresentedAccountBucket();
                int bucketCode = 0;
                // Example: with ancestry [1321, 132, 13], where 132 is a section's line code and
                // 13 a section code, and no contra match, the account gets a line bucket with code
                // 132 and the section that lists 132.
                if (contraCode > 0)
                {
                    // A contra account takes the contra's section, which may differ from the
                    // section its ancestry points to.
                    sectionCode = contraSections[contraCode];
                    bucketType = UiStrings.PresentedContraBucket();
                    bucketCode = contraCode;
                }
                else if (lineCode > 0)
                {
                    sectionCode = lineSections[lineCode];
                    bucketType = UiStrings.PresentedLineBucket();
                    bucketCode = lineCode;
                }
                else if (sectionItem > 0)
                {
                    sectionCode = sectionItem;
                    bucketType = UiStrings.PresentedAccountBucket();
                    bucketCode = sectionItem;
                }
                else
                {
                    // With nothing matched, the section comes from FallbackSection by account type
                    // and code, and the bucket code equals that section.
                    sectionCode = FallbackSectionCode(type, code);
                    bucketType = UiStrings.PresentedAccountBucket();
                    bucketCode = sectionCode;
                }
                // Applied after all other rules, so an OCI-in-result account always ends in
                // section 26 with a line bucket, whatever its chart position.
                if (UasStatementMap.IncomeStatement.IsOciInResultAccount(code))
                {
                    sectionCode = 26;
                    bucketType = UiStrings.PresentedLineBucket();
                    bucketCode = OciInResultLineCode;
                }
                // A section code not in the section list, such as one from the fallback, counts as
                // affecting the balance.
                bool affectsBalance = sections.FirstOrDefault(x => x.SectionCode == sectionCode)?.AffectsBalance ?? true;
                rows.Add(new AccountBalance
                {
                    AccountID = accountId,
                    AccountCode = code,
                    AccountName = name,
                    AccountCatID = catId,
                    AccountType = type,
                    DMType = dmType,
                    CurrentBalance = currRaw,
                    PreviousBalance = prevRaw,
                    OpeningPreviousBalance = openRaw,
                    ResolvedNodeId = resolvedNodeId,
                    SectionCode = sectionCode,
                    BucketCode = bucketCode,
                    BucketType = bucketType,
                    AffectsBalance = affectsBalance
                });
            }
            return rows;
        }
        /// <summary>
        /// Keeps rows in the presented-account bucket that affect the balance, ordered by section
        /// and then by code; the caller stores only the count.
        /// </summary>
        private List<AccountBalanceRow> SortRows(List<AccountBalance> rows)
        {
            return rows
                .Where(r => r.BucketType == UiStrings.PresentedAccountBucket() && r.AffectsBalance)
                .OrderBy(r => r.SectionCode)
                .ThenBy(r => r.AccountCode)
                .Select(r => new AccountBalanceRow
                {
                    AccountID = r.AccountID,
                    AccountCode = r.AccountCode,
                    AccountName = r.AccountName,
                    SectionCode = r.SectionCode,
                    CurrentBalance = r.CurrentBalance,
                    PreviousBalance = r.PreviousBalance,
                    OpeningPreviousBalance = r.OpeningPreviousBalance
                }).ToList();
        }
        /// <summary>
        /// Builds the full comparative statement. It checks whether the current year is closed,
        /// loads chart and accounts, reads current balances, resolves and loads the comparison
        /// source and the third column, applies restatement and netting to those tables in place,
        /// classifies accounts, builds the statement and attaches source, restatement, posting and
        /// netting details as ExtendedProperties. comprehensiveMode false selects the summary
        /// layout; hideZeroLines suppresses rows whose amounts round to zero.
        /// </summary>
        public DataTable GetFinancialPositionTemplateComparison(int currentFiscalYearId, int previousFiscalYearId,
            DateTime currentAsOf, DateTime? prevAsOf,
            int costCenterId = 0, bool hideZeroLines = false,
            bool includeClosingEntries = true, bool includeComparison = true,
            BalanceSheetThirdColumnMode thirdColumnMode = BalanceSheetThirdColumnMode.Auto,
            bool comprehensiveMode = true)
        {
            // Runs first; a query failure here throws before anything else is loaded.
            bool currentYearClosed = IsFiscalYearClosed(currentFiscalYearId);
            DataTable chartDt = GetChartNodes();
            var chartDict = BuildChartTree(chartDt);
            DataTable accountsDt = GetAccounts();
            // Time of day is dropped from the as-of date.
            var closingDate = currentAsOf.Date;
            // Current balances always include opening entries; closing entries follow
            // includeClosingEntries. The end value passed is the day after currentAsOf's date.
            DataTable currentEntriesDt = GetClosingEntries(currentFiscalYearId, closingDate.AddDays(1), costCenterId, true, includeClosingEntries);
            DataTable previousEntriesDt = null;
            bool hasPrevData = false;
            // Decides whether the comparison comes from a fiscal year or from manual balances, and
            // gives the default comparison date.
            var priorSource = new FinancialComparisonSourceService(_db).ResolvePreviousSource(
                currentFiscalYearId, previousFiscalYearId, prevAsOf, costCenterId);
            // Starts as the resolved comparison date; a manual snapshot may replace it and
            // includeComparison false clears it.
            DateTime? previousComparisonDate = priorSource.PreviousAsOfDate;
            // Restatement state used later to label the result: whether it was applied,
            // incomplete, or loaded but not applied.
            PriorPeriodAdjustmentService.ComparativeRestatement comparativeRestatement = null;
            bool retainedRestatementApplied = false;
            bool nonEquityRestatementFailureVisible = false;
            bool retainedRestatementFailureVisible = false;
            // Without comparison nothing is loaded for the previous column, hasPrevData stays
            // false and the comparison date is cleared.
            if (!includeComparison)
            {
                previousComparisonDate = null;
            }
            else if (priorSource.Source == FinancialComparisonPreviousSource.FiscalYear
                && priorSource.PreviousFiscalYearId.HasValue && priorSource.PreviousAsOfDate.HasValue)
            {
                int previousYearId = priorSource.PreviousFiscalYearId.Value;
                var previousDate = priorSource.PreviousAsOfDate.Value.Date;
                // The previous year always includes both opening and closing entries, regardless
                // of includeClosingEntries.
                previousEntriesDt = GetClosingEntries(previousYearId, previousDate.AddDays(1), costCenterId, true, true);
                hasPrevData = HasData(previousEntriesDt);
                // Restatement is considered only for the whole entity and only when the previous
                // column has data.
                if (hasPrevData && costCenterId <= 0)
                {
                    comparativeRestatement = new PriorPeriodAdjustmentService(_db)
                        .LoadComparativeRestatement(currentFiscalYearId);
                    // ApplyComparativeRestatement changes previousEntriesDt in place, and leaves
                    // it unchanged with nonEquityRestatementFailureVisible set when any restated
                    // account has no row.
                    if (comparativeRestatement.Any)
                        retainedRestatementApplied = ApplyComparativeRestatement(
                            previousEntriesDt, comparativeRestatement, out nonEquityRestatementFailureVisible);
                }
            }
            else if (priorSource.Source == FinancialComparisonPreviousSource.Manual)
            {
                // Manual balances come from the year the source names, falling back to the current
                // year.
                previousEntriesDt = GetManualSnapshot(
                    priorSource.ManualBalancesFiscalYearId ?? currentFiscalYearId,
                    costCenterId, priorSource.ManualSnapshotDate);
                // HasData decides whether a previous column appears at all.
                hasPrevData = HasData(previousEntriesDt);
                if (hasPrevData && costCenterId <= 0)
                {
                    comparativeRestatement = new PriorPeriodAdjustmentService(_db)
                        .LoadComparativeRestatement(currentFiscalYearId);
                    // For a manual source the restatement is loaded but never applied; the flag
                    // only lets the result report it as not applied.
                    retainedRestatementFailureVisible = comparativeRestatement.Any;
                }
                if (previousEntriesDt != null && previousEntriesDt.ExtendedProperties.ContainsKey(UiStrings.PrevCloseDateProperty()))
                {
                    // The snapshot table's close date replaces the resolved comparison date.
                    previousComparisonDate = Convert.ToDateTime(previousEntriesDt.ExtendedProperties[UiStrings.PrevCloseDateProperty()]).Date;
                }
            }
            // Third-column state stays null or false unless the source below provides non-empty
            // data.
            DataTable openPrevEntriesDt = null;
            bool hasOpenPrevData = false;
            DateTime? openPrevComparisonDate = null;
            BalanceSheetThirdColumnResult thirdColumnSource = null;
            // The third column is resolved only when a comparison is shown and it has data.
            if (includeComparison && hasPrevData)
            {
                var sourceService = new FinancialComparisonSourceService(_db);
                // The restatement argument is true when one was applied or merely exists.
                thirdColumnSource = sourceService.ResolveThirdColumnSource(
                    currentFiscalYearId, priorSource, thirdColumnMode,
                    retainedRestatementApplied || (comparativeRestatement != null && comparativeRestatement.Any), costCenterId);
                // The third column needs an enabled source with a display date.
                if (thirdColumnSource != null && thirdColumnSource.Enabled && thirdColumnSource.DisplayAsOfDate.HasValue)
                {
                    if (thirdColumnSource.Source == FinancialComparisonPreviousSource.FiscalYear
                        && thirdColumnSource.SourceFiscalYearId.HasValue)
                    {
                        // A fiscal-year source uses opening entries only, or closing entries up to
                        // QueryEndDate; when neither applies the table stays null.
                        if (thirdColumnSource.UseOpeningEntryOnly)
                            openPrevEntriesDt = GetOpeningEntries(thirdColumnSource.SourceFiscalYearId.Value, costCenterId);
                        else if (thirdColumnSource.QueryEndDate.HasValue)
                            openPrevEntriesDt = GetClosingEntries(thirdColumnSource.SourceFiscalYearId.Value, thirdColumnSource.QueryEndDate.Value.Date.AddDays(1), costCenterId, true, true);
                    }
                    else if (thirdColumnSource.Source == FinancialComparisonPreviousSource.Manual && thirdColumnSource.SourceFiscalYearId.HasValue)
                    {
                        // A manual third column reads the snapshot for the source year and date.
                        openPrevEntriesDt = GetManualSnapshot(thirdColumnSource.SourceFiscalYearId.Value, costCenterId, thirdColumnSource.ManualSnapshotDate);
                    }
                    // A third column without data is set back to null so the netting and
                    // ClassifyRows steps skip it, and BuildStatement creates no third amount
                    // column.
                    hasOpenPrevData = HasData(openPrevEntriesDt);
                    if (hasOpenPrevData)
                    {
                        // The displayed third-column date is the source's display date, not its
                        // query end date.
                        openPrevComparisonDate = thirdColumnSource.DisplayAsOfDate.Value.Date;
                    }
                    else
                    {
                        openPrevEntriesDt = null;
                    }
                }
            }
            // Pair netting and contract netting apply only to the whole entity; with a cost centre
            // all four amounts stay 0.
            decimal currentPairNetting = 0m, previousPairNetting = 0m;
            if (costCenterId <= 0)
            {
                // Both accounts come from posting-rule settings; a failed lookup yields 0.
                int firstAccountId = ResolvePostingAccount(UiStrings.FirstNettingRuleKey());
                int secondAccountId = ResolvePostingAccount(UiStrings.SecondNettingRuleKey());
                // Needs two distinct resolved accounts; if either rule is unresolved nothing is
                // netted.
                if (firstAccountId > 0 && secondAccountId > 0 && firstAccountId != secondAccountId)
                {
                    currentPairNetting = NetPairedBalances(currentEntriesDt, firstAccountId, secondAccountId);
                    // NetPairedBalances returns 0 when previousEntriesDt is null, so a missing
                    // comparison is recorded as zero netting.
                    previousPairNetting = NetPairedBalances(previousEntriesDt, firstAccountId, secondAccountId);
                    // The third column is netted the same way but its amount is not recorded.
                    if (openPrevEntriesDt != null)
                        NetPairedBalances(openPrevEntriesDt, firstAccountId, secondAccountId);
                }
            }
            decimal currentContractNetting = 0m, previousContractNetting = 0m;
            if (costCenterId <= 0)
            {
                // Contract netting for the current column uses the statement date; the previous
                // column is netted only for a fiscal-year source with a comparison date, so manual
                // snapshots are never netted.
                currentContractNetting = ApplyContractNetting(currentEntriesDt, currentAsOf.Date);
                if (previousEntriesDt != null && priorSource.Source == FinancialComparisonPreviousSource.FiscalYear && previousComparisonDate.HasValue)
                    previousContractNetting = ApplyContractNetting(previousEntriesDt, previousComparisonDate.Value.Date);
                // The third column is netted as of its query end date, and its offset is not
                // recorded.
                if (openPrevEntriesDt != null && thirdColumnSource != null && thirdColumnSource.Source == FinancialComparisonPreviousSource.FiscalYear
                    && thirdColumnSource.QueryEndDate.HasValue)
                    ApplyContractNetting(openPrevEntriesDt, thirdColumnSource.QueryEndDate.Value.Date);
            }
            // Classification runs after every in-place adjustment, so the adjusted balances are
            // what the statement shows.
            var rows = ClassifyRows(accountsDt, currentEntriesDt, previousEntriesDt, chartDict, openPrevEntriesDt);
            // BuildStatement receives the current as-of date, the comparison date and the flags
            // that decide which amount columns exist.
            DataTable result = BuildStatement(rows, currentAsOf, previousComparisonDate, hasPrevData, hideZeroLines, currentYearClosed,
                currentFiscalYearId, openPrevComparisonDate, hasOpenPrevData, comprehensiveMode);
            // These properties are added to the sorted table that BuildStatement returned.
            result.ExtendedProperties[UiStrings.ComprehensiveModeProperty()] = comprehensiveMode;
            // Source code and caption come from the resolved comparison source; both may be
            // replaced below.
            result.ExtendedProperties[UiStrings.SourceCodeProperty()] = priorSource.SourceCode;
            result.ExtendedProperties[UiStrings.SourceCaptionProperty()] = priorSource.SourceCaption;
            result.ExtendedProperties[UiStrings.HasOpenPrevDataProperty()] = hasOpenPrevData;
            // The third-column date and caption are stored only when third-column data exists.
            if (hasOpenPrevData && openPrevComparisonDate.HasValue)
            {
                result.ExtendedProperties[UiStrings.OpenPrevYearDateProperty()] = openPrevComparisonDate.Value.Date;
                result.ExtendedProperties[UiStrings.OpenPrevYearCaptionProperty()] = thirdColumnSource?.Caption ?? string.Empty;
            }
            // Restatement outcome: applied, incomplete because an account lacked a row, or not
            // applied because the source was manual.
            if (comparativeRestatement != null && comparativeRestatement.Any)
            {
                result.ExtendedProperties[UiStrings.RestatementAppliedProperty()] = retainedRestatementApplied;
                result.ExtendedProperties[UiStrings.RestatementEntriesProperty()] = comparativeRestatement.EntriesCaption;
                if (retainedRestatementApplied)
                {
                    result.ExtendedProperties[UiStrings.RestatementEquityDeltaProperty()] = comparativeRestatement.EquityDelta;
                    // Replaces the caption stored above with one that also names the restatement
                    // entries.
                    result.ExtendedProperties[UiStrings.SourceCaptionProperty()] = priorSource.SourceCaption + UiStrings.RestatementCaptionSeparator() + comparativeRestatement.EntriesCaption + UiStrings.CloseParenthesis();
                }
                else if (nonEquityRestatementFailureVisible)
                {
                    result.ExtendedProperties[UiStrings.RestatementIncompleteProperty()] = true;
                }
                else if (retainedRestatementFailureVisible)
                {
                    result.ExtendedProperties[UiStrings.RestatementNotAppliedProperty()] = true;
                }
            }
            if (previousComparisonDate.HasValue)
                result.ExtendedProperties[UiStrings.PreviousAsOfDateProperty()] = previousComparisonDate.Value.Date;
            result.ExtendedProperties[UiStrings.CurrentYearClosedProperty()] = currentYearClosed;
            bool previousYearClosed = false;
            // The previous year's closed check can throw like the current one.
            if (priorSource.PreviousFiscalYearId.HasValue && priorSource.PreviousFiscalYearId.Value > 0)
                previousYearClosed = IsFiscalYearClosed(priorSource.PreviousFiscalYearId.Value);
            result.ExtendedProperties[UiStrings.PreviousYearClosedProperty()] = previousYearClosed;
            result.ExtendedProperties[UiStrings.CostCenterIdProperty()] = costCenterId;
            result.ExtendedProperties[UiStrings.CostCenterFilteredProperty()] = costCenterId > 0;
            result.ExtendedProperties[UiStrings.IncludeClosingEntriesProperty()] = includeClosingEntries;
            // The posted-entries checks use the same day-after end value as the balance queries.
            result.ExtendedProperties[UiStrings.CurrentHasPostingsProperty()] = HasPostedEntries(currentFiscalYearId, currentAsOf.Date.AddDays(1), costCenterId);
            bool previousHasPostings = false;
            // Previous postings are checked only for a fiscal-year source with a comparison date;
            // otherwise the flag is false.
            if (includeComparison && priorSource.Source == FinancialComparisonPreviousSource.FiscalYear
                && priorSource.PreviousFiscalYearId.HasValue && previousComparisonDate.HasValue)
                previousHasPostings = HasPostedEntries(priorSource.PreviousFiscalYearId.Value, previousComparisonDate.Value.Date.AddDays(1), costCenterId);
            result.ExtendedProperties[UiStrings.PreviousHasPostingsProperty()] = previousHasPostings;
            // Overrides the source code stored above when comparison is off.
            if (!includeComparison)
                result.ExtendedProperties[UiStrings.SourceCodeProperty()] = UiStrings.NoComparisonSourceCode();
            var presentedRows = SortRows(rows);
            // Counts accounts that would be presented individually; the rows themselves are not
            // returned.
            result.ExtendedProperties[UiStrings.PresentedAccountCountProperty()] = presentedRows.Count;
            // Pair netting amounts are already rounded to two decimals by NetPairedBalances.
            result.ExtendedProperties[UiStrings.CurrentPairNettingProperty()] = currentPairNetting;
            result.ExtendedProperties[UiStrings.PreviousPairNettingProperty()] = previousPairNetting;
            result.ExtendedProperties[UiStrings.CurrentContractNettingProperty()] = currentContractNetting;
            result.ExtendedProperties[UiStrings.PreviousContractNettingProperty()] = previousContractNetting;
            // Validation runs again here because BuildStatement's pass ran before the properties
            // above were added.
            new FinancialStatementValidationService().ApplyFinancialPositionValidation(result);
            return result;
        }
        /// <summary>
        /// Returns the effective account for a posting rule, or 0 when the rule is unresolved or
        /// the lookup throws; the exception is logged at Info level.
        /// </summary>
        private static int ResolvePostingAccount(string ruleKey)
        {
            try
            {
                var resolution = new PostingAccountSettingsService().GetRuleResolution(ruleKey, 0, null, false);
                return resolution != null && resolution.IsResolved ? resolution.EffectiveAccountID : 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.LogNonCritical(ex, UiStrings.PostingRuleResolveFailed(), MelroliaErrorCategory.Reporting, null, UiStrings.ServiceSourceName(), MelroliaErrorSeverity.Info);
                return 0;
            }
        }
        /// <summary>
        /// Offsets two accounts against each other in one entries table, in place. The offset is
        /// the smaller of the two balances with negatives treated as 0: balances 100 and 40 become
        /// 60 and 0 and 40 is returned, while balances 100 and -40 give no change.
        /// </summary>
        private static decimal NetPairedBalances(DataTable entries, int firstAccountId, int secondAccountId)
        {
            // A null table or one without the id and balance columns returns 0 with no change.
            if (entries == null || !entries.Columns.Contains(UiStrings.AccountIdColumn()) || !entries.Columns.Contains(UiStrings.BalanceColumn()))
                return 0m;
            DataRow firstRow = null;
            DataRow secondRow = null;
            foreach (DataRow row in entries.Rows)
            {
                // Rows with a null account id are ignored.
                if (row[UiStrings.AccountIdColumn()] == DBNull.Value) continue;
                int accountId = Convert.ToInt32(row[UiStrings.AccountIdColumn()]);
                // If an account id appears in several rows, the last one is used.
                if (accountId == firstAccountId) firstRow = row;
                else if (accountId == secondAccountId) secondRow = row;
            }
            // Both accounts must have rows in this table; otherwise nothing is netted.
            if (firstRow == null || secondRow == null) return 0m;
            decimal first = firstRow[UiStrings.BalanceColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(firstRow[UiStrings.BalanceColumn()]);
            decimal second = secondRow[UiStrings.BalanceColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(secondRow[UiStrings.BalanceColumn()]);
            decimal offset = Math.Min(Math.Max(first, 0m), Math.Max(second, 0m));
            // Offsets under half a cent leave both rows unchanged.
            if (offset < 0.005m) return 0m;
            firstRow[UiStrings.BalanceColumn()] = first - offset;
            secondRow[UiStrings.BalanceColumn()] = second - offset;
            // Rows are reduced by the unrounded offset, while the returned amount is rounded to
            // two decimals, away from zero.
            return Math.Round(offset, 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Applies the contract netting computed for the date to an entries table in place and
        /// returns the capped offset. CapBy turns the computed netting into per-account reductions
        /// using this table's balances, and each asset and liability reduction is subtracted from
        /// the row of its account.
        /// </summary>
        private decimal ApplyContractNetting(DataTable entries, DateTime asOf)
        {
            if (entries == null || !entries.Columns.Contains(UiStrings.AccountIdColumn()) || !entries.Columns.Contains(UiStrings.BalanceColumn()))
                return 0m;
            var netting = ProjectLedgerFigures.ComputeContractNetting(_db, asOf);
            // A zero or negative computed offset leaves the table unchanged.
            if (netting.Offset <= 0m) return 0m;
            var rowsById = new Dictionary<int, DataRow>();
            foreach (DataRow row in entries.Rows)
            {
                if (row[UiStrings.AccountIdColumn()] == DBNull.Value) continue;
                int accountId = Convert.ToInt32(row[UiStrings.AccountIdColumn()]);
                // The first row per account id is kept when ids repeat.
                if (!rowsById.ContainsKey(accountId)) rowsById[accountId] = row;
            }
            Func<int, decimal> balanceOf = accountId =>
            {
                // Accounts without a row, or with a null balance, read as 0.
                if (!rowsById.TryGetValue(accountId, out DataRow row) || row[UiStrings.BalanceColumn()] == DBNull.Value) return 0m;
                return Convert.ToDecimal(row[UiStrings.BalanceColumn()]);
            };
            var capped = netting.CapBy(balanceOf);
            // The reductions are copied into a list before rows are written; accounts with no row
            // in the table are skipped.
            foreach (var reduction in capped.AssetReductions.Concat(capped.LiabilityReductions).ToList())
            {
                if (rowsById.TryGetValue(reduction.Key, out DataRow row))
                    row[UiStrings.BalanceColumn()] = balanceOf(reduction.Key) - reduction.Value;
            }
            // The caller records this value for the current and previous columns.
            return capped.Offset;
        }
        /// <summary>
        /// Adds prior-period adjustments to a comparison entries table in place, all or nothing. It
        /// returns false with incomplete set when required columns are missing or any restated
        /// account has no row, and true once every adjustment is written.
        /// </summary>
        private static bool ApplyComparativeRestatement(DataTable entries, PriorPeriodAdjustmentService.ComparativeRestatement restatement, out bool incomplete)
        {
            incomplete = false;
            // No restatement, or an empty one, returns false with incomplete left false.
            if (restatement == null || !restatement.Any) return false;
            // Missing id, balance or DMType columns make the restatement impossible, reported as
            // incomplete.
            if (entries == null || !entries.Columns.Contains(UiStrings.AccountIdColumn()) || !entries.Columns.Contains(UiStrings.BalanceColumn())
                || !entries.Columns.Contains(UiStrings.DmTypeColumn()))
            {
                incomplete = true;
                return false;
            }
            var rowsById = new Dictionary<int, DataRow>();
            foreach (DataRow row in entries.Rows)
            {
                if (row[UiStrings.AccountIdColumn()] == DBNull.Value) continue;
                int accountId = Convert.ToInt32(row[UiStrings.AccountIdColumn()]);
                if (!rowsById.ContainsKey(accountId)) rowsById[accountId] = row;
            }
            // Checked before any write, so a partial restatement never reaches the table.
            foreach (int accountId in restatement.NetDebitByAccountId.Keys)
            {
                if (!rowsById.ContainsKey(accountId))
                {
                    incomplete = true;
                    return false;
                }
            }
            foreach (var pair in restatement.NetDebitByAccountId)
            {
                DataRow row = rowsById[pair.Key];
                int dmType = row[UiStrings.DmTypeColumn()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.DmTypeColumn()]);
                // The adjustment is a net debit: added as is for debit-normal accounts and negated
                // for credit-normal ones, so a net debit of 200 turns a credit-normal balance of
                // 1000 into 800.
                decimal adjustment = dmType == 0 ? pair.Value : -pair.Value;
                decimal balance = row[UiStrings.BalanceColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(row[UiStrings.BalanceColumn()]);
                // A null balance starts from 0.
                row[UiStrings.BalanceColumn()] = balance + adjustment;
            }
            return true;
        }
        /// <summary>
        /// Reports whether any posted entry exists for the year up to the end value, with the
        /// closing head type and optional cost centre as parameters. A year id of 0 or less returns
        /// false without querying.
        /// </summary>
        private bool HasPostedEntries(int fiscalYearId, DateTime asOf, int costCenterId = 0)
        {
            if (fiscalYearId <= 0) return false;
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.AsOfParameter(), MySqlDbType.DateTime) { Value = asOf },
                new MySqlParameter(UiStrings.ClosingRegHeadTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType }
            };
            string costCenterCondition = string.Empty;
            if (costCenterId > 0)
            {
                // The cost-centre condition text and its parameter are added together.
                costCenterCondition = UiStrings.PostedCostCenterCondition();
                parameters.Add(new MySqlParameter(UiStrings.PostedCostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }
            // The posted filter and the query tail follow the optional cost-centre condition.
            object result = _db.ExecuteScalar(UiStrings.PostedEntriesCountQuery() + costCenterCondition
                + PostedEntriesSqlFilter.Clause(UiStrings.PostedEntriesAlias()) + UiStrings.PostedEntriesQueryTail(), parameters.ToArray());
            return result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
        }
        /// <summary>
        /// Lays out the statement rows and computes every total. It first sums both sides for the
        /// trial difference, moves customer and supplier advances out of their accounts, then
        /// builds each section in list order through BuildSection, inserting grand-total rows at
        /// fixed points. Small residual differences are pushed into equity, diagnostics are stored
        /// as ExtendedProperties and the rows are returned sorted. The local functions below share
        /// dt, sort, consumedIds and the running totals with this body.
        /// </summary>
        private DataTable BuildStatement(List<AccountBalance> rows, DateTime closingDate, DateTime? previousAsOf, bool hasPrevData, bool hideZeroLines,
            bool currentYearClosed, int fiscalYearId = 0, DateTime? openPrevDate = null, bool hasOpenPrevData = false, bool comprehensiveMode = true)
        {
            // Summary mode replaces most detailed line, contra and net rows with one combined row
            // per group.
            bool summaryMode = !comprehensiveMode;
            var sections = BuildSections();
            // Disclosure captions by line code; only account lines with non-zero amounts show
            // them.
            var disclosureMap = UasStatementMap.BalanceSheet.DisclosureNumbers.ToDictionary(x => x.Key, x => x.Value);
            var dt = new DataTable(UiStrings.StatementTableName());
            // Column order here is the order of the returned table; the third amount column sits
            // between previous and change.
            dt.Columns.Add(UiStrings.DisclosureColumn(), typeof(string));
            dt.Columns.Add(UiStrings.LineCodeColumn(), typeof(string));
            dt.Columns.Add(UiStrings.TitleColumn(), typeof(string));
            dt.Columns.Add(UiStrings.TemplateTitleColumn(), typeof(string));
            dt.Columns.Add(UiStrings.CurrentAmountColumn(), typeof(decimal));
            dt.Columns.Add(UiStrings.PreviousAmountColumn(), typeof(decimal));
            // The third amount column exists only with third-column data, so every write to it is
            // guarded by hasOpenPrevData.
            if (hasOpenPrevData) dt.Columns.Add(UiStrings.OpenPrevAmountColumn(), typeof(decimal));
            dt.Columns.Add(UiStrings.ChangeAmountColumn(), typeof(decimal));
            dt.Columns.Add(UiStrings.ChangePercentColumn(), typeof(decimal));
            dt.Columns.Add(UiStrings.LevelColumn(), typeof(int));
            dt.Columns.Add(UiStrings.SortOrderColumn(), typeof(int));
            dt.Columns.Add(UiStrings.LineTypeColumn(), typeof(string));
            dt.Columns.Add(UiStrings.CatCodeColumn(), typeof(int));
            dt.Columns.Add(UiStrings.AccountCategoryColumn(), typeof(int));
            // AffectsBalance is false on contra rows, memorandum totals and rows of sections that
            // do not affect the balance.
            dt.Columns.Add(UiStrings.AffectsBalanceColumn(), typeof(bool));
            // The dates and flags that shape the columns are stored on the table for its readers.
            dt.ExtendedProperties[UiStrings.ClosingDateProperty()] = closingDate;
            dt.ExtendedProperties[UiStrings.PreviousAsOfProperty()] = previousAsOf;
            dt.ExtendedProperties[UiStrings.HasPrevDataProperty()] = hasPrevData;
            dt.ExtendedProperties[UiStrings.HasOpenPrevDataProperty()] = hasOpenPrevData;
            dt.ExtendedProperties[UiStrings.ComprehensiveModeProperty()] = comprehensiveMode;
            if (hasOpenPrevData && openPrevDate.HasValue)
                dt.ExtendedProperties[UiStrings.OpenPrevYearDateProperty()] = openPrevDate.Value.Date;
            // sort numbers rows in creation order for AddRow; consumedIds records every account
            // already taken by a line, so later lines and leftover rows skip it.
            int sort = 0;
            var consumedIds = new HashSet<int>();
            // Cash-root code prefixes come from a rule key with a fallback value and drive every
            // cash test below.
            string[] cashPrefixes = CashFlowRuleRepository.ResolveCashAndEquivalentsRoots(UiStrings.CashRootsRuleKey(), UiStrings.CashRootsFallback());
            // Normal-side sums of every balance-affecting row, per column, for the trial
            // difference.
            decimal debitSideCurr = 0m, creditSideCurr = 0m, debitSidePrev = 0m, creditSidePrev = 0m, debitSideOpen = 0m, creditSideOpen = 0m;
            // Trial-difference pass over all classified rows. Accounts outside the balance are
            // skipped, as are off-balance sections other than 18 and 28. Debit-side rows are
            // signed as debit-normal and credit-side rows as credit-normal, so a credit-normal
            // account with balance 200 in a debit-side section adds -200.
            foreach (var r in rows)
            {
                if (!r.AffectsBalance) continue;
                if (UasStatementMap.BalanceSheet.IsOffBalanceSection(r.SectionCode) && r.SectionCode != 18 && r.SectionCode != 28) continue;
                if (!UasStatementMap.BalanceSheet.IsCreditSection(r.SectionCode))
                {
                    debitSideCurr += SignedBalance(r, r.CurrentBalance, false);
                    debitSidePrev += SignedBalance(r, r.PreviousBalance, false);
                    debitSideOpen += SignedBalance(r, r.OpeningPreviousBalance, false);
                }
                else
                {
                    creditSideCurr += SignedBalance(r, r.CurrentBalance, true);
                    creditSidePrev += SignedBalance(r, r.PreviousBalance, true);
                    creditSideOpen += SignedBalance(r, r.OpeningPreviousBalance, true);
                }
            }
            // Taken before advances are reclassified below, so the trial differences reflect the
            // raw balances.
            decimal trialDiffCurr = debitSideCurr - creditSideCurr;
            decimal trialDiffPrev = debitSidePrev - creditSidePrev;
            decimal trialDiffOpen = debitSideOpen - creditSideOpen;
            // Advance totals are filled by the loop below and printed in sections 13 and 23; the
            // cash-credit totals are filled when section 23 is built.
            decimal customerAdvancesCurrent = 0, customerAdvancesPrevious = 0, customerAdvancesOpenPrev = 0;
            decimal supplierAdvancesCurrent = 0, supplierAdvancesPrevious = 0, supplierAdvancesOpenPrev = 0;
            var cashCreditMovedCurrent = 0m;
            var cashCreditMovedPrevious = 0m;
            // Moves the customer credit part of section 13 trade debtors and the supplier debit
            // part of section 23 trade creditors into advance totals, which become separate lines
            // in sections 23 and 13.
            foreach (var r in rows)
            {
                // Rows without a code cannot be trade debtors or creditors and are skipped.
                if (string.IsNullOrWhiteSpace(r.AccountCode)) continue;
                string cleanCode = r.AccountCode.Trim();
                if (r.SectionCode == 13 && UasStatementMap.BalanceSheet.IsTradeDebtor(cleanCode))
                {
                    decimal cCurr = UasStatementMap.BalanceSheet.CustomerCreditPart(cleanCode, SignedBalance(r, r.CurrentBalance));
                    decimal cPrev = UasStatementMap.BalanceSheet.CustomerCreditPart(cleanCode, SignedBalance(r, r.PreviousBalance));
                    decimal cOpen = UasStatementMap.BalanceSheet.CustomerCreditPart(cleanCode, SignedBalance(r, r.OpeningPreviousBalance));
                    // When a part is found, the whole balance for that column is set to 0 on the
                    // row, so the debtor's own line no longer includes it.
                    if (cCurr != 0m) { customerAdvancesCurrent += cCurr; r.CurrentBalance = 0m; }
                    if (cPrev != 0m) { customerAdvancesPrevious += cPrev; r.PreviousBalance = 0m; }
                    if (cOpen != 0m) { customerAdvancesOpenPrev += cOpen; r.OpeningPreviousBalance = 0m; }
                }
                else if (r.SectionCode == 23 && UasStatementMap.BalanceSheet.IsTradeCreditor(cleanCode))
                {
                    // Supplier parts are computed from credit-signed balances, customer parts from
                    // debit-signed ones.
                    decimal sDebt = UasStatementMap.BalanceSheet.SupplierDebitPart(cleanCode, SignedBalance(r, r.CurrentBalance, true));
                    decimal sPrev = UasStatementMap.BalanceSheet.SupplierDebitPart(cleanCode, SignedBalance(r, r.PreviousBalance, true));
                    decimal sOpen = UasStatementMap.BalanceSheet.SupplierDebitPart(cleanCode, SignedBalance(r, r.OpeningPreviousBalance, true));
                    if (sDebt != 0m) { supplierAdvancesCurrent += sDebt; r.CurrentBalance = 0m; }
                    if (sPrev != 0m) { supplierAdvancesPrevious += sPrev; r.PreviousBalance = 0m; }
                    if (sOpen != 0m) { supplierAdvancesOpenPrev += sOpen; r.OpeningPreviousBalance = 0m; }
                }
            }
            decimal totalAssetsCurr = 0, totalAssetsPrev = 0, totalAssetsOpen = 0;
            decimal totalLiabilitiesCurr = 0, totalEquityCurr = 0;
            decimal totalLiabilitiesPrev = 0, totalEquityPrev = 0;
            decimal totalLiabilitiesOpen = 0, totalEquityOpen = 0;
            decimal guaranteesCurr = 0, guaranteesPrev = 0, guaranteesOpen = 0;
            decimal contributionsCurr = 0, contributionsPrev = 0, contributionsOpen = 0;
            decimal contingentAssetsCurr = 0, contingentAssetsPrev = 0, contingentAssetsOpen = 0;
            decimal contingentLiabilitiesCurr = 0, contingentLiabilitiesPrev = 0, contingentLiabilitiesOpen = 0;
            // Flags so each grand-total row is added at most once.
            bool addedTotalAssets = false, addedTotalLiabilities = false, addedTotalEquity = false;
            bool addedTotalLiabEq = false;
            decimal totalLiabEqCurr = 0, totalLiabEqPrev = 0, totalLiabEqOpen = 0;
            // Sections are built in list order, and that order decides where the grand-total rows
            // appear and which totals they can include.
            foreach (var sec in sections)
            {
                // Every section is built, off-balance ones included; its totals come back for the
                // grand totals.
                var sectionTotals = BuildSection(sec);
                // Off-balance sections never add to assets, liabilities or equity.
                if (UasStatementMap.BalanceSheet.IsOffBalanceSection(sec.SectionCode))
                {
                    // Section 18 adds to guarantees and prints a grand total of assets plus
                    // guarantees so far under raw code 1005, so its value depends on the asset
                    // sections coming before it.
                    if (sec.SectionCode == 18)
                    {
                        if (sec.AffectsBalance)
                        {
                            guaranteesCurr += sectionTotals.Current; guaranteesPrev += sectionTotals.Previous; guaranteesOpen += sectionTotals.OpenPrev;
                            // The guarantees grand total is printed only when the section has a
                            // non-zero amount.
                            if (sectionTotals.Current != 0m || sectionTotals.Previous != 0m || sectionTotals.OpenPrev != 0m)
                                AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), sec.GrandTotalTitle ?? UiStrings.GuaranteesTotalTitle(),
                                    totalAssetsCurr + guaranteesCurr, totalAssetsPrev + guaranteesPrev, 0, UiStrings.GrandTotalLineType(), 1005, true, totalAssetsOpen + guaranteesOpen);
                        }
                    }
                    else if (sec.SectionCode == 28)
                    {
                        if (sec.AffectsBalance)
                        {
                            // Ensures the liabilities-and-equity total exists before it is used in
                            // the raw code 1006 grand total with contributions.
                            AddTotalLiabilitiesAndEquity();
                            contributionsCurr += sectionTotals.Current; contributionsPrev += sectionTotals.Previous; contributionsOpen += sectionTotals.OpenPrev;
                            // The contributions grand total is printed only when the section has a
                            // non-zero amount.
                            if (sectionTotals.Current != 0m || sectionTotals.Previous != 0m || sectionTotals.OpenPrev != 0m)
                                AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), sec.GrandTotalTitle ?? UiStrings.LiabilitiesEquityAndContributionsTitle(),
                                    totalLiabEqCurr + contributionsCurr, totalLiabEqPrev + contributionsPrev, 0, UiStrings.GrandTotalLineType(), 1006, true, totalLiabEqOpen + contributionsOpen);
                        }
                    }
                    else if (sec.SectionCode == 19)
                    {
                        // Section 19 and 29 amounts only feed the contingent properties, not the
                        // balance totals.
                        contingentAssetsCurr += sectionTotals.Current; contingentAssetsPrev += sectionTotals.Previous; contingentAssetsOpen += sectionTotals.OpenPrev;
                    }
                    else if (sec.SectionCode == 29)
                    {
                        // Section 29 also fixes the liabilities-and-equity row if no earlier
                        // section did.
                        AddTotalLiabilitiesAndEquity();
                        contingentLiabilitiesCurr += sectionTotals.Current; contingentLiabilitiesPrev += sectionTotals.Previous; contingentLiabilitiesOpen += sectionTotals.OpenPrev;
                    }
                }
                else if (sec.AffectsBalance)
                {
                    if (UasStatementMap.BalanceSheet.AssetSections.Contains(sec.SectionCode))
                    {
                        totalAssetsCurr += sectionTotals.Current; totalAssetsPrev += sectionTotals.Previous; totalAssetsOpen += sectionTotals.OpenPrev;
                        // The total-assets row, raw code 1001, is added once right after section
                        // 15; asset sections later in the list still add to totalAssetsCurr but
                        // not to that row.
                        if (sec.SectionCode == 15 && !addedTotalAssets)
                        {
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.TotalAssetsTitle(), totalAssetsCurr, totalAssetsPrev, 0, UiStrings.GrandTotalLineType(), 1001, true, totalAssetsOpen);
                            addedTotalAssets = true;
                        }
                    }
                    else if (UasStatementMap.BalanceSheet.LiabilitySections.Contains(sec.SectionCode))
                    {
                        totalLiabilitiesCurr += sectionTotals.Current; totalLiabilitiesPrev += sectionTotals.Previous; totalLiabilitiesOpen += sectionTotals.OpenPrev;
                        // The total-liabilities row, raw code 1002, is added once right after
                        // section 25.
                        if (sec.SectionCode == 25 && !addedTotalLiabilities)
                        {
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.TotalLiabilitiesTitle(), totalLiabilitiesCurr, totalLiabilitiesPrev, 0, UiStrings.GrandTotalLineType(), 1002, true, totalLiabilitiesOpen);
                            addedTotalLiabilities = true;
                        }
                    }
                    else if (sec.SectionCode == 26)
                    {
                        totalEquityCurr += sectionTotals.Current; totalEquityPrev += sectionTotals.Previous; totalEquityOpen += sectionTotals.OpenPrev;
                        // Total equity, raw code 1003, is added once, followed by the
                        // liabilities-and-equity total, raw code 1004.
                        if (!addedTotalEquity)
                        {
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.TotalEquityTitle(), totalEquityCurr, totalEquityPrev, 0, UiStrings.GrandTotalLineType(), 1003, true, totalEquityOpen);
                            addedTotalEquity = true;
                        }
                        // Called after every equity section, but only the first call adds the row.
                        AddTotalLiabilitiesAndEquity();
                    }
                }
            }
            // Adds the liabilities-and-equity row when no section triggered it; otherwise it does
            // nothing.
            AddTotalLiabilitiesAndEquity();
            // Positive when assets plus guarantees exceed liabilities, equity and contributions.
            decimal balanceDiffCurr = totalAssetsCurr + guaranteesCurr - (totalLiabEqCurr + contributionsCurr);
            decimal balanceDiffPrev = totalAssetsPrev + guaranteesPrev - (totalLiabEqPrev + contributionsPrev);
            decimal balanceDiffOpen = totalAssetsOpen + guaranteesOpen - (totalLiabEqOpen + contributionsOpen);
            // The current column is always checked; the previous and third columns only when they
            // hold data.
            ApplyAdjustmentToTotals(UiStrings.CurrentAmountColumn(), ref balanceDiffCurr, trialDiffCurr, ref totalEquityCurr, ref totalLiabEqCurr);
            if (hasPrevData)
            {
                ApplyAdjustmentToTotals(UiStrings.PreviousAmountColumn(), ref balanceDiffPrev, trialDiffPrev, ref totalEquityPrev, ref totalLiabEqPrev);
            }
            if (hasOpenPrevData)
            {
                ApplyAdjustmentToTotals(UiStrings.OpenPrevAmountColumn(), ref balanceDiffOpen, trialDiffOpen, ref totalEquityOpen, ref totalLiabEqOpen);
            }
            // Rows never taken by any line but with a non-zero amount, in ordinal code order;
            // these are accounts the layout did not place.
            var unpresentedRows = rows
                .Where(r => !consumedIds.Contains(r.AccountID))
                .Where(r => IsNonZeroStatementAmount(r.CurrentBalance) || IsNonZeroStatementAmount(r.PreviousBalance) || IsNonZeroStatementAmount(r.OpeningPreviousBalance))
                .OrderBy(r => r.AccountCode, StringComparer.Ordinal)
                .ToList();
            // The count covers every unplaced account with a non-zero amount.
            dt.ExtendedProperties[UiStrings.UnpresentedAccountCountProperty()] = unpresentedRows.Count;
            // Only the first 40 codes are listed.
            dt.ExtendedProperties[UiStrings.UnpresentedAccountCodesProperty()] = string.Join(UiStrings.ListSeparator(), unpresentedRows.Take(40).Select(r => r.AccountCode));
            // Off-balance and combined totals are stored statement-rounded for readers of the
            // table.
            dt.ExtendedProperties[UiStrings.GuaranteesCurrentProperty()] = RoundStatementAmount(guaranteesCurr);
            dt.ExtendedProperties[UiStrings.GuaranteesPreviousProperty()] = RoundStatementAmount(guaranteesPrev);
            dt.ExtendedProperties[UiStrings.ContributionsCurrentProperty()] = RoundStatementAmount(contributionsCurr);
            dt.ExtendedProperties[UiStrings.ContributionsPreviousProperty()] = RoundStatementAmount(contributionsPrev);
            dt.ExtendedProperties[UiStrings.ContingentAssetsCurrentProperty()] = RoundStatementAmount(contingentAssetsCurr);
            dt.ExtendedProperties[UiStrings.ContingentAssetsPreviousProperty()] = RoundStatementAmount(contingentAssetsPrev);
            dt.ExtendedProperties[UiStrings.ContingentLiabilitiesCurrentProperty()] = RoundStatementAmount(contingentLiabilitiesCurr);
            dt.ExtendedProperties[UiStrings.ContingentLiabilitiesPreviousProperty()] = RoundStatementAmount(contingentLiabilitiesPrev);
            // Net contingent position, stored for the current column only.
            dt.ExtendedProperties[UiStrings.ContingentNetCurrentProperty()] = RoundStatementAmount(contingentAssetsCurr - contingentLiabilitiesCurr);
            dt.ExtendedProperties[UiStrings.AssetsWithGuaranteesCurrentProperty()] = RoundStatementAmount(totalAssetsCurr + guaranteesCurr);
            dt.ExtendedProperties[UiStrings.AssetsWithGuaranteesPreviousProperty()] = RoundStatementAmount(totalAssetsPrev + guaranteesPrev);
            dt.ExtendedProperties[UiStrings.LiabilitiesEquityWithContributionsCurrentProperty()] = RoundStatementAmount(totalLiabEqCurr + contributionsCurr);
            dt.ExtendedProperties[UiStrings.LiabilitiesEquityWithContributionsPreviousProperty()] = RoundStatementAmount(totalLiabEqPrev + contributionsPrev);
            dt.ExtendedProperties[UiStrings.TotalAssetsPreviousProperty()] = RoundStatementAmount(totalAssetsPrev);
            dt.ExtendedProperties[UiStrings.TotalLiabilitiesPreviousProperty()] = RoundStatementAmount(totalLiabilitiesPrev);
            dt.ExtendedProperties[UiStrings.TotalEquityPreviousProperty()] = RoundStatementAmount(totalEquityPrev);
            dt.ExtendedProperties[UiStrings.TotalLiabilitiesAndEquityCurrentProperty()] = RoundStatementAmount(totalLiabEqCurr);
            dt.ExtendedProperties[UiStrings.TotalLiabilitiesAndEquityPreviousProperty()] = RoundStatementAmount(totalLiabEqPrev);
            // Third-column totals are stored only when that column has data.
            if (hasOpenPrevData)
            {
                dt.ExtendedProperties[UiStrings.TotalAssetsOpenPrevProperty()] = RoundStatementAmount(totalAssetsOpen);
                dt.ExtendedProperties[UiStrings.TotalLiabilitiesOpenPrevProperty()] = RoundStatementAmount(totalLiabilitiesOpen);
                dt.ExtendedProperties[UiStrings.TotalEquityOpenPrevProperty()] = RoundStatementAmount(totalEquityOpen);
                dt.ExtendedProperties[UiStrings.TotalLiabilitiesAndEquityOpenPrevProperty()] = RoundStatementAmount(totalLiabEqOpen);
                dt.ExtendedProperties[UiStrings.BalanceDifferenceOpenPrevProperty()] = RoundStatementAmount(balanceDiffOpen);
            }
            // Trial differences are stored unrounded, unlike the other amounts.
            dt.ExtendedProperties[UiStrings.TrialDifferenceCurrentProperty()] = trialDiffCurr;
            dt.ExtendedProperties[UiStrings.TrialDifferencePreviousProperty()] = trialDiffPrev;
            // Zero when ApplyAdjustmentToTotals pushed the difference into equity.
            dt.ExtendedProperties[UiStrings.BalanceDifferenceCurrentProperty()] = RoundStatementAmount(balanceDiffCurr);
            dt.ExtendedProperties[UiStrings.BalanceDifferencePreviousProperty()] = RoundStatementAmount(balanceDiffPrev);
            dt.ExtendedProperties[UiStrings.FiscalYearClosedProperty()] = currentYearClosed;
            dt.ExtendedProperties[UiStrings.TotalAssetsCurrentProperty()] = RoundStatementAmount(totalAssetsCurr);
            dt.ExtendedProperties[UiStrings.TotalLiabilitiesCurrentProperty()] = RoundStatementAmount(totalLiabilitiesCurr);
            dt.ExtendedProperties[UiStrings.TotalEquityCurrentProperty()] = RoundStatementAmount(totalEquityCurr);
            // Debit-signed current balances of every cash-root account, across all sections.
            decimal cashRootsBalance = RoundStatementAmount(rows.Where(r => IsCashRootAccount(r.AccountCode)).Sum(r => SignedBalance(r, r.CurrentBalance)));
            dt.ExtendedProperties[UiStrings.CashRootsBalanceProperty()] = cashRootsBalance;
            // Uses the gross cash set while section 13 was built; falls back to the cash-root
            // balance when that section never ran.
            dt.ExtendedProperties[UiStrings.CashAndEquivalentsProperty()] = dt.ExtendedProperties.Contains(UiStrings.CashGrossCurrentProperty())
                ? Convert.ToDecimal(dt.ExtendedProperties[UiStrings.CashGrossCurrentProperty()])
                : cashRootsBalance;
            // Cash-box accounts in section 13 whose current or previous debit-signed balance,
            // rounded to two decimals, is negative.
            var negativeCashBoxes = rows
                .Where(r => r.SectionCode == 13)
                .Where(r => r.AccountCode != null && UasStatementMap.BalanceSheet.CashBoxAccounts.Matches(r.AccountCode.Trim()))
                .Where(r => Math.Round(SignedBalance(r, r.CurrentBalance), 2, MidpointRounding.AwayFromZero) < 0m
                         || Math.Round(SignedBalance(r, r.PreviousBalance), 2, MidpointRounding.AwayFromZero) < 0m)
                .ToList();
            dt.ExtendedProperties[UiStrings.NegativeCashBoxCountProperty()] = negativeCashBoxes.Count;
            // Codes are de-duplicated and joined with the code separator.
            dt.ExtendedProperties[UiStrings.NegativeCashBoxCodesProperty()] = string.Join(UiStrings.CodeListSeparator(), negativeCashBoxes.Select(r => r.AccountCode).Distinct());
            // Other cash-root accounts in section 13 that are neither bank nor cash-box accounts
            // and have a negative current or previous balance.
            var negativeOtherCash = rows
                .Where(r => r.SectionCode == 13)
                .Where(r => !string.IsNullOrWhiteSpace(r.AccountCode) && IsCashRootAccount(r.AccountCode))
                .Where(r => !IsBankAccount(r) && !IsCashBoxAccount(r))
                .Where(r => Math.Round(SignedBalance(r, r.CurrentBalance), 2, MidpointRounding.AwayFromZero) < 0m
                         || Math.Round(SignedBalance(r, r.PreviousBalance), 2, MidpointRounding.AwayFromZero) < 0m)
                .ToList();
            dt.ExtendedProperties[UiStrings.NegativeOtherCashCountProperty()] = negativeOtherCash.Count;
            // Entries join code and name, trimmed, and are de-duplicated.
            dt.ExtendedProperties[UiStrings.NegativeOtherCashAccountsProperty()] = string.Join(UiStrings.ListSeparator(),
                negativeOtherCash.Select(r => (r.AccountCode + UiStrings.FieldSeparator() + r.AccountName).Trim()).Distinct());
            // Set in the section 23 branch; stays 0 when that section is not built.
            dt.ExtendedProperties[UiStrings.CashCreditMovedCurrentProperty()] = Math.Round(cashCreditMovedCurrent, 2, MidpointRounding.AwayFromZero);
            dt.ExtendedProperties[UiStrings.CashCreditMovedPreviousProperty()] = Math.Round(cashCreditMovedPrevious, 2, MidpointRounding.AwayFromZero);
            dt.ExtendedProperties[UiStrings.CustomerAdvancesCurrentProperty()] = Math.Round(customerAdvancesCurrent, 2, MidpointRounding.AwayFromZero);
            dt.ExtendedProperties[UiStrings.CustomerAdvancesPreviousProperty()] = Math.Round(customerAdvancesPrevious, 2, MidpointRounding.AwayFromZero);
            dt.ExtendedProperties[UiStrings.SupplierAdvancesCurrentProperty()] = Math.Round(supplierAdvancesCurrent, 2, MidpointRounding.AwayFromZero);
            dt.ExtendedProperties[UiStrings.SupplierAdvancesPreviousProperty()] = Math.Round(supplierAdvancesPrevious, 2, MidpointRounding.AwayFromZero);
            // The unclassified-account audit runs only for a positive year id; its failure is
            // logged and the statement is still returned without those properties.
            try
            {
                if (fiscalYearId > 0)
                {
                    var unclassified = new AccountClassificationAuditService(_db).CountUnclassifiedWithActivity(fiscalYearId);
                    dt.ExtendedProperties[UiStrings.UnclassifiedCountProperty()] = unclassified.Item1;
                    dt.ExtendedProperties[UiStrings.UnclassifiedCodesProperty()] = unclassified.Item2;
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Accounting, UiStrings.UnclassifiedAuditFailed(), null, UiStrings.ServiceSourceName(), UiStrings.UnclassifiedAuditOperation(), null, null, null, MelroliaErrorSeverity.Error);
            }
            // Rows are reordered by the template sort expression into a new table, so every
            // extended property is copied onto it.
            dt.DefaultView.Sort = UiStrings.TemplateSortExpression();
            DataTable sorted = dt.DefaultView.ToTable();
            foreach (DictionaryEntry ep in dt.ExtendedProperties)
                sorted.ExtendedProperties[ep.Key] = ep.Value;
            new FinancialStatementValidationService().ApplyFinancialPositionValidation(sorted);
            return sorted;

            // True when the code falls under any cash-root prefix.
            bool IsCashRootAccount(string code) => CashFlowRuleRepository.IsWithinCashRoots(code, cashPrefixes);

            // True when any row whose code starts with the prefix has a non-zero amount in any
            // column; IsPrintable uses it as its balance test.
            bool HasNonZeroBalanceUnder(int prefix)
            {
                // The prefix uses invariant digits and ordinal matching.
                string p = prefix.ToString(CultureInfo.InvariantCulture);
                foreach (var r in rows)
                {
                    if (string.IsNullOrEmpty(r.AccountCode) || !r.AccountCode.StartsWith(p, StringComparison.Ordinal)) continue;
                    if (IsNonZeroStatementAmount(r.CurrentBalance) || IsNonZeroStatementAmount(r.PreviousBalance) || IsNonZeroStatementAmount(r.OpeningPreviousBalance)) return true;
                }
                return false;
            }

            bool IsPrintableCode(int code) => UasStatementMap.BalanceSheet.IsPrintable(code, HasNonZeroBalanceUnder);

            void MarkConsumed(IEnumerable<AccountBalance> consumed)
            {
                // Marks rows taken without going through the prefix helpers.
                foreach (var row in consumed) consumedIds.Add(row.AccountID);
            }

            // Compares rounded amounts; the previous amount is ignored without previous data and
            // the third amount without third-column data.
            bool IsZeroAmounts(decimal current, decimal previous, decimal openPrev = 0m)
            {
                if (RoundStatementAmount(current) == 0m && (!hasPrevData || RoundStatementAmount(previous) == 0m))
                    return !hasOpenPrevData || RoundStatementAmount(openPrev) == 0m;
                return false;
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) AddLineIfNonZero(string disclosure, int rawCode, string title, decimal currentRaw, decimal previousRaw, decimal openPrevRaw)
            {
                // Adds a level-1 account row for amounts not taken from accounts, such as the
                // advances moved above, and reports it unprinted when all amounts round to zero.
                decimal current = RoundStatementAmount(currentRaw), previous = RoundStatementAmount(previousRaw), openPrev = RoundStatementAmount(openPrevRaw);
                // Zero amounts return unprinted zeros so the caller adds nothing to its totals.
                if (IsZeroAmounts(current, previous, openPrev)) return (0m, 0m, 0m, false);
                // Rows added here have an empty line code and carry rawCode as their raw code.
                AddRow(disclosure, string.Empty, title, current, previous, 1, UiStrings.AccountLineType(), rawCode, true, openPrev);
                return (current, previous, openPrev, true);
            }

            // Takes the unconsumed rows of a section whose code starts with the prefix and with
            // none of the excluded prefixes, and marks them consumed. With prefix 131 and
            // exclusion 1318, code 13105 is taken and 13180 is left for a later line.
            List<AccountBalance> TakeAccountsByPrefix(int sectionCode, int prefixCode, int[] excludePrefixes)
            {
                string prefix = prefixCode.ToString();
                var result = rows
                    .Where(r => !consumedIds.Contains(r.AccountID))
                    .Where(r => r.SectionCode == sectionCode)
                    .Where(r => !string.IsNullOrWhiteSpace(r.AccountCode))
                    .Where(r => r.AccountCode.StartsWith(prefix))
                    .Where(r => !(excludePrefixes ?? Array.Empty<int>()).Any(ex => r.AccountCode.StartsWith(ex.ToString())))
                    .ToList();
                // Consumption happens before the caller decides whether to print, so a suppressed
                // zero line still uses up its accounts.
                foreach (var row in result) consumedIds.Add(row.AccountID);
                return result;
            }

            // Takes every unconsumed row of the section; used for leftover rows, so it must run
            // after the section's specific lines.
            List<AccountBalance> TakeSectionAccounts(int sectionCode)
            {
                var result = rows
                    .Where(r => !consumedIds.Contains(r.AccountID))
                    .Where(r => r.SectionCode == sectionCode)
                    .ToList();
                foreach (var row in result) consumedIds.Add(row.AccountID);
                return result;
            }

            // Appends one statement row, rounding amounts and computing the change columns.
            void AddRow(string disclosure, string code, string title, decimal? current, decimal? previous,
                int level, string lineType, int? rawCode = null, bool affectsBalance = true, decimal? openPrevYear = null)
            {
                // Headings and subheadings are never suppressed by hideZeroLines.
                bool suppressible = lineType != UiStrings.HeadingLineType() && lineType != UiStrings.SubHeadingLineType();
                if (hideZeroLines && suppressible && IsZeroAmounts(current.GetValueOrDefault(), previous.GetValueOrDefault(), openPrevYear.GetValueOrDefault()))
                    return;
                var r = dt.NewRow();
                string disclosureText = UiStrings.EmptyValueText();
                // Disclosure text appears only on account lines whose amounts are not all zero.
                if (lineType == UiStrings.AccountLineType() && !string.IsNullOrWhiteSpace(disclosure) && !IsZeroAmounts(current.GetValueOrDefault(), previous.GetValueOrDefault(), openPrevYear.GetValueOrDefault()))
                    disclosureText = disclosure;
                bool isTotal = lineType == UiStrings.TotalLineType() || lineType == UiStrings.NetLineType() || lineType == UiStrings.GrandTotalLineType();
                r[UiStrings.DisclosureColumn()] = disclosureText;
                // Total, net and grand-total rows carry an empty line code, so code lookups in
                // ApplyAdjustmentToTotals only see other rows.
                r[UiStrings.LineCodeColumn()] = isTotal ? UiStrings.EmptyValueText() : (code ?? UiStrings.EmptyValueText());
                r[UiStrings.TitleColumn()] = title ?? UiStrings.EmptyValueText();
                r[UiStrings.TemplateTitleColumn()] = title ?? UiStrings.EmptyValueText();
                r[UiStrings.LevelColumn()] = level;
                r[UiStrings.SortOrderColumn()] = ++sort;
                r[UiStrings.LineTypeColumn()] = lineType;
                // The raw code stored here also marks total rows, such as 1003, 1004 and 1006,
                // that ApplyAdjustmentToTotals updates.
                r[UiStrings.CatCodeColumn()] = rawCode.GetValueOrDefault();
                r[UiStrings.AccountCategoryColumn()] = 0;
                r[UiStrings.AffectsBalanceColumn()] = affectsBalance;
                // Heading rows carry nulls in every amount column.
                if (lineType == UiStrings.HeadingLineType() || lineType == UiStrings.SubHeadingLineType())
                {
                    r[UiStrings.CurrentAmountColumn()] = DBNull.Value;
                    r[UiStrings.PreviousAmountColumn()] = DBNull.Value;
                    // The third column is touched only when it exists.
                    if (hasOpenPrevData) r[UiStrings.OpenPrevAmountColumn()] = DBNull.Value;
                    r[UiStrings.ChangeAmountColumn()] = DBNull.Value;
                    r[UiStrings.ChangePercentColumn()] = DBNull.Value;
                }
                else
                {
                    // Amounts are rounded again so stored values match what IsZeroAmounts
                    // compares.
                    decimal cVal = RoundStatementAmount(current.GetValueOrDefault());
                    decimal pVal = RoundStatementAmount(previous.GetValueOrDefault());
                    decimal opVal = RoundStatementAmount(openPrevYear.GetValueOrDefault());
                    r[UiStrings.CurrentAmountColumn()] = cVal;
                    if (hasPrevData)
                    {
                        r[UiStrings.PreviousAmountColumn()] = pVal;
                        r[UiStrings.ChangeAmountColumn()] = cVal - pVal;
                        // Change percent is relative to the absolute previous amount: 150 against
                        // 100 gives 50, 50 against -100 gives 150, and a previous amount of 0
                        // gives 0.
                        r[UiStrings.ChangePercentColumn()] = pVal != 0m ? Math.Round(((cVal - pVal) / Math.Abs(pVal)) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
                    }
                    else
                    {
                        // Without previous data, the previous and change columns stay null.
                        r[UiStrings.PreviousAmountColumn()] = DBNull.Value;
                        r[UiStrings.ChangeAmountColumn()] = DBNull.Value;
                        r[UiStrings.ChangePercentColumn()] = DBNull.Value;
                    }
                    if (hasOpenPrevData) r[UiStrings.OpenPrevAmountColumn()] = opVal;
                }
                dt.Rows.Add(r);
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) ComputeContraSectionTotals(int sectionCode, int lineCode, int[] excludePrefixes)
            {
                // Sums a code's accounts with the section's normal sign without adding a row; the
                // accounts are consumed whether or not anything is printed. Unprintable codes take
                // nothing.
                if (!IsPrintableCode(lineCode)) return (0m, 0m, 0m, false);
                var totals = SumSectionBalances(TakeAccountsByPrefix(sectionCode, lineCode, excludePrefixes), sectionCode, false);
                if (hideZeroLines && IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev)) return (0m, 0m, 0m, false);
                return (totals.Current, totals.Previous, totals.OpenPrev, true);
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) ComputeSectionNet(int sectionCode, int contraCode)
            {
                // Like ComputeContraSectionTotals but with the sign inverted for contra accounts:
                // a credit-normal contra with balance 100 in a debit-side section yields 100.
                if (!IsPrintableCode(contraCode)) return (0m, 0m, 0m, false);
                var totals = SumSectionBalances(TakeAccountsByPrefix(sectionCode, contraCode, Array.Empty<int>()), sectionCode, true);
                if (hideZeroLines && IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev)) return (0m, 0m, 0m, false);
                return (totals.Current, totals.Previous, totals.OpenPrev, true);
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) ComputeSectionOtherTotal(BalanceSheetSection section)
            {
                // Sums the section's remaining accounts without a row; returns nothing and takes
                // nothing when the section has no OtherTitle.
                if (string.IsNullOrWhiteSpace(section.OtherTitle)) return (0m, 0m, 0m, false);
                var totals = SumSectionBalances(TakeSectionAccounts(section.SectionCode), section.SectionCode, false);
                if (hideZeroLines && IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev)) return (0m, 0m, 0m, false);
                return (totals.Current, totals.Previous, totals.OpenPrev, true);
            }

            // Returns the first non-blank caption among the codes, in the order given, or an empty
            // string.
            string FindDisclosureCaption(int[] codes)
            {
                foreach (int code in codes ?? Array.Empty<int>())
                {
                    if (disclosureMap.TryGetValue(code, out string caption) && !string.IsNullOrWhiteSpace(caption))
                        return caption;
                }
                return string.Empty;
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) AddAccountLine(int sectionCode, int lineCode, int level, string title, int[] excludePrefixes)
            {
                // Takes and sums a code's accounts, then adds an account row with the code's
                // disclosure caption. Unprintable codes take nothing; with hideZeroLines, a zero
                // line takes its accounts but adds no row.
                if (!IsPrintableCode(lineCode)) return (0m, 0m, 0m, false);
                var totals = SumSectionBalances(TakeAccountsByPrefix(sectionCode, lineCode, excludePrefixes), sectionCode, false);
                if (hideZeroLines && IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev)) return (0m, 0m, 0m, false);
                // A missing disclosure entry shows the empty text, and a null title falls back to
                // the code's label.
                AddRow(disclosureMap.ContainsKey(lineCode) ? disclosureMap[lineCode] : UiStrings.EmptyValueText(), lineCode.ToString(), title ?? GetSectionLabel(lineCode),
                    totals.Current, totals.Previous, level, UiStrings.AccountLineType(), lineCode, true, totals.OpenPrev);
                return (totals.Current, totals.Previous, totals.OpenPrev, true);
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) AddContraLine(int sectionCode, int contraCode, int level = 2, string title = null)
            {
                // Adds a contra row with the inverted sign; the row is marked as not affecting the
                // balance, while its amount still reduces the caller's net.
                if (!IsPrintableCode(contraCode)) return (0m, 0m, 0m, false);
                var totals = SumSectionBalances(TakeAccountsByPrefix(sectionCode, contraCode, Array.Empty<int>()), sectionCode, true);
                if (hideZeroLines && IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev)) return (0m, 0m, 0m, false);
                AddRow(UiStrings.EmptyValueText(), contraCode.ToString(), title ?? GetSectionLabel(contraCode),
                    totals.Current, totals.Previous, level, UiStrings.ContraLineType(), contraCode, false, totals.OpenPrev);
                return (totals.Current, totals.Previous, totals.OpenPrev, true);
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) ComputeSectionTotalRow(BalanceSheetSection section, int level = 1)
            {
                // Adds the section's leftover row titled by OtherTitle, taking every remaining
                // account in the section.
                if (string.IsNullOrWhiteSpace(section.OtherTitle)) return (0m, 0m, 0m, false);
                var totals = SumSectionBalances(TakeSectionAccounts(section.SectionCode), section.SectionCode, false);
                if (hideZeroLines && IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev)) return (0m, 0m, 0m, false);
                AddRow(UiStrings.EmptyValueText(), section.SectionCode.ToString(), section.OtherTitle,
                    totals.Current, totals.Previous, level, UiStrings.AccountLineType(), section.SectionCode, section.AffectsBalance, totals.OpenPrev);
                return (totals.Current, totals.Previous, totals.OpenPrev, true);
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) AddNetLine(int sectionCode, int grossCode, int[] contraCodes, string title, int level, int[] excludePrefixes)
            {
                // Summary mode prints one account row of gross minus contras under the gross code:
                // gross 1000 with contras 150 and 50 gives 800.
                if (summaryMode)
                {
                    // Gross is summed without its own row in summary mode.
                    var gross = ComputeContraSectionTotals(sectionCode, grossCode, excludePrefixes);
                    decimal contraC = 0m, contraP = 0m, contraO = 0m;
                    bool any = gross.Printed;
                    foreach (int contra in contraCodes)
                    {
                        var contraTotals = ComputeSectionNet(sectionCode, contra);
                        contraC += contraTotals.Current; contraP += contraTotals.Previous; contraO += contraTotals.OpenPrev;
                        any = any || contraTotals.Printed;
                    }
                    // Nothing printable at all yields no row and zero totals.
                    if (!any) return (0m, 0m, 0m, false);
                    decimal netC = gross.Current - contraC, netP = gross.Previous - contraP, netO = gross.OpenPrev - contraO;
                    // A zero net with hideZeroLines returns the net values marked unprinted;
                    // callers add amounts only when Printed is true.
                    if (hideZeroLines && IsZeroAmounts(netC, netP, netO)) return (netC, netP, netO, false);
                    AddRow(disclosureMap.ContainsKey(grossCode) ? disclosureMap[grossCode] : UiStrings.EmptyValueText(), grossCode.ToString(CultureInfo.InvariantCulture), title,
                        netC, netP, level, UiStrings.AccountLineType(), grossCode, true, netO);
                    return (netC, netP, netO, true);
                }
                // Comprehensive mode prints the gross line, each contra one level deeper, then a
                // net row: gross 1000 less contras of 200 gives a net row of 800.
                var grossLine = AddAccountLine(sectionCode, grossCode, level, GetSectionLabel(grossCode), excludePrefixes);
                decimal contraCurr = 0m, contraPrev = 0m, contraOpen = 0m;
                bool anyPrinted = grossLine.Printed;
                foreach (int contra in contraCodes)
                {
                    var contraLine = AddContraLine(sectionCode, contra, level + 1, null);
                    contraCurr += contraLine.Current; contraPrev += contraLine.Previous; contraOpen += contraLine.OpenPrev;
                    anyPrinted = anyPrinted || contraLine.Printed;
                }
                // Net is gross minus the sum of contras, each already positive on the contra side.
                decimal netCurr = grossLine.Current - contraCurr, netPrev = grossLine.Previous - contraPrev, netOpen = grossLine.OpenPrev - contraOpen;
                if (!anyPrinted) return (0m, 0m, 0m, false);
                // The net row is added even when zero unless hideZeroLines is set.
                if (!hideZeroLines || !IsZeroAmounts(netCurr, netPrev, netOpen))
                {
                    // The net row carries the gross code as raw code and an empty line code.
                    AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), title, netCurr, netPrev, level, UiStrings.NetLineType(), grossCode, true, netOpen);
                    anyPrinted = true;
                }
                // anyPrinted stays true for a printed gross or contra line even when the net row
                // was hidden, so the caller still adds the net amounts.
                return (netCurr, netPrev, netOpen, anyPrinted);
            }

            // Unconsumed section rows matching the rejected-cheques pattern, excluding cash-root
            // accounts; callers mark them consumed.
            List<AccountBalance> FindRejectedCheques(int sectionCode)
            {
                return rows
                    .Where(r => !consumedIds.Contains(r.AccountID))
                    .Where(r => r.SectionCode == sectionCode)
                    .Where(r => !string.IsNullOrWhiteSpace(r.AccountCode))
                    .Where(r => UasStatementMap.BalanceSheet.RejectedCheques.Matches(r.AccountCode.Trim()) && !IsCashRootAccount(r.AccountCode))
                    .ToList();
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) AddRejectedChequesLine(int sectionCode)
            {
                // Adds the rejected-cheques line under the fixed code 13444 at level 1.
                var cheques = FindRejectedCheques(sectionCode);
                if (cheques.Count == 0) return (0m, 0m, 0m, false);
                // Rows are consumed before the zero check, so hidden zero cheques are not taken
                // again.
                MarkConsumed(cheques);
                var totals = SumSectionBalances(cheques, sectionCode, false);
                if (hideZeroLines && IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev)) return (0m, 0m, 0m, false);
                AddRow(disclosureMap.ContainsKey(13444) ? disclosureMap[13444] : UiStrings.EmptyValueText(), 13444.ToString(CultureInfo.InvariantCulture), GetSectionLabel(13444),
                    totals.Current, totals.Previous, 1, UiStrings.AccountLineType(), 13444, true, totals.OpenPrev);
                return (totals.Current, totals.Previous, totals.OpenPrev, true);
            }

            (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) ComputeReceivableSection(int sectionCode)
            {
                if (summaryMode)
                {
                    var trade = ComputeContraSectionTotals(sectionCode, 132, Array.Empty<int>());
                    var cheques = FindRejectedCheques(sectionCode);
                    (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) chequeTotals = (0m, 0m, 0m, false);
                    if (cheques.Count > 0)
                    {
                        // Cheque rows are consumed before the zero check, as in
                        // AddRejectedChequesLine.
                        MarkConsumed(cheques);
                        var totals = SumSectionBalances(cheques, sectionCode, false);
                        if (!hideZeroLines || !IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev))
                            chequeTotals = (totals.Current, totals.Previous, totals.OpenPrev, true);
                    }
                    decimal contraC = 0m, contraP = 0m, contraO = 0m;
                    // The group is printed if any part printed.
                    bool any = trade.Printed || chequeTotals.Printed;
                    foreach (int contra in UasStatementMap.BalanceSheet.ReceivableContras)
                    {
                        var contraTotals = ComputeSectionNet(sectionCode, contra);
                        contraC += contraTotals.Current; contraP += contraTotals.Previous; contraO += contraTotals.OpenPrev;
                        any = any || contraTotals.Printed;
                    }
                    if (!any) return (0m, 0m, 0m, false);
                    // With trade 900, cheques 100 and contras 50, the receivables row shows 950.
                    decimal netC = trade.Current + chequeTotals.Current - contraC;
                    decimal netP = trade.Previous + chequeTotals.Previous - contraP;
                    decimal netO = trade.OpenPrev + chequeTotals.OpenPrev - contraO;
                    if (hideZeroLines && IsZeroAmounts(netC, netP, netO)) return (netC, netP, netO, false);
                    AddRow(disclosureMap.ContainsKey(132) ? disclosureMap[132] : UiStrings.EmptyValueText(), 132.ToString(CultureInfo.InvariantCulture), UiStrings.ReceivablesTitle(),
                        netC, netP, 1, UiStrings.AccountLineType(), 132, true, netO);
                    return (netC, netP, netO, true);
                }
                // Comprehensive mode: trade line, cheques line, contra lines at level 2, then a
                // net row.
                var tradeLine = AddAccountLine(sectionCode, 132, 1, GetSectionLabel(132), Array.Empty<int>());
                var chequeLine = AddRejectedChequesLine(sectionCode);
                decimal contraCurr = 0m, contraPrev = 0m, contraOpen = 0m;
                bool anyPrinted = tradeLine.Printed || chequeLine.Printed;
                foreach (int contra in UasStatementMap.BalanceSheet.ReceivableContras)
                {
                    var contraLine = AddContraLine(sectionCode, contra, 2, null);
                    contraCurr += contraLine.Current; contraPrev += contraLine.Previous; contraOpen += contraLine.OpenPrev;
                    anyPrinted = anyPrinted || contraLine.Printed;
                }
                if (!anyPrinted) return (0m, 0m, 0m, false);
                decimal netCurr = tradeLine.Current + chequeLine.Current - contraCurr;
                decimal netPrev = tradeLine.Previous + chequeLine.Previous - contraPrev;
                decimal netOpen = tradeLine.OpenPrev + chequeLine.OpenPrev - contraOpen;
                if (!hideZeroLines || !IsZeroAmounts(netCurr, netPrev, netOpen))
                    AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.ReceivablesTitle(), netCurr, netPrev, 1, UiStrings.NetLineType(), 132, true, netOpen);
                return (netCurr, netPrev, netOpen, true);
            }

            (decimal Current, decimal Previous, decimal OpenPrev) BuildSection(BalanceSheetSection section)
            {
                // Builds one section's rows and returns its totals; rows added since startRowCount
                // can be removed again if nothing was printed.
                int startRowCount = dt.Rows.Count;
                decimal secCurr = 0m, secPrev = 0m, secOpen = 0m;
                bool printed = false;
                if (UasStatementMap.BalanceSheet.IsOffBalanceSection(section.SectionCode))
                {
                    // An off-balance section needs both line codes and an OtherTitle for a
                    // detailed layout; otherwise one row holds all its accounts.
                    bool hasLines = section.LineCodes != null && section.LineCodes.Length != 0 && !string.IsNullOrWhiteSpace(section.OtherTitle);
                    if (!hasLines)
                    {
                        var totals = SumSectionBalances(TakeSectionAccounts(section.SectionCode), section.SectionCode, false);
                        if (!hideZeroLines || !IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev))
                            AddRow(UiStrings.EmptyValueText(), section.SectionCode.ToString(), section.SectionName, totals.Current, totals.Previous, 0,
                                UiStrings.AccountLineType(), section.SectionCode, section.AffectsBalance, totals.OpenPrev);
                        // The single-row case returns its totals even when the row was hidden.
                        return totals;
                    }
                    // A detailed off-balance section with no non-zero account is skipped entirely,
                    // but its rows are marked consumed so they do not count as unpresented.
                    var sectionRows = rows.Where(r => r.SectionCode == section.SectionCode && !consumedIds.Contains(r.AccountID)).ToList();
                    if (!sectionRows.Any(r => IsNonZeroStatementAmount(r.CurrentBalance) || IsNonZeroStatementAmount(r.PreviousBalance) || IsNonZeroStatementAmount(r.OpeningPreviousBalance)))
                    {
                        MarkConsumed(sectionRows);
                        return (0m, 0m, 0m);
                    }
                    // A heading precedes the detailed off-balance layout.
                    AddRow(UiStrings.EmptyValueText(), section.SectionCode.ToString(), section.SectionName, null, null, 0,
                        UiStrings.HeadingLineType(), section.SectionCode, section.AffectsBalance, null);
                    decimal memoCurr = 0m, memoPrev = 0m, memoOpen = 0m;
                    // In summary mode a memorandum section's lines and leftovers are summed
                    // without printing them.
                    if (summaryMode && section.IsMemorandum)
                    {
                        foreach (int lineCode in section.LineCodes)
                        {
                            var line = ComputeContraSectionTotals(section.SectionCode, lineCode, Array.Empty<int>());
                            memoCurr += line.Current; memoPrev += line.Previous; memoOpen += line.OpenPrev;
                        }
                        var other = ComputeSectionOtherTotal(section);
                        memoCurr += other.Current; memoPrev += other.Previous; memoOpen += other.OpenPrev;
                    }
                    else
                    {
                        foreach (int lineCode in section.LineCodes)
                        {
                            // Otherwise each line and the leftover row are printed at level 1.
                            var line = AddAccountLine(section.SectionCode, lineCode, 1, GetSectionLabel(lineCode), Array.Empty<int>());
                            memoCurr += line.Current; memoPrev += line.Previous; memoOpen += line.OpenPrev;
                        }
                        var other = ComputeSectionTotalRow(section, 1);
                        memoCurr += other.Current; memoPrev += other.Previous; memoOpen += other.OpenPrev;
                    }
                    // Memorandum sections end with a total row: raw code 1007 for section 19 and
                    // 1008 for any other.
                    if (section.IsMemorandum)
                        AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.SectionTotalPrefix() + section.SectionName, memoCurr, memoPrev, 0,
                            UiStrings.TotalLineType(), section.SectionCode == 19 ? 1007 : 1008, false, memoOpen);
                    // Totals come back whether or not a memorandum total row was added.
                    return (memoCurr, memoPrev, memoOpen);
                }
                // Every on-balance section starts with a heading row, which is removed later when
                // hideZeroLines is set and nothing was printed.
                AddRow(UiStrings.EmptyValueText(), section.SectionCode.ToString(), section.SectionName, null, null, 0,
                    UiStrings.HeadingLineType(), section.SectionCode, section.AffectsBalance, null);
                // Section 11 lines run in a fixed order, each netting its contras, before the
                // leftover row takes what remains.
                if (section.SectionCode == 11)
                {
                    int sectionCode = 11;
                    // Each line is tried only if printable, which the map decides using
                    // HasNonZeroBalanceUnder.
                    if (IsPrintableCode(111))
                    {
                        var line = AddNetLine(sectionCode, 111, UasStatementMap.BalanceSheet.PpeContras, UiStrings.PpeNetTitle(), 1, Array.Empty<int>());
                        if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                    }
                    if (IsPrintableCode(112))
                    {
                        var line = AddNetLine(sectionCode, 112, UasStatementMap.BalanceSheet.InvestmentPropertyContras, UiStrings.InvestmentPropertyNetTitle(), 1, Array.Empty<int>());
                        if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                    }
                    if (IsPrintableCode(113))
                    {
                        var line = AddNetLine(sectionCode, 113, UasStatementMap.BalanceSheet.LeasedAssetContras, UiStrings.LeasedAssetsNetTitle(), 1, Array.Empty<int>());
                        if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                    }
                    if (IsPrintableCode(114))
                    {
                        var line = AddNetLine(sectionCode, 114, UasStatementMap.BalanceSheet.BiologicalAssetContras, UiStrings.BiologicalAssetsNetTitle(), 1, Array.Empty<int>());
                        if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                    }
                    if (IsPrintableCode(1151) || IsPrintableCode(1152))
                    {
                        // Summary mode prints one investments row; comprehensive mode prints 1151,
                        // 1152, the allowance, a net amortized-cost row and a total row.
                        if (summaryMode)
                        {
                            var fvpl = ComputeContraSectionTotals(sectionCode, 1151, Array.Empty<int>());
                            var amortized = ComputeContraSectionTotals(sectionCode, 1152, Array.Empty<int>());
                            var allowance = ComputeSectionNet(sectionCode, 25115);
                            // With 1151 at 500, 1152 at 300 and allowance 20, the combined line is
                            // 780.
                            decimal invCurr = fvpl.Current + (amortized.Current - allowance.Current);
                            decimal invPrev = fvpl.Previous + (amortized.Previous - allowance.Previous);
                            decimal invOpen = fvpl.OpenPrev + (amortized.OpenPrev - allowance.OpenPrev);
                            if (!hideZeroLines || !IsZeroAmounts(invCurr, invPrev, invOpen))
                            {
                                AddRow(FindDisclosureCaption(new[] { 1151, 1152 }), UiStrings.LongTermInvestmentsCode(), UiStrings.LongTermInvestmentsTitle(),
                                    invCurr, invPrev, 1, UiStrings.AccountLineType(), 1151, true, invOpen);
                                secCurr += invCurr; secPrev += invPrev; secOpen += invOpen;
                                printed = true;
                            }
                        }
                        else
                        {
                            var fvpl = AddAccountLine(sectionCode, 1151, 1, GetSectionLabel(1151), Array.Empty<int>());
                            if (fvpl.Printed) printed = true;
                            var amortized = AddAccountLine(sectionCode, 1152, 1, GetSectionLabel(1152), Array.Empty<int>());
                            if (amortized.Printed) printed = true;
                            var allowance = AddContraLine(sectionCode, 25115, 2, null);
                            if (allowance.Printed) printed = true;
                            // Net amortized cost: 300 less allowance 20 gives 280.
                            decimal netCurr = amortized.Current - allowance.Current;
                            decimal netPrev = amortized.Previous - allowance.Previous;
                            decimal netOpen = amortized.OpenPrev - allowance.OpenPrev;
                            if (!hideZeroLines || !IsZeroAmounts(netCurr, netPrev, netOpen))
                            {
                                AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.AmortizedCostInvestmentsNetTitle(), netCurr, netPrev, 1, UiStrings.NetLineType(), 1152, true, netOpen);
                                printed = true;
                            }
                            // Total investments add the 1151 line to that net.
                            decimal invCurr = fvpl.Current + netCurr;
                            decimal invPrev = fvpl.Previous + netPrev;
                            decimal invOpen = fvpl.OpenPrev + netOpen;
                            if (!hideZeroLines || !IsZeroAmounts(invCurr, invPrev, invOpen))
                            {
                                AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.LongTermInvestmentsTotalTitle(), invCurr, invPrev, 1, UiStrings.TotalLineType(), 1151, true, invOpen);
                                secCurr += invCurr; secPrev += invPrev; secOpen += invOpen;
                                printed = true;
                            }
                        }
                    }
                    if (IsPrintableCode(116))
                    {
                        var line = AddAccountLine(sectionCode, 116, 1, GetSectionLabel(116), Array.Empty<int>());
                        if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                    }
                    if (IsPrintableCode(117))
                    {
                        var line = AddNetLine(sectionCode, 117, UasStatementMap.BalanceSheet.JointlyControlledContras, UiStrings.JointlyControlledNetTitle(), 1, Array.Empty<int>());
                        if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                    }
                    // Leftover section 11 accounts close the section.
                    var other = ComputeSectionTotalRow(section, 1);
                    if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                }
                else if (section.SectionCode == 12)
                {
                    // Summary mode folds every capex line and the leftovers into one row;
                    // comprehensive mode prints each line and the leftover row.
                    if (summaryMode)
                    {
                        foreach (int capexLine in UasStatementMap.BalanceSheet.CapexLines)
                        {
                            if (!IsPrintableCode(capexLine)) continue;
                            var line = ComputeContraSectionTotals(12, capexLine, Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; }
                        }
                        var other = ComputeSectionOtherTotal(section);
                        if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; }
                        // The combined capex row is printed unless it is zero and hideZeroLines is
                        // set.
                        if (!hideZeroLines || !IsZeroAmounts(secCurr, secPrev, secOpen))
                        {
                            AddRow(FindDisclosureCaption(UasStatementMap.BalanceSheet.CapexLines), UiStrings.CapexReference(), UiStrings.CapexTitle(),
                                secCurr, secPrev, 1, UiStrings.AccountLineType(), 12, true, secOpen);
                            printed = true;
                        }
                    }
                    else
                    {
                        foreach (int capexLine in UasStatementMap.BalanceSheet.CapexLines)
                        {
                            if (!IsPrintableCode(capexLine)) continue;
                            var line = AddAccountLine(12, capexLine, 1, GetSectionLabel(capexLine), Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                        }
                        var other = ComputeSectionTotalRow(section, 1);
                        if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                    }
                }
                else if (section.SectionCode == 13)
                {
                    // Section 13 lines run in this order: inventory and prepayments, receivables,
                    // supplier advances, held for sale, cash, short-term investments, leftovers;
                    // earlier lines consume accounts first.
                    int sectionCode = 13;
                    if (summaryMode)
                    {
                        // Inventory excludes 1318 accounts, subtracts the inventory contras and
                        // adds 1318 back: 1000 less 100 plus 50 gives 950.
                        var inventory = ComputeContraSectionTotals(sectionCode, 131, new[] { 1318 });
                        decimal contraCurr = 0m, contraPrev = 0m, contraOpen = 0m;
                        foreach (int contra in UasStatementMap.BalanceSheet.InventoryContras)
                        {
                            var contraTotals = ComputeSectionNet(sectionCode, contra);
                            contraCurr += contraTotals.Current; contraPrev += contraTotals.Previous; contraOpen += contraTotals.OpenPrev;
                        }
                        // The 1318 accounts are summed after the contras, taking the accounts the
                        // inventory line excluded.
                        var prepayments = ComputeContraSectionTotals(sectionCode, 1318, Array.Empty<int>());
                        decimal invCurr = inventory.Current - contraCurr + prepayments.Current;
                        decimal invPrev = inventory.Previous - contraPrev + prepayments.Previous;
                        decimal invOpen = inventory.OpenPrev - contraOpen + prepayments.OpenPrev;
                        if (!hideZeroLines || !IsZeroAmounts(invCurr, invPrev, invOpen))
                        {
                            AddRow(FindDisclosureCaption(new[] { 131, 1318 }), 131.ToString(CultureInfo.InvariantCulture), UiStrings.InventoryAndPrepaymentsTitle(),
                                invCurr, invPrev, 1, UiStrings.AccountLineType(), 131, true, invOpen);
                            secCurr += invCurr; secPrev += invPrev; secOpen += invOpen;
                            printed = true;
                        }
                    }
                    else
                    {
                        // The inventory title names the excluded 1318 code.
                        var inventory = AddAccountLine(sectionCode, 131, 1, UiStrings.InventoryExcludingPrefix() + 1318.ToString() + UiStrings.CloseParenthesis(), new[] { 1318 });
                        if (inventory.Printed) printed = true;
                        decimal contraCurr = 0m, contraPrev = 0m, contraOpen = 0m;
                        foreach (int contra in UasStatementMap.BalanceSheet.InventoryContras)
                        {
                            // Signed contras use their own label; the rest share a fallback title.
                            var contraLine = AddContraLine(sectionCode, contra, 2,
                                UasStatementMap.BalanceSheet.IsSignedContra(contra) ? GetSectionLabel(contra) : UiStrings.InventoryContraFallbackTitle());
                            contraCurr += contraLine.Current; contraPrev += contraLine.Previous; contraOpen += contraLine.OpenPrev;
                            if (contraLine.Printed) printed = true;
                        }
                        decimal netCurr = inventory.Current - contraCurr;
                        decimal netPrev = inventory.Previous - contraPrev;
                        decimal netOpen = inventory.OpenPrev - contraOpen;
                        if (!hideZeroLines || !IsZeroAmounts(netCurr, netPrev, netOpen))
                        {
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.InventoryNetTitle(), netCurr, netPrev, 1, UiStrings.NetLineType(), 131, true, netOpen);
                            printed = true;
                        }
                        // The 1318 accounts get their own line after the inventory net row.
                        var prepayments = AddAccountLine(sectionCode, 1318, 1, GetSectionLabel(1318), Array.Empty<int>());
                        if (prepayments.Printed) printed = true;
                        decimal invCurr = netCurr + prepayments.Current;
                        decimal invPrev = netPrev + prepayments.Previous;
                        decimal invOpen = netOpen + prepayments.OpenPrev;
                        if (!hideZeroLines || !IsZeroAmounts(invCurr, invPrev, invOpen))
                        {
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.InventoryAndPrepaymentsTotalTitle(), invCurr, invPrev, 1, UiStrings.TotalLineType(), 131, true, invOpen);
                            secCurr += invCurr; secPrev += invPrev; secOpen += invOpen;
                            printed = true;
                        }
                    }
                    // Receivables follow inventory, so any account the inventory line took is not
                    // counted again.
                    var receivables = ComputeReceivableSection(sectionCode);
                    if (receivables.Printed) { secCurr += receivables.Current; secPrev += receivables.Previous; secOpen += receivables.OpenPrev; printed = true; }
                    // The supplier advances moved out of section 23 rows appear here under raw
                    // code 1010.
                    var supplierAdvances = AddLineIfNonZero(UiStrings.CapexReference(), 1010, UiStrings.SupplierAdvancesTitle(), supplierAdvancesCurrent, supplierAdvancesPrevious, supplierAdvancesOpenPrev);
                    if (supplierAdvances.Printed) { secCurr += supplierAdvances.Current; secPrev += supplierAdvances.Previous; secOpen += supplierAdvances.OpenPrev; printed = true; }
                    if (IsPrintableCode(133))
                    {
                        // With held-for-sale contras configured, the line is shown net of them.
                        var heldForSale = UasStatementMap.BalanceSheet.HeldForSaleContras.Length != 0
                            ? AddNetLine(sectionCode, 133, UasStatementMap.BalanceSheet.HeldForSaleContras, UiStrings.HeldForSaleNetTitle(), 1, Array.Empty<int>())
                            : AddAccountLine(sectionCode, 133, 1, GetSectionLabel(133), Array.Empty<int>());
                        if (heldForSale.Printed) { secCurr += heldForSale.Current; secPrev += heldForSale.Previous; secOpen += heldForSale.OpenPrev; printed = true; }
                    }
                    // Remaining cash-root accounts of the section; only positive balances count as
                    // cash here, and negative ones are shown in section 23.
                    var cashRows = rows
                        .Where(r => !consumedIds.Contains(r.AccountID))
                        .Where(r => r.SectionCode == sectionCode)
                        .Where(r => !string.IsNullOrWhiteSpace(r.AccountCode))
                        .Where(r => IsCashRootAccount(r.AccountCode))
                        .ToList();
                    // SumPositiveBalances keeps only positive debit-side amounts per column.
                    var cashTotals = SumPositiveBalances(cashRows);
                    // Cash rows are consumed even when their balances are negative, so they never
                    // appear as leftovers.
                    MarkConsumed(cashRows);
                    // Gross cash is kept for the cash-and-equivalents property set after all
                    // sections.
                    dt.ExtendedProperties[UiStrings.CashGrossCurrentProperty()] = cashTotals.Current;
                    dt.ExtendedProperties[UiStrings.CashGrossPreviousProperty()] = cashTotals.Previous;
                    // Summary mode shows one net cash row; comprehensive mode shows gross cash,
                    // the contra and a net row.
                    if (summaryMode)
                    {
                        // Contra 257 is subtracted from gross cash for the net cash line.
                        var cashContra = ComputeSectionNet(sectionCode, 257);
                        decimal cashCurr = cashTotals.Current - cashContra.Current;
                        decimal cashPrev = cashTotals.Previous - cashContra.Previous;
                        decimal cashOpen = cashTotals.OpenPrev - cashContra.OpenPrev;
                        // Net and contra cash amounts are stored in both modes.
                        dt.ExtendedProperties[UiStrings.CashNetCurrentProperty()] = cashCurr;
                        dt.ExtendedProperties[UiStrings.CashNetPreviousProperty()] = cashPrev;
                        dt.ExtendedProperties[UiStrings.CashContraCurrentProperty()] = cashContra.Current;
                        dt.ExtendedProperties[UiStrings.CashContraPreviousProperty()] = cashContra.Previous;
                        if (!hideZeroLines || !IsZeroAmounts(cashCurr, cashPrev, cashOpen))
                        {
                            AddRow(disclosureMap.ContainsKey(134) ? disclosureMap[134] : UiStrings.EmptyValueText(), 134.ToString(CultureInfo.InvariantCulture), UiStrings.CashTitle(),
                                cashCurr, cashPrev, 1, UiStrings.AccountLineType(), 134, true, cashOpen);
                            secCurr += cashCurr; secPrev += cashPrev; secOpen += cashOpen;
                            printed = true;
                        }
                    }
                    else
                    {
                        if (!hideZeroLines || !IsZeroAmounts(cashTotals.Current, cashTotals.Previous, cashTotals.OpenPrev))
                        {
                            AddRow(disclosureMap.ContainsKey(134) ? disclosureMap[134] : UiStrings.EmptyValueText(), 134.ToString(), GetSectionLabel(134),
                                cashTotals.Current, cashTotals.Previous, 1, UiStrings.AccountLineType(), 134, true, cashTotals.OpenPrev);
                            printed = true;
                        }
                        // The 257 contra line sits at level 2 under gross cash.
                        var cashContra = AddContraLine(sectionCode, 257, 2, GetSectionLabel(257));
                        if (cashContra.Printed) printed = true;
                        decimal cashCurr = cashTotals.Current - cashContra.Current;
                        decimal cashPrev = cashTotals.Previous - cashContra.Previous;
                        decimal cashOpen = cashTotals.OpenPrev - cashContra.OpenPrev;
                        dt.ExtendedProperties[UiStrings.CashNetCurrentProperty()] = cashCurr;
                        dt.ExtendedProperties[UiStrings.CashNetPreviousProperty()] = cashPrev;
                        dt.ExtendedProperties[UiStrings.CashContraCurrentProperty()] = cashContra.Current;
                        dt.ExtendedProperties[UiStrings.CashContraPreviousProperty()] = cashContra.Previous;
                        if (!hideZeroLines || !IsZeroAmounts(cashCurr, cashPrev, cashOpen))
                        {
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.CashTitle(), cashCurr, cashPrev, 1, UiStrings.NetLineType(), 134, true, cashOpen);
                            secCurr += cashCurr; secPrev += cashPrev; secOpen += cashOpen;
                            printed = true;
                        }
                    }
                    // Short-term investments are shown net when contras are configured, otherwise
                    // as a plain line.
                    if (UasStatementMap.BalanceSheet.ShortTermInvestmentContras.Length != 0)
                    {
                        var investments = AddNetLine(sectionCode, 135, UasStatementMap.BalanceSheet.ShortTermInvestmentContras, UiStrings.ShortTermInvestmentsNetTitle(), 1, Array.Empty<int>());
                        if (investments.Printed) { secCurr += investments.Current; secPrev += investments.Previous; secOpen += investments.OpenPrev; printed = true; }
                    }
                    else
                    {
                        var investments = AddAccountLine(sectionCode, 135, 1, GetSectionLabel(135), Array.Empty<int>());
                        if (investments.Printed) { secCurr += investments.Current; secPrev += investments.Previous; secOpen += investments.OpenPrev; printed = true; }
                    }
                    // Leftover section 13 accounts are taken last.
                    var other = ComputeSectionTotalRow(section, 1);
                    if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                }
                else if (section.SectionCode == 14)
                {
                    int sectionCode = 14;
                    if (summaryMode)
                    {
                        decimal otherCurr = 0m, otherPrev = 0m, otherOpen = 0m;
                        foreach (int otherAssetLine in UasStatementMap.BalanceSheet.OtherAssetLinesBeforeFvoci)
                        {
                            if (!IsPrintableCode(otherAssetLine)) continue;
                            if (otherAssetLine == 141)
                            {
                                var line = AddAccountLine(sectionCode, otherAssetLine, 1, GetSectionLabel(otherAssetLine), Array.Empty<int>());
                                if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                            }
                            else
                            {
                                // Lines other than 141 are summed into the other-assets total
                                // without rows.
                                var line = ComputeContraSectionTotals(sectionCode, otherAssetLine, Array.Empty<int>());
                                if (line.Printed) { otherCurr += line.Current; otherPrev += line.Previous; otherOpen += line.OpenPrev; }
                            }
                        }
                        // The FVOCI line prints its own row in both modes.
                        if (IsPrintableCode(145))
                        {
                            var fvoci = AddNetLine(sectionCode, 145, UasStatementMap.BalanceSheet.FvociContras, UiStrings.FvociNetTitle(), 1, Array.Empty<int>());
                            if (fvoci.Printed) { secCurr += fvoci.Current; secPrev += fvoci.Previous; secOpen += fvoci.OpenPrev; printed = true; }
                        }
                        foreach (int otherAssetLine in UasStatementMap.BalanceSheet.OtherAssetLinesAfterFvoci)
                        {
                            if (!IsPrintableCode(otherAssetLine)) continue;
                            var line = ComputeContraSectionTotals(sectionCode, otherAssetLine, Array.Empty<int>());
                            if (line.Printed) { otherCurr += line.Current; otherPrev += line.Previous; otherOpen += line.OpenPrev; }
                        }
                        // Leftovers join the other-assets total.
                        var rest = ComputeSectionOtherTotal(section);
                        if (rest.Printed) { otherCurr += rest.Current; otherPrev += rest.Previous; otherOpen += rest.OpenPrev; }
                        if (!hideZeroLines || !IsZeroAmounts(otherCurr, otherPrev, otherOpen))
                        {
                            // The other-assets row uses raw code 14 and captions from the lines
                            // after FVOCI.
                            AddRow(FindDisclosureCaption(UasStatementMap.BalanceSheet.OtherAssetLinesAfterFvoci), UiStrings.OtherAssetsCode(), UiStrings.OtherAssetsTitle(),
                                otherCurr, otherPrev, 1, UiStrings.AccountLineType(), 14, true, otherOpen);
                            secCurr += otherCurr; secPrev += otherPrev; secOpen += otherOpen;
                            printed = true;
                        }
                    }
                    else
                    {
                        // Comprehensive mode prints each line, the FVOCI net and the leftover row.
                        foreach (int otherAssetLine in UasStatementMap.BalanceSheet.OtherAssetLinesBeforeFvoci)
                        {
                            if (!IsPrintableCode(otherAssetLine)) continue;
                            var line = AddAccountLine(sectionCode, otherAssetLine, 1, GetSectionLabel(otherAssetLine), Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                        }
                        if (IsPrintableCode(145))
                        {
                            var fvoci = AddNetLine(sectionCode, 145, UasStatementMap.BalanceSheet.FvociContras, UiStrings.FvociNetTitle(), 1, Array.Empty<int>());
                            if (fvoci.Printed) { secCurr += fvoci.Current; secPrev += fvoci.Previous; secOpen += fvoci.OpenPrev; printed = true; }
                        }
                        foreach (int otherAssetLine in UasStatementMap.BalanceSheet.OtherAssetLinesAfterFvoci)
                        {
                            if (!IsPrintableCode(otherAssetLine)) continue;
                            var line = AddAccountLine(sectionCode, otherAssetLine, 1, GetSectionLabel(otherAssetLine), Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                        }
                        var other = ComputeSectionTotalRow(section, 1);
                        if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                    }
                }
                else if (section.SectionCode == 15)
                {
                    // Intangibles are the gross lines and leftovers minus the 226 amortization
                    // contra.
                    if (summaryMode)
                    {
                        decimal grossCurr = 0m, grossPrev = 0m, grossOpen = 0m;
                        foreach (int intangibleLine in UasStatementMap.BalanceSheet.IntangibleLines)
                        {
                            if (!IsPrintableCode(intangibleLine)) continue;
                            var line = ComputeContraSectionTotals(15, intangibleLine, Array.Empty<int>());
                            if (line.Printed) { grossCurr += line.Current; grossPrev += line.Previous; grossOpen += line.OpenPrev; }
                        }
                        var rest = ComputeSectionOtherTotal(section);
                        if (rest.Printed) { grossCurr += rest.Current; grossPrev += rest.Previous; grossOpen += rest.OpenPrev; }
                        var amortization = ComputeSectionNet(15, 226);
                        // Gross 400 less amortization 150 gives 250.
                        secCurr = grossCurr - amortization.Current;
                        secPrev = grossPrev - amortization.Previous;
                        secOpen = grossOpen - amortization.OpenPrev;
                        if (!hideZeroLines || !IsZeroAmounts(secCurr, secPrev, secOpen))
                        {
                            AddRow(FindDisclosureCaption(UasStatementMap.BalanceSheet.IntangibleLines), UiStrings.IntangiblesCode(), UiStrings.IntangiblesNetTitle(),
                                secCurr, secPrev, 1, UiStrings.AccountLineType(), 15, true, secOpen);
                            printed = true;
                        }
                    }
                    else
                    {
                        decimal grossCurr = 0m, grossPrev = 0m, grossOpen = 0m;
                        foreach (int intangibleLine in UasStatementMap.BalanceSheet.IntangibleLines)
                        {
                            if (!IsPrintableCode(intangibleLine)) continue;
                            var line = AddAccountLine(15, intangibleLine, 1, GetSectionLabel(intangibleLine), Array.Empty<int>());
                            if (line.Printed) { grossCurr += line.Current; grossPrev += line.Previous; grossOpen += line.OpenPrev; printed = true; }
                        }
                        var other = ComputeSectionTotalRow(section, 1);
                        if (other.Printed) { grossCurr += other.Current; grossPrev += other.Previous; grossOpen += other.OpenPrev; printed = true; }
                        // The gross total row is level 0; the net row follows the amortization
                        // line.
                        if (!hideZeroLines || !IsZeroAmounts(grossCurr, grossPrev, grossOpen))
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.IntangiblesGrossTitle(), grossCurr, grossPrev, 0, UiStrings.TotalLineType(), 15, true, grossOpen);
                        // Amortization prints at level 1 under the gross total.
                        var amortization = AddContraLine(15, 226, 1, GetSectionLabel(226));
                        if (amortization.Printed) printed = true;
                        secCurr = grossCurr - amortization.Current;
                        secPrev = grossPrev - amortization.Previous;
                        secOpen = grossOpen - amortization.OpenPrev;
                        if (!hideZeroLines || !IsZeroAmounts(secCurr, secPrev, secOpen))
                            AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.IntangiblesNetTitle(), secCurr, secPrev, 0, UiStrings.NetLineType(), 15, true, secOpen);
                    }
                }
                else if (section.SectionCode == 21)
                {
                    // Summary mode folds all non-current liability lines and leftovers into one
                    // row.
                    if (summaryMode)
                    {
                        foreach (int nonCurrentLine in UasStatementMap.BalanceSheet.NonCurrentLiabilityLines)
                        {
                            if (!IsPrintableCode(nonCurrentLine)) continue;
                            var line = ComputeContraSectionTotals(21, nonCurrentLine, Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; }
                        }
                        var rest = ComputeSectionOtherTotal(section);
                        if (rest.Printed) { secCurr += rest.Current; secPrev += rest.Previous; secOpen += rest.OpenPrev; }
                        if (!hideZeroLines || !IsZeroAmounts(secCurr, secPrev, secOpen))
                        {
                            AddRow(FindDisclosureCaption(UasStatementMap.BalanceSheet.NonCurrentLiabilityLines), UiStrings.NonCurrentLiabilitiesCode(), UiStrings.NonCurrentLiabilitiesTitle(),
                                secCurr, secPrev, 1, UiStrings.AccountLineType(), 21, true, secOpen);
                            printed = true;
                        }
                    }
                    else
                    {
                        foreach (int nonCurrentLine in UasStatementMap.BalanceSheet.NonCurrentLiabilityLines)
                        {
                            if (!IsPrintableCode(nonCurrentLine)) continue;
                            var line = AddAccountLine(21, nonCurrentLine, 1, GetSectionLabel(nonCurrentLine), Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                        }
                        var other = ComputeSectionTotalRow(section, 1);
                        if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                    }
                }
                else if (section.SectionCode == 23)
                {
                    // Section 23 order: payables, customer advances, loans including bank
                    // overdrafts, taxes, leftovers, then credit balances of cash boxes and other
                    // cash accounts.
                    int sectionCode = 23;
                    var payables = AddAccountLine(sectionCode, 232, 1, GetSectionLabel(232), Array.Empty<int>());
                    if (payables.Printed) { secCurr += payables.Current; secPrev += payables.Previous; secOpen += payables.OpenPrev; printed = true; }
                    // Customer advances moved from section 13 debtors appear under raw code 1009.
                    var customerAdvances = AddLineIfNonZero(UiStrings.CustomerAdvancesReference(), 1009, UiStrings.CustomerAdvancesTitle(), customerAdvancesCurrent, customerAdvancesPrevious, customerAdvancesOpenPrev);
                    if (customerAdvances.Printed) { secCurr += customerAdvances.Current; secPrev += customerAdvances.Previous; secOpen += customerAdvances.OpenPrev; printed = true; }
                    // Cash-root rows are read here regardless of consumption because section 13
                    // already took them; only their negative balances are used.
                    var cashRootRows = rows
                        .Where(r => r.SectionCode == 13)
                        .Where(r => !string.IsNullOrWhiteSpace(r.AccountCode))
                        .Where(r => IsCashRootAccount(r.AccountCode))
                        .ToList();
                    // Negative balances are summed as positive amounts, so a bank account at -300
                    // adds 300 to bankOverdraft.
                    var bankOverdraft = SumNegativeBalances(cashRootRows, IsBankAccount);
                    var cashBoxCredit = SumNegativeBalances(cashRootRows, IsCashBoxAccount);
                    // The total of all negative cash balances is kept for the cash-credit-moved
                    // properties.
                    var cashCredit = SumNegativeBalances(cashRootRows, r => true);
                    cashCreditMovedCurrent = cashCredit.Current;
                    cashCreditMovedPrevious = cashCredit.Previous;
                    if (summaryMode)
                    {
                        // Summary mode sums loan accounts without a row, then prints one row of
                        // loans plus overdrafts.
                        var loans = ComputeContraSectionTotals(sectionCode, 234, Array.Empty<int>());
                        // Bank overdrafts are added to the loans line: loans 2000 and overdraft
                        // 300 give 2300.
                        decimal loansCurr = loans.Current + bankOverdraft.Current;
                        decimal loansPrev = loans.Previous + bankOverdraft.Previous;
                        decimal loansOpen = loans.OpenPrev + bankOverdraft.OpenPrev;
                        if (!hideZeroLines || !IsZeroAmounts(loansCurr, loansPrev, loansOpen))
                        {
                            AddRow(disclosureMap.ContainsKey(234) ? disclosureMap[234] : UiStrings.EmptyValueText(), 234.ToString(CultureInfo.InvariantCulture), GetSectionLabel(234),
                                loansCurr, loansPrev, 1, UiStrings.AccountLineType(), 234, true, loansOpen);
                            secCurr += loansCurr; secPrev += loansPrev; secOpen += loansOpen;
                            printed = true;
                        }
                    }
                    else
                    {
                        var loans = AddAccountLine(sectionCode, 234, 1, GetSectionLabel(234), Array.Empty<int>());
                        decimal loansCurr = loans.Current + bankOverdraft.Current;
                        decimal loansPrev = loans.Previous + bankOverdraft.Previous;
                        decimal loansOpen = loans.OpenPrev + bankOverdraft.OpenPrev;
                        if (!hideZeroLines || !IsZeroAmounts(loansCurr, loansPrev, loansOpen))
                        {
                            // When loan accounts printed no row, one combined row is added;
                            // otherwise a level-2 row shows the overdraft part under the loans
                            // line.
                            if (!loans.Printed)
                                AddRow(disclosureMap.ContainsKey(234) ? disclosureMap[234] : UiStrings.EmptyValueText(), 234.ToString(), GetSectionLabel(234),
                                    loansCurr, loansPrev, 1, UiStrings.AccountLineType(), 234, true, loansOpen);
                            else if (!IsZeroAmounts(bankOverdraft.Current, bankOverdraft.Previous, bankOverdraft.OpenPrev))
                                AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.BankOverdraftTitle(),
                                    bankOverdraft.Current, bankOverdraft.Previous, 2, UiStrings.AccountLineType(), 234, true, bankOverdraft.OpenPrev);
                            secCurr += loansCurr; secPrev += loansPrev; secOpen += loansOpen;
                            printed = true;
                        }
                    }
                    var taxes = AddAccountLine(sectionCode, 235, 1, GetSectionLabel(235), Array.Empty<int>());
                    if (taxes.Printed) { secCurr += taxes.Current; secPrev += taxes.Previous; secOpen += taxes.OpenPrev; printed = true; }
                    // Leftovers come before the cash credit rows, so those rows are added after
                    // the leftover row.
                    var other = ComputeSectionTotalRow(section, 1);
                    if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                    // Cash-box credit balances get their own row with raw code 0 whenever
                    // non-zero.
                    if (!IsZeroAmounts(cashBoxCredit.Current, cashBoxCredit.Previous, cashBoxCredit.OpenPrev))
                    {
                        AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.CashBoxCreditTitle(),
                            cashBoxCredit.Current, cashBoxCredit.Previous, 1, UiStrings.AccountLineType(), 0, true, cashBoxCredit.OpenPrev);
                        secCurr += cashBoxCredit.Current; secPrev += cashBoxCredit.Previous; secOpen += cashBoxCredit.OpenPrev;
                        printed = true;
                    }
                    // Cash-root accounts that are neither bank nor cash-box accounts.
                    var otherCashCredit = SumNegativeBalances(cashRootRows, r => !IsBankAccount(r) && !IsCashBoxAccount(r));
                    if (!IsZeroAmounts(otherCashCredit.Current, otherCashCredit.Previous, otherCashCredit.OpenPrev))
                    {
                        AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.OtherCashCreditTitle(),
                            otherCashCredit.Current, otherCashCredit.Previous, 1, UiStrings.AccountLineType(), 0, true, otherCashCredit.OpenPrev);
                        secCurr += otherCashCredit.Current; secPrev += otherCashCredit.Previous; secOpen += otherCashCredit.OpenPrev;
                        printed = true;
                    }
                }
                else if (section.SectionCode == 24)
                {
                    if (summaryMode)
                    {
                        decimal otherCurr = 0m, otherPrev = 0m, otherOpen = 0m;
                        foreach (int otherLiabilityLine in UasStatementMap.BalanceSheet.OtherLiabilityLines)
                        {
                            if (!IsPrintableCode(otherLiabilityLine)) continue;
                            if (otherLiabilityLine == 241 || otherLiabilityLine == 243)
                            {
                                var line = AddAccountLine(24, otherLiabilityLine, 1, GetSectionLabel(otherLiabilityLine), Array.Empty<int>());
                                if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                            }
                            else
                            {
                                var line = ComputeContraSectionTotals(24, otherLiabilityLine, Array.Empty<int>());
                                if (line.Printed) { otherCurr += line.Current; otherPrev += line.Previous; otherOpen += line.OpenPrev; }
                            }
                        }
                        var rest = ComputeSectionOtherTotal(section);
                        if (rest.Printed) { otherCurr += rest.Current; otherPrev += rest.Previous; otherOpen += rest.OpenPrev; }
                        if (!hideZeroLines || !IsZeroAmounts(otherCurr, otherPrev, otherOpen))
                        {
                            AddRow(FindDisclosureCaption(UasStatementMap.BalanceSheet.OtherLiabilityLines), UiStrings.OtherLiabilitiesCode(), UiStrings.OtherLiabilitiesTitle(),
                                otherCurr, otherPrev, 1, UiStrings.AccountLineType(), 24, true, otherOpen);
                            secCurr += otherCurr; secPrev += otherPrev; secOpen += otherOpen;
                            printed = true;
                        }
                    }
                    else
                    {
                        foreach (int otherLiabilityLine in UasStatementMap.BalanceSheet.OtherLiabilityLines)
                        {
                            if (!IsPrintableCode(otherLiabilityLine)) continue;
                            var line = AddAccountLine(24, otherLiabilityLine, 1, GetSectionLabel(otherLiabilityLine), Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                        }
                        var other = ComputeSectionTotalRow(section, 1);
                        if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                    }
                }
                else if (section.SectionCode == 25)
                {
                    if (summaryMode)
                    {
                        // Summary mode sums impairment, provisions and leftovers into one
                        // provisions row.
                        var impairment = ComputeContraSectionTotals(25, 251, UasStatementMap.BalanceSheet.ImpairmentSubContras);
                        if (impairment.Printed) { secCurr += impairment.Current; secPrev += impairment.Previous; secOpen += impairment.OpenPrev; }
                        foreach (int provisionLine in UasStatementMap.BalanceSheet.ProvisionLinesAfterImpairment)
                        {
                            if (!IsPrintableCode(provisionLine)) continue;
                            var line = ComputeContraSectionTotals(25, provisionLine, Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; }
                        }
                        var rest = ComputeSectionOtherTotal(section);
                        if (rest.Printed) { secCurr += rest.Current; secPrev += rest.Previous; secOpen += rest.OpenPrev; }
                        if (!hideZeroLines || !IsZeroAmounts(secCurr, secPrev, secOpen))
                        {
                            AddRow(FindDisclosureCaption(new[] { 251 }.Concat(UasStatementMap.BalanceSheet.ProvisionLinesAfterImpairment).ToArray()), UiStrings.ProvisionsCode(), UiStrings.ProvisionsTitle(),
                                secCurr, secPrev, 1, UiStrings.AccountLineType(), 25, true, secOpen);
                            printed = true;
                        }
                    }
                    else
                    {
                        // Comprehensive mode prints 251 without its sub-contras, each provision
                        // line and the leftover row.
                        var impairment = AddAccountLine(25, 251, 1, GetSectionLabel(251), UasStatementMap.BalanceSheet.ImpairmentSubContras);
                        if (impairment.Printed) { secCurr += impairment.Current; secPrev += impairment.Previous; secOpen += impairment.OpenPrev; printed = true; }
                        foreach (int provisionLine in UasStatementMap.BalanceSheet.ProvisionLinesAfterImpairment)
                        {
                            if (!IsPrintableCode(provisionLine)) continue;
                            var line = AddAccountLine(25, provisionLine, 1, GetSectionLabel(provisionLine), Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                        }
                        var other = ComputeSectionTotalRow(section, 1);
                        if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                    }
                }
                else if (section.SectionCode == 26)
                {
                    // Equity lines: capital, reserves, retained earnings, further equity lines,
                    // then disclosure lines for OCI and, under the Uas2026 standard, the extra
                    // retained-earnings lines.
                    int equitySection = 26;
                    (decimal Current, decimal Previous, decimal OpenPrev, bool Printed) AddEquityDisclosureLine(int lineCode, string title)
                    {
                        // Disclosure lines skip zero amounts regardless of hideZeroLines.
                        var totals = SumSectionBalances(TakeAccountsByPrefix(equitySection, lineCode, Array.Empty<int>()), equitySection, false);
                        if (IsZeroAmounts(totals.Current, totals.Previous, totals.OpenPrev))
                            return (totals.Current, totals.Previous, totals.OpenPrev, false);
                        AddRow(UiStrings.EmptyValueText(), lineCode.ToString(CultureInfo.InvariantCulture), title, totals.Current, totals.Previous, 1,
                            UiStrings.AccountLineType(), lineCode, true, totals.OpenPrev);
                        return (totals.Current, totals.Previous, totals.OpenPrev, true);
                    }
                    // When the section lists 2615, it is excluded from capital and shown as its
                    // own line.
                    bool hasOciLine = section.LineCodes != null && section.LineCodes.Contains(2615);
                    var capital = hasOciLine
                        ? AddAccountLine(equitySection, 261, 1, GetSectionLabel(261), new[] { 2615 })
                        : AddAccountLine(equitySection, 261, 1, GetSectionLabel(261), Array.Empty<int>());
                    if (capital.Printed) { secCurr += capital.Current; secPrev += capital.Previous; secOpen += capital.OpenPrev; printed = true; }
                    var reserves = AddAccountLine(equitySection, 262, 1, GetSectionLabel(262), Array.Empty<int>());
                    if (reserves.Printed) { secCurr += reserves.Current; secPrev += reserves.Previous; secOpen += reserves.OpenPrev; printed = true; }
                    if (summaryMode)
                    {
                        var retained = ComputeContraSectionTotals(equitySection, 263, UasStatementMap.BalanceSheet.RetainedEarningsSubLines);
                        decimal retainedCurr = retained.Current, retainedPrev = retained.Previous, retainedOpen = retained.OpenPrev;
                        bool retainedEmitted = false;
                        // Walks the equity lines after 263 in order, folding sub-lines into
                        // retained earnings and printing the others.
                        foreach (int equityLine in UasStatementMap.BalanceSheet.EquityLinesAfterRetained)
                        {
                            if (UasStatementMap.BalanceSheet.RetainedEarningsSubLines.Contains(equityLine))
                            {
                                var sub = ComputeContraSectionTotals(equitySection, equityLine, Array.Empty<int>());
                                retainedCurr += sub.Current; retainedPrev += sub.Previous; retainedOpen += sub.OpenPrev;
                            }
                            else
                            {
                                // The retained row is printed when it is non-zero, or when zero
                                // lines are shown and no retained row exists yet.
                                if ((!hideZeroLines && !retainedEmitted) || !IsZeroAmounts(retainedCurr, retainedPrev, retainedOpen))
                                {
                                    AddRow(FindDisclosureCaption(new[] { 263 }.Concat(UasStatementMap.BalanceSheet.RetainedEarningsSubLines).ToArray()), 263.ToString(CultureInfo.InvariantCulture),
                                        UiStrings.RetainedEarningsTitle(), retainedCurr, retainedPrev, 1, UiStrings.AccountLineType(), 263, true, retainedOpen);
                                    secCurr += retainedCurr; secPrev += retainedPrev; secOpen += retainedOpen;
                                    printed = true;
                                    retainedEmitted = true;
                                    // Reset so sub-lines after this point start a new retained
                                    // amount.
                                    retainedCurr = retainedPrev = retainedOpen = 0m;
                                }
                                // Non-sub equity lines print as their own rows after the retained
                                // row.
                                var line = AddAccountLine(equitySection, equityLine, 1, GetSectionLabel(equityLine), Array.Empty<int>());
                                if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                            }
                        }
                        // A retained row never printed, or sub-lines after the first printed one,
                        // are emitted here under the same rule.
                        if ((!hideZeroLines && !retainedEmitted) || !IsZeroAmounts(retainedCurr, retainedPrev, retainedOpen))
                        {
                            AddRow(FindDisclosureCaption(new[] { 263 }.Concat(UasStatementMap.BalanceSheet.RetainedEarningsSubLines).ToArray()), 263.ToString(CultureInfo.InvariantCulture),
                                UiStrings.RetainedEarningsTitle(), retainedCurr, retainedPrev, 1, UiStrings.AccountLineType(), 263, true, retainedOpen);
                            secCurr += retainedCurr; secPrev += retainedPrev; secOpen += retainedOpen;
                            printed = true;
                        }
                    }
                    else
                    {
                        // Comprehensive mode prints 263 without its sub-lines, then every further
                        // equity line as its own row.
                        var retained = AddAccountLine(equitySection, 263, 1, GetSectionLabel(263), UasStatementMap.BalanceSheet.RetainedEarningsSubLines);
                        if (retained.Printed) { secCurr += retained.Current; secPrev += retained.Previous; secOpen += retained.OpenPrev; printed = true; }
                        foreach (int equityLine in UasStatementMap.BalanceSheet.EquityLinesAfterRetained)
                        {
                            var line = AddAccountLine(equitySection, equityLine, 1, GetSectionLabel(equityLine), Array.Empty<int>());
                            if (line.Printed) { secCurr += line.Current; secPrev += line.Previous; secOpen += line.OpenPrev; printed = true; }
                        }
                    }
                    if (hasOciLine)
                    {
                        // OCI 2615 is taken after capital excluded it, so it is counted once.
                        var oci = AddEquityDisclosureLine(2615, GetSectionLabel(2615));
                        if (oci.Printed) { secCurr += oci.Current; secPrev += oci.Previous; secOpen += oci.OpenPrev; printed = true; }
                        // The OCI line amounts are stored for readers of the statement.
                        dt.ExtendedProperties[UiStrings.OciLineCurrentProperty()] = oci.Current;
                        dt.ExtendedProperties[UiStrings.OciLinePreviousProperty()] = oci.Previous;
                    }
                    if (ChartStandardResolver.Current == ChartStandard.Uas2026)
                    {
                        // int.Parse throws if the configured code text is not an integer.
                        int estimatedCode = int.Parse(UiStrings.EstimatedRetainedChangeCode(), CultureInfo.InvariantCulture);
                        var estimated = AddEquityDisclosureLine(estimatedCode, UiStrings.EstimatedRetainedChangeTitle());
                        if (estimated.Printed) { secCurr += estimated.Current; secPrev += estimated.Previous; secOpen += estimated.OpenPrev; printed = true; }
                        // The estimated retained change is stored even when it is zero.
                        dt.ExtendedProperties[UiStrings.EstimatedRetainedChangeProperty()] = estimated.Current;
                        int cumulativeCode = int.Parse(UiStrings.CumulativeRetainedImpactCode(), CultureInfo.InvariantCulture);
                        var cumulative = AddEquityDisclosureLine(cumulativeCode, UiStrings.CumulativeRetainedImpactTitle());
                        if (cumulative.Printed) { secCurr += cumulative.Current; secPrev += cumulative.Previous; secOpen += cumulative.OpenPrev; printed = true; }
                        int ociResultCode = OciInResultLineCode;
                        // Skipped when no OCI-in-result line code could be parsed.
                        if (ociResultCode > 0)
                        {
                            var ociResult = AddEquityDisclosureLine(ociResultCode, UiStrings.OciInResultTitle());
                            if (ociResult.Printed) { secCurr += ociResult.Current; secPrev += ociResult.Previous; secOpen += ociResult.OpenPrev; printed = true; }
                            dt.ExtendedProperties[UiStrings.OciInResultCurrentProperty()] = ociResult.Current;
                            dt.ExtendedProperties[UiStrings.OciInResultPreviousProperty()] = ociResult.Previous;
                        }
                    }
                    // Leftover equity accounts close the section.
                    var other = ComputeSectionTotalRow(section, 1);
                    if (other.Printed) { secCurr += other.Current; secPrev += other.Previous; secOpen += other.OpenPrev; printed = true; }
                }
                // With hideZeroLines and nothing printed, every row added for this section,
                // heading included, is removed and the section contributes 0.
                if (!printed && hideZeroLines)
                {
                    while (dt.Rows.Count > startRowCount)
                        dt.Rows.RemoveAt(dt.Rows.Count - 1);
                    return (0m, 0m, 0m);
                }
                // In summary mode, a section left with just its heading and one row keeps only
                // that row, moved to level 0, and gets no total row.
                if (summaryMode && dt.Rows.Count == startRowCount + 2
                    && (section.SectionCode == 12 || section.SectionCode == 14 || section.SectionCode == 15
                        || section.SectionCode == 21 || section.SectionCode == 24 || section.SectionCode == 25))
                {
                    // Removing the heading shifts the remaining row up to startRowCount.
                    dt.Rows.RemoveAt(startRowCount);
                    dt.Rows[startRowCount][UiStrings.LevelColumn()] = 0;
                    return (secCurr, secPrev, secOpen);
                }
                string totalTitle;
                // Each known section has its own total title; others use the prefix plus the
                // section name.
                switch (section.SectionCode)
                {
                    case 11: totalTitle = UiStrings.Section11TotalTitle(); break;
                    case 12: totalTitle = UiStrings.Section12TotalTitle(); break;
                    case 13: totalTitle = UiStrings.Section13TotalTitle(); break;
                    case 14: totalTitle = UiStrings.Section14TotalTitle(); break;
                    case 15: totalTitle = UiStrings.IntangiblesNetTitle(); break;
                    case 21: totalTitle = UiStrings.Section21TotalTitle(); break;
                    case 23: totalTitle = UiStrings.Section23TotalTitle(); break;
                    case 24: totalTitle = UiStrings.Section24TotalTitle(); break;
                    case 25: totalTitle = UiStrings.Section25TotalTitle(); break;
                    case 26: totalTitle = UiStrings.TotalEquityTitle(); break;
                    default: totalTitle = UiStrings.SectionTotalPrefix() + section.SectionName; break;
                }
                // Sections 15 and 26 get no section total row here: 15's own rows already end in a
                // net total and 26's total equity row is added by the section loop.
                if (section.SectionCode != 15 && section.SectionCode != 26)
                    AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), totalTitle, secCurr, secPrev, 0, UiStrings.GrandTotalLineType(), section.SectionCode, section.AffectsBalance, secOpen);
                return (secCurr, secPrev, secOpen);
            }

            // Adds the liabilities-and-equity grand total once; later calls do nothing, so its
            // amounts are fixed at the first call.
            void AddTotalLiabilitiesAndEquity()
            {
                if (addedTotalLiabEq) return;
                // Uses the liabilities and equity totals as they stand at that first call.
                totalLiabEqCurr = totalLiabilitiesCurr + totalEquityCurr;
                totalLiabEqPrev = totalLiabilitiesPrev + totalEquityPrev;
                totalLiabEqOpen = totalLiabilitiesOpen + totalEquityOpen;
                AddRow(UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.TotalLiabilitiesAndEquityTitle(), totalLiabEqCurr, totalLiabEqPrev, 0,
                    UiStrings.GrandTotalLineType(), 1004, true, totalLiabEqOpen);
                addedTotalLiabEq = true;
            }

            // Pushes a small balance difference into equity for one amount column. It acts only
            // when the difference is non-zero and at most 5, the trial difference is at most 0.05
            // and the column exists. Example: a difference of 0.40 with trial difference 0.01 adds
            // 0.40 to the chosen equity line and to the total rows, then resets the difference to
            // 0.
            void ApplyAdjustmentToTotals(string columnName, ref decimal netAssetsEffect, decimal trialDifference, ref decimal totalEquityColumn, ref decimal totalLiabEqColumn)
            {
                if (netAssetsEffect == 0m || Math.Abs(trialDifference) > 0.05m || Math.Abs(netAssetsEffect) > 5m || !dt.Columns.Contains(columnName)) return;
                DataRow restatementRow = null;
                foreach (DataRow row in dt.Rows)
                {
                    // First choice: the first account line whose code equals the retained-earnings
                    // or accumulated-result code.
                    if (!string.Equals(Convert.ToString(row[UiStrings.LineTypeColumn()]), UiStrings.AccountLineType(), StringComparison.OrdinalIgnoreCase)) continue;
                    string code = (Convert.ToString(row[UiStrings.LineCodeColumn()]) ?? string.Empty).Trim();
                    if (code == UiStrings.RetainedEarningsLineCode() || code == UiStrings.AccumulatedResultLineCode())
                    { restatementRow = row; break; }
                }
                if (restatementRow == null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        if (!string.Equals(Convert.ToString(row[UiStrings.LineTypeColumn()]), UiStrings.AccountLineType(), StringComparison.OrdinalIgnoreCase)) continue;
                        // Fallback: the first account line whose code starts with the equity
                        // prefix and has a non-zero amount in this column.
                        if ((Convert.ToString(row[UiStrings.LineCodeColumn()]) ?? string.Empty).Trim().StartsWith(UiStrings.EquityCodePrefix(), StringComparison.Ordinal)
                            && row[columnName] != DBNull.Value && Convert.ToDecimal(row[columnName]) != 0m)
                        { restatementRow = row; break; }
                    }
                }
                // With no suitable equity line the difference is left unchanged.
                if (restatementRow == null) return;
                decimal delta = netAssetsEffect;
                restatementRow[columnName] = Convert.ToDecimal(restatementRow[columnName]) + delta;
                // The same delta moves the equity and liabilities-and-equity totals the caller
                // stores.
                totalEquityColumn += delta;
                totalLiabEqColumn += delta;
                foreach (DataRow row in dt.Rows)
                {
                    int rawCode = row[UiStrings.CatCodeColumn()] == DBNull.Value ? 0 : Convert.ToInt32(row[UiStrings.CatCodeColumn()]);
                    // Rows with raw code 1003, 1004 or 1006 get the same delta so the printed
                    // totals agree with the adjusted line.
                    if ((rawCode == 1003 || rawCode == 1004 || rawCode == 1006) && row[columnName] != DBNull.Value)
                        row[columnName] = Convert.ToDecimal(row[columnName]) + delta;
                }
                // Change columns are recomputed for every row after the current or previous column
                // moves.
                if (hasPrevData && (columnName == UiStrings.CurrentAmountColumn() || columnName == UiStrings.PreviousAmountColumn()))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // Rows with a null current or previous amount, such as headings, keep
                        // their change columns.
                        if (row[UiStrings.CurrentAmountColumn()] == DBNull.Value || row[UiStrings.PreviousAmountColumn()] == DBNull.Value) continue;
                        decimal cVal = Convert.ToDecimal(row[UiStrings.CurrentAmountColumn()]);
                        decimal pVal = Convert.ToDecimal(row[UiStrings.PreviousAmountColumn()]);
                        row[UiStrings.ChangeAmountColumn()] = cVal - pVal;
                        row[UiStrings.ChangePercentColumn()] = pVal != 0m ? Math.Round(((cVal - pVal) / Math.Abs(pVal)) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
                    }
                }
                // Reset so the stored balance difference reads 0 after the adjustment.
                netAssetsEffect = 0m;
            }
        }
        /// <summary>
        /// Adds the cost-centre parameter and returns an AND condition on the alias-qualified
        /// cost-centre column; ids of 0 or less add nothing and return an empty string.
        /// </summary>
        private string AddCostCenterCondition(int costCenterId, List<MySqlParameter> parameters, string alias = "r")
        {
            if (costCenterId <= 0) return string.Empty;
            parameters.Add(new MySqlParameter(UiStrings.EntriesCostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            // The condition uses the alias plus the cost-centre column suffix and the entries
            // cost-centre parameter name.
            return UiStrings.SqlAndPrefix() + CostCenterHierarchyService.Condition(alias + UiStrings.CostCenterColumnSuffix(), costCenterId, UiStrings.EntriesCostCenterParameter()) + UiStrings.FieldSeparator();
        }
        /// <summary>
        /// Returns the candidate whose decimal text is the longest prefix of the code, or 0 when
        /// none matches: code 13210 with candidates 1, 13 and 132 gives 132.
        /// </summary>
        internal static int FindLongestPrefixMatch(string code, IEnumerable<int> candidates)
        {
            int best = 0;
            int bestLength = -1;
            foreach (int candidate in candidates)
            {
                string prefix = candidate.ToString();
                if (code.StartsWith(prefix) && prefix.Length > bestLength)
                {
                    best = candidate;
                    bestLength = prefix.Length;
                }
            }
            return best;
        }
        /// <summary>
        /// Delegates to the map's fallback rule, which picks a section from account type and code.
        /// </summary>
        internal static int FallbackSectionCode(string accountType, string code)
        {
            return UasStatementMap.BalanceSheet.FallbackSection(accountType, code);
        }
        /// <summary>
        /// Label text for a code, taken from the map.
        /// </summary>
        internal static string GetSectionLabel(int code)
        {
            return UasStatementMap.BalanceSheet.Label(code);
        }
        /// <summary>
        /// Every statement amount passes through this rounding, defined by
        /// MelroliaDecimalPrecision.RoundStatement.
        /// </summary>
        internal static decimal RoundStatementAmount(decimal value)
        {
            return MelroliaDecimalPrecision.RoundStatement(value);
        }
        /// <summary>
        /// Non-zero if the amount survives either statement rounding or two-decimal rounding.
        /// </summary>
        internal static bool IsNonZeroStatementAmount(decimal value)
        {
            return RoundStatementAmount(value) != 0m || Math.Round(value, 2, MidpointRounding.AwayFromZero) != 0m;
        }
        /// <summary>
        /// Returns the balance on the requested normal side: negated when the account's
        /// credit-normal flag, DMType 1, differs from creditNormal. A debit-normal balance of 50
        /// read as credit-normal gives -50.
        /// </summary>
        private static decimal SignedBalance(AccountBalance row, decimal balance, bool creditNormal)
        {
            // Only DMType 1 counts as credit-normal here.
            if ((row.DMType == 1) != creditNormal)
                return -balance;
            return balance;
        }
        /// <summary>
        /// Debit-side view of the balance.
        /// </summary>
        private static decimal SignedBalance(AccountBalance row, decimal balance)
        {
            return SignedBalance(row, balance, false);
        }
        /// <summary>
        /// Adds only positive debit-side balances per column, so an account at -30 contributes
        /// nothing; each result is statement-rounded.
        /// </summary>
        private static (decimal Current, decimal Previous, decimal OpenPrev) SumPositiveBalances(IEnumerable<AccountBalance> rows)
        {
            decimal c = 0m, p = 0m, op = 0m;
            foreach (var r in rows)
            {
                decimal cur = SignedBalance(r, r.CurrentBalance);
                decimal prev = SignedBalance(r, r.PreviousBalance);
                decimal open = SignedBalance(r, r.OpeningPreviousBalance);
                if (cur > 0m) c += cur;
                if (prev > 0m) p += prev;
                if (open > 0m) op += open;
            }
            return (RoundStatementAmount(c), RoundStatementAmount(p), RoundStatementAmount(op));
        }
        /// <summary>
        /// An account is a bank account when its code matches the bank pattern or its name contains
        /// one of four keywords.
        /// </summary>
        private static bool IsBankAccount(AccountBalance row)
        {
            string code = row?.AccountCode?.Trim() ?? UiStrings.EmptyValueText();
            string name = row?.AccountName?.Trim() ?? UiStrings.EmptyValueText();
            // Code patterns are checked before names.
            if (UasStatementMap.BalanceSheet.BankCashAccounts.Matches(code)) return true;
            if (name.Contains(UiStrings.BankNameKeyword1()) || name.Contains(UiStrings.BankNameKeyword2())
                || name.Contains(UiStrings.BankNameKeyword3()) || name.Contains(UiStrings.BankNameKeyword4())) return true;
            return false;
        }
        /// <summary>
        /// Cash-box accounts match by code pattern or by one of two name keywords.
        /// </summary>
        private static bool IsCashBoxAccount(AccountBalance row)
        {
            string code = row?.AccountCode?.Trim() ?? UiStrings.EmptyValueText();
            string name = row?.AccountName?.Trim() ?? UiStrings.EmptyValueText();
            if (UasStatementMap.BalanceSheet.CashBoxAccounts.Matches(code)) return true;
            if (name.Contains(UiStrings.CashBoxNameKeyword1()) || name.Contains(UiStrings.CashBoxNameKeyword2())) return true;
            return false;
        }
        /// <summary>
        /// Adds the magnitudes of negative debit-side balances of rows passing the filter: -30 and
        /// -20 give 50.
        /// </summary>
        private static (decimal Current, decimal Previous, decimal OpenPrev) SumNegativeBalances(IEnumerable<AccountBalance> rows, Func<AccountBalance, bool> filter)
        {
            decimal c = 0m, p = 0m, op = 0m;
            foreach (var r in rows.Where(filter))
            {
                decimal cur = SignedBalance(r, r.CurrentBalance);
                decimal prev = SignedBalance(r, r.PreviousBalance);
                decimal open = SignedBalance(r, r.OpeningPreviousBalance);
                // Magnitudes are added, so every sum is zero or positive.
                if (cur < 0m) c += -cur;
                if (prev < 0m) p += -prev;
                if (open < 0m) op += -open;
            }
            return (RoundStatementAmount(c), RoundStatementAmount(p), RoundStatementAmount(op));
        }
        internal static bool IsCreditSectionCode(int sectionCode)
        {
            return UasStatementMap.BalanceSheet.IsCreditSection(sectionCode);
        }
        /// <summary>
        /// Sums rows on the section's normal side, or the opposite side for contras, then rounds
        /// each column.
        /// </summary>
        private static (decimal Current, decimal Previous, decimal OpenPrev) SumSectionBalances(IEnumerable<AccountBalance> rows, int sectionCode, bool invertSide = false)
        {
            // invertSide flips the section's side for contra accounts.
            bool creditNormal = invertSide ? !IsCreditSectionCode(sectionCode) : IsCreditSectionCode(sectionCode);
            decimal c = 0m, p = 0m, op = 0m;
            foreach (var r in rows)
            {
                c += SignedBalance(r, r.CurrentBalance, creditNormal);
                p += SignedBalance(r, r.PreviousBalance, creditNormal);
                op += SignedBalance(r, r.OpeningPreviousBalance, creditNormal);
            }
            return (RoundStatementAmount(c), RoundStatementAmount(p), RoundStatementAmount(op));
        }
    }
}
