/*
 * Compares what the fixed-asset register says each general-ledger account should hold with what
 * the posted journal actually holds, and yields one reconciliation line per account. Build runs
 * the register report first, collects every account the assets point to, and then loads three
 * lookups once: closing balances as of the report date, movements over the period, and account
 * code/name pairs. It feeds these lookups to the per-kind line builders in a set order: cost,
 * accumulated, impairment, shared accumulated/provision, expense, then ledger-only accounts. Only
 * after all lines exist does it flag each against the tolerance and add a summary note.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Assets
{
    /// <summary>
    /// Reconciles the fixed-asset sub-ledger against the general ledger.
    /// The register is the primary report; this service only proves — or
    /// disproves — that it agrees with the books.
    ///
    /// Two independent ledger figures per balance-sheet account:
    ///   Ledger = OpeningSnapshot + live posted journal after it
    ///            (the account's real, migration-anchored balance)
    ///   Movements = live posted journal over the period (value flows)
    /// </summary>
    public sealed class AssetLedgerReconciliationService
    {
        private readonly DatabaseAccess _db;

        /// <summary>
        /// A null argument gets a fresh DatabaseAccess, so the parameterless form works without
        /// injection; every query in this class goes through this one instance.
        /// </summary>
        public AssetLedgerReconciliationService(DatabaseAccess db = null)
        {
            _db = db ?? new DatabaseAccess();
        }

        public AssetReconciliationResult Build(AssetRegisterQuery query)
        {
            // A null query falls back to a default AssetRegisterQuery, so the dates below and the
            // register call never see null.
            AssetRegisterQuery safe = query ?? new AssetRegisterQuery();
            AssetReconciliationResult result = new AssetReconciliationResult
            {
                AsOfDate = safe.AsOfDate.Date,
                FromDate = safe.FromDate.Date,
                Tolerance = ResolveTolerance()
            };

            // The register supplies both the expected amounts and the account IDs, so everything
            // below depends on its rows and account columns.
            AssetRegisterResult register = new AssetRegisterReportService(_db).Build(safe);
            // With no assets the result carries only the dates, tolerance and one note; no ledger
            // queries run and Lines stays empty.
            if (register.Rows.Count == 0)
            {
                result.Notes.Add("لا توجد أصول في دفتر الأصول لمطابقتها مع الحسابات.");
                return result;
            }

            // Every account some asset posts to — only these need ledger figures.
            HashSet<int> accountIds = new HashSet<int>();
            // Zero or negative IDs mean "no account configured" and are skipped here and in every
            // builder, so they never reach the SQL IN lists.
            foreach (AssetRegisterRow row in register.Rows)
            {
                if (row.AssetAccountID > 0) accountIds.Add(row.AssetAccountID);
                if (row.AccumDepAccountID > 0) accountIds.Add(row.AccumDepAccountID);
                if (row.DepExpenseAccountID > 0) accountIds.Add(row.DepExpenseAccountID);
                if (row.ProvisionAccountID > 0) accountIds.Add(row.ProvisionAccountID);
            }

            // Balance-sheet kinds use this cumulative figure; the expense kind uses
            // periodMovements instead, because an expense account's reconciled figure is the flow
            // over the period.
            Dictionary<int, decimal> closingBalances = LoadClosingBalances(accountIds, safe.AsOfDate.Date);
            Dictionary<int, decimal> periodMovements = LoadPeriodMovements(accountIds, safe.FromDate.Date, safe.AsOfDate.Date);
            Dictionary<int, string[]> accountInfo = LoadAccountInfo(accountIds);

            // Cost accounts are compared without sign change, so a positive net debit balance
            // matches a positive register cost.
            AddRegisterAccounts(
                result,
                register.Rows,
                AssetReconciliationKind.Cost,
                r => r.AssetAccountID,
                r => r.ClosingCost,
                closingBalances,
                accountInfo,
                invertLedger: false);

            // An account that doubles as another asset's provision contributes
            // to both totals – it is reconciled once, on a single combined line.
            List<AssetRegisterRow> provisionRows = register.Rows
                .Where(r => r.ProvisionAccountID > 0).ToList();
            // An account ID that appears both as some row's accumulated-depreciation account and
            // as some row's provision account lands here, even when two different assets use it in
            // the two roles.
            HashSet<int> sharedAccounts = new HashSet<int>(
                register.Rows.Where(r => r.AccumDepAccountID > 0).Select(r => r.AccumDepAccountID)
                    .Intersect(provisionRows.Select(r => r.ProvisionAccountID)));

            // Shared accounts are filtered out here and in the impairment pass, otherwise the same
            // ledger balance would be compared twice against two partial register totals. The
            // ledger is negated: a net credit of 1,200 gives Debit-Credit = -1,200, which becomes
            // 1,200 against a register accumulated of 1,200.
            AddRegisterAccounts(
                result,
                register.Rows.Where(r => r.AccumDepAccountID > 0 && !sharedAccounts.Contains(r.AccumDepAccountID)).ToList(),
                AssetReconciliationKind.Accumulated,
                r => r.AccumDepAccountID,
                r => r.ClosingAccumulated,
                closingBalances,
                accountInfo,
                invertLedger: true);

            AddRegisterAccounts(
                result,
                provisionRows.Where(r => !sharedAccounts.Contains(r.ProvisionAccountID)).ToList(),
                AssetReconciliationKind.Impairment,
                r => r.ProvisionAccountID,
                r => r.ClosingImpairment,
                closingBalances,
                accountInfo,
                invertLedger: true);

            // This runs after the separate accumulated and impairment passes, so each shared
            // account gets exactly one combined line.
            AddSharedProvisionAccounts(result, register.Rows, sharedAccounts, closingBalances, accountInfo);

            // Expense compares DepreciationOfPeriod with the period's net debit movement, not with
            // a running balance.
            AddRegisterAccounts(
                result,
                register.Rows,
                AssetReconciliationKind.Expense,
                r => r.DepExpenseAccountID,
                r => r.DepreciationOfPeriod,
                periodMovements,
                accountInfo,
                invertLedger: false);

            // This queries only after the register-driven lines are built, and it skips accounts
            // already used as an asset's cost account.
            AddLedgerOnlyAccounts(result, register.Rows, safe.AsOfDate.Date);

            foreach (AssetReconciliationLine line in result.Lines)
            {
                // The flag is set only here, after every builder has added its lines, so each kind
                // and the ledger-only lines use the same tolerance.
                line.IsReconciled = Math.Abs(line.Difference) <= result.Tolerance;
            }

            if (result.IsReconciled)
            {
                result.Notes.Add(
                    "جميع الحسابات متطابقة ضمن الفرق المسموح " + result.Tolerance.ToString("0.###") + ".");
            }
            else
            {
                result.Notes.Add(
                    "يوجد " + result.DifferenceCount.ToString(CultureInfo.InvariantCulture) + " حساب خارج نطاق الفرق المسموح ويحتاج إلى مراجعة.");
            }

            return result;
        }

        /// <summary>
        /// Groups rows by the account chosen by accountOf and builds one line per account. The
        /// register total is the rounded sum of amountOf over the group, and the ledger figure is
        /// taken from ledgerAmounts. A missing ledger entry counts as zero, so an account with
        /// register value but no postings still shows its full difference.
        /// </summary>
        private void AddRegisterAccounts(
            AssetReconciliationResult result,
            IEnumerable<AssetRegisterRow> rows,
            AssetReconciliationKind kind,
            Func<AssetRegisterRow, int> accountOf,
            Func<AssetRegisterRow, decimal> amountOf,
            Dictionary<int, decimal> ledgerAmounts,
            Dictionary<int, string[]> accountInfo,
            bool invertLedger)
        {
            foreach (IGrouping<int, AssetRegisterRow> group in rows.Where(r => accountOf(r) > 0).GroupBy(accountOf))
            {
                // Rounding to 3 places away from zero puts both sides on the same scale before
                // comparison; for example 10.0005 becomes 10.001.
                decimal registerAmount = Math.Round(group.Sum(amountOf), 3, MidpointRounding.AwayFromZero);

                decimal ledgerAmount;
                if (!ledgerAmounts.TryGetValue(group.Key, out ledgerAmount))
                {
                    ledgerAmount = 0m;
                }

                decimal signedLedger = Math.Round(invertLedger ? -ledgerAmount : ledgerAmount, 3, MidpointRounding.AwayFromZero);

                // An account that is zero on both sides adds nothing to check and produces no
                // line.
                if (registerAmount == 0m && signedLedger == 0m)
                {
                    continue;
                }

                // accountInfo holds {code, name}; when the account row is missing, the code falls
                // back to "#" plus the ID and the name stays empty.
                AssetReconciliationLine line = new AssetReconciliationLine
                {
                    AccountID = group.Key,
                    AccountCode = accountInfo.TryGetValue(group.Key, out string[] info) ? info[0] : "#" + group.Key.ToString(CultureInfo.InvariantCulture),
                    AccountName = accountInfo.TryGetValue(group.Key, out string[] infoName) ? infoName[1] : string.Empty,
                    Kind = kind,
                    RegisterAmount = registerAmount,
                    LedgerAmount = signedLedger,
                    AssetCount = group.Count()
                };

                // Only the first 15 assets by ordinal code are listed. With 20 assets the list
                // gets 15 entries plus one line for the remaining 5.
                const int sampleSize = 15;
                line.Assets.AddRange(group.OrderBy(r => r.AssetCode, StringComparer.Ordinal).Take(sampleSize)
                    .Select(r => r.AssetCode + " - " + r.AssetName));
                if (group.Count() > sampleSize)
                {
                    line.Assets.Add("… و" + (group.Count() - sampleSize).ToString(CultureInfo.InvariantCulture) + " أصلاً آخر");
                }

                // Expense lines get an explanatory note, because their ledger figure comes from
                // period movements rather than a balance.
                if (kind == AssetReconciliationKind.Expense)
                {
                    line.Note = "مصروف الفترة: ليس له رصيد افتتاحي، لذلك الحركة هي المعيار.";
                }

                result.Lines.Add(line);
            }
        }

        /// <summary>
        /// Builds one line per shared account. The register side is the impairment of rows
        /// provisioning to it plus the accumulated depreciation of rows depreciating to it. The
        /// ledger side is always negated, as in the accumulated and impairment passes.
        /// </summary>
        private void AddSharedProvisionAccounts(
            AssetReconciliationResult result,
            List<AssetRegisterRow> rows,
            HashSet<int> sharedAccounts,
            Dictionary<int, decimal> ledgerAmounts,
            Dictionary<int, string[]> accountInfo)
        {
            List<AssetRegisterRow> assets = rows.ToList();
            // Ordering by ID gives a stable line order across runs, since HashSet enumeration
            // order is not guaranteed.
            foreach (int accountId in sharedAccounts.OrderBy(a => a))
            {
                int id = accountId;
                List<AssetRegisterRow> impairment = assets.Where(r => r.ProvisionAccountID == id).ToList();
                List<AssetRegisterRow> accumulated = assets.Where(r => r.AccumDepAccountID == id).ToList();

                // An asset whose accumulated and provision accounts are both this ID contributes
                // both its ClosingAccumulated and its ClosingImpairment here.
                decimal registerAmount = Math.Round(
                    impairment.Sum(r => r.ClosingImpairment) + accumulated.Sum(r => r.ClosingAccumulated), 3, MidpointRounding.AwayFromZero);

                decimal ledgerRaw;
                decimal ledgerAmount = Math.Round(-(ledgerAmounts.TryGetValue(id, out ledgerRaw) ? ledgerRaw : 0m), 3, MidpointRounding.AwayFromZero);

                if (registerAmount == 0m && ledgerAmount == 0m)
                {
                    continue;
                }

                // Grouping by AssetID lists an asset that uses the account in both roles only
                // once, so AssetCount counts assets, not roles.
                List<AssetRegisterRow> group = accumulated
                    .Concat(impairment)
                    .GroupBy(r => r.AssetID)
                    .Select(g => g.First())
                    .OrderBy(r => r.AssetCode, StringComparer.Ordinal)
                    .ToList();

                AssetReconciliationLine line = new AssetReconciliationLine
                {
                    AccountID = id,
                    AccountCode = accountInfo.TryGetValue(id, out string[] info) ? info[0] : "#" + id.ToString(CultureInfo.InvariantCulture),
                    AccountName = accountInfo.TryGetValue(id, out string[] infoName) ? infoName[1] : string.Empty,
                    Kind = AssetReconciliationKind.Accumulated,
                    RegisterAmount = registerAmount,
                    LedgerAmount = ledgerAmount,
                    AssetCount = group.Count,
                    Note = "حساب إهلاك وانخفاض مشترك بين أصول مختلفة."
                };

                const int sampleSize = 15;
                line.Assets.AddRange(group.Take(sampleSize).Select(r => r.AssetCode + " - " + r.AssetName));
                if (group.Count > sampleSize)
                {
                    line.Assets.Add("… و" + (group.Count - sampleSize).ToString(CultureInfo.InvariantCulture) + " أصلاً آخر");
                }

                result.Lines.Add(line);
            }
        }

        /// <summary>
        /// Searches for ledger accounts that look like asset accounts, meaning they share a
        /// three-character code prefix with some asset's cost account, but that no asset uses as
        /// its cost account. Any such account with a non-zero balance becomes a LedgerOnly line
        /// with a zero register amount.
        /// </summary>
        private void AddLedgerOnlyAccounts(AssetReconciliationResult result, List<AssetRegisterRow> assetRows, DateTime asOfDate)
        {
            HashSet<int> registerAccounts = new HashSet<int>(assetRows.Select(r => r.AssetAccountID).Where(a => a > 0));
            // For example, a cost account code " 1210 " trims to "1210" and yields prefix "121",
            // matched as "121%". Codes shorter than three characters contribute no prefix.
            HashSet<string> prefixes = new HashSet<string>(
                assetRows.Select(r => (r.AssetAccountCode ?? string.Empty).Trim()).Where(c => c.Length >= 3)
                    .Select(c => c.Substring(0, 3)),
                StringComparer.Ordinal);

            // Without any prefix the OR group would be empty and produce invalid SQL, so the
            // method returns before querying.
            if (prefixes.Count == 0)
            {
                return;
            }

            List<MySqlParameter> parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@ReportDateExclusive", MySqlDbType.DateTime) { Value = asOfDate.AddDays(1) },
                new MySqlParameter("@ReportDate", MySqlDbType.DateTime) { Value = asOfDate }
            };
            List<string> prefixClauses = new List<string>();
            int index = 0;
            // Each prefix gets its own numbered parameter (@Prefix0, @Prefix1, ...), and the
            // clauses are ORed together.
            foreach (string prefix in prefixes)
            {
                string parameterName = "@Prefix" + index.ToString(CultureInfo.InvariantCulture);
                prefixClauses.Add("a.Code LIKE " + parameterName + " ESCAPE '\\\\'");
                parameters.Add(new MySqlParameter(parameterName, MySqlDbType.VarChar) { Value = prefix + "%" });
                index++;
            }

            DataTable table = new DataTable();
            // The date window matches LoadClosingBalances, so a LedgerOnly amount is on the same
            // basis as the balance-sheet lines. The HAVING clause drops accounts that net to zero.
            _db.GetData(
                "SELECT a.AccountID, a.Code, a.NameAr, " +
                "SUM(l.Debit - l.Credit) AS Amount " +
                "FROM acc_accounts a INNER JOIN acc_journal_lines l ON l.AccountID = a.AccountID " +
                "INNER JOIN acc_journal_entries e ON e.EntryID = l.EntryID " +
                "WHERE a.IsActive = 1 AND a.IsGroup = 0 AND (" + string.Join(" OR ", prefixClauses) + ") " +
                "AND e.EntryDate" + AccountBalanceAnchorSql.LowerBoundClause("@Anchor", "@ReportDate") + PostedEntriesSqlFilter.Clause("e.Status") + " " +
                "AND e.EntryDate < @ReportDateExclusive " +
                "GROUP BY a.AccountID, a.Code, a.NameAr HAVING SUM(l.Debit - l.Credit) <> 0 ORDER BY a.Code",
                parameters.ToArray(), table);

            foreach (DataRow row in table.Rows)
            {
                int accountId = Convert.ToInt32(row["AccountID"]);
                // Accounts already reconciled as cost accounts are skipped, so they never appear
                // twice.
                if (registerAccounts.Contains(accountId))
                {
                    continue;
                }

                // The amount keeps its raw Debit-Credit sign, with no inversion.
                decimal ledgerAmount = Math.Round(ReadDecimal(row["Amount"]), 3, MidpointRounding.AwayFromZero);
                result.Lines.Add(new AssetReconciliationLine
                {
                    AccountID = accountId,
                    AccountCode = Convert.ToString(row["Code"]) ?? string.Empty,
                    AccountName = Convert.ToString(row["NameAr"]) ?? string.Empty,
                    Kind = AssetReconciliationKind.LedgerOnly,
                    RegisterAmount = 0m,
                    LedgerAmount = ledgerAmount,
                    Note = "حساب أصول له حركة في الأستاذ لكن لا يخدمه أي أصل في الدفتر."
                });
            }
        }

        /// <summary>
        /// Returns the net Debit-Credit per account through the end of asOfDate. The lower bound
        /// comes from AccountBalanceAnchorSql, and only entries passing PostedEntriesSqlFilter
        /// count. Accounts with no qualifying lines are absent from the dictionary, and callers
        /// read them as zero.
        /// </summary>
        private Dictionary<int, decimal> LoadClosingBalances(IEnumerable<int> accountIds, DateTime asOfDate)
        {
            Dictionary<int, decimal> result = new Dictionary<int, decimal>();
            List<int> ids = (accountIds ?? Enumerable.Empty<int>()).Where(a => a > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return result;
            }

            DataTable table = new DataTable();
            // The IDs are integers formatted with the invariant culture and inlined into the IN
            // list. Using EntryDate < asOfDate + 1 day keeps entries stamped at any time on the
            // report date itself.
            _db.GetData(
                "SELECT l.AccountID, SUM(l.Debit - l.Credit) AS Amount " +
                "FROM acc_journal_lines l INNER JOIN acc_journal_entries e ON e.EntryID = l.EntryID " +
                "WHERE l.AccountID IN (" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ") " +
                "AND e.EntryDate < @ReportDateExclusive AND e.EntryDate" + AccountBalanceAnchorSql.LowerBoundClause("@Anchor", "@ReportDate") + PostedEntriesSqlFilter.Clause("e.Status") + " " +
                "GROUP BY l.AccountID",
                new[]
                {
                    new MySqlParameter("@ReportDateExclusive", MySqlDbType.DateTime) { Value = asOfDate.AddDays(1) },
                    new MySqlParameter("@ReportDate", MySqlDbType.DateTime) { Value = asOfDate }
                },
                table);

            foreach (DataRow row in table.Rows)
            {
                result[Convert.ToInt32(row["AccountID"])] = ReadDecimal(row["Amount"]);
            }

            return result;
        }

        /// <summary>
        /// Live posted journal over (<paramref name="fromDate"/>, <paramref name="toDate"/>]
        /// per account: signed Debit - Credit, with no opening snapshot. This is
        /// the number that can be compared against a period expense.
        /// </summary>
        private Dictionary<int, decimal> LoadPeriodMovements(IEnumerable<int> accountIds, DateTime fromDate, DateTime toDate)
        {
            // An empty or all-non-positive ID list returns an empty map without querying, which
            // also avoids an empty IN list.
            Dictionary<int, decimal> result = new Dictionary<int, decimal>();
            List<int> ids = (accountIds ?? Enumerable.Empty<int>()).Where(a => a > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return result;
            }

            // Entries whose Notes value, read as a number, is one of the opening kinds are
            // excluded, so migrated opening balances do not count as movement in the period.
            string openingKinds = string.Join(",", AccountBalanceAnchorSql.LedgerOpeningKinds.Select(k => k.ToString(CultureInfo.InvariantCulture)));
            DataTable table = new DataTable();
            // The lower bound is strict and compares against midnight of fromDate, while the upper
            // bound includes the whole of toDate.
            _db.GetData(
                "SELECT l.AccountID, SUM(l.Debit - l.Credit) AS Amount " +
                "FROM acc_journal_lines l INNER JOIN acc_journal_entries e ON e.EntryID = l.EntryID " +
                "WHERE l.AccountID IN (" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ") " +
                "AND e.EntryDate > @FromExclusive AND e.EntryDate < @ReportDateExclusive " +
                "AND CAST(COALESCE(NULLIF(e.Notes, 0), 0) AS UNSIGNED) NOT IN (" + openingKinds + ")" + PostedEntriesSqlFilter.Clause("e.Status") + " " +
                "GROUP BY l.AccountID",
                new[]
                {
                    new MySqlParameter("@FromExclusive", MySqlDbType.DateTime) { Value = fromDate.Date },
                    new MySqlParameter("@ReportDateExclusive", MySqlDbType.DateTime) { Value = toDate.Date.AddDays(1) }
                },
                table);

            foreach (DataRow row in table.Rows)
            {
                result[Convert.ToInt32(row["AccountID"])] = ReadDecimal(row["Amount"]);
            }

            return result;
        }

        /// <summary>
        /// Maps each account ID to a two-element array: index 0 is the code and index 1 is the
        /// Arabic name, which the builders read by position.
        /// </summary>
        private Dictionary<int, string[]> LoadAccountInfo(IEnumerable<int> accountIds)
        {
            Dictionary<int, string[]> result = new Dictionary<int, string[]>();
            List<int> ids = (accountIds ?? Enumerable.Empty<int>()).Where(a => a > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return result;
            }

            DataTable table = new DataTable();
            _db.GetData(
                "SELECT AccountID, Code, NameAr FROM acc_accounts WHERE AccountID IN (" +
                string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ")",
                null,
                table);

            foreach (DataRow row in table.Rows)
            {
                result[Convert.ToInt32(row["AccountID"])] = new[]
                {
                    Convert.ToString(row["Code"]) ?? string.Empty,
                    Convert.ToString(row["NameAr"]) ?? string.Empty
                };
            }

            return result;
        }

        /// <summary>
        /// If reading the configured tolerance throws anything, the comparison falls back to 0.01.
        /// </summary>
        private static decimal ResolveTolerance()
        {
            try
            {
                return ChartComplianceValidator.ReadMemoTolerance();
            }
            catch (Exception)
            {
                return 0.01m;
            }
        }

        /// <summary>
        /// SUM can yield DBNull, and this returns zero for DBNull and for null instead of letting
        /// Convert throw.
        /// </summary>
        private static decimal ReadDecimal(object value)
        {
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
        }
    }
}
