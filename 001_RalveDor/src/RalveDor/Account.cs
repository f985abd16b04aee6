/*
 * Loads, creates, updates and soft-deletes rows of tblaccounts and builds the lookup tables that
 * callers bind to. Lookups pass through BuildLookupSql, which stacks chart-prefix, chart-family
 * and cost-center isolation filters and can add a posted-balance column; most then fill the public
 * DataTable fields. Saves run ApplyPreserveOrRegenerateCodePolicy first, which keeps or generates
 * the code and derives AccLevel, then insert or update inside a transaction that prepares the
 * parent. The cash-box table and the accounting-office flag are static caches shared by all
 * instances, guarded by locks and cleared by invalidators registered in the static constructor.
 */
using ItemEditor;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.FiscalPeriods;

namespace RalveDor
{
    public partial class Account : ClsStatic
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string ModuleCode = nameof(ModuleCode);

        // CashBox lookup shared across form opens; cleared by the invalidators registered below.
        private static readonly object CashBoxLookupCacheLock = new object();
        /// <summary>
        /// The cache holds only the family-filtered cash-box table and is valid for
        /// CashBoxLookupCacheDuration after CashBoxLookupCacheUtc. DateTime.MinValue makes the age
        /// huge, so an invalidated cache always misses.
        /// </summary>
        private static System.Data.DataTable CashBoxLookupCache;
        private static DateTime CashBoxLookupCacheUtc = DateTime.MinValue;
        private static readonly TimeSpan CashBoxLookupCacheDuration = TimeSpan.FromMinutes(2);
        private static readonly object AccountingOfficeModeLock = new object();
        /// <summary>
        /// The mode flag is cached together with the database context key it was computed for, so
        /// switching databases misses the cache even if no invalidator fired.
        /// </summary>
        private static string AccountingOfficeModeKey;
        private static bool? AccountingOfficeModeCached;

        static Account()
        {
            // A database-context switch or a business-type change clears both caches; a
            // chart-family change, registered below, clears only the cash-box table.
            DaqiqDatabaseContext.Register(nameof(Account), () =>
            {
                InvalidateCashBoxLookupCache();
                InvalidateAccountingOfficeModeCache();
            });
            DaqiqBusinessTypeService.RegisterTypeInvalidator(nameof(Account), () =>
            {
                InvalidateCashBoxLookupCache();
                InvalidateAccountingOfficeModeCache();
            });
            // Drop our own denormalized DataTables so the next
            // Data_Get_LkpAcc_CashBox() reads the freshly-filtered set.
            ChartFamilyService.RegisterInvalidator(nameof(Account), InvalidateCashBoxLookupCache);
        }

        /// <summary>Call after accounting-office activation changes the database mode.</summary>
        public static void InvalidateAccountingOfficeModeCache()
        {
            // Clearing the key as well as the flag makes the next IsAccountingOfficeDatabase call
            // query again, whatever the current context.
            lock (AccountingOfficeModeLock)
            {
                AccountingOfficeModeKey = null;
                AccountingOfficeModeCached = null;
            }
        }

        /// <summary>
        /// UAS accounting offices apply a second related-party-phone guard on partner lookups.
        /// Personal/no-role offices keep using only the shared primary-party guard.
        /// </summary>
        public static bool IsAccountingOfficeDatabase(DatabaseAccess db = null)
        {
            // A null context key is normalized to empty so it still compares equal on the next
            // call. The cached value is returned only when it was computed for this same key.
            var key = DaqiqDatabaseContext.CurrentKey ?? string.Empty;
            lock (AccountingOfficeModeLock)
            {
                if (AccountingOfficeModeCached.HasValue &&
                    string.Equals(AccountingOfficeModeKey, key, StringComparison.Ordinal))
                    return AccountingOfficeModeCached.Value;
            }

            bool isAccountingOffice = false;
            // The count runs outside the lock, so two threads that miss together may both query,
            // and the last one to finish writes the cache. The db argument is used only on a miss;
            // without one a fresh DatabaseAccess is created.
            try
            {
                var target = db ?? new DatabaseAccess();
                var result = target.ExecuteScalar(
                    "SELECT COUNT(DISTINCT AccountID) FROM tblcategories_related_parties_flags " +
                    "WHERE IsActive=1 AND RelatedPartyType='UASAccountingOffice'");
                isAccountingOffice = result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
            }
            catch
            {
                // Any exception while counting is treated as not an accounting office, and that
                // false is cached for the key like a real answer.
                isAccountingOffice = false;
            }

            lock (AccountingOfficeModeLock)
            {
                AccountingOfficeModeKey = key;
                AccountingOfficeModeCached = isAccountingOffice;
            }
            return isAccountingOffice;
        }

        /// <summary>
        /// Partner-account lookups must enforce the same cost-center barrier as documents and CoA.
        /// Shared/global accounts remain visible, except that on an accounting-office database the
        /// phone guard below hides some of them.
        /// </summary>
        public static string BuildPartnerPartyIsolationClause(DatabaseAccess db, string alias)
        {
            // No locked cost center means no isolation at all: the caller gets an empty string and
            // must skip the AND. The same happens when the accounts table has no
            // DefaultCostCenterID column.
            var lockedCenter = DaqiqCostCenterScope.LockedCenterId;
            if (lockedCenter <= 0) return string.Empty;

            db = db ?? new DatabaseAccess();
            if (!DaqiqSchemaProbeCache.ColumnExists(db, "tblaccounts", "DefaultCostCenterID"))
                return string.Empty;

            // Alias "Acc" yields references such as Acc.DefaultCostCenterID; a blank alias leaves
            // the columns unqualified.
            var prefix = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim() + ".";
            int[] visibleCenters;
            try { visibleCenters = CostCenterHierarchyService.SubtreeIds(lockedCenter); }
            catch { visibleCenters = null; }
            // The visible set is the locked center plus its subtree. Example: locked 5 with
            // subtree {5, 7, 7, 0} gives "5,7"; if every id is non-positive, DefaultIfEmpty falls
            // back to "5"; if SubtreeIds throws or returns nothing the list is just "5". Ids are
            // formatted with the invariant culture because they are pasted straight into the SQL
            // text.
            var centerList = visibleCenters != null && visibleCenters.Length > 0
                ? string.Join(",", visibleCenters
                    .Where(id => id > 0)
                    .Distinct()
                    .DefaultIfEmpty(lockedCenter)
                    .Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                : lockedCenter.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // An account passes when it is shared (null or non-positive center) or belongs to one
            // of the visible centers.
            var primaryBarrier = "(" + prefix + "DefaultCostCenterID IS NULL " +
                                 "OR " + prefix + "DefaultCostCenterID <= 0 " +
                                 "OR " + prefix + "DefaultCostCenterID IN (" + centerList + "))";
            // Non-office databases stop here; IsAccountingOfficeDatabase is cached per context, so
            // this check usually costs no query.
            if (!IsAccountingOfficeDatabase(db)) return primaryBarrier;

            // On an accounting-office database a second condition is AND-ed onto the primary
            // barrier: the account is not shared (center NULL or <= 0) OR it has no active
            // UASAccountingOffice flag whose related account carries an
            // active UASPhone flag. The exception is when this account also has an active UASPhone
            // flag pointing at a phone account whose own active UASPhone flag center is shared or
            // inside centerList. The same centerList drives both arms.
            return "(" + primaryBarrier +
                   " AND (NOT (" + prefix + "DefaultCostCenterID IS NULL OR " + prefix + "DefaultCostCenterID <= 0) " +
                   "OR NOT EXISTS ( " +
                   "     SELECT 1 FROM tblcategories_related_parties_flags rpf_iso " +
                   "     WHERE rpf_iso.AccountID = " + prefix + "AccountID " +
                   "       AND rpf_iso.IsActive = 1 " +
                   "       AND rpf_iso.RelatedPartyType = 'UASAccountingOffice' " +
                   "       AND EXISTS ( " +
                   "           SELECT 1 FROM tblcategories_related_parties_flags rpf_own_phone " +
                   "           WHERE rpf_own_phone.AccountID = rpf_iso.RelatedAccountID " +
                   "             AND rpf_own_phone.IsActive = 1 " +
                   "             AND rpf_own_phone.RelatedPartyType = 'UASPhone' " +
                   "       ) " +
                   "       AND NOT EXISTS ( " +
                   "           SELECT 1 FROM tblcategories_related_parties_flags rpf_iso_phone " +
                   "           JOIN tblcategories_related_parties_flags rpf_visible_phone " +
                   "             ON rpf_visible_phone.AccountID = rpf_iso_phone.RelatedAccountID " +
                   "            AND rpf_visible_phone.IsActive = 1 " +
                   "            AND rpf_visible_phone.RelatedPartyType = 'UASPhone' " +
                   "           WHERE rpf_iso_phone.AccountID = " + prefix + "AccountID " +
                   "             AND rpf_iso_phone.IsActive = 1 " +
                   "             AND rpf_iso_phone.RelatedPartyType = 'UASPhone' " +
                   "             AND (rpf_visible_phone.CostCenterID IS NULL " +
                   "                  OR rpf_visible_phone.CostCenterID <= 0 " +
                   "                  OR rpf_visible_phone.CostCenterID IN (" + centerList + ")) " +
                   "       ) " +
                   ")))";
        }

        /// <summary>
        /// Resolves posting centers in one catalog probe. Direct account center first, then the
        /// active employee profile center. Items with no valid center stay absent for fail-closed.
        /// </summary>
        public static Dictionary<int, int> ResolveDefaultCostCentersForAccounts(
            DatabaseAccess db,
            IEnumerable<int> accountIds,
            MySqlTransaction tx = null)
        {
            // Only accounts with a positive resolved center appear in the dictionary, so callers
            // must treat a missing key as having no center rather than expect a zero.
            var result = new Dictionary<int, int>();
            if (accountIds == null) return result;
            // Non-positive and repeated ids are dropped first: {3, 3, 0, -1} queries only account
            // 3, and an empty remainder returns without touching the database.
            var ids = accountIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return result;
            db = db ?? new DatabaseAccess();
            if (!DaqiqSchemaProbeCache.ColumnExists(db, "tblaccounts", "DefaultCostCenterID"))
                return result;

            // NULLIF turns a stored 0 into null so COALESCE falls through to the employee's
            // center. Example: account center 0 with an active employee linked to it on center 4
            // gives 4; account center 2 gives 2 whatever the employee has. The id list holds only
            // ints, so it is pasted into the IN clause directly.
            var sql =
                "SELECT a.AccountID, COALESCE(NULLIF(a.DefaultCostCenterID, 0), e.DefaultCostCenterID) AS DefaultCostCenterID " +
                "FROM tblaccounts a " +
                "LEFT JOIN tblemployees e ON e.AccountRelationID = a.AccountID AND e.IsActive = 1 " +
                "WHERE a.AccountID IN (" + string.Join(",", ids) + ")";

            try
            {
                // With a transaction the query runs on its connection, so rows written earlier in
                // that transaction are visible; otherwise it goes through db.GetData.
                if (tx != null && tx.Connection != null)
                {
                    using (var command = new MySqlCommand(sql, tx.Connection, tx))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var accountId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                            var costCenterId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                            // If more than one active employee links to the same account, each row
                            // overwrites the previous one and the last row read wins.
                            if (accountId > 0 && costCenterId > 0) result[accountId] = costCenterId;
                        }
                    }
                    return result;
                }

                var rows = new DataTable();
                db.GetData(sql, null, rows);
                foreach (DataRow row in rows.Rows)
                {
                    var accountId = row["AccountID"] == DBNull.Value ? 0 : Convert.ToInt32(row["AccountID"]);
                    var costCenterId = row["DefaultCostCenterID"] == DBNull.Value ? 0 : Convert.ToInt32(row["DefaultCostCenterID"]);
                    if (accountId > 0 && costCenterId > 0) result[accountId] = costCenterId;
                }
            }
            catch
            {
                // Legacy databases are handled by the schema probe before entering this path.
            }
            // Any exception is swallowed, and the caller gets whatever was collected before the
            // failure, possibly nothing.
            return result;
        }

        /// <summary>
        /// Wraps the batch resolver for one id; an id of 0 or less, or an account with no resolved
        /// center, yields null.
        /// </summary>
        public static int? ResolveSingleAccountDefaultCostCenter(DatabaseAccess db, int accountId, MySqlTransaction tx = null)
        {
            if (accountId <= 0) return null;
            return ResolveDefaultCostCentersForAccounts(db, new[] { accountId }, tx)
                .TryGetValue(accountId, out var costCenterId) && costCenterId > 0
                    ? costCenterId
                    : (int?)null;
        }

        private bool HasAccountCostCenterColumn()
        {
            return DaqiqSchemaProbeCache.ColumnExists(xClsDb, "tblaccounts", "DefaultCostCenterID");
        }

        private bool HasAccountFamilyColumn()
        {
            return DaqiqSchemaProbeCache.ColumnExists(xClsDb, "tblaccounts", "ChartFamily");
        }

        private string ResolveParentFamily(int? parentAccountId)
        {
            // Returns null when there is no positive parent, the ChartFamily column is absent, or
            // the parent's stored family is blank after trimming; Insert and UpdateInternal write
            // that null as DBNull.
            if (!parentAccountId.HasValue || parentAccountId.Value <= 0 || !HasAccountFamilyColumn()) return null;
            var result = xClsDb.ExecuteScalar("SELECT ChartFamily FROM tblaccounts WHERE AccountID=@Id",
                new MySqlParameter("@Id", MySqlDbType.Int32) { Value = parentAccountId.Value });
            var value = result == null || result == DBNull.Value ? null : Convert.ToString(result).Trim();
            if (!string.IsNullOrEmpty(value)) return value;
            return null;
        }

        /// <summary>
        /// ChartFamilyService returns "1=1" when nothing needs hiding; that is dropped, and any
        /// other clause is wrapped as " AND ... " ready to append after WHERE 1=1.
        /// </summary>
        private static string BuildVisibilityClause(string alias, bool applyFamilyFilter)
        {
            if (!applyFamilyFilter) return string.Empty;
            var clause = ChartFamilyService.SqlVisibilityClause(alias);
            return clause == "1=1" ? string.Empty : " AND " + clause + " ";
        }

        /// <summary>Clear the denormalized CashBox lookup table. Useful after bulk changes.</summary>
        public static void InvalidateCashBoxLookupCache()
        {
            lock (CashBoxLookupCacheLock) { CashBoxLookupCache = null; CashBoxLookupCacheUtc = DateTime.MinValue; }
        }

        [Key]
        public int AccountID { get; set; }

        [Required, MaxLength(50)]
        public string AccountCode { get; set; }

        public int AccLevel { get; set; }

        [Required, MaxLength(200)]
        public string AccountName { get; set; }

        public int? ParentAccountID { get; set; }

        [Required]
        public int AccountCatID { get; set; }

        public bool IsMainAccount { get; set; }

        public string Notes { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string Address { get; set; }

        public decimal? CreditLimit { get; set; }

        public string ContactPerson { get; set; }

        public bool IsDefault { get; set; }

        public int? DefaultCurrencyID { get; set; }
        public int? DefaultCostCenterID { get; set; }

        /// <summary>تحديد تلقائي — حسابات البنوك/الصندوق والذمم</summary>
        public bool IsMonetary { get; set; }

        /// <summary>إعادة تقييم — يُفعَّل لحسابات العملات الأجنبية</summary>
        public bool AllowRevaluation { get; set; }

        /// <summary>
        /// Defaults to Enum_People.Status.None so a new account always carries a type for the
        /// [Required] rule and the AccountType column.
        /// </summary>
        [Required]
        public string AccountType { get; set; } = Enum_People.Status.None;

        /// <summary>
        /// 1 is also the tier NormalizeModel and the quick-account writers fall back to when a
        /// value outside 1..4 arrives.
        /// </summary>
        public byte DefaultPriceTier { get; set; } = 1;

        public string CurrencyPolicy { get; set; } = "المحاسبية";

        /// <summary>
        /// Saved through a (byte) cast in BuildAccountInsertUpdateParameters, so only the enum's
        /// numeric value reaches the DMType column.
        /// </summary>
        public AccountDirection DMType { get; set; }

        private readonly ClsMain xClsMain = ClsMain.Instance;

        /// <summary>
        /// Each Data_Get* method replaces its field with a new table rather than clearing it, so a
        /// table a caller already holds is left as it was. Dt_Get_LkpAcc is shared by the
        /// sub-account, all-accounts and inventory lookups, so whichever ran last defines its
        /// content.
        /// </summary>
        public DataTable Dt_Get = new DataTable();
        public DataTable Dt_Get_WithID = new DataTable();
        public DataTable Dt_Get_LkpAcc = new DataTable();
        public DataTable Dt_Get_LkpAcc_Supplier = new DataTable();
        public DataTable Dt_Get_LkpAcc_Costemr = new DataTable();
        public DataTable Dt_Get_LkpCashBox = new DataTable();

        // Cash-flow account prefixes come from the data-driven cash-flow rule mapping
        // (CashFlowRuleRepository) — NOT hardcoded — so a custom chart's cash/bank codes are recognized.
        private static string[] CASH_PREFIX
        {
            // Fetched on every access; a null or empty array makes BuildLookupByPrefixSql emit no
            // prefix filter, so the cash-box lookup then covers every account the family filter
            // lets through.
            get { return CashFlowRuleRepository.GetCashAccountPrefixesForSql(); }
        }
        /// <summary>
        /// Only the first inventory prefix of the active chart is used, so the inventory lookup
        /// filters by a single code family.
        /// </summary>
        private static string INV_PREFIX { get { return UasChartMap.Position.Inventory.First; } }

        /// <summary>
        /// Builds one LIKE per prefix, OR-ed together. Example: alias "Acc" with {"12", "13"} gives
        /// " AND ((Acc.AccountCode LIKE '12%') OR (Acc.AccountCode LIKE '13%'))". Prefixes are
        /// escaped with MySqlHelper.EscapeString because they are inlined; a null prefix becomes
        /// LIKE '%', which matches every code, and a null or empty array returns an empty string.
        /// </summary>
        private string BuildLookupByPrefixSql(string alias, params string[] prefixes)
        {
            if (prefixes == null || prefixes.Length == 0)
                return string.Empty;

            var clauses = prefixes
                .Select(p => "(" + alias + ".AccountCode LIKE '" + MySqlHelper.EscapeString(p ?? string.Empty) + "%')");

            return " AND (" + string.Join(" OR ", clauses) + ")";
        }

        private string BuildLookupSql(string[] prefixes, out List<MySqlParameter> parameters, DateTime? asOf,
            bool includeBalance = false, bool applyFamilyFilter = true, string extraWhere = null)
        {
            parameters = new List<MySqlParameter>();
            var whereClause = string.Empty;
            if (prefixes != null && prefixes.Length > 0)
                whereClause = BuildLookupByPrefixSql("Acc", prefixes);

            whereClause += BuildVisibilityClause("Acc", applyFamilyFilter);
            // When extraWhere mentions RelatedAccountID the partner isolation clause is left out,
            // so a caller filtering by related party decides visibility itself.
            if (string.IsNullOrWhiteSpace(extraWhere) || !extraWhere.Contains("RelatedAccountID"))
            {
                var partnerIsolation = Account.BuildPartnerPartyIsolationClause(xClsDb, "Acc");
                if (!string.IsNullOrWhiteSpace(partnerIsolation))
                    whereClause += " AND " + partnerIsolation + " ";
            }
            if (!string.IsNullOrWhiteSpace(extraWhere))
                whereClause += " " + extraWhere + " ";

            // Without the DefaultCostCenterID column a NULL placeholder keeps the column in the
            // result, so the table has the same shape on either schema.
            var hasCostCenter = HasAccountCostCenterColumn();
            var costCenterSelect = hasCostCenter ? "Acc.DefaultCostCenterID," : "NULL AS DefaultCostCenterID,";
            var costCenterGroup = hasCostCenter ? ",Acc.DefaultCostCenterID" : string.Empty;
            var balanceSelect = "NULL AS CurBalance ";
            var balanceJoin = string.Empty;
            var groupBy = string.Empty;

            if (includeBalance)
            {
                // AsOf is moved to midnight at the start of the following day, so entries timed
                // anywhere on the chosen day are counted. With no asOf the parameter is DBNull and
                // the anchor clause receives NULL.
                parameters.Add(new MySqlParameter("@AsOf", MySqlDbType.DateTime)
                {
                    Value = asOf.HasValue ? (object)asOf.Value.Date.AddDays(1) : DBNull.Value
                });
                // Sign rule: a line with DM 0 adds its residual amount and any other DM subtracts
                // it. Example: residuals of 100 with DM 0 and 30 with DM 1 give 70; an account
                // with no posted lines gets 0 through COALESCE.
                balanceSelect = "COALESCE(SUM(agg.BalanceTC), 0) AS CurBalance ";
                balanceJoin =
                    @"LEFT JOIN (
                          SELECT le.AccountID,
                                 SUM(CASE WHEN le.DM = 0 THEN le.ResidualAmountTC ELSE -le.ResidualAmountTC END) AS BalanceTC
                          FROM (" + RalveDor.Classes.PostedEntriesSqlFilter.Clause(null) +
                        RalveDor.Classes.AccountBalanceAnchorSql.LowerBoundClause("le", "@AsOf") + @") le
                          GROUP BY le.AccountID
                      ) agg ON agg.AccountID = Acc.AccountID ";
                // The GROUP BY is needed only because of the SUM; it groups on the account id plus
                // the cost-center column when that column is selected.
                groupBy = " GROUP BY Acc.AccountID" + costCenterGroup;
            }

            return
                "SELECT Acc.AccountID,Acc.AccountCode,CONCAT(Acc.AccountCode,' - ',Acc.AccountName) AS Account," +
                "       Acc.AccountName,Acc.AccountCatID,Acc.AccountType,Acc.AccLevel,Acc.XOrder,Acc.IsMainAccount AS Sys,Acc.IsDefault," +
                costCenterSelect + " " +
                balanceSelect +
                "FROM tblaccounts Acc " +
                "LEFT JOIN tblaccounts Lv3 ON Acc.LEVEL3 = Lv3.AccountID " +
                "LEFT JOIN tblaccounts Lv2 ON Acc.LEVEL2 = Lv2.AccountID " +
                "LEFT JOIN tblaccounts Master ON Acc.MasterID = Master.AccountID " +
                balanceJoin +
                "WHERE 1=1" +
                whereClause +
                groupBy +
                " ORDER BY Acc.AccountCode";
        }

        /// <summary>
        /// Customer-prefixed accounts; the result replaces Dt_Get_LkpAcc_Costemr. Balances are
        /// computed only when includeBalance is true, otherwise CurBalance is NULL.
        /// </summary>
        public void Data_Get_LkpAcc_Costemr(DateTime? asOf = null, bool includeBalance = false, bool applyFamilyFilter = true)
        {
            var sql = BuildLookupSql(CustomerAccountPrefixes, out var parameters, asOf, includeBalance, applyFamilyFilter);
            Dt_Get_LkpAcc_Costemr = new DataTable();
            xClsDb.GetData(sql, parameters.ToArray(), Dt_Get_LkpAcc_Costemr);
        }

        public void Data_Get_LkpAcc_Supplier(DateTime? asOf = null, bool includeBalance = false, bool applyFamilyFilter = true)
        {
            var sql = BuildLookupSql(SupplierAccountPrefixes, out var parameters, asOf, includeBalance, applyFamilyFilter);
            Dt_Get_LkpAcc_Supplier = new DataTable();
            xClsDb.GetData(sql, parameters.ToArray(), Dt_Get_LkpAcc_Supplier);
        }

        // Sub-account lookup spans all three party families, so the prefix list has to
        // cover whatever chart is active.
        public void Data_Get_LkpAcc_SubAccounts(DateTime? asOf = null, bool includeBalance = false, bool applyFamilyFilter = true)
        {
            // The three families are concatenated in order; overlapping prefixes only repeat a
            // LIKE term inside the OR and do not duplicate rows.
            var familyPrefixes = CustomerAccountPrefixes.Concat(SupplierAccountPrefixes)
                                                         .Concat(EmployeeAdvanceAccountPrefixes)
                                                         .ToArray();
            var sql = BuildLookupSql(familyPrefixes, out var parameters, asOf, includeBalance, applyFamilyFilter);
            Dt_Get_LkpAcc = new DataTable();
            xClsDb.GetData(sql, parameters.ToArray(), Dt_Get_LkpAcc);
        }

        // All accounts with no prefix filter — for "all others" lookups.
        public void Data_Get_LkpAcc_All_Sub(DateTime? asOf = null, bool includeBalance = false, bool applyFamilyFilter = true)
        {
            // A null prefix list skips the code filter, but chart-family visibility and partner
            // isolation still apply unless applyFamilyFilter is false.
            var sql = BuildLookupSql(null, out var parameters, asOf, includeBalance, applyFamilyFilter);
            Dt_Get_LkpAcc = new DataTable();
            xClsDb.GetData(sql, parameters.ToArray(), Dt_Get_LkpAcc);
        }

        /// <summary>
        /// Returns the same projected columns as the normal sub-account lookup, but only
        /// for the given ids, without the chart-family filter.
        /// </summary>
        public DataTable Data_Get_LkpAcc_ByIds(IEnumerable<int> accountIds)
        {
            // Null input is treated as empty; non-positive and repeated ids are dropped, and with
            // nothing left an empty table without columns is returned and no query runs.
            var ids = (accountIds ?? Enumerable.Empty<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToArray();
            var result = new DataTable();
            if (ids.Length == 0) return result;

            var idList = string.Join(",", ids.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The family filter is off so the given ids are found even when the active chart would
            // hide them; partner isolation still applies because the extra clause does not mention
            // RelatedAccountID. Unlike the other lookups the table is returned and no field is
            // touched.
            var sql = BuildLookupSql(
                null,
                out var parameters,
                null,
                applyFamilyFilter: false,
                extraWhere: " AND Acc.AccountID IN (" + idList + ")");
            xClsDb.GetData(sql, parameters.ToArray(), result);
            return result;
        }

        /// <summary>
        /// Applies only the inventory prefix and optional family visibility: no partner isolation
        /// and no balance column.
        /// </summary>
        public void Data_Get_LkpAcc_Inventory(bool applyFamilyFilter = true)
        {
            var whereClause = BuildLookupByPrefixSql("Acc", new[] { INV_PREFIX });
            whereClause += BuildVisibilityClause("Acc", applyFamilyFilter);
            var sql = "" +
                "SELECT Acc.AccountID,Acc.AccountCode," +
                "CONCAT(Acc.AccountCode,' - ',Acc.AccountName) AS Account," +
                "Acc.AccountName " +
                "FROM tblaccounts Acc WHERE 1=1" +
                whereClause +
                " ORDER BY Acc.AccountCode";

            Dt_Get_LkpAcc = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get_LkpAcc);
        }

        /// <summary>
        /// Only family-filtered reads use the cache; an unfiltered call always queries and never
        /// stores its result.
        /// </summary>
        public void Data_Get_LkpAcc_CashBox(bool applyFamilyFilter = true)
        {
            // The cached DataTable is copied so each caller gets its own independent
            // instance and is free to mutate it.
            if (applyFamilyFilter)
            {
                lock (CashBoxLookupCacheLock)
                {
                    // A hit needs a cached table younger than CashBoxLookupCacheDuration, two
                    // minutes.
                    if (CashBoxLookupCache != null &&
                        (DateTime.UtcNow - CashBoxLookupCacheUtc) < CashBoxLookupCacheDuration)
                    {
                        Dt_Get_LkpCashBox = CashBoxLookupCache.Copy();
                        return;
                    }
                }
            }

            // Cash-box rows get no partner isolation clause, unlike the party lookups built by
            // BuildLookupSql.
            var whereClause = BuildLookupByPrefixSql("Acc", CASH_PREFIX);
            whereClause += BuildVisibilityClause("Acc", applyFamilyFilter);

            var sql = "" +
                "SELECT Acc.AccountID," +
                "CONCAT(Acc.AccountCode,' - ',Acc.AccountName) AS Account, Acc.IsMainAccount " +
                "FROM tblaccounts Acc WHERE 1=1" +
                whereClause +
                " ORDER BY Acc.AccountCode";

            var dt = new DataTable();
            xClsDb.GetData(sql, null, dt);
            Dt_Get_LkpCashBox = dt;

            // The stored copy is separate from the table handed to this caller, so later edits to
            // Dt_Get_LkpCashBox do not reach the cache.
            if (applyFamilyFilter)
            {
                lock (CashBoxLookupCacheLock)
                {
                    CashBoxLookupCache = dt.Copy();
                    CashBoxLookupCacheUtc = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Force a re-query on next call. Use when a cashbox-class account is inserted/updated from
        /// outside this class so the cache doesn't serve stale names.
        /// </summary>
        public static void ClearCashBoxLookupCache() => InvalidateCashBoxLookupCache();

        /// <summary>
        /// Uses the same posted-entries source and DM sign rule as the lookup balance column, for
        /// one account. Ids of 0 or less return 0 without a query, and an account with no lines
        /// yields 0 through COALESCE.
        /// </summary>
        public decimal GetAccountBalanceOnDemand(int accountId, DateTime? asOf = null)
        {
            if (accountId <= 0)
                return 0m;

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = accountId }
            };

            if (asOf.HasValue)
            {
                // Next-day midnight makes the bound exclusive while including every entry on the
                // chosen day.
                var exclusiveNext = asOf.Value.Date.AddDays(1);
                parameters.Add(new MySqlParameter("@AsOf", MySqlDbType.DateTime) { Value = exclusiveNext });
            }
            else
            {
                parameters.Add(new MySqlParameter("@AsOf", MySqlDbType.DateTime) { Value = DBNull.Value });
            }

            var obj = xClsDb.ExecuteScalar(
                "SELECT COALESCE((SELECT SUM(CASE WHEN le.DM = 0 THEN le.ResidualAmountTC ELSE -le.ResidualAmountTC END) " +
                "FROM (" + RalveDor.Classes.PostedEntriesSqlFilter.Clause(null) +
                RalveDor.Classes.AccountBalanceAnchorSql.LowerBoundClause("le", "@AsOf") + ") le " +
                "WHERE le.AccountID = @AccountID), 0)",
                parameters.ToArray());

            return obj != null && obj != DBNull.Value ? Convert.ToDecimal(obj) : 0m;
        }

        /// <summary>
        /// Null for a non-positive id or when the row or its DMType is missing; otherwise the
        /// stored byte is cast, so 0 maps to the debit member and 1 to the credit member.
        /// </summary>
        public AccountDirection? GetDMTypeById(int accId)
        {
            if (accId <= 0)
                return null;

            var sql = "Select DMType From tblaccounts Where AccountID = @AccountID";
            var result = xClsDb.ExecuteScalar(sql, new MySqlParameter("@AccountID", accId));

            if (result == null || result == DBNull.Value)
                return null;

            return (AccountDirection)Convert.ToByte(result);
        }

        /// <summary>
        /// Returns the single value xClsDb.ExecuteScalar yields for the category; Convert.ToInt32
        /// maps a null result to 0.
        /// </summary>
        public int GetAccountIdByCat(int accountCatId)
        {
            var sql = "Select AccountID from tblaccounts Where AccountCatID = @AccountCatID";
            var parameters = new MySqlParameter("@AccountCatID", MySqlDbType.Int32) { Value = accountCatId };

            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, parameters));
        }

        /// <summary>
        /// Parent candidates are active main accounts only. Passing the edited account's id removes
        /// it from the list so it is not offered as its own parent; ids of 0 or less add no filter.
        /// </summary>
        public DataTable GetParentAccounts(int? excludeAccountId = null)
        {
            var sql =
                "SELECT AccountID, AccountCode, CONCAT(AccountCode, ' - ', AccountName) AS Acc, " +
                "AccountName, AccLevel, AccountCatID, AccountType, IsMainAccount " +
                "FROM tblaccounts " +
                "WHERE IsMainAccount = 1 AND IsInActive = 0 ";

            // The condition and its parameter are added under the same test, so @AccountID is
            // bound only when the placeholder exists.
            if (excludeAccountId.HasValue && excludeAccountId.Value > 0)
                sql += "AND AccountID <> @AccountID ";

            sql += "ORDER BY AccountCode";

            var dt = new DataTable();
            var parameters = new List<MySqlParameter>();

            if (excludeAccountId.HasValue && excludeAccountId.Value > 0)
                parameters.Add(new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = excludeAccountId.Value });

            xClsDb.GetData(sql, parameters.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// Same candidate set as GetParentAccounts, without the exclusion or the combined display
        /// column.
        /// </summary>
        public DataTable GetMainAccountsForSubAccounts()
        {
            var sql =
                "SELECT AccountID, AccountCode, AccountName, AccountCatID, AccountType, AccLevel, IsMainAccount " +
                "FROM tblaccounts " +
                "WHERE IsMainAccount = 1 AND IsInActive = 0 " +
                "ORDER BY AccountCode";

            var dt = new DataTable();
            xClsDb.GetData(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// Rows come ordered by AccLevel first, so every parent row precedes its children when a
        /// tree is built from them.
        /// </summary>
        public DataTable GetTreeData(bool includeBalances = false)
        {
            // With balances each row runs a correlated SUM over posted entries with a NULL anchor,
            // one subquery per account; without them CurBalance is a NULL placeholder so both
            // variants return the same columns.
            var sql = includeBalances
                ? $@"SELECT A.AccountID,
                       A.ParentAccountID AS parentAccountID,
                       CONCAT(A.AccountCode, ' - ', A.AccountName) AS `for`,
                       A.AccountCode,
                       A.AccountName,
                       COALESCE((SELECT SUM(CASE WHEN le.DM = 0 THEN le.ResidualAmountTC ELSE -le.ResidualAmountTC END)
                         FROM ({RalveDor.Classes.PostedEntriesSqlFilter.Clause(null)}{RalveDor.Classes.AccountBalanceAnchorSql.LowerBoundClause("le", "NULL")}) le
                         WHERE le.AccountID = A.AccountID), 0) AS CurBalance
                    FROM tblaccounts A
                    ORDER BY A.AccLevel, A.IsMainAccount DESC, A.AccountCode, A.AccountName"
                : @"SELECT A.AccountID,
                       A.ParentAccountID AS parentAccountID,
                       CONCAT(A.AccountCode, ' - ', A.AccountName) AS `for`,
                       A.AccountCode,
                       A.AccountName,
                       NULL AS CurBalance
                    FROM tblaccounts A
                    ORDER BY A.AccLevel, A.IsMainAccount DESC, A.AccountCode, A.AccountName";

            var dt = new DataTable();
            xClsDb.GetData(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// The level counts the accounts on the path from the root down to the new one. Example: no
        /// parent gives 1; a root parent gives 2; a parent whose own parent is a root gives 3. The
        /// loop adds one per ancestor read, including the last one whose ParentAccountID is null.
        /// </summary>
        public int GetAccLevelFromHierarchy(int? parentAccountId)
        {
            if (!parentAccountId.HasValue || parentAccountId.Value <= 0)
                return 1;

            int level = 1;
            int? cursor = parentAccountId;

            var visited = new HashSet<int>();

            while (cursor.HasValue && cursor.Value > 0)
            {
                // Unlike WouldCreateCircularReference, a loop here is thrown as an error, because
                // no level can be assigned.
                if (!visited.Add(cursor.Value))
                    throw new Exception("تم اكتشاف علاقة دائرية أثناء حساب مستوى الحساب.");

                var parentValue = xClsDb.ExecuteScalar(
                    @"SELECT ParentAccountID
              FROM tblaccounts
              WHERE AccountID = @Id",
                    new MySqlParameter("@Id", MySqlDbType.Int32) { Value = cursor.Value });

                level++;

                if (parentValue == null || parentValue == DBNull.Value)
                    break;

                cursor = Convert.ToInt32(parentValue);
            }

            return level;
        }

        /// <summary>
        /// Sets AccountCode from ParentAccountID. Without a positive parent a new root number is
        /// taken and made unique; if the parent's code cannot be read the code becomes empty;
        /// otherwise AccountTreeMoveService generates the next child code under the parent inside a
        /// transaction.
        /// </summary>
        public void Get_AccCode()
        {
            if (!ParentAccountID.HasValue || ParentAccountID.Value <= 0)
            {
                // The root number is the largest numeric root code plus one, so roots 1..5 give 6;
                // EnsureUniqueAccountCode then steps past any code already taken or restricted by
                // the chart.
                var nextNumber = GetNextRootNumber();
                AccountCode = nextNumber.ToString();
                AccountCode = EnsureUniqueAccountCode(AccountCode, nextNumber);
                return;
            }

            var parentCode = GetAccountCodeById(ParentAccountID.Value);
            if (string.IsNullOrWhiteSpace(parentCode))
            {
                AccountCode = string.Empty;
            }
            else
            {
                // Next child code under the parent, generated inside a transaction.
                var parentId = ParentAccountID.Value;
                // IsMainAccount picks the segment width and is also passed to the generator, so it
                // must be set before this method is called.
                var digits = ResolveActiveChildCodeWidth();
                string generated = null;
                xClsDb.InTransaction((conn, tx) =>
                {
                    var parent = RalveDor.AppClasses.Accounts.AccountTreeMoveService.ReadAccount(conn, tx, parentId);
                    if (parent == null) throw new InvalidOperationException("الحساب الأب غير موجود.");
                    generated = RalveDor.AppClasses.Accounts.AccountTreeMoveService.GenerateChildCode(conn, tx, parent, digits, null, IsMainAccount);
                });
                AccountCode = generated;
            }
        }

        /// <summary>Digit width of a new account code segment from the saved chart settings, clamped to 1..8.</summary>
        private int ResolveActiveChildCodeWidth()
        {
            // Preferences are reloaded on each call, so a newly saved width applies to the next
            // generated code. Example: a configured width of 0 becomes 1, and 12 becomes 8.
            AccountSettings.LoadPreferences();
            int chartCodeDigits = IsMainAccount ? AccountSettings.MainCodeDigits : AccountSettings.ChildCodeDigits;

            if (chartCodeDigits < 1) chartCodeDigits = 1;
            if (chartCodeDigits > 8) chartCodeDigits = 8;

            return chartCodeDigits;
        }

        private string GetAccountCodeById(int accountId)
        {
            if (accountId <= 0)
                return string.Empty;

            var result = xClsDb.ExecuteScalar(
                "SELECT AccountCode FROM tblaccounts WHERE AccountID = @ParentAccountID",
                new MySqlParameter("@ParentAccountID", MySqlDbType.Int32) { Value = accountId });

            return result != null && result != DBNull.Value ? result.ToString().Trim() : string.Empty;
        }

        /// <summary>
        /// CAST to UNSIGNED reads each root code as a number; with no roots MAX is null and
        /// ToPositiveLong returns 1, so the first root gets code "1".
        /// </summary>
        private long GetNextRootNumber()
        {
            return ToPositiveLong(xClsDb.ExecuteScalar(
                "SELECT MAX(CAST(AccountCode AS UNSIGNED)) + 1 FROM tblaccounts WHERE ParentAccountID IS NULL"), 1L);
        }

        /// <summary>
        /// Counts upward from seed until the code is neither in use nor restricted by the chart.
        /// Example: seed 6 with codes 6 and 7 taken yields "8". After 10000 steps the search stops
        /// and a user-facing error is thrown; a blank code is returned unchanged.
        /// </summary>
        private string EnsureUniqueAccountCode(string code, long seed)
        {
            var candidate = (code ?? string.Empty).Trim();
            var sequence = seed <= 0 ? 1L : seed;
            var attempts = 0;

            // The root path passes an empty parent code, so every restriction in
            // IsChartRestrictedAccountCode is judged against the whole code.
            while (!string.IsNullOrWhiteSpace(candidate) &&
                   (AccountCodeExists(candidate) || IsChartRestrictedAccountCode(candidate, string.Empty)) &&
                   attempts < 10000)
            {
                sequence++;
                candidate = sequence.ToString();
                attempts++;
            }

            if (!string.IsNullOrWhiteSpace(candidate) &&
                (AccountCodeExists(candidate) || IsChartRestrictedAccountCode(candidate, string.Empty)))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "تعذر توليد رمز حساب غير مكرر، راجع ترقيم شجرة الحسابات."));
            }

            return candidate;
        }

        /// <summary>
        /// True only when the Uas2026 chart standard is active and the code is a header entry of
        /// its catalog; blank codes are not headers.
        /// </summary>
        private static bool IsChartHeaderCode(string code)
        {
            var candidate = (code ?? string.Empty).Trim();
            return candidate.Length > 0 &&
                   ChartStandardResolver.Current == ChartStandard.Uas2026 &&
                   UasChart2026Catalog.TryGet(candidate, out UasChart2026Entry entry) &&
                   entry.IsHeader;
        }

        /// <summary>
        /// Reports a code that would collide with the fixed chart. Under a catalog header parent, a
        /// code that is neither an analytic suffix nor a catalog entry is rejected if it does not
        /// start with the parent or falls under a catalog prefix. With Uas2026 active, any prefix
        /// longer than the parent that is itself a catalog entry also rejects it. Last, a
        /// system-locked account whose code lies strictly between the parent and the candidate
        /// rejects it.
        /// </summary>
        private bool IsChartRestrictedAccountCode(string code, string parentCode)
        {
            var candidate = (code ?? string.Empty).Trim();
            var parent = (parentCode ?? string.Empty).Trim();
            if (candidate.Length == 0)
                return false;

            if (IsChartHeaderCode(parent) &&
                !UasChart2026Catalog.IsAnalyticSuffix(candidate, parent) &&
                !UasChart2026Catalog.Contains(candidate))
            {
                if (!candidate.StartsWith(parent, StringComparison.Ordinal) || UasChart2026Catalog.HasPrefix(candidate))
                    return true;
            }

            if (ChartStandardResolver.Current == ChartStandard.Uas2026)
            {
                // Example: parent "4", candidate "4105": prefixes "41" and "410" are tested
                // against the catalog, but neither "4" nor the full code itself.
                for (int length = parent.Length + 1; length < candidate.Length; length++)
                {
                    if (UasChart2026Catalog.Contains(candidate.Substring(0, length)))
                        return true;
                }

                if (UasChart2026Catalog.HasPrefix(candidate))
                    return true;
            }

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@Code", MySqlDbType.VarChar) { Value = candidate },
                new MySqlParameter("@ParentCodeLength", MySqlDbType.Int32) { Value = parent.Length }
            };
            // Example: parent "41", candidate "4105" and a system-locked account "410": its length
            // 3 is above 2 and below 4, and "4105" LIKE "410%" holds, so the code is restricted.
            // The account being edited is excluded so it cannot block itself.
            var sql =
                "SELECT COUNT(1) FROM tblaccounts " +
                "WHERE IFNULL(SystemLocked,0) = 1 " +
                "AND CHAR_LENGTH(AccountCode) > @ParentCodeLength " +
                "AND CHAR_LENGTH(AccountCode) < CHAR_LENGTH(@Code) " +
                "AND @Code LIKE CONCAT(AccountCode, '%')";
            if (AccountID > 0)
            {
                sql += " AND AccountID <> @AccountID";
                parameters.Add(new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = AccountID });
            }

            var result = xClsDb.ExecuteScalar(sql, parameters.ToArray());
            return result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
        }

        /// <summary>
        /// Exact match on the trimmed code. When editing, the current row is excluded so keeping
        /// one's own code is not a conflict; blank codes report false.
        /// </summary>
        private bool AccountCodeExists(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;

            var sql = AccountID > 0
                ? "SELECT COUNT(AccountID) FROM tblaccounts WHERE AccountCode=@AccountCode AND AccountID<>@AccountID"
                : "SELECT COUNT(AccountID) FROM tblaccounts WHERE AccountCode=@AccountCode";
            var parameters = AccountID > 0
                ? new[]
                {
                    new MySqlParameter("@AccountCode", MySqlDbType.VarChar) { Value = code.Trim() },
                    new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = AccountID }
                }
                : new[]
                {
                    new MySqlParameter("@AccountCode", MySqlDbType.VarChar) { Value = code.Trim() }
                };

            var result = xClsDb.ExecuteScalar(sql, parameters);
            return result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
        }

        /// <summary>
        /// Null, DBNull, zero, negative or unconvertible values all give the fallback.
        /// </summary>
        private static long ToPositiveLong(object value, long fallback)
        {
            if (value == null || value == DBNull.Value)
                return fallback;

            try
            {
                var number = Convert.ToInt64(value);
                return number > 0 ? number : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns (null, null) for a non-positive id or a missing row, which is what a new account
        /// receives in ApplyPreserveOrRegenerateCodePolicy.
        /// </summary>
        public (int? ParentAccountId, string AccountCode) GetOriginalParentAndCode(int accountId)
        {
            if (accountId <= 0)
                return (null, null);

            var dt = new DataTable();
            xClsDb.GetData(
                "SELECT ParentAccountID, AccountCode FROM tblaccounts WHERE AccountID=@Id",
                new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = accountId } },
                dt);

            if (dt.Rows.Count == 0)
                return (null, null);

            var row = dt.Rows[0];
            int? parentId = row["ParentAccountID"] != DBNull.Value
                ? Convert.ToInt32(row["ParentAccountID"])
                : (int?)null;

            return (parentId, row["AccountCode"]?.ToString());
        }

        /// <summary>
        /// The order is fixed: normalize, validate the parent, then read the stored row. An
        /// existing account keeps its stored code and may not change parent here; a new one gets a
        /// generated code. AccLevel is recalculated either way from the parent chain.
        /// </summary>
        public void ApplyPreserveOrRegenerateCodePolicy()
        {
            NormalizeModel();

            if (!ValidateParentRules(out var message))
                throw new Exception(message);

            var original = GetOriginalParentAndCode(AccountID);
            // A missing parent compares as 0, so null and 0 both count as no parent and switching
            // between them is not a change.
            bool parentChanged = original.ParentAccountId.GetValueOrDefault() != ParentAccountID.GetValueOrDefault();

            if (AccountID > 0)
            {
                if (parentChanged)
                    throw new InvalidOperationException(
                        "لا يمكن تغيير الحساب الأب للحساب " + (original.AccountCode ?? string.Empty) +
                        " - " + (AccountName ?? string.Empty) + " من هذه الشاشة.");

                // Any code typed into the form for an existing account is discarded in favour of
                // the stored one.
                AccountCode = original.AccountCode;
            }
            else
            {
                Get_AccCode();
            }

            AccLevel = GetAccLevelFromHierarchy(ParentAccountID);
        }

        public string GetSuggestedShortcutLegend()
        {
            return "اختصارات مقترحة لإدخال الحسابات";
        }

        /// <summary>
        /// Merges a QuickAcc with its posting-rule profile. Category comes from the profile's
        /// AccountCategoryId, then its CategoryId, then acc; parent from parentOverride, then acc,
        /// then the profile; type and direction from acc's overrides, then the profile, then None
        /// and 0. IsMonetary and AllowRevaluation are true if either side sets them.
        /// </summary>
        private (int CategoryId, int? ParentAccountId, string AccountType, byte DmType, bool IsMonetary, bool AllowRevaluation) ResolveQuickAccountProfile(QuickAcc acc, int? parentOverride = null)
        {
            if (acc == null) throw new ArgumentNullException(nameof(acc));
            QuickAccountContextProfile profile = null;
            // The rule key is the explicit QuickRuleKey, else the default rule of acc's category.
            var explicitRuleKey = !string.IsNullOrWhiteSpace(acc.QuickRuleKey) ? acc.QuickRuleKey.Trim() : null;
            var ruleKey = explicitRuleKey;
            if (string.IsNullOrWhiteSpace(ruleKey))
            {
                var categoryProfile = QuickAccountPostingRuleResolver.GetDefaultProfileByCategoryId(acc.CategoryId);
                ruleKey = categoryProfile == null ? null : categoryProfile.RuleKey;
            }
            // For a rule with a currency variant and a positive currency id, the key is rewritten
            // using the account's currency and the base currency read from the database before the
            // profile lookup.
            if (QuickAccountPostingRuleResolver.HasCurrencyVariant(ruleKey) &&
                acc.DefaultCurrencyID.GetValueOrDefault() > 0)
            {
                var compat = new RalveDor.Classes.MultiCurrencyDbCompat(this.xClsDb);
                ruleKey = QuickAccountPostingRuleResolver.ApplyCurrencyVariant(
                    ruleKey,
                    acc.DefaultCurrencyID,
                    compat.ResolveBaseCurrencyId());
            }

            // Without any key the profile is looked up by category id alone.
            if (!string.IsNullOrWhiteSpace(ruleKey))
                profile = QuickAccountPostingRuleResolver.ResolveProfile(ruleKey);
            else
                profile = QuickAccountPostingRuleResolver.ResolveForCategoryId(acc.CategoryId);

            var realCatId = profile != null && profile.AccountCategoryId > 0 ? profile.AccountCategoryId : (profile != null && profile.CategoryId > 0 ? profile.CategoryId : acc.CategoryId);
            var finalParentId = parentOverride ?? (acc.ParentAccountID ?? (profile == null ? null : profile.ParentAccountId));

            var accountType = !string.IsNullOrWhiteSpace(acc.AccountTypeOverride)
                ? acc.AccountTypeOverride.Trim()
                : (!string.IsNullOrWhiteSpace(profile?.AccountType) ? profile.AccountType : Enum_People.Status.None);

            var dmType = acc.DMTypeOverride.HasValue
                ? (byte)acc.DMTypeOverride.Value
                : (profile != null ? profile.DMTypeByte : (byte)0);

            var isMonetary = acc.IsMonetary || (profile != null && profile.IsMonetary);
            var allowRevaluation = acc.AllowRevaluation || (profile != null && profile.AllowRevaluation);

            return (realCatId, finalParentId, accountType, dmType, isMonetary, allowRevaluation);
        }

        /// <summary>
        /// Creates a sub-account from a QuickAcc and returns its new id. The duplicate guard and
        /// connection check run first; the profile must resolve to an existing parent; a given free
        /// code is kept, otherwise one is generated; the insert and any related-party flag are
        /// written in one transaction, then the accounts cache is marked dirty.
        /// </summary>
        public int AddQuickAccountToDb(QuickAcc acc, int? parentAccountId = null)
        {
            if (acc == null)
                throw new ArgumentNullException(nameof(acc));

            if (string.IsNullOrWhiteSpace(acc.AccountName))
                throw new Exception("اسم الحساب مطلوب");

            // Runs before any write; the new account has no id yet, so 0 is passed where the quick
            // update passes the account's own id.
            AccountDuplicateGuard.EnsureNotDuplicate(xClsDb, acc.AccountName, acc.Phone, 0);

            try
            {
                if (!xClsDb.CheckConn())
                    throw new Exception("اتصال قاعدة البيانات غير متاح حالياً، حاول لاحقاً.");

                // Resolve chart shortcut and parent
                var profileResolution = ResolveQuickAccountProfile(acc, parentAccountId);
                var realCatId = profileResolution.CategoryId;
                var finalParentId = profileResolution.ParentAccountId;
                var accountType = profileResolution.AccountType;
                var dmType = profileResolution.DmType;
                var isMonetary = profileResolution.IsMonetary;
                var allowRevaluation = profileResolution.AllowRevaluation;

                // A quick account needs a positive parent after all fallbacks, so a profile with
                // no parent and no caller-supplied parent is rejected here.
                if (!finalParentId.HasValue || finalParentId.Value <= 0)
                    throw new InvalidOperationException("هذا النوع من الحسابات السريعة مرتبط بحساب أب رسمي في شجرة الحسابات، لكنه غير محدد.");

                var hasFamilyColumn = HasAccountFamilyColumn();
                var parentLookup = new DataTable();
                xClsDb.GetData(
                    "SELECT AccountCode, " + (hasFamilyColumn ? "ChartFamily" : "NULL") + " AS ChartFamily FROM tblaccounts WHERE AccountID=@Id",
                    new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = finalParentId.Value } },
                    parentLookup);
                if (parentLookup.Rows.Count == 0 || parentLookup.Rows[0]["AccountCode"] == DBNull.Value)
                    throw new InvalidOperationException("الحساب الأب المحدد للحساب السريع غير موجود، تحقق من شجرة الحسابات.");

                // The new account inherits the parent's ChartFamily; a blank family is stored as
                // null.
                var parentFamily = parentLookup.Rows[0]["ChartFamily"] == DBNull.Value
                    ? null
                    : Convert.ToString(parentLookup.Rows[0]["ChartFamily"]).Trim();
                if (string.IsNullOrEmpty(parentFamily)) parentFamily = null;

                var newAccountId = 0;

                // Quick accounts are always created under the resolved parent and receive a
                // code generated in-transaction when none is given or the given one is taken.
                xClsDb.InConnection(() =>
                {
                    // The FOREIGN_KEY_CHECKS session value is read at the start so the finally
                    // block knows whether to set it back to 1.
                    bool hadForeignKeyChecks = false;

                    try
                    {
                        var fkCheckObj = xClsDb.ExecuteScalar("SELECT @@FOREIGN_KEY_CHECKS");
                        hadForeignKeyChecks = fkCheckObj != null &&
                                              fkCheckObj != DBNull.Value &&
                                              Convert.ToInt32(fkCheckObj) == 1;
                        var finalCode = NormalizeAccountCode(acc.AccountCode);

                        // Import callers may provide a code. The transactional
                        // generator remains authoritative for missing or conflicting manual codes.
                        var codeAlreadyExists = !string.IsNullOrWhiteSpace(finalCode) &&
                            Convert.ToInt32(xClsDb.ExecuteScalar("SELECT COUNT(AccountID) FROM tblaccounts WHERE AccountCode=@Code",
                                new MySqlParameter("@Code", MySqlDbType.VarChar, 50) { Value = finalCode })) > 0;
                        // A blank code, or one used by any account, triggers generation.
                        // Get_AccCode reads instance state, so this instance's IsMainAccount,
                        // ParentAccountID, AccountCatID and AccountCode are overwritten before the
                        // call and stay changed afterwards.
                        if (string.IsNullOrWhiteSpace(finalCode) || codeAlreadyExists)
                        {
                            IsMainAccount = false;
                            ParentAccountID = finalParentId;
                            AccountCatID = realCatId;
                            AccountCode = null;
                            Get_AccCode();
                            finalCode = AccountCode;
                        }

                        // The level is derived before the insert by walking from the resolved
                        // parent, so a root parent yields 2.
                        int accLevel = GetAccLevelFromHierarchy(finalParentId);

                        // Quick-account cost center: the given one, else the locked center.
                        int? effectiveQuickCc = acc.DefaultCostCenterID;
                        // Example: no center given and the session locked to center 5 stores 5; a
                        // positive given center is kept; with no lock and none given the column is
                        // NULL.
                        if ((!effectiveQuickCc.HasValue || effectiveQuickCc.Value <= 0) && DaqiqCostCenterScope.LockedCenterId > 0)
                            effectiveQuickCc = DaqiqCostCenterScope.LockedCenterId;

                        var sql = @"
                    INSERT INTO tblaccounts
                    (
                        " + (hasFamilyColumn ? "ChartFamily," : string.Empty) + @"
                        " + (this.HasAccountCostCenterColumn() ? "DefaultCostCenterID," : string.Empty) + @"
                        AccountCode,
                        AccLevel,
                        AccountName,
                        ParentAccountID,
                        AccountType,
                        AccountCatID,
                        IsMainAccount,
                        DefaultPriceTier,
                        Email,
                        Phone,
                        Address,
                        CreditLimit,
                        DMType,
                        CurrencyPolicy,
                        DefaultCurrencyID,
                        IsMonetary,
                        AllowRevaluation,
                        Notes
                    )
                    VALUES
                    (
                        " + (hasFamilyColumn ? "@ChartFamily," : string.Empty) + @"
                        " + (this.HasAccountCostCenterColumn() ? "@DefaultCostCenterID," : string.Empty) + @"
                        @AccountCode,
                        @AccLevel,
                        @AccountName,
                        @ParentAccountID,
                        @AccountType,
                        @AccountCatID,
                        0,
                        @DefaultPriceTier,
                        @Email,
                        @Phone,
                        @Address,
                        @CreditLimit,
                        @DMType,
                        @CurrencyPolicy,
                        @DefaultCurrencyID,
                        @IsMonetary,
                        @AllowRevaluation,
                        @Notes
                    );";

                        object idObj = null;
                        // PrepareParentForChild runs in the same transaction before the INSERT, so
                        // a failed insert also rolls back what it changed on the parent. The
                        // INSERT writes IsMainAccount as the literal 0.
                        xClsDb.InTransaction((conn, tx) =>
                        {
                            RalveDor.AppClasses.Accounts.AccountHierarchyRules
                                .PrepareParentForChild(conn, tx, finalParentId.Value);
                            // @ChartFamily and @DefaultCostCenterID are bound in every case, even
                            // when the SQL omits those columns for an older schema. The value this
                            // call returns is taken as the new AccountID.
                            idObj = xClsDb.ExecuteScalar(sql,
                                new MySqlParameter("@ChartFamily", MySqlDbType.VarChar) { Value = (object)parentFamily ?? DBNull.Value },
                                new MySqlParameter("@DefaultCostCenterID", MySqlDbType.Int32){Value=effectiveQuickCc.HasValue && effectiveQuickCc.Value > 0 ? (object)effectiveQuickCc.Value : DBNull.Value},
                                new MySqlParameter("@AccountCode", MySqlDbType.VarChar, 50) { Value = finalCode },
                                new MySqlParameter("@AccLevel", MySqlDbType.Int32) { Value = accLevel },
                                new MySqlParameter("@AccountName", MySqlDbType.VarChar, 200) { Value = NormalizeAccountName(acc.AccountName) },
                                new MySqlParameter("@ParentAccountID", MySqlDbType.Int32) { Value = finalParentId ?? (object)DBNull.Value },
                                new MySqlParameter("@AccountType", MySqlDbType.VarChar, 45) { Value = accountType },
                                new MySqlParameter("@AccountCatID", MySqlDbType.Int32) { Value = realCatId },
                                new MySqlParameter("@DefaultPriceTier", MySqlDbType.Byte){Value=acc.DefaultPriceTier >= 1 && acc.DefaultPriceTier <= 4 ? acc.DefaultPriceTier : (byte)1},
                                new MySqlParameter("@Notes", MySqlDbType.Text)
                                {
                                    Value = !string.IsNullOrWhiteSpace(acc.Notes) ? acc.Notes.Trim() : (object)DBNull.Value
                                },
                                new MySqlParameter("@Email", MySqlDbType.VarChar, 100) { Value = acc.Email ?? (object)DBNull.Value },
                                new MySqlParameter("@Phone", MySqlDbType.VarChar, 50) { Value = acc.Phone ?? (object)DBNull.Value },
                                new MySqlParameter("@Address", MySqlDbType.VarChar, 500) { Value = acc.Address ?? (object)DBNull.Value },
                                new MySqlParameter("@CreditLimit", MySqlDbType.Decimal) { Value = acc.CreditLimit ?? (object)DBNull.Value },
                                new MySqlParameter("@DMType", MySqlDbType.Byte) { Value = dmType },
                                new MySqlParameter("@CurrencyPolicy", MySqlDbType.VarChar, 50) { Value = string.IsNullOrWhiteSpace(acc.CurrencyPolicy) ? "المحاسبية" : acc.CurrencyPolicy.Trim() },
                                new MySqlParameter("@DefaultCurrencyID", MySqlDbType.Int32) { Value = acc.DefaultCurrencyID ?? (object)DBNull.Value },
                                new MySqlParameter("@IsMonetary", MySqlDbType.Byte) { Value = isMonetary ? 1 : 0 },
                                new MySqlParameter("@AllowRevaluation", MySqlDbType.Byte) { Value = allowRevaluation ? 1 : 0 });
                            // The flag shares the insert's transaction, so account and flag commit
                            // or roll back together; the disclosure cache is cleared only after
                            // the transaction has finished.
                            if (!string.IsNullOrWhiteSpace(acc.RelatedPartyType))
                                RalveDor.AppClasses.Accounts.RelatedPartyService.WriteFlag(
                                    conn, tx, Convert.ToInt32(idObj), acc.RelatedPartyType, acc.RelatedPartyNote, false);
                        });
                        newAccountId = Convert.ToInt32(idObj);

                        if (!string.IsNullOrWhiteSpace(acc.RelatedPartyType))
                            RalveDor.AppReports.Accounts.DisclosureCatalogHelper.InvalidateCache();
                    }
                    finally
                    {
                        // The setting is restored only when it was on at the start; failures while
                        // restoring are swallowed so they do not replace the outcome of the
                        // insert.
                        if (hadForeignKeyChecks)
                        {
                            try
                            {
                                xClsDb.ExecuteScalar("SET FOREIGN_KEY_CHECKS=1");
                            }
                            catch (MySql.Data.MySqlClient.MySqlException) { /* MySQL restore/session transition; keep class-known data exceptions */ }
                            catch (InvalidOperationException) { /* database context changed while restoring FK validation */ }
                        }
                    }
                });

                DaqiqCacheInvalidationService.MarkAccountsDirty(nameof(AddQuickAccountToDb));

                return newAccountId;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Changes only the name, phone, address, credit limit and price tier, plus the
        /// related-party flag; code, parent, type and category are untouched. A system-locked
        /// account needs an unlocked developer session.
        /// </summary>
        public void UpdateQuickAccountInDb(int accountId, QuickAcc acc)
        {
            if (accountId <= 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("رقم الحساب غير صالح."));
            if (acc == null)
                throw new ArgumentNullException(nameof(acc));
            if (string.IsNullOrWhiteSpace(acc.AccountName))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("اسم الحساب مطلوب"));

            var cleanName = NormalizeAccountName(acc.AccountName);
            AccountDuplicateGuard.EnsureNotDuplicate(xClsDb, cleanName, acc.Phone, accountId);

            if (!xClsDb.CheckConn())
                throw new InvalidOperationException("اتصال قاعدة البيانات غير متاح حالياً، حاول لاحقاً.");

            var isMain = false;
            var existing = new DataTable();
            xClsDb.GetData(
                "SELECT IsMainAccount, IFNULL(SystemLocked,0) AS SystemLocked, AccountCode FROM tblaccounts WHERE AccountID=@Id",
                new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = accountId } },
                existing);

            if (existing.Rows.Count == 0)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("الحساب غير موجود."));

            isMain = Convert.ToInt32(existing.Rows[0]["IsMainAccount"]) == 1;
            bool locked = Convert.ToInt32(existing.Rows[0]["SystemLocked"]) == 1;
            string originalCode = Convert.ToString(existing.Rows[0]["AccountCode"]) ?? string.Empty;

            if (locked && !DaqiqDeveloperGate.IsSessionUnlocked)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("هذا الحساب مؤمَّن بقفل النظام، ويلزم فتح المطوّر لتعديله."));

            var relatedChanged = false;
            xClsDb.InTransaction((conn, tx) =>
            {
                using (var cmd = new MySqlCommand(
                    "UPDATE tblaccounts SET AccountName=@AccountName, Phone=@Phone, Address=@Address, " +
                    "CreditLimit=@CreditLimit, DefaultPriceTier=@DefaultPriceTier WHERE AccountID=@AccountID", conn, tx))
                {
                    cmd.Parameters.Add("@AccountName", MySqlDbType.VarChar, 200).Value = cleanName;
                    // A blank phone or address is stored as NULL, otherwise trimmed.
                    cmd.Parameters.Add("@Phone", MySqlDbType.VarChar, 50).Value =
                        (object)(!string.IsNullOrWhiteSpace(acc.Phone) ? acc.Phone.Trim() : (string)null) ?? DBNull.Value;
                    cmd.Parameters.Add("@Address", MySqlDbType.VarChar, 500).Value =
                        (object)(!string.IsNullOrWhiteSpace(acc.Address) ? acc.Address.Trim() : (string)null) ?? DBNull.Value;
                    cmd.Parameters.Add("@CreditLimit", MySqlDbType.Decimal).Value =
                        acc.CreditLimit.HasValue ? (object)acc.CreditLimit.Value : DBNull.Value;
                    cmd.Parameters.Add("@DefaultPriceTier", MySqlDbType.Byte).Value =
                        acc.DefaultPriceTier >= 1 && acc.DefaultPriceTier <= 4 ? acc.DefaultPriceTier : (byte)1;
                    cmd.Parameters.Add("@AccountID", MySqlDbType.Int32).Value = accountId;
                    cmd.ExecuteNonQuery();
                }

                // The flag is written when the schema supports it or a type was given, so on a
                // supporting database an empty type still reaches WriteFlag, along with isMain.
                // The disclosure cache is cleared only when WriteFlag reports a change.
                if (RalveDor.AppClasses.Accounts.RelatedPartyService.IsSupported(this.xClsDb) ||
                    !string.IsNullOrWhiteSpace(acc.RelatedPartyType))
                {
                    relatedChanged = RalveDor.AppClasses.Accounts.RelatedPartyService.WriteFlag(
                        conn, tx, accountId, acc.RelatedPartyType, acc.RelatedPartyNote, isMain);
                }
            });

            if (relatedChanged)
                RalveDor.AppReports.Accounts.DisclosureCatalogHelper.InvalidateCache();

            DaqiqCacheInvalidationService.MarkAccountsDirty(nameof(UpdateQuickAccountInDb));

            // The update is committed before logging, so a logging failure is only logged here and
            // not rethrown.
            try
            {
                ClsMain.Instance.LogAction(
                    SystemRecord.RecordSource.Accounts,
                    "تحديث سريع للحساب رقم " + accountId + " : " + originalCode + " - " + cleanName,
                    SystemRecord.RecordLevel.Info,
                    "Edit",
                    nameof(Account),
                    accountId.ToString());
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Accounting,
                    "UpdateQuickAccountInDb: تم التحديث بنجاح دون تسجيل في السجل",
                    null,
                    nameof(Account),
                    "تحديث الحساب",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Loads every non-deleted account with category and parent details into Dt_Get, restricted
        /// by partner isolation when a center is locked. RecordsCount is set from the query before
        /// the table is re-sorted.
        /// </summary>
        public void Data_Get()
        {
            var hasCostCenterColumn = HasAccountCostCenterColumn();
            var partnerIsolation = BuildPartnerPartyIsolationClause(xClsDb, "Acc");
            var sql =
                "SELECT Acc.AccountID,Acc.AccountCode,Acc.AccLevel,Acc.AccountName,CONCAT(Acc.AccountCode,' - ',Acc.AccountName) AS `FOR`,Acc.AccountType,Acc.AccountCatID,Cat.CategoryName,Acc.IsMainAccount, " +
                "Acc.DefaultPriceTier, " +
                "Acc.Email,Acc.Phone,Acc.Address,Acc.CreditLimit,Acc.ContactPerson,Acc.IsDefault,Acc.Notes,Acc.IsInActive," +
                (hasCostCenterColumn ? "POSItemGroupRuleID ,Acc.POSItemGroupID," : "NULL AS POSItemGroupRuleID,NULL AS POSItemGroupID,") +
                "Acc.ParentAccountID,Parent.AccountCode AS ParentAccountCode,Parent.AccountName AS ParentAccountName,Acc.DMType," +
                "Acc.CurrencyPolicy, Acc.DefaultCurrencyID, Acc.IsMonetary, Acc.AllowRevaluation " +
                "FROM tblaccounts Acc " +
                "Left Join tblcategories Cat ON Acc.AccountCatID = Cat.CategoryID " +
                "Left Join tblaccounts Parent ON Acc.ParentAccountID = Parent.AccountID " +
                "WHERE Acc.IsDeleted = 0";
            // The isolation clause is wrapped in parentheses, so it is joined with AND onto the
            // IsDeleted filter; an empty string leaves the list unrestricted.
            if (!string.IsNullOrWhiteSpace(partnerIsolation)) sql += " AND " + partnerIsolation;

            Dt_Get = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;
            SortResultsByStandardHierarchy();
        }

        /// <summary>
        /// Sorts by AccountCode as text with the default string comparison, so "10" sorts before
        /// "9". CopyToDataTable throws on an empty sequence, hence the Clone for no rows, which
        /// keeps the columns.
        /// </summary>
        private void SortResultsByStandardHierarchy()
        {
            var sorted = Dt_Get.AsEnumerable()
                .OrderBy(row => (row["AccountCode"] ?? string.Empty).ToString());

            Dt_Get = sorted.Any() ? sorted.CopyToDataTable() : Dt_Get.Clone();
        }

        /// <summary>
        /// Reads one account by AccountID with the same columns as Data_Get but without the
        /// IsDeleted filter or isolation, so a soft-deleted account can still be loaded by id.
        /// </summary>
        public void Data_Get_WithID()
        {
            var hasCostCenterColumn = HasAccountCostCenterColumn();
            var sql =
                "SELECT Acc.AccountID,Acc.AccountCode,Acc.AccLevel,Acc.AccountName,CONCAT(Acc.AccountCode,' - ',Acc.AccountName) AS `FOR`,Acc.AccountType,Acc.AccountCatID,Cat.CategoryName,Acc.IsMainAccount, " +
                "Acc.DefaultPriceTier, " +
                "Acc.Email,Acc.Phone,Acc.Address,Acc.CreditLimit,Acc.ContactPerson,Acc.IsDefault,Acc.Notes,Acc.IsInActive," +
                (hasCostCenterColumn ? "POSItemGroupRuleID ,Acc.POSItemGroupID," : "NULL AS POSItemGroupRuleID,NULL AS POSItemGroupID,") +
                "Acc.ParentAccountID,Parent.AccountCode AS ParentAccountCode,Parent.AccountName AS ParentAccountName,Acc.DMType," +
                "Acc.CurrencyPolicy, Acc.DefaultCurrencyID, Acc.IsMonetary, Acc.AllowRevaluation " +
                "FROM tblaccounts Acc " +
                "Left Join tblcategories Cat ON Acc.AccountCatID = Cat.CategoryID " +
                "Left Join tblaccounts Parent ON Acc.ParentAccountID = Parent.AccountID " +
                "WHERE Acc.AccountID = @AccountID";

            Dt_Get_WithID = new DataTable();
            xClsDb.GetData(sql, new[]
            {
                new MySqlParameter("@AccountID", AccountID)
            }, Dt_Get_WithID);
        }

        /// <summary>
        /// Only sub-accounts that are monetary or carry a cash-flow cash code trigger
        /// EnsureCashRoleCoverage. Any exception is logged and swallowed because the account is
        /// already saved when this runs.
        /// </summary>
        private void TryGenerateCashRoleSuggestions()
        {
            try
            {
                if (IsMainAccount)
                    return;

                if (!(IsMonetary || CashFlowRuleRepository.IsCashAccountCode(AccountCode)))
                    return;

                var repo = new CashFlowRuleRepository();
                repo.EnsureCashRoleCoverage(null);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Accounting,
                    "TryGenerateCashRoleSuggestions: اقتراحات التدفق النقدي التلقائية لا يجب أن تمنع الحفظ",
                    null,
                    nameof(Account),
                    "GeneratingCashRoleSuggestions",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Creates a new account from this instance. AccountID is reset to 0 first so the code
        /// policy treats it as new and generates a code. The steps run in a fixed order: FK check,
        /// code and level assignment, parameter building, then the transaction that prepares the
        /// parent and inserts; building parameters earlier would bind the old code and level.
        /// </summary>
        public void Insert()
        {
            AccountID = 0;

            var hasFamilyColumn = HasAccountFamilyColumn();
            var hasAccountCC = HasAccountCostCenterColumn();
            xSqlStr =
                @" INSERT INTO tblaccounts ( " + (hasFamilyColumn ? "ChartFamily," : string.Empty) + (hasAccountCC ? "DefaultCostCenterID," : string.Empty) + @"
                    AccountCode,AccLevel,AccountName,ParentAccountID,AccountType,AccountCatID,
                    IsMainAccount,DefaultPriceTier, Notes,
                    Email,Phone,Address,CreditLimit,DMType,CurrencyPolicy,DefaultCurrencyID,
                    IsMonetary,AllowRevaluation)
                  VALUES
                   (" + (hasFamilyColumn ? "@ChartFamily," : string.Empty) + (hasAccountCC ? "@DefaultCostCenterID," : string.Empty) + @"
                    @AccountCode,@AccLevel,@AccountName,@ParentAccountID,@AccountType,@AccountCatID,
                    @IsMainAccount,@DefaultPriceTier,@Notes,
                    @Email,@Phone,@Address,@CreditLimit,@DMType,@CurrencyPolicy,@DefaultCurrencyID,
                    @IsMonetary,@AllowRevaluation);";

            xClsDb.InConnection(() =>
            {
                bool hadForeignKeyChecks = false;

                try
                {
                    var fkCheckObj = xClsDb.ExecuteScalar("SELECT @@FOREIGN_KEY_CHECKS");
                    hadForeignKeyChecks = fkCheckObj != null &&
                                          fkCheckObj != DBNull.Value &&
                                          Convert.ToInt32(fkCheckObj) == 1;

                    // The insert is refused unless the session reports FOREIGN_KEY_CHECKS=1.
                    if (!hadForeignKeyChecks)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تعذر تجهيز قاعدة البيانات قبل حفظ الحساب الجديد، تحقق من الصلاحيات."));
                    }

                    // Assigns AccountCode, AccLevel
                    ApplyPreserveOrRegenerateCodePolicy();

                    // ---------- INSERT ----------
                    var insertParameters = new List<MySqlParameter>(BuildAccountInsertUpdateParameters(includeAccountId: false));
                    // Resolved after the code policy ran, so it reflects the final
                    // ParentAccountID.
                    if (hasFamilyColumn)
                        insertParameters.Add(new MySqlParameter("@ChartFamily", MySqlDbType.VarChar) { Value = (object)ResolveParentFamily(ParentAccountID) ?? DBNull.Value });

                    object idObj = null;
                    xClsDb.InTransaction((conn, tx) =>
                    {
                        // A null or non-positive parent inserts a root account without preparing
                        // any parent.
                        if (ParentAccountID.HasValue)
                        {
                            if (ParentAccountID.Value > 0)
                            {
                                RalveDor.AppClasses.Accounts.AccountHierarchyRules
                                    .PrepareParentForChild(conn, tx, ParentAccountID.Value);
                            }
                        }

                        idObj = xClsDb.ExecuteScalar(xSqlStr, insertParameters.ToArray());
                    });

                    // AccountID is set only when an id came back; otherwise it stays 0.
                    if (idObj != null && idObj != DBNull.Value)
                        AccountID = Convert.ToInt32(idObj);
                }
                finally
                {
                    if (hadForeignKeyChecks)
                    {
                        try
                        {
                            xClsDb.ExecuteScalar("SET FOREIGN_KEY_CHECKS=1");
                        }
                        catch (MySql.Data.MySqlClient.MySqlException) { /* MySQL restore/session transition; keep class-known data exceptions */ }
                        catch (InvalidOperationException) { /* database context changed while restoring FK validation */ }
                    }
                }
            });

            DaqiqCacheInvalidationService.MarkAccountsDirty(nameof(Insert));
            // Runs after the cache is marked dirty; its failures do not affect the saved row.
            TryGenerateCashRoleSuggestions();
        }

        /// <summary>
        /// The code policy runs outside the transaction, so a parent change or circular parent is
        /// rejected before anything is written, and the stored code overrides any edited one.
        /// </summary>
        public void Update()
        {
            ApplyPreserveOrRegenerateCodePolicy();

            xClsDb.InTransaction(UpdateInternal);

            DaqiqCacheInvalidationService.MarkAccountsDirty(nameof(Update));
            TryGenerateCashRoleSuggestions();
        }

        private void UpdateInternal()
        {
            // ChartFamily is refreshed from the parent only when the column exists, the account
            // has a positive parent and its code is not a catalog code; catalog accounts keep
            // their family.
            bool parentNeedsUpdate = HasAccountFamilyColumn() && ParentAccountID.HasValue && ParentAccountID.Value > 0 &&
                !RalveDor.AppClasses.Accounts.Chart.UasChart2026Catalog.Contains((AccountCode ?? string.Empty).Trim());
            if (IsMainAccount && AccountID > 0)
            {
                // The EXISTS arm matches only while the stored row is still a sub-account, so this
                // blocks turning a sub-account that has entry lines into a main account; an
                // account stored as main passes.
                var usageExists = xClsDb.ExecuteScalar("SELECT COUNT(1) FROM tblaccountentriesd WHERE AccountID = @Id AND EXISTS (SELECT 1 FROM tblaccounts WHERE AccountID = @Id AND IsMainAccount = 0)",
                    new MySqlParameter("@Id", MySqlDbType.Int32) { Value = AccountID });
                if (usageExists != null && usageExists != DBNull.Value && Convert.ToInt32(usageExists) > 0)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("هذا الحساب لديه قيود، لا يسمح بتحويله إلى حساب رئيسي."));
            }

            // Cost center: save as selected; blank defaults from LockedCenterId only for sub-accounts.
            var hasCostCenter = HasAccountCostCenterColumn();

            xSqlStr = @"
                    UPDATE tblaccounts SET
                        " + (hasCostCenter ? "DefaultCostCenterID=@DefaultCostCenterID," : string.Empty) + (parentNeedsUpdate ? "ChartFamily=@ChartFamily," : string.Empty) + @"
                        AccountCode   = @AccountCode,
                        AccLevel      = @AccLevel,
                        AccountName   = @AccountName,
                        ParentAccountID = @ParentAccountID,
                        AccountType   = @AccountType,
                        AccountCatID  = @AccountCatID,
                        IsMainAccount = @IsMainAccount,
                        DefaultPriceTier = @DefaultPriceTier,
                        Notes         = @Notes,
                        Email         = @Email,
                        Phone         = @Phone,
                        Address       = @Address,
                        CreditLimit   = @CreditLimit,
                        DMType        = @DMType,
                        CurrencyPolicy = @CurrencyPolicy,
                        DefaultCurrencyID = @DefaultCurrencyID,
                        IsMonetary    = @IsMonetary,
                        AllowRevaluation = @AllowRevaluation
                    WHERE AccountID = @AccountID;";

            var parameters = new List<MySqlParameter>(BuildAccountInsertUpdateParameters(includeAccountId: true));
            if (parentNeedsUpdate) { parameters.Add(new MySqlParameter("@ChartFamily", MySqlDbType.VarChar) { Value = (object)ResolveParentFamily(ParentAccountID) ?? DBNull.Value }); }
            xClsDb.RunSql(xSqlStr, parameters.ToArray());
        }

        private MySqlParameter[] BuildAccountInsertUpdateParameters(bool includeAccountId)
        {
            // The locked center fills an empty cost center only for sub-accounts. Example: a
            // sub-account with no center and lock 5 saves 5; a main account in the same state
            // saves NULL; a positive center already set is kept.
            int? effectiveCostCenter = DefaultCostCenterID;
            if ((!effectiveCostCenter.HasValue || effectiveCostCenter.Value <= 0) &&
                !IsMainAccount && DaqiqCostCenterScope.LockedCenterId > 0)
            {
                effectiveCostCenter = DaqiqCostCenterScope.LockedCenterId;
            }

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@AccountCode", MySqlDbType.VarChar, 50) { Value = AccountCode ?? string.Empty },
                new MySqlParameter("@AccLevel", MySqlDbType.Int32) { Value = AccLevel },
                new MySqlParameter("@AccountName", MySqlDbType.VarChar, 200) { Value = AccountName ?? string.Empty },
                new MySqlParameter("@ParentAccountID", MySqlDbType.Int32) { Value = (object)ParentAccountID ?? DBNull.Value },
                new MySqlParameter("@AccountType", MySqlDbType.VarChar, 45) { Value = AccountType ?? Enum_People.Status.None },
                new MySqlParameter("@AccountCatID", MySqlDbType.Int32) { Value = AccountCatID },
                new MySqlParameter("@IsMainAccount", MySqlDbType.Bit) { Value = IsMainAccount },
                new MySqlParameter("@DefaultPriceTier", MySqlDbType.Byte) { Value = DefaultPriceTier },
                new MySqlParameter("@Notes",MySqlDbType.Text) { Value=Notes ?? (object)DBNull.Value },
                new MySqlParameter("@Email",MySqlDbType.VarChar,100){Value=Email ?? (object)DBNull.Value },
                new MySqlParameter("@Phone",MySqlDbType.VarChar,50){Value=Phone ?? (object)DBNull.Value },
                new MySqlParameter("@Address",MySqlDbType.VarChar,500){Value=Address ?? (object)DBNull.Value },
                new MySqlParameter("@CreditLimit",MySqlDbType.Decimal){Value=CreditLimit ?? (object)DBNull.Value },
                new MySqlParameter("@ContactPerson",MySqlDbType.VarChar){Value=ContactPerson ?? (object)DBNull.Value },
                new MySqlParameter("@IsDefault", MySqlDbType.Bit) { Value = IsDefault },
                new MySqlParameter("@DMType", MySqlDbType.Byte) { Value = (byte)DMType },
                new MySqlParameter("@CurrencyPolicy", MySqlDbType.VarChar, 50) { Value = CurrencyPolicy ?? "المحاسبية" },
                new MySqlParameter("@DefaultCurrencyID", MySqlDbType.Int32) { Value = DefaultCurrencyID ?? (object)DBNull.Value },
                new MySqlParameter("@DefaultCostCenterID", MySqlDbType.Int32){Value=effectiveCostCenter.HasValue && effectiveCostCenter.Value > 0 ? (object)effectiveCostCenter.Value : DBNull.Value},
                new MySqlParameter("@IsMonetary", MySqlDbType.Byte) { Value = IsMonetary ? 1 : 0 },
                new MySqlParameter("@AllowRevaluation", MySqlDbType.Byte) { Value = AllowRevaluation ? 1 : 0 }
            };

            if (includeAccountId)
                parameters.Add(new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = AccountID });

            return parameters.ToArray();
        }

        /// <summary>
        /// True only when SystemLocked is 1; a missing account or a NULL flag gives false.
        /// </summary>
        public bool IsAccountSystem(int id)
        {
            var result = xClsDb.ExecuteScalar(
                "SELECT IFNULL(SystemLocked, 0) FROM tblaccounts WHERE AccountID = @AccountID",
                new MySqlParameter("@AccountID", id));

            return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
        }

        // ------------------------------------------
        // Duplicate check for insert (code + name)
        // ------------------------------------------
        public bool IsDuplicateForInsert()
        {
            // Matches any account whose code or normalized name equals this one's, so a shared
            // name alone counts as a duplicate.
            var sql =
                "SELECT COUNT(AccountID) FROM tblaccounts WHERE AccountCode=@Code OR AccountName=@Name";

            var parameters = new[]
            {
                new MySqlParameter("@Code", MySqlDbType.VarChar, 50) { Value = AccountCode ?? string.Empty },
                new MySqlParameter("@Name", MySqlDbType.VarChar, 200) { Value = NormalizeAccountName(AccountName) }
            };

            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, parameters)) > 0;
        }

        // -----------------------------------------------
        // Duplicate check for update (excluding the current account)
        // -----------------------------------------------
        public bool IsDuplicateForUpdate()
        {
            // Same test with the current row excluded, so an account may keep its own code and
            // name.
            var sql =
                "SELECT COUNT(AccountID) FROM tblaccounts WHERE (AccountCode=@Code OR AccountName=@Name) AND AccountID<>@AccountID";

            var parameters = new[]
            {
                new MySqlParameter("@Code", MySqlDbType.VarChar, 50) { Value = AccountCode ?? string.Empty },
                new MySqlParameter("@Name", MySqlDbType.VarChar, 200) { Value = NormalizeAccountName(AccountName) },
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = AccountID }
            };

            return Convert.ToInt32(xClsDb.ExecuteScalar(sql, parameters)) > 0;
        }

        /// <summary>
        /// Runs a permission guard and two usage checks before the flag is set. The first check,
        /// outside the transaction, names the kind of use that blocks deletion; the second runs
        /// inside the transaction through DescribePostingUsage, so use added in between is still
        /// caught.
        /// </summary>
        public bool Delete()
        {
            // The account is soft-deleted (IsDeleted=1), which Data_Get() filters out,
            // and only when nothing references it.

            DaqiqDeletionGuard.Ensure("حذف حساب من دليل الحسابات", ClsMain.UserName);

            // Check for usage in child tables.
            var sUsage = "SELECT "
                + "(SELECT COUNT(*) FROM tblaccounts WHERE ParentAccountID=@AccountID) AS cntChild,"
                + "(SELECT COUNT(*) FROM tblaccountentriesd WHERE AccountID=@AccountID) AS cntEntries,"
                + "(SELECT COUNT(*) FROM tblcategories_inten_rules icr WHERE (icr.AccountID=@AccountID OR icr.ParentAccountID=@AccountID) AND COALESCE(icr.IsDeleted,0)=0) AS cntInten,"
                + "(SELECT COUNT(*) FROM tblstockvoucherentriesd s WHERE s.AccountID=@AccountID AND COALESCE(s.IsDeleted,0)=0) AS cntStockVouchers,"
                + "(SELECT COUNT(*) FROM tblaccounts WHERE InventoryAccountID=@AccountID AND COALESCE(IsDeleted,0)=0) AS cntInvRef";

            var usage = new DataTable();
            xClsDb.GetData(sUsage, new[] { new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = AccountID } }, usage);
            // The checks run in order, and the first non-zero count decides the message; an empty
            // result skips them all.
            if (usage.Rows.Count > 0)
            {
                var r = usage.Rows[0];
                if (Convert.ToInt32(r["cntChild"]) > 0) throw new InvalidOperationException("لا يمكن حذف الحساب لأن له حسابات فرعية.");
                if (Convert.ToInt32(r["cntEntries"]) > 0) throw new InvalidOperationException("لا يمكن حذف الحساب لأنه مستخدم في قيود.");
                if (Convert.ToInt32(r["cntInten"]) > 0) throw new InvalidOperationException("لا يمكن حذف الحساب لأنه مستخدم في الحسابات السريعة.");
                if (Convert.ToInt32(r["cntStockVouchers"]) > 0) throw new InvalidOperationException("لا يمكن حذف الحساب لأنه مستخدم في فواتير المشتريات/المخزون.");
                if (Convert.ToInt32(r["cntInvRef"]) > 0) throw new InvalidOperationException("لا يمكن حذف الحساب لأنه مستخدم كحساب مخزون.");
            }

            int deletedId = AccountID;
            xClsDb.InTransaction((conn, tx) =>
            {
                // Re-check posting usage inside the transaction.
                string blocker = RalveDor.AppClasses.Accounts.AccountHierarchyRules
                    .DescribePostingUsage(conn, tx, deletedId);
                if (blocker != null)
                    throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "لا يمكن حذف الحساب لأنه مستخدم: " + blocker + ". قم بإلغاء الارتباط أولاً."));
                // Read before the UPDATE so SettleParentAfterChildLeft gets the parent this
                // account had; both run in the same transaction, so the flag and the parent
                // adjustment commit together.
                int formerParent = RalveDor.AppClasses.Accounts.AccountHierarchyRules
                    .CurrentParentOf(conn, tx, deletedId);

                // Soft delete instead of physical deletion.
                using (var cmd = new MySqlCommand("UPDATE tblaccounts SET IsDeleted = 1 WHERE AccountID = @AccountID", conn, tx))
                {
                    cmd.Parameters.Add(new MySqlParameter("@AccountID",MySqlDbType.Int32){ Value=deletedId });
                    cmd.ExecuteNonQuery();
                }
                RalveDor.AppClasses.Accounts.AccountHierarchyRules
                    .SettleParentAfterChildLeft(conn, tx, formerParent);
            });
            DaqiqCacheInvalidationService.MarkAccountsDirty(nameof(Delete));

            // Every blocked case throws, so a returned value is always true.
            return true;
        }


        public string BuildUsageGuide()
        {
            return "اختر الحساب الأب ونوع الحساب ثم أدخل الاسم؛ يُولَّد رمز الحساب تلقائياً.";
        }

        /// <summary>
        /// Input for AddQuickAccountToDb and UpdateQuickAccountInDb; the update method reads only
        /// the name, phone, address, credit limit, price tier and related-party fields.
        /// </summary>
        public class QuickAcc
        {
            public string AccountName { get; set; }
            public string AccountCode { get; set; }
            public int CategoryId { get; set; }
            public string CategoryName { get; set; }
            public byte DefaultPriceTier { get; set; } = 1;
            public string CurrencyPolicy { get; set; } = "المحاسبية";
            public int? DefaultCurrencyID { get; set; }
            public int? DefaultCostCenterID { get; set; }
            public bool IsMonetary { get; set; }
            public bool AllowRevaluation { get; set; }
            public string Phone { get; set; }
            public string Address { get; set; }
            public string Email { get; set; }
            public decimal? CreditLimit { get; set; }
            public int? ParentAccountID { get; set; }
            public string ParentAccountCode { get; set; }
            /// <summary>
            /// A key set here takes precedence over the category's default rule in
            /// ResolveQuickAccountProfile.
            /// </summary>
            public string QuickRuleKey { get; set; }

            /// <summary>
            /// Accounting-correct quick mapping.
            /// </summary>
            public string AccountTypeOverride { get; set; }
            /// <summary>
            /// When set, overrides the profile's direction; its byte value is what gets stored in
            /// DMType.
            /// </summary>
            public AccountDirection? DMTypeOverride { get; set; }
            public string Notes { get; set; }

            /// <summary>
            /// Optional related-party flag written in the same transaction as the new account.
            /// Null/empty = no flag.
            /// </summary>
            public string RelatedPartyType { get; set; }
            public string RelatedPartyNote { get; set; }
        }

        /// <summary>
        /// Values are stored as the DMType byte. The English members alias the Arabic ones, so
        /// Debit and مدين are both 0 and Credit and دائن are both 1, and comparisons through either
        /// name behave the same.
        /// </summary>
        public enum AccountDirection
        {
            مدين = 0,
            دائن = 1,
            // The English names the account editor gives the same two directions.
            Debit = مدين,
            Credit = دائن,
        }
    }
}
