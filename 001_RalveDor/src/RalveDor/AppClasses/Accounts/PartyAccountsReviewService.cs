/*
 * Builds a review list of customer, supplier and employee ledger accounts, each with its net
 * balance, installment status and whether it is in use, and writes reminder text for a single row.
 * LoadSnapshot drives the flow. It reads every account into a map and collects party root accounts
 * from the posting profiles. It classifies each leaf account by walking up its ancestors and drops
 * accounts outside the locked cost-center scope. It then fills balances and flags with batched
 * queries. The locked location center is read again inside each batch helper, so the helpers
 * repeat the scope filter on their own. BuildReminderMessage and NormalizeSearch are static and
 * work on finished rows without a database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Sharing;
using MySql.Data.MySqlClient;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Accounts
{
    /// <summary>
    /// One reviewed party account. The balance and installment fields start at zero and are filled
    /// by the batch helpers after the row is created.
    /// </summary>
    public sealed class PartyAccountRow
    {
        public int AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        /// <summary>
        /// Never All on rows produced by LoadSnapshot, because All is its marker for an account
        /// that is not a party.
        /// </summary>
        public PartyAccountKind Kind { get; set; }
        public string KindText { get; set; }
        public int ParentAccountId { get; set; }
        public string ParentCode { get; set; }
        public string ParentName { get; set; }
        public string ParentDisplay { get; set; }
        public int AccountCatId { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsSystem { get; set; }
        /// <summary>
        /// Debits minus credits over the scoped posted entries, so a positive value means the party
        /// owes money. It stays 0 when the account has no matching entry lines.
        /// </summary>
        public decimal NetBalance { get; set; }
        /// <summary>
        /// Uses a 0.0004 tolerance so rounding dust is not treated as a balance. For example,
        /// 0.0003 is neither debtor nor creditor.
        /// </summary>
        public bool IsDebtor { get { return NetBalance > 0.0004m; } }
        public bool IsCreditor { get { return NetBalance < -0.0004m; } }
        /// <summary>
        /// Set by the usage query when the account has entry lines, installment plans or child
        /// accounts, and also by the installment pass.
        /// </summary>
        public bool HasTransactions { get; set; }
        public int UnpaidInstallmentsCount { get; set; }
        public int OverdueInstallmentsCount { get; set; }
        public decimal InstallmentsRemainingAmount { get; set; }
        public DateTime? NextInstallmentDueDate { get; set; }
        /// <summary>
        /// Needs both a positive count and a remaining amount above the tolerance, so plans with
        /// zero or negative remaining do not count.
        /// </summary>
        public bool HasInstallments { get { return UnpaidInstallmentsCount > 0 && InstallmentsRemainingAmount > 0.0004m; } }
        /// <summary>
        /// True only for non-system accounts that have no entries, plans or children.
        /// </summary>
        public bool CanSafeDelete { get { return !IsSystem && !HasTransactions; } }
        /// <summary>
        /// Uses a wider 0.005 cutoff than IsDebtor. A balance of 0.003 is a debtor but still shows
        /// "0.00" here, because N2 would round it away.
        /// </summary>
        public string BalanceAmountText { get { return Math.Abs(NetBalance) < 0.005m ? "0.00" : Math.Abs(NetBalance).ToString("N2", CultureInfo.InvariantCulture); } }
        public string BalanceDirectionText { get { return IsDebtor ? "مدين" : (IsCreditor ? "دائن" : "مصفر"); } }
        /// <summary>
        /// Returns the bare zero text without a direction word whenever the amount rounds to 0.00.
        /// Otherwise it is the absolute amount followed by the debtor or creditor word. For
        /// example, -1234.5 becomes "1,234.50" plus the creditor word.
        /// </summary>
        public string BalanceDisplayText
        {
            get
            {
                if (Math.Abs(NetBalance) < 0.005m)
                    return "0.00";
                return BalanceAmountText + (IsDebtor ? " مدين" : " دائن");
            }
        }
        /// <summary>
        /// Combines the unpaid count and the remaining total, and appends the overdue count only
        /// when it is above zero. For example, 3 plans with 1500 left and 1 overdue gives "3 …
        /// 1,500.00 … 1".
        /// </summary>
        public string InstallmentsDisplayText
        {
            get
            {
                if (!HasInstallments)
                    return "لا يوجد";
                string text = UnpaidInstallmentsCount.ToString("N0", CultureInfo.InvariantCulture) + " قسط / متبقي " + InstallmentsRemainingAmount.ToString("N2", CultureInfo.InvariantCulture);
                if (OverdueInstallmentsCount > 0)
                    text += " / متأخر " + OverdueInstallmentsCount.ToString("N0", CultureInfo.InvariantCulture) + ")";
                return text;
            }
        }
        /// <summary>
        /// Three states in priority order: system accounts first, then accounts in use, then the
        /// rest.
        /// </summary>
        public string SafeStatusText { get { return IsSystem ? "محمي" : (HasTransactions ? "مؤرشف فقط" : "جاهز للحذف الآمن"); } }
        /// <summary>
        /// Holds the folded code, name, phone, address, parent and kind text, built with
        /// NormalizeSearch, so that filters can compare against text normalized the same way.
        /// </summary>
        internal string NormalizedSearchText { get; set; }
    }

    /// <summary>
    /// Rows starts as an empty list, so the early returns in LoadSnapshot still give callers a
    /// usable, empty snapshot.
    /// </summary>
    public sealed class PartyAccountsSnapshot
    {
        public List<PartyAccountRow> Rows { get; set; } = new List<PartyAccountRow>();
        public string CompanyName { get; set; } = string.Empty;
        public string BaseCurrencyCode { get; set; } = string.Empty;
    }

    public sealed class PartyAccountsReviewService
    {
        /// <summary>
        /// Opens one connection for the whole load. Company, currency and the account map are read
        /// first, then rows are filtered and built, then balances and flags are applied in batches,
        /// and finally the rows are sorted.
        /// </summary>
        public PartyAccountsSnapshot LoadSnapshot()
        {
            PartyAccountsSnapshot snapshot = new PartyAccountsSnapshot();
            using (DatabaseAccess db = new DatabaseAccess())
            {
                snapshot.CompanyName = LoadCompanyName(db);
                snapshot.BaseCurrencyCode = LoadBaseCurrencyCode(db);
                Dictionary<int, AccountRecord> all = LoadAccountInfoMap(db);
                // With no accounts the snapshot keeps only the company name and currency.
                if (all.Count == 0)
                    return snapshot;

                // Root account ids from the posting profiles. Any account under one of these roots
                // is classified by that root before the category and code fallbacks are tried.
                HashSet<int> customerRoots = new HashSet<int>();
                HashSet<int> supplierRoots = new HashSet<int>();
                HashSet<int> employeeRoots = new HashSet<int>();
                AddRootFromProfile(QuickAccountContextKeys.Customer, customerRoots);
                AddRootFromProfile(QuickAccountContextKeys.Supplier, supplierRoots);
                AddRootFromProfile(QuickAccountContextKeys.Employee, employeeRoots);
                // Three different contexts feed the same employee set, so accounts under any of
                // their roots are classified as Employee.
                AddRootFromProfile(QuickAccountContextKeys.AccountantEmployee, employeeRoots);
                AddRootFromProfile(QuickAccountContextKeys.DelegateEmployee, employeeRoots);

                // A positive id means the user is locked to one location center. The scope is that
                // center plus its subtree. If the subtree lookup fails, the scope is just the
                // locked center.
                int lockedId = MelroliaCostCenterScope.GetLockedCenterId("Location");
                HashSet<int> scopeIds = null;
                bool officeScopeMode = false;
                if (lockedId > 0)
                {
                    scopeIds = new HashSet<int> { lockedId };
                    try
                    {
                        foreach (int id in CostCenterHierarchyService.SubtreeIds(lockedId))
                        {
                            if (id > 0)
                                scopeIds.Add(id);
                        }
                    }
                    catch
                    {
                        // Non-fatal.
                    }
                    // Office mode is only checked under a lock and adds a stricter rule for
                    // customers below.
                    officeScopeMode = Account.IsAccountingOfficeDatabase(db);
                }

                List<PartyAccountRow> rows = new List<PartyAccountRow>();
                foreach (AccountRecord account in all.Values)
                {
                    // Main (grouping) accounts and non-positive ids are never party rows.
                    if (account.IsMainAccount || account.AccountId <= 0)
                        continue;

                    PartyAccountKind kind = ClassifyKind(account, all, customerRoots, supplierRoots, employeeRoots);
                    if (kind == PartyAccountKind.All)
                        continue;

                    // Accounts with no default center (0) pass this check. Only accounts assigned
                    // to a center outside the scope are dropped.
                    if (scopeIds != null && account.DefaultCostCenterId > 0 && !scopeIds.Contains(account.DefaultCostCenterId))
                        continue;

                    // In office mode, non-system customers must belong to the scope. Scope ids are
                    // all positive, so a customer with center 0 is dropped here even though it
                    // passed the previous check. For example, with a lock on 5 and subtree {5,7},
                    // a customer with center 0 is dropped, while a supplier with center 0 is kept.
                    if (officeScopeMode && kind == PartyAccountKind.Customer && !account.IsSystem && scopeIds != null && !scopeIds.Contains(account.DefaultCostCenterId))
                        continue;

                    AccountRecord parent;
                    // A missing parent leaves parent as null, which gives empty parent code and
                    // name.
                    all.TryGetValue(account.ParentAccountId, out parent);
                    string parentCode = parent != null ? parent.AccountCode : string.Empty;
                    string parentName = parent != null ? parent.AccountName : string.Empty;
                    // For code "21" and name "X" this gives "21 - X". An empty name leaves "21 -
                    // ", and the trim cuts that down to "21".
                    string parentDisplay = string.IsNullOrWhiteSpace(parentCode) ? parentName : (parentCode + " - " + parentName).Trim(new char[] { ' ', '-' });
                    string kindText = kind == PartyAccountKind.Supplier ? "مورد" : (kind == PartyAccountKind.Customer ? "زبون" : "موظف");

                    PartyAccountRow row = new PartyAccountRow();
                    row.AccountId = account.AccountId;
                    row.AccountCode = account.AccountCode;
                    row.AccountName = account.AccountName;
                    row.Kind = kind;
                    row.KindText = kindText;
                    row.ParentAccountId = account.ParentAccountId;
                    row.ParentCode = parentCode;
                    row.ParentName = parentName;
                    row.ParentDisplay = parentDisplay;
                    row.AccountCatId = account.AccountCatId;
                    row.Phone = account.Phone;
                    row.Address = account.Address;
                    row.CreditLimit = account.CreditLimit;
                    row.IsSystem = account.IsSystem;
                    // Includes the kind label, so searching for the kind word matches every row of
                    // that kind.
                    row.NormalizedSearchText = NormalizeSearch(row.AccountCode + " " + row.AccountName + " " + row.Phone + " " + row.Address + " " + row.ParentDisplay + " " + row.KindText);
                    rows.Add(row);
                }

                if (rows.Count == 0)
                    return snapshot;

                // Both batch helpers look rows up by AccountId, so the rows need unique ids. The
                // account map keys guarantee this.
                ApplyNetBalanceBatch(db, rows);
                ApplyPostingFlagsBatch(db, rows);

                // Rows are grouped by the underlying order of the kind enum, then by code,
                // compared ordinally and ignoring case.
                snapshot.Rows = rows
                    .OrderBy(r => r.Kind)
                    .ThenBy(r => r.AccountCode, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            return snapshot;
        }

        /// <summary>
        /// Delegates entirely to the repository. Whether system accounts may be removed is decided
        /// by the flag passed through.
        /// </summary>
        public void SafeDeletePartyAccount(int accountId, bool allowSystemDelete = false)
        {
            ItemEditor.AccountsNativeRepository repository = new ItemEditor.AccountsNativeRepository();
            repository.DeleteAccount(accountId, allowSystemDelete);
        }

        /// <summary>
        /// Picks one of three message shapes. Installments come first even when a balance exists.
        /// Otherwise debtors get the balance template, and the rest get the statement template.
        /// Empty company and currency arguments fall back to default words.
        /// </summary>
        public static string BuildReminderMessage(PartyAccountRow row, string companyName, string currencyLabel)
        {
            if (row == null)
                return string.Empty;

            string company = string.IsNullOrWhiteSpace(companyName) ? "الشركة" : companyName.Trim();
            string currency = string.IsNullOrWhiteSpace(currencyLabel) ? "الدينار" : currencyLabel.Trim();
            // Built by direct concatenation rather than a template. The overdue and due-date parts
            // are added only when they have values.
            if (row.HasInstallments)
            {
                string intro = "عزيزي " + row.AccountName + " نذكّركم بوجود أقساط لدى " + company + "،";
                string duePart = row.NextInstallmentDueDate.HasValue ? " وأقرب استحقاق بتاريخ " + row.NextInstallmentDueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")" : string.Empty;
                string overduePart = row.OverdueInstallmentsCount > 0 ? " وهناك " + row.OverdueInstallmentsCount.ToString("N0", CultureInfo.InvariantCulture) + " أقساط متأخرة." : string.Empty;
                return intro + " بإجمالي " + row.UnpaidInstallmentsCount.ToString("N0", CultureInfo.InvariantCulture) + " قسط / متبقي " + overduePart + duePart + " المبلغ الحالي المستحق: " + row.InstallmentsRemainingAmount.ToString("N2", CultureInfo.InvariantCulture) + " " + currency + ".";
            }
            if (row.IsDebtor)
            {
                Dictionary<string, string> tokensDebtor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["AccountName"] = row.AccountName,
                    ["Amount"] = Math.Abs(row.NetBalance).ToString("N2", CultureInfo.InvariantCulture),
                    ["Currency"] = currency,
                    ["Company"] = company,
                    ["BalanceWord"] = "رصيد مدين",
                    ["BalanceAction"] = "المستحق عليكم"
                };
                return RalveDor.AppClasses.Sharing.MelroliaWhatsAppTemplateService.Render(
                    RalveDor.AppClasses.Sharing.MelroliaWhatsAppTemplateService.BalanceTemplate,
                    tokensDebtor,
                    null);
            }

            // The creditor phrase is used for a negative balance. Rows that are neither debtor nor
            // creditor get the other phrase, with an amount that rounds to zero.
            string creditValue = row.IsCreditor ? "الرصيد الدائن المتبقي لكم" : "المبلغ المستحق لكم";
            Dictionary<string, string> tokensCredit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AccountName"] = row.AccountName,
                ["Amount"] = Math.Abs(row.NetBalance).ToString("N2", CultureInfo.InvariantCulture) + " " + creditValue + ")",
                ["Currency"] = currency,
                ["Company"] = company,
                ["Date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
            return RalveDor.AppClasses.Sharing.MelroliaWhatsAppTemplateService.Render(
                RalveDor.AppClasses.Sharing.MelroliaWhatsAppTemplateService.StatementTemplate,
                tokensCredit,
                null);
        }

        /// <summary>
        /// Raw account fields as read from the accounts table, with nulls already replaced by the
        /// SQL COALESCE defaults.
        /// </summary>
        private sealed class AccountRecord
        {
            public int AccountId;
            public string AccountCode;
            public string AccountName;
            public int ParentAccountId;
            public int AccountCatId;
            public bool IsMainAccount;
            public bool IsSystem;
            public string Phone;
            public string Address;
            public decimal CreditLimit;
            /// <summary>
            /// 0 when the column is absent or the value is null, which the scope filters treat as
            /// "no center".
            /// </summary>
            public int DefaultCostCenterId;
        }

        private static Dictionary<int, AccountRecord> LoadAccountInfoMap(DatabaseAccess db)
        {
            Dictionary<int, AccountRecord> result = new Dictionary<int, AccountRecord>();
            // The column is probed first because older schemas may lack it. The select then uses a
            // constant 0 instead, so the same reader code works on both.
            bool costCenterColExists = MelroliaSchemaProbeCache.ColumnExists(db, "accounts", "default_cost_center_id");
            string sqlSel = "SELECT account_id, COALESCE(account_code,'') AS account_code, COALESCE(account_name,'') AS account_name, COALESCE(parent_account_id,0) AS parent_account_id, COALESCE(account_cat_id,0) AS account_cat_id, COALESCE(is_main_account,0) AS is_main_account, COALESCE(is_system,0) AS is_system, COALESCE(phone,'') AS phone, COALESCE(address,'') AS address, COALESCE(credit_limit,0) AS credit_limit, " + (costCenterColExists ? "COALESCE(default_cost_center_id,0)" : "0") + " AS default_cost_center_id FROM accounts";
            DataTable dt = new DataTable();
            db.GetData(sqlSel, null, dt);
            foreach (DataRow row in dt.Rows)
            {
                int id = Convert.ToInt32(row["account_id"]);
                // Non-positive ids are skipped, which keeps the map and the parent lookups free of
                // placeholder rows.
                if (id <= 0) continue;
                // The indexer assignment means a repeated id keeps the last row read rather than
                // throwing.
                result[id] = new AccountRecord
                {
                    AccountId = id,
                    AccountCode = (Convert.ToString(row["account_code"]) ?? string.Empty).Trim(),
                    AccountName = (Convert.ToString(row["account_name"]) ?? string.Empty).Trim(),
                    ParentAccountId = Convert.ToInt32(row["parent_account_id"]),
                    AccountCatId = Convert.ToInt32(row["account_cat_id"]),
                    IsMainAccount = Convert.ToInt32(row["is_main_account"]) == 1,
                    IsSystem = Convert.ToInt32(row["is_system"]) == 1,
                    Phone = (Convert.ToString(row["phone"]) ?? string.Empty).Trim(),
                    Address = (Convert.ToString(row["address"]) ?? string.Empty).Trim(),
                    CreditLimit = row["credit_limit"] == DBNull.Value ? 0m : Convert.ToDecimal(row["credit_limit"]),
                    DefaultCostCenterId = row["default_cost_center_id"] == DBNull.Value ? 0 : Convert.ToInt32(row["default_cost_center_id"])
                };
            }
            return result;
        }

        /// <summary>
        /// Adds the profile's parent account to the given set when it is positive. A missing
        /// profile or a resolver exception adds nothing, which leaves classification to the
        /// category and code fallbacks.
        /// </summary>
        private static void AddRootFromProfile(string context, HashSet<int> rootIds)
        {
            try
            {
                QuickAccountContextProfile profile = QuickAccountPostingRuleResolver.ResolveProfile(context);
                if (profile == null || !profile.ParentAccountId.HasValue)
                    return;
                int rootId = profile.ParentAccountId.Value;
                if (rootId > 0)
                    rootIds.Add(rootId);
            }
            catch
            {
                // Non-fatal.
            }
        }

        /// <summary>
        /// Returns the first match in three tiers. First, the nearest ancestor found in a root set
        /// wins, and at each level customer is checked before supplier and employee. Next comes the
        /// account's category id, then its code prefix. All means none of the tiers matched.
        /// </summary>
        private static PartyAccountKind ClassifyKind(AccountRecord account, Dictionary<int, AccountRecord> all, HashSet<int> customerRoots, HashSet<int> supplierRoots, HashSet<int> employeeRoots)
        {
            int current = account.ParentAccountId;
            int guard = 0;
            // The climb stops at a parent id of 0, at an id missing from the map, or after 40
            // steps, which ends the loop even if the parent links form a cycle.
            while (current > 0 && guard++ < 40)
            {
                if (customerRoots.Contains(current))
                    return PartyAccountKind.Customer;
                if (supplierRoots.Contains(current))
                    return PartyAccountKind.Supplier;
                if (employeeRoots.Contains(current))
                    return PartyAccountKind.Employee;
                AccountRecord parent;
                if (!all.TryGetValue(current, out parent))
                    break;
                current = parent.ParentAccountId;
            }

            if (account.AccountCatId == 156)
                return PartyAccountKind.Customer;
            if (account.AccountCatId == 172)
                return PartyAccountKind.Supplier;
            if (account.AccountCatId == 19 || account.AccountCatId == 161)
                return PartyAccountKind.Employee;

            // Code prefixes are compared ordinally, so only exact leading characters match.
            string code = account.AccountCode ?? string.Empty;
            if (code.StartsWith(SystemAccountCodes.CustomerParent, StringComparison.Ordinal))
                return PartyAccountKind.Customer;
            if (code.StartsWith(SystemAccountCodes.SupplierParent, StringComparison.Ordinal))
                return PartyAccountKind.Supplier;
            if (code.StartsWith(SystemAccountCodes.EmployeesParent, StringComparison.Ordinal) || code.StartsWith("2103", StringComparison.Ordinal))
                return PartyAccountKind.Employee;

            return PartyAccountKind.All;
        }

        /// <summary>
        /// Fills NetBalance and HasTransactions in chunks of 800 ids. For example, 1700 ids run
        /// three chunks (800, 800 and 100 ids), and each chunk issues one balance query and one
        /// usage query.
        /// </summary>
        private static void ApplyNetBalanceBatch(DatabaseAccess db, List<PartyAccountRow> rows)
        {
            Dictionary<int, PartyAccountRow> map = rows.ToDictionary(r => r.AccountId, r => r);
            List<int> ids = map.Keys.ToList();
            for (int start = 0; start < ids.Count; start += 800)
            {
                List<int> chunk = ids.Skip(start).Take(800).ToList();
                string inList = string.Join(",", chunk);

                // The center list falls back to the locked id alone when the subtree is empty or
                // has no positive ids, so the IN list is never empty.
                int lockedId = MelroliaCostCenterScope.GetLockedCenterId("Location");
                string costCenterSqlFilter = string.Empty;
                if (lockedId > 0)
                {
                    int[] subtreeIds = CostCenterHierarchyService.SubtreeIds(lockedId);
                    string centerList = subtreeIds != null && subtreeIds.Length > 0
                        ? string.Join(",", (subtreeIds.Where(id => id > 0).Distinct().DefaultIfEmpty(lockedId).ToArray()))
                        : lockedId.ToString(CultureInfo.InvariantCulture);
                    costCenterSqlFilter = " AND COALESCE(de.cost_center_id,0) IN (" + centerList + ")";
                }
                // Sums only the entry lines of this chunk's accounts that fall inside the scoped
                // centers, with the anchor and posted-entry clauses appended. Entry lines with a
                // null center count as 0 and are excluded under a lock.
                string sql = "SELECT de.account_id AS account_id, SUM(de.debit) - SUM(de.credit) AS net_balance FROM dailyentriesdetails AS de WHERE de.account_id IN (" + inList + ")" + costCenterSqlFilter + RalveDor.Classes.AccountBalanceAnchorSql.LowerBoundClause("de", "資産") + RalveDor.Classes.PostedEntriesSqlFilter.Clause("de") + " GROUP BY de.account_id";

                DataTable dt = new DataTable();
                db.GetData(sql, null, dt);
                foreach (DataRow row in dt.Rows)
                {
                    int id = Convert.ToInt32(row["account_id"]);
                    PartyAccountRow item;
                    if (map.TryGetValue(id, out item))
                        item.NetBalance = row["net_balance"] == DBNull.Value ? 0m : Convert.ToDecimal(row["net_balance"]);
                }

                // UNION returns each id once. An account counts as used if it has entry lines,
                // installment plans, or other accounts under it. This query has no cost-center
                // filter.
                string sqlUsage = "SELECT account_id FROM dailyentriesdetails WHERE account_id IN (" + inList + ") UNION SELECT account_id FROM installment_plans WHERE account_id IN (" + inList + ") UNION SELECT parent_account_id AS account_id FROM accounts WHERE parent_account_id IN (" + inList + ")";
                DataTable dtUsage = new DataTable();
                db.GetData(sqlUsage, null, dtUsage);
                foreach (DataRow row in dtUsage.Rows)
                {
                    int id = Convert.ToInt32(row["account_id"]);
                    PartyAccountRow item;
                    if (map.TryGetValue(id, out item))
                        item.HasTransactions = true;
                }
            }
        }

        /// <summary>
        /// Adds installment totals for active plans with more than 0.01 left. Any failure is logged
        /// and the rows keep their zero defaults, so the snapshot still loads.
        /// </summary>
        private static void ApplyPostingFlagsBatch(DatabaseAccess db, List<PartyAccountRow> rows)
        {
            try
            {
                int lockedId = MelroliaCostCenterScope.GetLockedCenterId("Location");
                string costCenterDetailFilter = string.Empty;
                if (lockedId > 0)
                {
                    int[] subtreeIds = CostCenterHierarchyService.SubtreeIds(lockedId);
                    string centerList = subtreeIds != null && subtreeIds.Length > 0
                        ? string.Join(",", subtreeIds.Where(id => id > 0).Distinct().DefaultIfEmpty(lockedId))
                        : lockedId.ToString(CultureInfo.InvariantCulture);
                    costCenterDetailFilter = " AND cost_center_id IN (" + centerList + ")";
                }

                // For each account, this counts open plans, counts as overdue those due before the
                // database's current date, sums remaining amounts with each plan floored at zero,
                // and takes the earliest due date.
                string sqlInstallments = "SELECT account_id, COUNT(*) AS unpaid_count, SUM(CASE WHEN due_date < CURDATE() THEN 1 ELSE 0 END) AS overdue_count, SUM(GREATEST(total_amount - paid_amount, 0)) AS remaining_amount, MIN(due_date) AS next_due FROM installment_plans WHERE status = 'Active' AND total_amount - paid_amount > 0.01" + costCenterDetailFilter + " GROUP BY account_id";
                DataTable dtInst = new DataTable();
                db.GetData(sqlInstallments, null, dtInst);
                Dictionary<int, PartyAccountRow> map = rows.ToDictionary(r => r.AccountId, r => r);
                foreach (DataRow row in dtInst.Rows)
                {
                    if (row["account_id"] == DBNull.Value)
                        continue;
                    int id = Convert.ToInt32(row["account_id"]);
                    PartyAccountRow item;
                    if (!map.TryGetValue(id, out item))
                        continue;
                    item.UnpaidInstallmentsCount = Convert.ToInt32(row["unpaid_count"]);
                    item.OverdueInstallmentsCount = row["overdue_count"] == DBNull.Value ? 0 : Convert.ToInt32(row["overdue_count"]);
                    item.InstallmentsRemainingAmount = row["remaining_amount"] == DBNull.Value ? 0m : Convert.ToDecimal(row["remaining_amount"]);
                    if (row["next_due"] != DBNull.Value)
                        item.NextInstallmentDueDate = Convert.ToDateTime(row["next_due"]).Date;
                    // An account with an open plan is marked as in use, even where the usage query
                    // already did so.
                    item.HasTransactions = true;
                }
            }
            catch (Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex,
                    RalveDor.Models.DaqiqErrorCategory.Database,
                    "Party Accounts Review",
                    null,
                    "Calculate posting flags",
                    "Review the active entries for the selected account or time period.",
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Returns an empty string on no row or any error. BuildReminderMessage then substitutes
        /// its default company word.
        /// </summary>
        private static string LoadCompanyName(DatabaseAccess db)
        {
            try
            {
                object value = db.ExecuteScalar("SELECT company_name FROM company_settings LIMIT 1", null);
                return value == null || value == DBNull.Value ? string.Empty : (Convert.ToString(value) ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Falls back to the same default currency word that BuildReminderMessage uses, whether the
        /// base currency is missing or the query fails.
        /// </summary>
        private static string LoadBaseCurrencyCode(DatabaseAccess db)
        {
            try
            {
                object value = db.ExecuteScalar("SELECT currency_code FROM currencies WHERE is_base = 1 LIMIT 1", null);
                return value == null || value == DBNull.Value ? "الدينار" : (Convert.ToString(value) ?? "الدينار").Trim();
            }
            catch
            {
                return "الدينار";
            }
        }

        /// <summary>
        /// Trims and lowercases, then folds the hamza and madda alef forms to plain alef, ta
        /// marbuta to ha, and alef maqsura to ya, so spelling variants match. Blank input gives an
        /// empty string.
        /// </summary>
        public static string NormalizeSearch(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return text.Trim().ToLowerInvariant().Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ة', 'ه').Replace('ى', 'ي');
        }
    }
}
