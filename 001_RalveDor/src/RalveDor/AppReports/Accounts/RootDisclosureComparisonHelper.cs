/*
 * Builds a comparison table for one root code: current amounts against previous amounts, with the
 * variance, the growth rate and a closing grand-total row. GetRootDisclosureComparison first
 * checks whether the root code is a category (MYACCATB), a main account (MYMACTB) or neither. It
 * loads the current rows through the matching loader. It then loads the previous rows from the
 * same loader for a resolved previous fiscal year, or from a manual balance snapshot. Manual
 * balances are built into trees by parent links, by code prefix or by category ancestry. Both row
 * lists are merged on code and sort path, so a row found in only one period still appears, with
 * zero on the other side.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppReports.Common;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppReports.Accounts
{
    public partial class RootDisclosureComparisonHelper
    {
        /// <summary>The name of the table GetRootDisclosureComparison returns.</summary>
        public const string SourceTableName = "RootDisclosureComparison";

        /// <summary>
        /// Single data-access instance used by every query in the class, and also handed to
        /// FinancialComparisonSourceService when the previous source is resolved.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Read once per instance and bound to the RegType parameter of each ledger query in the
        /// three current-period loaders.
        /// </summary>
        private readonly int _closingRegHeadType = DaqiqRegHeadKinds.Closing;

        /// <summary>
        /// جدول إفصاح مقارن لفرع واحد: التفاصيل داخل الفرع + الإجمالي الكلي في النهاية.
        /// </summary>
        /// <param name="useManualPrevious">
        /// When true, manual previous balances are used when the resolved previous source is manual.
        /// </param>
        /// <param name="useManualWhenPreviousMissing">
        /// Also allows manual previous balances when the resolved previous source is manual.
        /// </param>
        public DataTable GetRootDisclosureComparison(
            int currentFiscalYearId,
            int? previousFiscalYearId,
            DateTime currentAsOfDate,
            DateTime? previousAsOfDate,
            string rootAccountCode,
            bool isIncomeStatement,
            int costCenterId = 0,
            bool hideZeroRows = false,
            int maxLevelFromRoot = 1,
            bool useManualWhenPreviousMissing = true,
            bool useManualPrevious = false)
        {
            // The table name matches SourceTableName. Each detail row and the grand-total row fill
            // every column below.
            var result = new DataTable("RootDisclosureComparison");

            result.Columns.Add("RootCode", typeof(string));
            result.Columns.Add("Code", typeof(string));
            result.Columns.Add("Name", typeof(string));
            result.Columns.Add("ParentCode", typeof(string));
            result.Columns.Add("Level", typeof(int));
            result.Columns.Add("AccLevel", typeof(int));
            result.Columns.Add("SortPath", typeof(string));
            result.Columns.Add("HasChildren", typeof(bool));
            result.Columns.Add("IsLeaf", typeof(bool));
            result.Columns.Add("RowType", typeof(string));
            result.Columns.Add("Amount", typeof(decimal));
            result.Columns.Add("PreviousAmount", typeof(decimal));
            result.Columns.Add("Variance", typeof(decimal));
            result.Columns.Add("GrowthRate", typeof(decimal));
            result.Columns.Add("OrderNo", typeof(int));
            result.Columns.Add("IsGrandTotal", typeof(bool));

            // Two separate count queries. If a code exists in both tables, the category branch
            // below wins because it is tested first.
            bool isRootCategory = CheckRootIsCategory(rootAccountCode);
            bool isRootMainAccount = CheckRootIsMainAccount(rootAccountCode);

            List<ReportRow> currentRowsRaw;

            // Only one loader runs for the current period. The same choice is repeated for the
            // previous fiscal year, so both periods produce rows with comparable codes and sort
            // paths.
            if (isRootCategory)
            {
                currentRowsRaw = GetCategoryDisclosureRows(
                    currentFiscalYearId,
                    currentAsOfDate,
                    rootAccountCode,
                    isIncomeStatement,
                    maxLevelFromRoot,
                    costCenterId,
                    balanceSheetCurrentColumn: true);
            }
            else if (isRootMainAccount)
            {
                currentRowsRaw = GetMainAccountDisclosureRows(
                    currentFiscalYearId,
                    currentAsOfDate,
                    rootAccountCode,
                    isIncomeStatement,
                    maxLevelFromRoot,
                    costCenterId,
                    balanceSheetCurrentColumn: true);
            }
            else
            {
                // A root code that is not numeric is passed as 0, because the account loader binds
                // the root as an Int32 parameter.
                if (!int.TryParse(rootAccountCode, out int rootCode))
                    rootCode = 0;

                currentRowsRaw = GetAccountDisclosureRows(
                    currentFiscalYearId,
                    currentAsOfDate,
                    rootCode,
                    isIncomeStatement,
                    maxLevelFromRoot,
                    costCenterId,
                    balanceSheetCurrentColumn: true);
            }

            // The service decides whether previous figures come from a fiscal year, from manual
            // balances or from neither, and supplies the caption, source code and dates stored on
            // the table at the end.
            var previousSource = new FinancialComparisonSourceService(_db).ResolvePreviousSource(
                currentFiscalYearId,
                previousFiscalYearId,
                previousAsOfDate,
                costCenterId);

            // This flag only widens the manual branch below. With useManualWhenPreviousMissing at
            // its default of true, manual balances are used whenever the source is Manual,
            // whatever this flag says.
            bool usePreviousResolvedSource = useManualPrevious;

            // The footer date starts as the resolved previous date. It is replaced only when
            // manual rows with non-zero amounts are found.
            var disclosureFooter = previousSource.PreviousAsOfDate;

            // Stays empty when neither branch runs. Every merged row then shows a previous amount
            // of zero and a growth rate of zero.
            List<ReportRow> previousRowsRaw = new List<ReportRow>();

            // Both the previous year id and the previous date must be present. Otherwise the
            // fiscal-year loaders cannot be called, and control falls through to the manual check.
            if (previousSource.Source == FinancialComparisonPreviousSource.FiscalYear
                && previousSource.PreviousFiscalYearId.HasValue
                && previousSource.PreviousAsOfDate.HasValue)
            {
                if (isRootCategory)
                {
                    previousRowsRaw = GetCategoryDisclosureRows(
                        previousSource.PreviousFiscalYearId.Value,
                        previousSource.PreviousAsOfDate.Value,
                        rootAccountCode,
                        isIncomeStatement,
                        maxLevelFromRoot,
                        costCenterId,
                        balanceSheetCurrentColumn: true);
                }
                else if (isRootMainAccount)
                {
                    previousRowsRaw = GetMainAccountDisclosureRows(
                        previousSource.PreviousFiscalYearId.Value,
                        previousSource.PreviousAsOfDate.Value,
                        rootAccountCode,
                        isIncomeStatement,
                        maxLevelFromRoot,
                        costCenterId,
                        balanceSheetCurrentColumn: true);
                }
                else
                {
                    if (!int.TryParse(rootAccountCode, out int previousRootCode))
                        previousRootCode = 0;

                    previousRowsRaw = GetAccountDisclosureRows(
                        previousSource.PreviousFiscalYearId.Value,
                        previousSource.PreviousAsOfDate.Value,
                        previousRootCode,
                        isIncomeStatement,
                        maxLevelFromRoot,
                        costCenterId,
                        balanceSheetCurrentColumn: true);
                }
            }
            else if (previousSource.Source == FinancialComparisonPreviousSource.Manual
                     && (usePreviousResolvedSource || useManualWhenPreviousMissing))
            {
                // When the resolved source names no fiscal year for the manual balances, the
                // current fiscal year's manual balances are read.
                var manualFiscalYearId = previousSource.ManualBalancesFiscalYearId ?? currentFiscalYearId;

                previousRowsRaw = GetManualSnapshotDisclosureRows(
                    manualFiscalYearId,
                    previousSource.ManualSnapshotDate,
                    rootAccountCode,
                    isIncomeStatement,
                    maxLevelFromRoot,
                    costCenterId,
                    out var manualAsOfDate);

                // If a snapshot holds only zero amounts, the footer keeps the resolved previous
                // date rather than the snapshot date.
                if (HasDisclosureRows(previousRowsRaw))
                {
                    disclosureFooter = manualAsOfDate;
                }
            }

            // The key is (code, sort path), with null treated as an empty string. When two rows
            // share a key, only the first is kept, so its amount is the one compared.
            var currentMap = currentRowsRaw.GroupBy(x => (x.Code ?? "", x.SortPath ?? "")).ToDictionary(g => g.Key, g => g.First());
            var previousMap = previousRowsRaw.GroupBy(x => (x.Code ?? "", x.SortPath ?? "")).ToDictionary(g => g.Key, g => g.First());

            // Ordinal ordering by sort path, then code, fixes the display order and the OrderNo
            // sequence. For example, "1.10" sorts before "1.2" because '1' precedes '2'.
            var allKeys = currentMap.Keys.Union(previousMap.Keys)
                                         .OrderBy(x => x.Item2, StringComparer.Ordinal)
                                         .ThenBy(x => x.Item1, StringComparer.Ordinal)
                                         .ToList();

            int orderNo = 0;

            foreach (var key in allKeys)
            {
                // TryGetValue leaves the row null for a key found only in the other period. The
                // null-conditional reads below then supply the fallbacks.
                currentMap.TryGetValue(key, out ReportRow currentRow);
                previousMap.TryGetValue(key, out ReportRow previousRow);

                decimal currentAmount = currentRow?.Amount ?? 0m;
                decimal previousAmount = previousRow?.Amount ?? 0m;

                // Rows that are zero in both periods are dropped before they get an OrderNo, so
                // the numbering stays consecutive.
                if (hideZeroRows && currentAmount == 0m && previousAmount == 0m)
                    continue;

                decimal variance = currentAmount - previousAmount;
                // Growth is measured against the absolute previous amount, so the sign follows the
                // variance. Example: current 150 and previous -100 give variance 250 and growth
                // 250 / 100 * 100 = 250.00. A previous amount of zero gives 0.
                decimal growthRate = previousAmount == 0m ? 0m : Math.Round((variance / Math.Abs(previousAmount)) * 100m, 2);

                // The flags are ORed across both periods, so a node with children in either period
                // counts as having children.
                bool hasChildren = currentRow?.HasChildren == true || previousRow?.HasChildren == true;
                bool isLeaf = currentRow?.IsLeaf == true || previousRow?.IsLeaf == true;

                // A row with neither flag set, for example from a loader that left both false, is
                // treated as a leaf so that it gets a row type.
                if (!hasChildren && !isLeaf)
                    isLeaf = true;

                // The row type is taken from the current row, then from the previous row, then
                // derived from isLeaf: "Detail" for a leaf, otherwise "Summary".
                string rowType = !string.IsNullOrWhiteSpace(currentRow?.RowType) ? currentRow.RowType :
                                 !string.IsNullOrWhiteSpace(previousRow?.RowType) ? previousRow.RowType :
                                 isLeaf ? "Detail" : "Summary";

                // Descriptive fields prefer the current period when it has a non-blank value and
                // otherwise take the previous period's value, so renamed accounts show their
                // current name.
                string name = !string.IsNullOrWhiteSpace(currentRow?.Name) ? currentRow.Name : (previousRow?.Name ?? "");
                int level = currentRow?.Level ?? previousRow?.Level ?? 1;
                string parentCode = !string.IsNullOrWhiteSpace(currentRow?.ParentCode) ? currentRow.ParentCode : (previousRow?.ParentCode ?? "");
                // The sort path falls back to the key's code when neither row has a path.
                string sortPath = !string.IsNullOrWhiteSpace(currentRow?.SortPath) ? currentRow.SortPath : (previousRow?.SortPath ?? key.Item1 ?? "");
                int? absAccLevel = currentRow?.AbsAccLevel ?? previousRow?.AbsAccLevel;

                DataRow dr = result.NewRow();
                // RootCode receives the merged key's code, and the grand-total filter below reads
                // it as each row's own code. Code and Name both receive the resolved name.
                dr["RootCode"] = key.Item1 ?? "";
                dr["Code"] = name;
                dr["Name"] = name;
                dr["ParentCode"] = parentCode ?? "";
                dr["Level"] = level;
                // AccLevel is nullable in the output. DBNull marks rows whose loaders gave no
                // absolute level, such as manual category rows.
                dr["AccLevel"] = absAccLevel.HasValue ? (object)absAccLevel.Value : DBNull.Value;
                dr["SortPath"] = sortPath;
                dr["HasChildren"] = hasChildren;
                dr["IsLeaf"] = isLeaf;
                dr["RowType"] = rowType;
                dr["Amount"] = currentAmount;
                dr["PreviousAmount"] = previousAmount;
                dr["Variance"] = variance;
                dr["GrowthRate"] = growthRate;
                // OrderNo is 1-based and follows the sorted key order, counting only rows that
                // were not skipped.
                dr["OrderNo"] = ++orderNo;
                dr["IsGrandTotal"] = false;

                result.Rows.Add(dr);
            }

            // The grand-total row is added only when at least one detail row survived, so an empty
            // result stays empty.
            if (result.Rows.Count > 0)
            {
                var firstLevelRows = result.AsEnumerable().Where(r => !r.Field<bool?>("IsGrandTotal").GetValueOrDefault());
                // This holds every code that is shown. A row whose ParentCode names a shown row is
                // already counted in that parent, so the total below skips it. Example: rows 1
                // (100), 11 (30) and 12 (70), with 11 and 12 naming 1 as parent. Only 1 is summed,
                // giving 100 rather than 200.
                var shownCodes = new HashSet<string>(firstLevelRows.Select(r => Convert.ToString(r["RootCode"]) ?? "").Where(p => !string.IsNullOrWhiteSpace(p)), StringComparer.Ordinal);
                // A row qualifies for the total only if it has a non-blank code and its ParentCode
                // does not name another shown row. Rows whose parent was dropped by hideZeroRows
                // therefore count as top level.
                var topLevelOnly = firstLevelRows.Where(r =>
                {
                    string code = Convert.ToString(r["RootCode"]) ?? "";
                    if (string.IsNullOrWhiteSpace(code))
                        return false;
                    return !shownCodes.Contains(Convert.ToString(r["ParentCode"]) ?? "");
                });

                decimal curGrand = topLevelOnly.Sum(r => r.Field<decimal?>("Amount").GetValueOrDefault());
                decimal prevGrand = topLevelOnly.Sum(r => r.Field<decimal?>("PreviousAmount").GetValueOrDefault());
                decimal totalVariance = curGrand - prevGrand;
                // Uses the same growth formula as the detail rows, applied to the summed totals.
                decimal totalGrowth = prevGrand == 0m ? 0m : Math.Round((totalVariance / Math.Abs(prevGrand)) * 100m, 2);

                DataRow grandDr = result.NewRow();
                // The grand-total row carries the requested root code, not a merged key.
                grandDr["RootCode"] = rootAccountCode;
                grandDr["Code"] = "الإجمالي الكلي";
                grandDr["Name"] = "الإجمالي الكلي";
                grandDr["ParentCode"] = "";
                grandDr["Level"] = 0;
                grandDr["AccLevel"] = DBNull.Value;
                // The fixed sort path and the fixed OrderNo of 999999 are meant to place this row
                // after the detail rows when a consumer sorts on either column.
                grandDr["SortPath"] = "999999";
                grandDr["HasChildren"] = false;
                grandDr["IsLeaf"] = false;
                grandDr["RowType"] = "GrandTotal";
                grandDr["Amount"] = curGrand;
                grandDr["PreviousAmount"] = prevGrand;
                grandDr["Variance"] = totalVariance;
                grandDr["GrowthRate"] = totalGrowth;
                grandDr["OrderNo"] = 999999;
                grandDr["IsGrandTotal"] = true;

                result.Rows.Add(grandDr);
            }

            // Metadata for the report layer: which previous source was used, its caption, and
            // whether amounts were filtered by cost center (any id above zero).
            result.ExtendedProperties["PreviousFinancialDataSource"] = previousSource.SourceCode;
            result.ExtendedProperties["PreviousFinancialDataSourceCaption"] = previousSource.SourceCaption;
            result.ExtendedProperties["CostCenterId"] = costCenterId;
            result.ExtendedProperties["IsCostCenterFiltered"] = costCenterId > 0;
            // The previous as-of date is stored without its time part, and only when one is known,
            // so consumers must handle the key being absent.
            if (disclosureFooter.HasValue)
            {
                result.ExtendedProperties["DisclosurePreviousAsOfDate"] = disclosureFooter.Value.Date;
            }

            return result;
        }

        /// <summary>
        /// Common row shape produced by every loader and tree builder and consumed by the merge in
        /// GetRootDisclosureComparison. Amount is already signed for presentation.
        /// </summary>
        private sealed class ReportRow
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public int Level { get; set; }
            public string ParentCode { get; set; }
            public string SortPath { get; set; }
            public decimal Amount { get; set; }
            public bool HasChildren { get; set; }
            public bool IsLeaf { get; set; }
            public string RowType { get; set; }
            public int? AbsAccLevel { get; set; }
        }

        /// <summary>
        /// One manual-balance account. Balance already carries the presentation sign chosen in
        /// GetManualAccountBalances. IsMainAccount rows contribute only through their children.
        /// </summary>
        private sealed class AccountBalance
        {
            public int AccountID { get; set; }
            public int? ParentAccountID { get; set; }
            public string AccountCode { get; set; }
            public string AccountName { get; set; }
            public string AccountType { get; set; }
            public int? AccountCatID { get; set; }
            public int AccLevel { get; set; }
            public bool IsMainAccount { get; set; }
            public decimal Balance { get; set; }
        }

        /// <summary>
        /// One category row from MYACCATB with its numeric id, parent id and display code, used to
        /// build category ancestry paths.
        /// </summary>
        private sealed class CategoryNode
        {
            public int AccountCatID { get; set; }
            public int? ParentCatID { get; set; }
            public int CatCode { get; set; }
            public string AccountCatName { get; set; }
        }

        private sealed class CategorySummary
        {
            public int Code { get; set; }
            public string Name { get; set; }
            public int Level { get; set; }
            public int? ParentCode { get; set; }
            public string SortPath { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// True when at least one MYACCATB row has this DCode. A null or DBNull scalar counts as
        /// not found.
        /// </summary>
        private bool CheckRootIsCategory(string rootCode)
        {
            object obj = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM MYACCATB WHERE DCode = @Code",
                new MySqlParameter("@Code", MySqlDbType.VarChar) { Value = rootCode });
            return obj != null && obj != DBNull.Value && Convert.ToInt32(obj) > 0;
        }

        /// <summary>
        /// True when at least one MYMACTB row has this DCode. It is checked only when the category
        /// test has failed.
        /// </summary>
        private bool CheckRootIsMainAccount(string rootCode)
        {
            object obj = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM MYMACTB WHERE DCode = @Code",
                new MySqlParameter("@Code", MySqlDbType.VarChar) { Value = rootCode });
            return obj != null && obj != DBNull.Value && Convert.ToInt32(obj) > 0;
        }

        /// <summary>
        /// Returns an empty fragment and adds no parameter when costCenterId is zero or negative.
        /// Otherwise it appends the cost-center parameter to the caller's list, so the fragment and
        /// its parameter always travel together.
        /// </summary>
        private string BuildCostCenterCondition(int costCenterId, List<MySqlParameter> pars, string ledgerAlias)
        {
            if (costCenterId <= 0)
                return string.Empty;

            pars.Add(new MySqlParameter(UiStrings.CostCenterParameterName(), MySqlDbType.Int32) { Value = costCenterId });
            return UiStrings.ConditionPrefix()
                + CostCenterHierarchyService.Condition(ledgerAlias + UiStrings.CostCenterColumnSuffix(), costCenterId, UiStrings.CostCenterParameterName())
                + UiStrings.FieldSeparator();
        }

        /// <summary>
        /// A snapshot counts as having data only if at least one non-null row has a non-zero
        /// amount. A null list gives false.
        /// </summary>
        private bool HasDisclosureRows(List<ReportRow> rows)
        {
            if (rows != null)
                return rows.Any(x => x != null && x.Amount != 0m);
            return false;
        }

        /// <summary>
        /// Gathers the OCI root prefixes and every prefix of the non-null in-result families. It
        /// trims them, drops blanks, and removes duplicates by ordinal comparison.
        /// </summary>
        private static IEnumerable<string> GetOciPrefixes()
        {
            return UasStatementMap.IncomeStatement.OciRoot.Prefixes
                .Concat(UasStatementMap.IncomeStatement.OciInResultAccounts
                    .Where(family => family != null)
                    .SelectMany(family => family.Prefixes))
                .Where(prefix => !string.IsNullOrWhiteSpace(prefix))
                .Select(prefix => prefix.Trim())
                .Distinct(StringComparer.Ordinal);
        }

        /// <summary>
        /// Builds one SQL term per prefix against the given column expression, escaping each prefix
        /// with the configured replacement, and joins the terms inside the open and close
        /// fragments. With no prefixes, it returns the fixed empty fragment.
        /// </summary>
        private static string BuildOciExclusion(string columnExpr)
        {
            List<string> terms = GetOciPrefixes()
                .Select(prefix => columnExpr + UiStrings.OciPrefixTermOpen() + prefix.Replace(UiStrings.OciPrefixEscapeFrom(), UiStrings.OciPrefixEscapeTo()) + UiStrings.OciPrefixTermClose())
                .ToList();

            if (terms.Count != 0)
                return UiStrings.OciExclusionOpen() + string.Join(UiStrings.OciExclusionSeparator(), terms) + UiStrings.OciExclusionClose();

            return UiStrings.OciExclusionEmpty();
        }

        /// <summary>
        /// Accounts matching the OCI root or an OCI in-result family are always treated as credit
        /// nature. Other accounts are compared, ignoring case, against three configured
        /// credit-nature type names.
        /// </summary>
        private static bool IsCreditNatureAccount(string accountCode, string accountType)
        {
            if (UasStatementMap.IncomeStatement.IsOciInResultAccount(accountCode) || UasStatementMap.IncomeStatement.OciRoot.Matches(accountCode))
                return true;

            return string.Equals(accountType, UiStrings.CreditNatureTypeFirst(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(accountType, UiStrings.CreditNatureTypeSecond(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(accountType, UiStrings.CreditNatureTypeThird(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads manual balances and chooses a builder from how the root code matches them. An
        /// exact account code match gives the parent-link tree, a code-prefix match gives the
        /// prefix tree, and otherwise the root is read as a numeric category code.
        /// </summary>
        private List<ReportRow> GetManualSnapshotDisclosureRows(
            int fiscalYearId,
            DateTime? snapshotDate,
            string rootAccountCode,
            bool isIncomeStatement,
            int maxLevelFromRoot,
            int costCenterId,
            out DateTime? manualAsOfDate)
        {
            List<AccountBalance> balances = GetManualAccountBalances(fiscalYearId, snapshotDate, costCenterId, isIncomeStatement, out manualAsOfDate);
            if (balances == null || balances.Count == 0)
                return new List<ReportRow>();

            // An exact match also satisfies the prefix test, so the exact check must come first
            // for the parent-link tree to be chosen.
            bool hasExactRoot = balances.Any(x => string.Equals(x.AccountCode, rootAccountCode, StringComparison.OrdinalIgnoreCase));
            bool hasPrefixRoot = balances.Any(x => !string.IsNullOrWhiteSpace(x.AccountCode) && x.AccountCode.StartsWith(rootAccountCode, StringComparison.OrdinalIgnoreCase));

            if (hasExactRoot)
                return BuildTreeByPathMaxLevelFromRoot(balances, rootAccountCode, maxLevelFromRoot);

            if (hasPrefixRoot)
                return BuildTreeByCodeMaxLevelFromRoot(balances, rootAccountCode, maxLevelFromRoot);

            // A non-numeric root becomes 0, which BuildCategoryTreeMaxLevelFromRoot treats as no
            // category and answers with an empty list.
            if (!int.TryParse(rootAccountCode, out int rootCatCode))
                rootCatCode = 0;

            return BuildCategoryTreeMaxLevelFromRoot(balances, rootCatCode, maxLevelFromRoot);
        }

        /// <summary>
        /// The snapshot date is resolved first and returned through manualAsOfDate. When no date is
        /// found, no balance query runs and an empty list comes back.
        /// </summary>
        private List<AccountBalance> GetManualAccountBalances(int fiscalYearId, DateTime? snapshotDate, int costCenterId, bool isIncomeStatement, out DateTime? manualAsOfDate)
        {
            manualAsOfDate = GetManualBalancesDate(fiscalYearId, snapshotDate, costCenterId);

            var rows = new List<AccountBalance>();
            if (!manualAsOfDate.HasValue) return rows;

            string costCenterCondition = costCenterId > 0
                ? UiStrings.ConditionPrefix() + CostCenterHierarchyService.Condition(UiStrings.ManualCostCenterColumn(), costCenterId, UiStrings.ManualCostCenterParameter()) + UiStrings.FieldSeparator()
                : string.Empty;

            string sql = UiStrings.ManualBalancesSqlHead() + costCenterCondition + UiStrings.ManualBalancesSqlTail();

            var pars = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.ManualFiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.ManualAsOfParameter(), MySqlDbType.Date) { Value = manualAsOfDate.Value.Date }
            };
            if (costCenterId > 0) pars.Add(new MySqlParameter(UiStrings.ManualCostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });

            var dt = new DataTable();
            _db.GetData(sql, pars.ToArray(), dt);

            foreach (DataRow r in dt.Rows)
            {
                string code = Convert.ToString(r["AccountCode"]) ?? "";
                string accountType = Convert.ToString(r["AccountType"]) ?? "";
                // A missing balance nature is read as 0, which the balance-sheet sign rule below
                // treats as debit nature.
                int balanceNature = r[UiStrings.BalanceNatureColumn()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.BalanceNatureColumn()]);
                decimal manualBalance = r[UiStrings.ManualBalanceColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.ManualBalanceColumn()]);

                // The single manual figure is split into debit and credit according to the account
                // type before the sign is applied.
                OpeningBalanceJournalService.ManualBalanceToDebitCredit(accountType, manualBalance, out decimal debit, out decimal credit);

                // Income-statement rows get their sign from IsCreditNatureAccount, and
                // balance-sheet rows from balanceNature == 1. Example: debit 200 and credit 500 on
                // a credit-nature account give 500 - 200 = 300. On a debit-nature account they
                // give -300.
                decimal balance = isIncomeStatement
                    ? (IsCreditNatureAccount(code, accountType) ? credit - debit : debit - credit)
                    : (balanceNature == 1 ? credit - debit : debit - credit);

                rows.Add(new AccountBalance
                {
                    AccountID = Convert.ToInt32(r["AccountID"]),
                    ParentAccountID = r["ParentAccountID"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["ParentAccountID"]),
                    AccountCode = code,
                    AccountName = Convert.ToString(r["AccountName"]) ?? "",
                    AccountType = accountType,
                    AccountCatID = r["AccountCatID"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["AccountCatID"]),
                    AccLevel = r["AccLevel"] == DBNull.Value ? 0 : Convert.ToInt32(r["AccLevel"]),
                    IsMainAccount = r["IsMainAccount"] != DBNull.Value && Convert.ToBoolean(r["IsMainAccount"]),
                    Balance = balance
                });
            }

            return rows;
        }

        /// <summary>
        /// Tries the snapshot-specific query first when a snapshot date is given, then the default
        /// query. It returns null only when both give null or DBNull.
        /// </summary>
        private DateTime? GetManualBalancesDate(int fiscalYearId, DateTime? snapshotDate, int costCenterId)
        {
            string costCenterCondition = costCenterId > 0
                ? UiStrings.ConditionPrefix() + CostCenterHierarchyService.Condition(UiStrings.ManualDateCostCenterColumn(), costCenterId, UiStrings.ManualCostCenterParameter()) + UiStrings.FieldSeparator()
                : string.Empty;

            var pars = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.ManualFiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId }
            };

            if (costCenterId > 0)
            {
                pars.Add(new MySqlParameter(UiStrings.ManualCostCenterParameter(), MySqlDbType.Int32) { Value = costCenterId });
            }

            object obj;
            if (snapshotDate.HasValue)
            {
                // Copies the shared parameters, so the default query below does not receive the
                // as-of parameter.
                var snapshotPars = new List<MySqlParameter>(pars)
                {
                    new MySqlParameter(UiStrings.ManualAsOfParameter(), MySqlDbType.Date) { Value = snapshotDate.Value.Date }
                };

                obj = _db.ExecuteScalar(UiStrings.ManualDateAsOfSqlHead() + costCenterCondition + UiStrings.ManualDateSqlTail(), snapshotPars.ToArray());
                if (obj != null && obj != DBNull.Value)
                {
                    return Convert.ToDateTime(obj);
                }
            }

            obj = _db.ExecuteScalar(UiStrings.ManualDateDefaultSqlHead() + costCenterCondition + UiStrings.ManualDateSqlTail(), pars.ToArray());
            if (obj != null && obj != DBNull.Value)
            {
                return Convert.ToDateTime(obj);
            }
            return null;
        }

        /// <summary>
        /// Walks the account tree down from the account whose code equals rootCode, using
        /// ParentAccountID links. Each shown row's amount is the total of its whole subtree.
        /// </summary>
        private List<ReportRow> BuildTreeByPathMaxLevelFromRoot(List<AccountBalance> allRows, string rootCode, int maxLevelFromRoot)
        {
            var result = new List<ReportRow>();
            // If an AccountID repeats, only its first row is used for lookups.
            var byId = allRows.GroupBy(x => x.AccountID).ToDictionary(g => g.Key, g => g.First());
            // Lookup keyed by parent id. An account with no children yields an empty sequence, not
            // an error.
            var children = allRows.ToLookup(x => x.ParentAccountID);
            var root = allRows.FirstOrDefault(x => string.Equals(x.AccountCode, rootCode, StringComparison.OrdinalIgnoreCase));
            if (root == null) return result;

            Dictionary<int, decimal> sumMemo = new Dictionary<int, decimal>();
            // Memoized subtree total. A main account's own balance is ignored and only its
            // descendants are added. Example: main account A (own balance 999) with children B 40
            // and C 60 gives 100.
            decimal ComputeSubtreeBalance(int accId)
            {
                if (sumMemo.ContainsKey(accId)) return sumMemo[accId];
                decimal t = 0m;
                if (byId.ContainsKey(accId) && !byId[accId].IsMainAccount)
                    t += byId[accId].Balance;
                foreach (var ch in children[accId])
                    t += ComputeSubtreeBalance(ch.AccountID);
                sumMemo[accId] = t;
                return t;
            }

            // depth counts from 0 at the root, and path joins the account codes from the root with
            // dots, for example "1.11.111".
            void AppendTreeRows(AccountBalance r, int depth, string parentPath)
            {
                bool hasChildren = children[r.AccountID].Any();
                string path = string.IsNullOrWhiteSpace(parentPath) ? r.AccountCode : parentPath + "." + r.AccountCode;
                // Rows between depth 1 and maxLevelFromRoot are shown, with zero or less meaning
                // no limit. The root itself appears only when it has no children. With a limit of
                // 1, the root's children are shown and carry their grandchildren's balances in
                // their own amounts.
                bool include = (depth >= 1 && (maxLevelFromRoot <= 0 || depth <= maxLevelFromRoot)) || (depth == 0 && !hasChildren);

                if (include)
                {
                    result.Add(new ReportRow
                    {
                        Code = r.AccountCode,
                        Name = r.AccountName,
                        Level = depth == 0 ? 1 : depth,
                        ParentCode = r.ParentAccountID.HasValue && byId.ContainsKey(r.ParentAccountID.Value) ? byId[r.ParentAccountID.Value].AccountCode : "",
                        SortPath = path,
                        Amount = ComputeSubtreeBalance(r.AccountID),
                        HasChildren = hasChildren,
                        IsLeaf = !hasChildren,
                        RowType = hasChildren ? "Summary" : "Detail",
                        AbsAccLevel = r.AccLevel > 0 ? (int?)r.AccLevel : null
                    });
                }

                // Recursion continues past the level limit. Deeper rows are not added, but their
                // balances still reach the shown ancestors through ComputeSubtreeBalance.
                foreach (var ch in children[r.AccountID].OrderBy(x => x.AccountCode))
                    AppendTreeRows(ch, depth + 1, path);
            }

            AppendTreeRows(root, 0, "");
            // Ordinal sort on the dotted path puts each parent before its children.
            return result.OrderBy(x => x.SortPath, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Keeps only accounts whose code starts with the prefix, and lists each as its own row, up
        /// to the level limit. Its amount is the total of its subtree within the prefixed set.
        /// </summary>
        private List<ReportRow> BuildTreeByCodeMaxLevelFromRoot(List<AccountBalance> allRows, string rootPrefix, int maxLevelFromRoot)
        {
            var result = new List<ReportRow>();

            var scoped = allRows
                .Where(x => !string.IsNullOrWhiteSpace(x.AccountCode) && x.AccountCode.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (scoped.Count == 0) return result;

            var byId = scoped.GroupBy(x => x.AccountID).ToDictionary(g => g.Key, g => g.First());
            // Parent links are taken only inside the prefixed set, so a child whose code lacks the
            // prefix is not part of any total.
            var children = scoped.ToLookup(x => x.ParentAccountID);

            // Find real root level locally
            int localRootLevel = scoped.Where(x => x.AccLevel > 0).Select(x => x.AccLevel).DefaultIfEmpty(1).Min();

            Dictionary<int, decimal> sumMemo = new Dictionary<int, decimal>();
            // Same memoized rule as the parent-link builder: a main account adds only its
            // descendants, limited here to the prefixed accounts.
            decimal ComputePrefixBalance(int accId)
            {
                if (sumMemo.ContainsKey(accId)) return sumMemo[accId];
                decimal t = 0m;
                if (byId.ContainsKey(accId) && !byId[accId].IsMainAccount)
                    t += byId[accId].Balance;
                foreach (var ch in children[accId])
                    t += ComputePrefixBalance(ch.AccountID);
                sumMemo[accId] = t;
                return t;
            }

            foreach (var r in scoped.OrderBy(x => x.AccountCode))
            {
                // Converts the absolute level to a level relative to the prefix root, never below
                // 1. Example: localRootLevel 2 and AccLevel 4 give 3. An AccLevel of 0 or less
                // gives 1.
                int level = r.AccLevel > 0 ? Math.Max(r.AccLevel - localRootLevel + 1, 1) : 1;
                // Rows deeper than the limit are left out, but their balances remain in the totals
                // of the rows above them.
                if (maxLevelFromRoot > 0 && level > maxLevelFromRoot) continue;

                bool hasChildren = children[r.AccountID].Any();

                result.Add(new ReportRow
                {
                    Code = r.AccountCode,
                    Name = r.AccountName,
                    Level = level,
                    ParentCode = r.ParentAccountID.HasValue && byId.ContainsKey(r.ParentAccountID.Value) ? byId[r.ParentAccountID.Value].AccountCode : "",
                    SortPath = r.AccountCode,
                    Amount = ComputePrefixBalance(r.AccountID),
                    HasChildren = hasChildren,
                    IsLeaf = !hasChildren,
                    RowType = hasChildren ? "Summary" : "Detail",
                    AbsAccLevel = r.AccLevel > 0 ? (int?)r.AccLevel : null
                });
            }

            return result.OrderBy(x => x.SortPath, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Groups manual balances under categories below the category whose CatCode equals
        /// rootCatCode. Each account's balance is credited to its ancestor category at the
        /// requested depth, and rows are returned only for categories that received amounts.
        /// </summary>
        private List<ReportRow> BuildCategoryTreeMaxLevelFromRoot(List<AccountBalance> allRows, int rootCatCode, int maxLevelFromRoot)
        {
            var disclosure = new List<ReportRow>();

            // A zero or negative code, including a non-numeric root parsed to 0, gives an empty
            // result without querying.
            if (rootCatCode <= 0) return disclosure;

            var catTable = new DataTable();
            // Loads every MYACCATB row with DBSendClose = 0, casting ids and codes to signed
            // integers for the tree lookups below.
            _db.GetData("SELECT CAST(YEARTBA9 AS SIGNED) AS AccountCatID, CAST(Account AS SIGNED) AS ParentCatID, CAST(DCode AS SIGNED) AS CatCode, DName AS AccountCatName FROM MYACCATB WHERE DBSendClose = 0", null, catTable);

            var allCats = catTable.AsEnumerable().Select(r => new CategoryNode
            {
                AccountCatID = Convert.ToInt32(r["AccountCatID"]),
                ParentCatID = r["ParentCatID"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["ParentCatID"]),
                CatCode = r["CatCode"] == DBNull.Value ? 0 : Convert.ToInt32(r["CatCode"]),
                AccountCatName = Convert.ToString(r["AccountCatName"]) ?? ""
            }).ToList();

            var catList = allCats.ToDictionary(x => x.AccountCatID, x => x);
            var children = allCats.ToLookup(x => x.ParentCatID);
            // The first category with a matching CatCode is used as the root.
            var root = allCats.FirstOrDefault(x => x.CatCode == rootCatCode);

            if (root == null) return disclosure;

            var descendants = new List<CategoryNode>();
            // Depth-first collection ordered by CatCode. Here it only decides whether the root has
            // any subcategories.
            void CollectDescendants(CategoryNode parent)
            {
                foreach (var ch in children[parent.AccountCatID].OrderBy(x => x.CatCode))
                {
                    descendants.Add(ch);
                    CollectDescendants(ch);
                }
            }
            CollectDescendants(root);

            // Follows parent ids upward until a category has no parent or its parent was not
            // loaded, then reverses the chain. Example: C under B under A gives [A, B, C].
            List<CategoryNode> BuildCategoryPath(CategoryNode node)
            {
                var chain = new List<CategoryNode>();
                var curr = node;
                while (curr != null)
                {
                    chain.Add(curr);
                    if (!curr.ParentCatID.HasValue) break;
                    if (!catList.ContainsKey(curr.ParentCatID.Value)) break;
                    curr = catList[curr.ParentCatID.Value];
                }
                chain.Reverse(); // Now from Root to Leaf
                return chain;
            }

            // A root with no subcategories becomes a single Detail row holding its direct non-main
            // accounts, and only when their total is non-zero.
            if (descendants.Count == 0)
            {
                decimal directTotal = allRows.Where(r => r.AccountCatID.HasValue && r.AccountCatID.Value == root.AccountCatID && !r.IsMainAccount).Sum(r => r.Balance);
                if (directTotal != 0m)
                {
                    disclosure.Add(new ReportRow
                    {
                        Code = root.CatCode.ToString(),
                        Name = root.AccountCatName,
                        Level = 1,
                        ParentCode = "",
                        SortPath = root.CatCode.ToString(),
                        Amount = directTotal,
                        HasChildren = false,
                        IsLeaf = true,
                        RowType = "Detail",
                        AbsAccLevel = null
                    });
                }
                return disclosure;
            }

            // No limit (zero or less) is represented as depth 999.
            int targetDepth = maxLevelFromRoot > 0 ? maxLevelFromRoot : 999;
            var targetAmounts = new Dictionary<int, decimal>();

            // Only non-main accounts with a category and a non-zero balance are distributed to
            // anchors.
            var matchingAccounts = allRows.Where(r => r.AccountCatID.HasValue && !r.IsMainAccount && r.Balance != 0m);

            foreach (var acc in matchingAccounts)
            {
                if (!catList.ContainsKey(acc.AccountCatID.Value)) continue;

                var owner = catList[acc.AccountCatID.Value];
                var ancestry = BuildCategoryPath(owner);

                // Accounts whose category path does not pass through the root are skipped.
                var rootIdx2 = ancestry.FindIndex(a => a.AccountCatID == root.AccountCatID);
                if (rootIdx2 < 0) continue;

                // Depth is counted below the root. Example: ancestry [X, Root, A, B] gives rootIdx
                // 1 and depth 2, and with a limit of 1 the anchor is A. Accounts sitting directly
                // in the root have depth 0 and are not added in this branch.
                int actualDepth = ancestry.Count - rootIdx2 - 1;
                if (actualDepth > 0)
                {
                    int allowedDepth = Math.Min(actualDepth, targetDepth);
                    var anchorNode = ancestry[rootIdx2 + allowedDepth];

                    if (!targetAmounts.ContainsKey(anchorNode.AccountCatID)) targetAmounts[anchorNode.AccountCatID] = 0m;
                    targetAmounts[anchorNode.AccountCatID] += acc.Balance;
                }
            }

            // No account reached any anchor under the root, so no rows are produced.
            if (targetAmounts.Count == 0)
            {
                return disclosure;
            }

            // The anchor amounts are rolled up. A parent anchor holds the accounts that stopped at
            // it plus those of its child anchors.
            decimal RollUpAnchor(int catId) => targetAmounts[catId] + targetAmounts.Keys.Where(k => catList[k].ParentCatID == catId).Sum(k => RollUpAnchor(k));

            // Each anchor becomes one row, whatever its depth.
            foreach (var kvp in targetAmounts)
            {
                var node = catList[kvp.Key];
                var ancestry = BuildCategoryPath(node);
                int rootIdx = ancestry.FindIndex(a => a.AccountCatID == root.AccountCatID);
                // The level is the anchor's distance below the root, so direct subcategories are
                // level 1.
                int calcLevel = rootIdx >= 0 ? (ancestry.Count - rootIdx - 1) : 1;

                int? parentAnchorId = null;
                // A parent code is set only when the anchor's immediate parent category is itself
                // an anchor. Otherwise the row has no parent, and the grand-total filter treats it
                // as top level.
                if (calcLevel > 1 && ancestry.Count > 1)
                {
                    var parentNode = ancestry[ancestry.Count - 2];
                    if (targetAmounts.ContainsKey(parentNode.AccountCatID))
                        parentAnchorId = parentNode.AccountCatID;
                }

                disclosure.Add(new ReportRow
                {
                    Code = node.CatCode.ToString(),
                    Name = node.AccountCatName,
                    Level = calcLevel <= 0 ? 1 : calcLevel,
                    ParentCode = parentAnchorId.HasValue && catList.ContainsKey(parentAnchorId.Value) ? catList[parentAnchorId.Value].CatCode.ToString() : "",
                    SortPath = string.Join(".", ancestry.Skip(rootIdx + 1).Select(a => a.CatCode.ToString())),
                    Amount = RollUpAnchor(kvp.Key),
                    HasChildren = false,
                    IsLeaf = true,
                    RowType = "Detail",
                    AbsAccLevel = null
                });
            }

            // Each row named as another row's parent is turned into a Summary node.
            var parentCodes = new HashSet<string>(disclosure.Where(x => !string.IsNullOrWhiteSpace(x.ParentCode)).Select(x => x.ParentCode), StringComparer.Ordinal);
            foreach (var d in disclosure)
            {
                if (parentCodes.Contains(d.Code))
                {
                    d.HasChildren = true;
                    d.IsLeaf = false;
                    d.RowType = "Summary";
                }
            }

            return disclosure.OrderBy(x => x.SortPath, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// One Detail row per account returned by the query, with no tree structure: every row is
        /// level 1 with no parent, and the query's own level goes into AbsAccLevel.
        /// </summary>
        private List<ReportRow> GetAccountDisclosureRows(
            int fiscalYearId,
            DateTime asOfDate,
            int rootAccountCode,
            bool isIncomeStatement,
            int maxLevelFromRoot,
            int costCenterId = 0,
            bool balanceSheetCurrentColumn = true)
        {
            var result = new List<ReportRow>();

            // The as-of parameter is the start of the day after asOfDate, so any time of day on
            // asOfDate gives the same value.
            var pars = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.AsOfParameter(), MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter(UiStrings.RootCodeParameter(), MySqlDbType.Int32) { Value = rootAccountCode },
                new MySqlParameter(UiStrings.RegTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType }
            };

            string openingCondition = string.Empty;
            if (isIncomeStatement)
            {
                // A fiscal year starting after the as-of date is replaced by January 1 of the
                // as-of year. The start parameter is added only together with the opening
                // condition that uses it.
                DateTime fiscalYearStart = GetFiscalYearStartDate(fiscalYearId);
                if (fiscalYearStart > asOfDate) fiscalYearStart = new DateTime(asOfDate.Year, 1, 1);
                pars.Add(new MySqlParameter(UiStrings.FiscalYearStartParameter(), MySqlDbType.DateTime) { Value = fiscalYearStart.Date });
                openingCondition = UiStrings.OpeningConditionPrefix() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.LedgerAlias());
            }

            // This call may append the cost-center parameter to pars, so it must run before
            // pars.ToArray() below.
            string costCenterCondition = BuildCostCenterCondition(costCenterId, pars, UiStrings.LedgerAlias());
            // Every caller in this class passes true, which leaves this condition empty.
            string balanceSheetCondition = balanceSheetCurrentColumn ? "" : UiStrings.BalanceSheetColumnCondition();

            // Income statements use the income type filter with OCI prefixes excluded. Balance
            // sheets use their own fixed filter.
            string detailsTypeFilter = isIncomeStatement
                ? UiStrings.IncomeTypeFilterOpen() + BuildOciExclusion(UiStrings.IncomeTypeColumn()) + UiStrings.IncomeTypeFilterClose()
                : UiStrings.BalanceSheetTypeFilter();

            // The query is assembled in a fixed order: head, type filter, middle, opening,
            // balance-sheet, cost-center and posted-entry conditions, then the tail.
            string sql = UiStrings.AccountRowsSqlHead()
                + detailsTypeFilter
                + UiStrings.AccountRowsSqlMiddle()
                + openingCondition
                + UiStrings.SqlLineBreak()
                + balanceSheetCondition
                + UiStrings.SqlLineBreak()
                + costCenterCondition
                + UiStrings.SqlLineBreak()
                + PostedEntriesSqlFilter.Clause(UiStrings.LedgerAlias())
                + UiStrings.AccountRowsSqlTail();

            var data = new DataTable();
            _db.GetData(sql, pars.ToArray(), data);

            foreach (DataRow r in data.Rows)
            {
                string code = Convert.ToString(r[UiStrings.RowCodeColumn()]) ?? "";
                int level = r[UiStrings.RowLevelColumn()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.RowLevelColumn()]);
                decimal balance = r[UiStrings.RowAmountColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.RowAmountColumn()]);

                // A fixed level of 1 makes every row a top-level leaf in the merged table.
                int finalLevel = 1;
                if (maxLevelFromRoot > 0 && finalLevel > maxLevelFromRoot) continue;

                result.Add(new ReportRow
                {
                    Code = code,
                    Name = Convert.ToString(r[UiStrings.RowNameColumn()]) ?? "",
                    Level = finalLevel,
                    ParentCode = "",
                    SortPath = code,
                    Amount = balance,
                    HasChildren = false,
                    IsLeaf = true,
                    RowType = "Detail",
                    AbsAccLevel = level
                });
            }

            return result;
        }

        /// <summary>
        /// Same flow as GetAccountDisclosureRows, but it uses the main-account SQL pieces and binds
        /// the root as a VarChar code.
        /// </summary>
        private List<ReportRow> GetMainAccountDisclosureRows(
            int fiscalYearId,
            DateTime asOfDate,
            string rootCode,
            bool isIncomeStatement,
            int maxLevelFromRoot,
            int costCenterId = 0,
            bool balanceSheetCurrentColumn = true)
        {
            var result = new List<ReportRow>();

            var pars = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.AsOfParameter(), MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter(UiStrings.RootAccountCodeParameter(), MySqlDbType.VarChar) { Value = rootCode },
                new MySqlParameter(UiStrings.RegTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType }
            };

            string openingCondition = string.Empty;
            if (isIncomeStatement)
            {
                // Same fiscal-start fallback as the account loader: January 1 of the as-of year
                // when the stored start falls after the as-of date.
                DateTime fiscalYearStart = GetFiscalYearStartDate(fiscalYearId);
                if (fiscalYearStart > asOfDate) fiscalYearStart = new DateTime(asOfDate.Year, 1, 1);
                pars.Add(new MySqlParameter(UiStrings.FiscalYearStartParameter(), MySqlDbType.DateTime) { Value = fiscalYearStart.Date });
                openingCondition = UiStrings.OpeningConditionPrefix() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.LedgerAlias());
            }

            // Adds the cost-center parameter when needed, before the parameter array is built.
            string costCenterCondition = BuildCostCenterCondition(costCenterId, pars, UiStrings.LedgerAlias());
            string balanceSheetCondition = balanceSheetCurrentColumn ? "" : UiStrings.BalanceSheetColumnCondition();

            string detailsTypeFilter = isIncomeStatement
                ? UiStrings.IncomeTypeFilterOpen() + BuildOciExclusion(UiStrings.IncomeTypeColumn()) + UiStrings.IncomeTypeFilterClose()
                : UiStrings.BalanceSheetTypeFilter();

            string sql = UiStrings.AccountRowsSqlHead()
                + detailsTypeFilter
                + UiStrings.MainAccountRowsSqlMiddle()
                + openingCondition
                + UiStrings.SqlLineBreak()
                + balanceSheetCondition
                + UiStrings.SqlLineBreak()
                + costCenterCondition
                + UiStrings.SqlLineBreak()
                + PostedEntriesSqlFilter.Clause(UiStrings.LedgerAlias())
                + UiStrings.MainAccountRowsSqlTail();

            var data = new DataTable();
            _db.GetData(sql, pars.ToArray(), data);

            foreach (DataRow r in data.Rows)
            {
                string code = Convert.ToString(r[UiStrings.RowCodeColumn()]) ?? "";
                int level = r[UiStrings.RowLevelColumn()] == DBNull.Value ? 0 : Convert.ToInt32(r[UiStrings.RowLevelColumn()]);
                decimal balance = r[UiStrings.RowAmountColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.RowAmountColumn()]);

                // Rows are flat at level 1, and the query's level goes into AbsAccLevel.
                int finalLevel = 1;
                if (maxLevelFromRoot > 0 && finalLevel > maxLevelFromRoot) continue;

                result.Add(new ReportRow
                {
                    Code = code,
                    Name = Convert.ToString(r[UiStrings.RowNameColumn()]) ?? "",
                    Level = finalLevel,
                    ParentCode = "",
                    SortPath = code,
                    Amount = balance,
                    HasChildren = false,
                    IsLeaf = true,
                    RowType = "Detail",
                    AbsAccLevel = level
                });
            }

            return result;
        }

        /// <summary>
        /// Unlike the account loaders, the category query returns the tree fields itself (level,
        /// parent code, sort path, child and leaf flags, row type), and they are copied as given.
        /// </summary>
        private List<ReportRow> GetCategoryDisclosureRows(
            int fiscalYearId,
            DateTime asOfDate,
            string rootCatCode,
            bool isIncomeStatement,
            int maxLevelFromRoot,
            int costCenterId = 0,
            bool balanceSheetCurrentColumn = true)
        {
            var result = new List<ReportRow>();

            // The fiscal start is computed for every call but bound only in the income-statement
            // branch.
            DateTime fiscalYearStart = GetFiscalYearStartDate(fiscalYearId);
            if (fiscalYearStart > asOfDate) fiscalYearStart = new DateTime(asOfDate.Year, 1, 1);

            // No limit (zero or less) is sent to the query as 999 through the max-level parameter.
            int levelLimit = maxLevelFromRoot <= 0 ? 999 : maxLevelFromRoot;

            var pars = new List<MySqlParameter>
            {
                new MySqlParameter(UiStrings.FiscalYearParameter(), MySqlDbType.Int32) { Value = fiscalYearId },
                new MySqlParameter(UiStrings.CategoryAsOfParameter(), MySqlDbType.DateTime) { Value = asOfDate.Date.AddDays(1) },
                new MySqlParameter(UiStrings.RootAccountCodeParameter(), MySqlDbType.VarChar) { Value = rootCatCode },
                new MySqlParameter(UiStrings.RegTypeParameter(), MySqlDbType.Int32) { Value = _closingRegHeadType },
                new MySqlParameter(UiStrings.MaxLevelParameter(), MySqlDbType.Int32) { Value = levelLimit }
            };

            string openingCondition;
            if (isIncomeStatement)
            {
                pars.Add(new MySqlParameter(UiStrings.FiscalYearStartParameter(), MySqlDbType.DateTime) { Value = fiscalYearStart.Date });
                openingCondition = UiStrings.CategoryOpeningConditionPrefix() + AccountBalanceAnchorSql.LedgerOpeningCondition(UiStrings.LedgerAlias());
            }
            else
            {
                // Balance sheets get the default opening condition, which needs no fiscal-start
                // parameter.
                openingCondition = UiStrings.CategoryDefaultOpeningCondition();
            }

            string balanceSheetCondition = balanceSheetCurrentColumn ? "" : UiStrings.CategoryBalanceSheetCondition();
            string costCenterCondition = BuildCostCenterCondition(costCenterId, pars, UiStrings.LedgerAlias());

            string detailsTypeFilter = isIncomeStatement
                ? UiStrings.CategoryIncomeFilterOpen() + BuildOciExclusion(UiStrings.CategoryIncomeTypeColumn()) + UiStrings.CategoryIncomeFilterClose()
                : UiStrings.CategoryBalanceSheetFilter();

            // The fixed order of fragments here differs from the account loaders. The
            // balance-sheet condition comes right after the head, and the type filter comes near
            // the end.
            string sql = UiStrings.CategoryRowsSqlHead()
                + balanceSheetCondition
                + UiStrings.CategoryRowsSqlOpening()
                + openingCondition
                + UiStrings.CategoryRowsSqlJoin()
                + costCenterCondition
                + UiStrings.CategoryRowsSqlJoin()
                + PostedEntriesSqlFilter.Clause(UiStrings.LedgerAlias())
                + UiStrings.CategoryRowsSqlFilter()
                + detailsTypeFilter
                + UiStrings.CategoryRowsSqlTail();

            var data = new DataTable();
            _db.GetData(sql, pars.ToArray(), data);

            foreach (DataRow r in data.Rows)
            {
                result.Add(new ReportRow
                {
                    Code = Convert.ToString(r[UiStrings.CategoryCodeColumn()]) ?? "",
                    Name = Convert.ToString(r[UiStrings.CategoryNameColumn()]) ?? "",
                    Level = r[UiStrings.CategoryLevelColumn()] == DBNull.Value ? 1 : Convert.ToInt32(r[UiStrings.CategoryLevelColumn()]),
                    AbsAccLevel = r[UiStrings.CategoryAccLevelColumn()] == DBNull.Value ? (int?)null : Convert.ToInt32(r[UiStrings.CategoryAccLevelColumn()]),
                    ParentCode = r[UiStrings.CategoryParentCodeColumn()] == DBNull.Value ? "" : (Convert.ToString(r[UiStrings.CategoryParentCodeColumn()]) ?? ""),
                    SortPath = Convert.ToString(r[UiStrings.CategorySortPathColumn()]) ?? "",
                    Amount = r[UiStrings.RowAmountColumn()] == DBNull.Value ? 0m : Convert.ToDecimal(r[UiStrings.RowAmountColumn()]),
                    HasChildren = r["HasChildren"] != DBNull.Value && Convert.ToInt32(r["HasChildren"]) == 1,
                    IsLeaf = r["IsLeaf"] != DBNull.Value && Convert.ToInt32(r["IsLeaf"]) == 1,
                    RowType = Convert.ToString(r["RowType"]) ?? "Detail"
                });
            }

            return result;
        }

        /// <summary>
        /// Reads the stored start date of the fiscal year. When none is found, it returns January 1
        /// of the current calendar year.
        /// </summary>
        private DateTime GetFiscalYearStartDate(int fiscalYearId)
        {
            object obj = _db.ExecuteScalar(
                UiStrings.FiscalYearStartSql(),
                new MySqlParameter(UiStrings.FiscalYearIdParameter(), MySqlDbType.Int32) { Value = fiscalYearId });

            if (obj != null && obj != DBNull.Value)
            {
                return Convert.ToDateTime(obj);
            }
            return new DateTime(DateTime.Now.Year, 1, 1);
        }
    }
}
