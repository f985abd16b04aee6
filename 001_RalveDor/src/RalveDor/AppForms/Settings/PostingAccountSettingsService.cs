/*
 * Works out which general-ledger account, and separately which cost center, each posting rule
 * stored in sys_posting_rules should use, and reads and saves the rule overrides for the settings
 * screen. Posting code calls GetRuleResolution or one of its wrappers, which first check a static
 * cache shared by every instance and keep it in step with the table through a throttled probe of
 * MAX(updTime). On a cache miss the rule row is read and tried in a fixed order: read alias, then
 * override account, then default account, then an optional emergency fallback, with each candidate
 * checked against the rule's expected account type. SaveRules and ClearOverride clear the shared
 * cache after they write, and EnsureSchema checks the required columns once per instance before
 * rule reads and writes. ResolveFromSnapshot applies the same enabled, override, default and type
 * chain in memory to account maps the caller has already loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Settings
{
    public sealed class PostingAccountSettingsService
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string AccountKeyCuttedSpareParts = nameof(AccountKeyCuttedSpareParts);
        public const string AccountKeyInventorySupplies = nameof(AccountKeyInventorySupplies);
        public const string AccountKeySalesServiceRevenue = nameof(AccountKeySalesServiceRevenue);
        public const string AccountKeyServiceRevenue = nameof(AccountKeyServiceRevenue);
        public const string AccountKeyTechnicianSpareCost = nameof(AccountKeyTechnicianSpareCost);
        public const string DeferredTaxAssetAccountCode = nameof(DeferredTaxAssetAccountCode);
        public const string DeferredTaxAssetAccountName = nameof(DeferredTaxAssetAccountName);
        public const string DeferredTaxLiabilityAccountCode = nameof(DeferredTaxLiabilityAccountCode);
        public const string DeferredTaxLiabilityAccountName = nameof(DeferredTaxLiabilityAccountName);
        public const string IncomeTaxExpenseAccountCode = nameof(IncomeTaxExpenseAccountCode);
        public const string IncomeTaxExpenseAccountName = nameof(IncomeTaxExpenseAccountName);
        public const string ItemDefaultInventory = nameof(ItemDefaultInventory);
        public const string ItemDefaultInventoryLabel = nameof(ItemDefaultInventoryLabel);
        public const string ItemManufacturedInventory = nameof(ItemManufacturedInventory);
        public const string ItemManufacturedInventoryLabel = nameof(ItemManufacturedInventoryLabel);
        public const string ItemOpeningBalance = nameof(ItemOpeningBalance);
        public const string ItemOpeningBalanceLabel = nameof(ItemOpeningBalanceLabel);
        public const string ItemRawMaterialInventory = nameof(ItemRawMaterialInventory);
        public const string ItemRawMaterialInventoryLabel = nameof(ItemRawMaterialInventoryLabel);
        public const string KeyClosing = nameof(KeyClosing);
        public const string KeyIncomeTaxCurrentExpense = nameof(KeyIncomeTaxCurrentExpense);
        public const string KeyIncomeTaxPriorYearExpense = nameof(KeyIncomeTaxPriorYearExpense);
        public const string NameClosing = nameof(NameClosing);
        public const string RuleDeferredTaxAsset = nameof(RuleDeferredTaxAsset);
        public const string RuleDeferredTaxLiability = nameof(RuleDeferredTaxLiability);
        public const string RuleOpeningEquity = nameof(RuleOpeningEquity);
        public const string RulePriorYearAdjustment = nameof(RulePriorYearAdjustment);
        /// <summary>
        /// Each service instance holds its own DatabaseAccess, and every query in this class goes
        /// through it. Its ConnectionCacheKey is the part of each shared-cache key that keeps
        /// resolutions from different connections apart.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();
        /// <summary>
        /// Per-instance flag. EnsureSchema sets it only after the column check passes, so a check
        /// that threw is run again on the next call.
        /// </summary>
        private bool _schemaReady;

        // Shared cross-instance resolution cache, keyed by connection identity + rule key +
        // caller fallback. It is flushed by settings writes on this service and by a cheap
        // aggregate version probe on reads.
        private static readonly object ResolutionCacheSync = new object();
        /// <summary>
        /// Maps a cache key to a copy of the resolution and the UTC time it was stored. An entry
        /// older than ResolutionCacheTtl is not returned, but it is also never removed on its own:
        /// Clear is the only thing that empties the map. Every read and write of the map happens
        /// under ResolutionCacheSync.
        /// </summary>
        private static readonly Dictionary<string, Tuple<PostingRuleResolution, DateTime>> ResolutionCache = new Dictionary<string, Tuple<PostingRuleResolution, DateTime>>(StringComparer.Ordinal);
        private static readonly TimeSpan ResolutionCacheTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The version probe runs at most once per this interval, so a busy posting loop issues at
        /// most one MAX(updTime) query every ten seconds rather than one per lookup.
        /// </summary>
        private static readonly TimeSpan RulesVersionCheckInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Holds the last MAX(updTime) text the probe saw. Null means no baseline has been recorded
        /// yet, so the next successful probe only stores its value and does not flush the cache.
        /// </summary>
        private static string RulesVersionStamp;
        /// <summary>
        /// MinValue makes the elapsed-time test in EnsureResolutionCacheFresh pass, so the next
        /// check probes straight away.
        /// </summary>
        private static DateTime RulesVersionCheckedUtc = DateTime.MinValue;

        /// <summary>
        /// Holds the same literal that GetAccountsLookup and FamilyNoteSql write into their SQL for
        /// an account whose family fails the visibility clause.
        /// </summary>
        public const string HiddenFamilyNote = "عائلة غير مفعّلة";

        // Rule keys under the names the posting code (Regs) uses.
        public const string SalesDiscountAllowedKey = PostingRuleKeys.SanadAllowedCollectionDiscount;
        public const string PurchaseDiscountEarnedKey = PostingRuleKeys.SanadEarnedPaymentDiscount;
        public const string HwdAbnormalLoss = PostingRuleKeys.StoreShortageAbnormal;
        public const string RawMaterialDefaultInventory = PostingRuleKeys.InvoiceInventoryRawMaterial;
        public const string CraftedDefaultInventory = PostingRuleKeys.InvoiceInventoryFinished;
        public const string GeneralMerchandiseInventory = PostingRuleKeys.InvoiceInventoryGoods;
        public const string KeyLeasePayableShort = PostingRuleKeys.LeaseLiabilityShortTerm;
        public const string KeyLeasePayableLong = PostingRuleKeys.LeaseLiabilityLongTerm;
        public const string KeyLeaseLiabilityLong = PostingRuleKeys.LeaseLiabilityLongTerm;
        public const string KeyLeaseInterestDebit = PostingRuleKeys.LeaseInterestExpense;
        public const string KeyRetention = PostingRuleKeys.ProjectRetentionReceivable;
        // Keys the callers name whose rows were not shipped: each is its own name.
        public const string KeyLeaseFinanceCredit = "KeyLeaseFinanceCredit";
        public const string SuffixSalesDiscountAccountID = "SuffixSalesDiscountAccountID";

        /// <summary>
        /// Runs once, before the type is first used. It hands InvalidateResolutionCache to
        /// MelroliaDatabaseContext.Register under a fixed name, so that context can flush this
        /// cache without holding a service instance.
        /// </summary>
        static PostingAccountSettingsService()
        {
            RalveDor.Classes.MelroliaDatabaseContext.Register("PostingAccountSettingsService.ResolutionCache",
                InvalidateResolutionCache);
        }

        /// <summary>
        /// Resets all three pieces of shared state together under the lock, so the next probe after
        /// the cache refills starts a fresh baseline. The call to CriticalSettingsService runs
        /// after the lock is released.
        /// </summary>
        public static void InvalidateResolutionCache()
        {
            lock (ResolutionCacheSync)
            {
                ResolutionCache.Clear();
                RulesVersionStamp = null;
                RulesVersionCheckedUtc = DateTime.MinValue;
            }
            RalveDor.Models.CriticalSettingsService.InvalidateSummaryCache();
        }

        /// <summary>
        /// The database probe runs between the two lock sections, so other threads can keep reading
        /// cached entries while the query is in flight. A probe is skipped entirely while the cache
        /// is empty or was checked less than RulesVersionCheckInterval ago.
        /// </summary>
        private void EnsureResolutionCacheFresh()
        {
            lock (ResolutionCacheSync)
            {
                // An empty cache has nothing stale to flush, so the stamp and the check time are
                // left as they are until the first entry is stored.
                if (ResolutionCache.Count == 0) return;
                if (DateTime.UtcNow - RulesVersionCheckedUtc < RulesVersionCheckInterval) return;
            }
            string stamp;
            try
            {
                // COALESCE turns an empty table into '' rather than NULL, so the stamp is then the
                // empty string. The value is compared as text, so any change to the latest
                // updTime, in either direction, counts as a new version.
                var value = _db.ExecuteScalar("SELECT COALESCE(MAX(updTime), '') FROM sys_posting_rules", null);
                stamp = value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
            catch (Exception ex)
            {
                // On a failed probe the error is logged and the method returns without touching
                // RulesVersionCheckedUtc. The next lookup therefore probes again, and existing
                // entries stay usable up to their TTL.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Posting, "Posting rules version probe", null, "PostingAccountSettingsService.ResolutionCache", "SELECT", null, "sys_posting_rules", null, MelroliaErrorSeverity.Error);
                return;
            }
            lock (ResolutionCacheSync)
            {
                // The check time moves forward even when the stamp is unchanged, which is what
                // holds probes to one per interval.
                RulesVersionCheckedUtc = DateTime.UtcNow;
                if (RulesVersionStamp == null)
                {
                    RulesVersionStamp = stamp;
                }
                else if (!string.Equals(RulesVersionStamp, stamp, StringComparison.Ordinal))
                {
                    RulesVersionStamp = stamp;
                    ResolutionCache.Clear();
                }
            }
        }

        /// <summary>
        /// ValidateApplicationSchema is attempted but its InvalidOperationException is swallowed.
        /// Only the column check below can stop this method, by throwing a user-facing error, and
        /// then _schemaReady stays false.
        /// </summary>
        public void EnsureSchema()
        {
            if (_schemaReady)
                return;

            try { MelroliaSchemaContract.ValidateApplicationSchema(_db); } catch (InvalidOperationException) { }
            EnsureRequiredContractColumns();

            _schemaReady = true;
        }

        private bool ColumnExists(string tableName, string columnName)
        {
            return MelroliaSchemaProbeCache.ColumnExists(_db, tableName, columnName);
        }

        private void EnsureRequiredContractColumns()
        {
            // Collects every listed sys_posting_rules column that the probe cache reports as
            // absent. If any are missing, all of them are named in a single user-facing exception
            // rather than one at a time.
            var requiredColumns = new[]
            {
                "ruleID",
                "ruleKey",
                "moduleCode",
                "ruleName",
                "defaultAccountId",
                "DEFAULT_ACCOUNT_CODE",
                "DEFAULT_COST_CENTER_ID",
                "OVERRIDE_ACCOUNT_ID",
                "COST_CENTER_ID",
                "expectedAccountType",
                "updBy",
                "isRequired",
                "isEnabled",
                "defaultAccountCode",
                "defaultAccountName"
            }
            .Where(columnName => !ColumnExists("sys_posting_rules", columnName))
            .ToList();

            if (requiredColumns.Count > 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "شاشة الإعدادات الحرجة لم تتحمل بسبب بنية جدول الإعدادات الحرجة." + Environment.NewLine +
                    "الحقول الناقصة: " + string.Join(", ", requiredColumns) + Environment.NewLine +
                    "الحل: شغّل Schema Migrate Mode عند الحاجة أو حدّث جداول الإعدادات."));
            }
        }

        public DataTable GetRulesTable()
        {
            EnsureSchema();
            DataTable dt = new DataTable();
            // One row per rule, with LEFT JOINs so a rule whose account or cost center is missing
            // still appears with NULL names. effectiveAccountCode takes the override's ACC_NO,
            // then a non-empty DEFAULT_ACCOUNT_CODE, then the default account's ACC_NO. Ordering
            // puts rules with a blank module last, then sorts by module, then by code prefix.
            // Example: codes '1105', '1201' and '2101' rank 0, 1 and 2, and a missing code counts
            // as '9999', so it ranks 2.
            _db.GetData(@"
SELECT
    pr.ruleID,
    pr.moduleCode,
    pr.ruleKey,
    pr.ruleName,
    pr.defaultAccountId,
    pr.defaultAccountCode,
    pr.defaultAccountName,
    pr.OVERRIDE_ACCOUNT_ID AS overrideAccountId,
    override_acc.ACC_NO AS overrideAccountCode,
    override_acc.name AS overrideAccountName,
    COALESCE(override_acc.ACC_NO, NULLIF(pr.DEFAULT_ACCOUNT_CODE, ''), default_acc.ACC_NO) AS effectiveAccountCode,
    COALESCE(override_acc.name, default_acc.name) AS effectiveAccountName,
    pr.isRequired,
    pr.isEnabled,
    pr.updBy,
    pr.DEFAULT_COST_CENTER_ID AS defaultCostCenterId,
    default_cost.NAME AS defaultCostCenterName,
    pr.COST_CENTER_ID AS overrideCostCenterId,
    override_cost.NAME AS overrideCostCenterName,
    COALESCE(override_cost.NAME, default_cost.NAME) AS effectiveCostCenterName
FROM sys_posting_rules pr
LEFT JOIN GL_ACCOUNTS default_acc ON pr.defaultAccountId = default_acc.ACC_ID
LEFT JOIN GL_ACCOUNTS override_acc ON pr.OVERRIDE_ACCOUNT_ID = override_acc.ACC_ID
LEFT JOIN COST_CENTERS default_cost ON pr.DEFAULT_COST_CENTER_ID = default_cost.COST_CENTER_ID
LEFT JOIN COST_CENTERS override_cost ON pr.COST_CENTER_ID = override_cost.COST_CENTER_ID
ORDER BY CASE WHEN COALESCE(NULLIF(pr.moduleCode, ''), '') = '' THEN 1 ELSE 0 END,
         pr.moduleCode,
         CASE WHEN COALESCE(NULLIF(pr.DEFAULT_ACCOUNT_CODE, ''), NULLIF(default_acc.ACC_NO, ''), '9999') LIKE '12%' THEN 1
              WHEN COALESCE(NULLIF(pr.DEFAULT_ACCOUNT_CODE, ''), NULLIF(default_acc.ACC_NO, ''), '9999') LIKE '11%' THEN 0
              ELSE 2 END,
         pr.ruleName;", null, dt);
            return dt;
        }

        /// <summary>
        /// Lists non-deleted accounts for the account pickers, using the same
        /// 11-before-12-before-others ordering as GetRulesTable. IS_PARENT_ACCOUNT is returned as
        /// IS_MAIN_ACCOUNT when that column exists, and as '' otherwise. With onlyVisibleFamilies
        /// set, ChartFamilyService filters by family visibility while still keeping the ids in
        /// keepAccountIds. If that filter throws or returns "1=1", no filter is added.
        /// </summary>
        public DataTable GetAccountsLookup(bool onlyVisibleFamilies = false,
                                           IEnumerable<int> keepAccountIds = null)
        {
            bool hasMainFlag = MelroliaSchemaProbeCache.ColumnExists(_db, "GL_ACCOUNTS", "IS_PARENT_ACCOUNT");
            string mainFlagSql = hasMainFlag ? "a.IS_PARENT_ACCOUNT" : "''";

            string visibilityClause = string.Empty;
            if (onlyVisibleFamilies)
            {
                string clause;
                try { clause = ChartFamilyService.SqlVisibilityClauseKeeping("a", keepAccountIds); }
                catch (Exception) { clause = "1=1"; }
                if (!string.IsNullOrWhiteSpace(clause) && clause != "1=1")
                    visibilityClause = " AND " + clause;
            }
            string familyNoteExpression = FamilyNoteSql("a");
            // When FamilyNoteSql returns the bare '' literal, no family clause applies, so the
            // prefix column is also a constant empty string rather than a CASE expression.
            string notePrefix = familyNoteExpression == "''"
                ? "''"
                : "CASE WHEN " + familyNoteExpression + " <> '' THEN 'عائلة غير مفعّلة' ELSE '' END";

            string query = @"
SELECT a.ACC_ID, a.ACC_NO, a.name, " + notePrefix + @" AS familyNotePrefix, " + mainFlagSql + @" AS IS_MAIN_ACCOUNT, " + familyNoteExpression + @" AS familyVisibilityNote
FROM GL_ACCOUNTS a
WHERE COALESCE(a.is_deleted,0)=0" + visibilityClause + @"
ORDER BY CASE WHEN COALESCE(a.ACC_NO,'9999') LIKE '12%' THEN 1 WHEN COALESCE(a.ACC_NO,'9999') LIKE '11%' THEN 0 ELSE 2 END, a.ACC_NO, a.name";
            DataTable dt = new DataTable();
            _db.GetData(query, null, dt);
            return dt;
        }

        /// <summary>
        /// Builds a SQL expression for the given table alias. It yields an empty string for
        /// accounts that pass the family visibility clause and the hidden-family text for accounts
        /// that fail it. It returns the literal '' when the clause is blank, is "1=1", or throws.
        /// The alias is pasted into the SQL as plain text.
        /// </summary>
        public static string FamilyNoteSql(string alias)
        {
            string visibilityClause;
            try { visibilityClause = ChartFamilyService.SqlVisibilityClause(alias); }
            catch (Exception) { visibilityClause = "1=1"; }
            return string.IsNullOrWhiteSpace(visibilityClause) || visibilityClause == "1=1"
                ? "''"
                : "CASE WHEN " + visibilityClause + " THEN '' ELSE 'عائلة غير مفعّلة' END";
        }

        /// <summary>
        /// Returns active cost centers ordered by name. When the sector category group is hidden
        /// and COST_CENTERS has a NAME column, one named cost center is left out, but only where
        /// IS_GROUP is explicitly 0, since COALESCE maps a NULL IS_GROUP to 1.
        /// </summary>
        public DataTable GetCostCentersLookup()
        {
            bool showSectorCategory = MelroliaBusinessTypeService.IsSectorGroupVisible(
                MelroliaBusinessTypeConfiguration.SectorGroupCategory);
            bool hasColumn = MelroliaSchemaProbeCache.ColumnExists(_db, "COST_CENTERS", "NAME");
            string sectorCategoryHideClause = (!showSectorCategory & hasColumn)
                ? " AND NOT (NAME = N'قطاع الأعمال' AND COALESCE(IS_GROUP, 1) = 0)"
                : "";
            string query = @"SELECT COST_CENTER_ID, CODE, NAME FROM COST_CENTERS WHERE IS_ACTIVE = 1" + sectorCategoryHideClause + @" ORDER BY NAME";
            DataTable dt = new DataTable();
            _db.GetData(query, null, dt);
            return dt;
        }

        /// <summary>
        /// The checks run top to bottom and the first one that matches decides the result. The
        /// module is trimmed and lowercased, the key is trimmed and compared ignoring case, and the
        /// family comes from PostingRoleGuide and is compared ordinally. Example: module " POS "
        /// becomes "pos" and returns IsPosVisible(). A module such as "sales" with no special key
        /// reaches the end and returns true.
        /// </summary>
        public static bool IsRuleActiveForCurrentSector(string moduleCode, string ruleKey)
        {
            string normalizedModule = (moduleCode ?? string.Empty).Trim().ToLowerInvariant();
            string normalizedRuleKey = (ruleKey ?? string.Empty).Trim();
            PostingRoleHelp roleHelp;
            string family = PostingRoleGuide.TryGet(normalizedRuleKey, out roleHelp) ? (roleHelp.Group ?? string.Empty) : string.Empty;

            // عائلات قطاع الوصفات/التصنيع تختفي مع كامل القطاع (قفل عام)
            if (normalizedModule == "manufacturing"
                || string.Equals(family, PostingRuleAuthoritySchema.FamilyManufacturing, StringComparison.Ordinal)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.ManufacturingComponentInventory, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.ManufacturingFinishedGoods, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.ManufacturingWasteLoss, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.ManufacturingByProductOutput, StringComparison.OrdinalIgnoreCase))
            {
                return MelroliaBusinessTypeService.IsRecipesOrManufacturingVisible();
            }

            if (normalizedModule == "services"
                || normalizedModule == "contracts"
                || string.Equals(family, PostingRuleAuthoritySchema.FamilyServices, StringComparison.Ordinal)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.ServicesRevenue, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.ContractsUnbilled, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.ContractsDeferred, StringComparison.OrdinalIgnoreCase))
            {
                return MelroliaBusinessTypeService.IsSectorGroupVisible(MelroliaBusinessTypeConfiguration.SectorGroupCategory);
            }

            if (normalizedModule == "commercialactivity"
                || string.Equals(normalizedRuleKey, PostingRuleKeys.CommercialActivityCommission, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizedRuleKey, PostingRuleKeys.CommercialActivityCashDiscount, StringComparison.OrdinalIgnoreCase))
            {
                return MelroliaBusinessTypeService.IsSectorGroupVisible(MelroliaBusinessTypeConfiguration.SectorGroupCommercialPolicies);
            }

            // This is a prefix match, so any key starting with "installments." follows installment
            // visibility whatever its module, unless an earlier branch has already matched.
            if (normalizedModule == "installments"
                || normalizedRuleKey.StartsWith("installments.", StringComparison.OrdinalIgnoreCase))
            {
                return MelroliaBusinessTypeService.IsInstallmentsVisible();
            }

            if (normalizedModule == "fixedassets"
                || string.Equals(family, PostingRuleAuthoritySchema.FamilyFixedAssets, StringComparison.Ordinal))
            {
                return MelroliaBusinessTypeService.IsSectorGroupVisible(MelroliaBusinessTypeConfiguration.SectorGroupAssets);
            }

            if (normalizedModule == "pos")
            {
                return MelroliaBusinessTypeService.IsPosVisible();
            }

            // Only while inventory and warehouses are hidden: inventory modules, the inventory
            // family, the operations family (except the POS inventory-movement key) and three
            // purchase or receipt keys are reported inactive. When inventory is visible, all of
            // these fall through to the later checks.
            if (!MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible())
            {
                if (normalizedModule == "inventory" || normalizedModule == "inventorycounts"
                    || normalizedModule == "inventoryvaluation")
                    return false;
                if (string.Equals(family, PostingRuleAuthoritySchema.FamilyInventory, StringComparison.Ordinal))
                    return false;
                if (string.Equals(family, PostingRuleAuthoritySchema.FamilyOperations, StringComparison.Ordinal)
                    && !string.Equals(normalizedRuleKey, PostingRuleKeys.PosInventoryMovement, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (string.Equals(normalizedRuleKey, PostingRuleKeys.InventoryPurchase, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalizedRuleKey, PostingRuleKeys.ReceiptInspectionRejected, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(normalizedRuleKey, PostingRuleKeys.PurchasesToReceipt, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // Delivery revenue depends on delivery sale mode alone, whatever the inventory
            // setting.
            if (string.Equals(normalizedRuleKey, PostingRuleKeys.SalesDeliveryRevenue, StringComparison.OrdinalIgnoreCase)
                && !MelroliaBusinessTypeService.IsDeliverySaleModeVisible())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the columns OVERRIDE_ACCOUNT_ID, COST_CENTER_ID, isEnabled and updBy from each
        /// row, and the updBy column must be present. Rows are validated and written one at a time
        /// in table order, so a row that fails validation throws with the earlier rows already
        /// saved.
        /// </summary>
        public void SaveRules(DataTable dt)
        {
            EnsureSchema();

            if (dt == null)
                return;

            foreach (DataRow row in dt.Rows)
            {
                // A deleted DataRow cannot have its current values read, so it has to be skipped
                // before any field is accessed.
                if (row.RowState == DataRowState.Deleted)
                    continue;

                // The UPDATE targets ruleID, so rows without a positive id have no matching table
                // row and are skipped.
                int ruleID = row["ruleID"] == DBNull.Value ? 0 : Convert.ToInt32(row["ruleID"]);
                if (ruleID <= 0)
                    continue;

                int overrideAccountId = row.Table.Columns.Contains("OVERRIDE_ACCOUNT_ID") && row["OVERRIDE_ACCOUNT_ID"] != DBNull.Value
                    ? Convert.ToInt32(row["OVERRIDE_ACCOUNT_ID"])
                    : 0;
                string moduleCode = row.Table.Columns.Contains("moduleCode") ? (Convert.ToString(row["moduleCode"]) ?? string.Empty) : string.Empty;
                string ruleKey = row.Table.Columns.Contains("ruleKey") ? (Convert.ToString(row["ruleKey"]) ?? string.Empty) : string.Empty;

                // An override of 0 or NULL clears the override and needs no check. A POS override
                // must pass the stricter transactional test. Any other module only needs an
                // account that is not flagged as a parent.
                if (overrideAccountId > 0)
                {
                    if (IsQuickModule(moduleCode))
                    {
                        if (!IsTransactionalAccountId(overrideAccountId))
                            throw new Exception("القاعدة " + ruleKey + " لا يمكن حفظها إلا باختيار حساب تفصيلي.");
                    }
                    else if (!IsPostableAccount(overrideAccountId))
                    {
                        throw new Exception("القاعدة " + ruleKey + " لا يمكن حفظها إلا باختيار حساباً أساسياً أو نشطاً.");
                    }
                }

                string sql = @"
UPDATE sys_posting_rules
SET OVERRIDE_ACCOUNT_ID = @OVERRIDE_ACCOUNT_ID,
    COST_CENTER_ID = @COST_CENTER_ID,
    isEnabled = @isEnabled,
    updTime = NOW(),
    updBy = @UserName
WHERE ruleID = @ruleID;";
                // Override and cost center values of zero, negative, NULL or a missing column are
                // all stored as NULL. A missing or NULL isEnabled is saved as true, and a NULL
                // updBy becomes an empty string.
                MySqlParameter[] prm =
                {
                    new MySqlParameter("@ruleID", ruleID),
                    new MySqlParameter("@OVERRIDE_ACCOUNT_ID", GetNullableAccountValue(row, "OVERRIDE_ACCOUNT_ID")),
                    new MySqlParameter("@COST_CENTER_ID", GetNullableAccountValue(row, "COST_CENTER_ID")),
                    new MySqlParameter("@isEnabled", row.Table.Columns.Contains("isEnabled") && row["isEnabled"] != DBNull.Value ? Convert.ToBoolean(row["isEnabled"]) : true),
                    new MySqlParameter("@UserName", Convert.ToString(row["updBy"]) ?? string.Empty)
                };
                _db.ExecuteNonQuery(sql, prm);
            }
            // Runs once after every row is written, so the next resolution on any instance rereads
            // the saved values.
            InvalidateResolutionCache();
        }

        /// <summary>
        /// Clears only the override account for the trimmed key. The cost center override,
        /// isEnabled and updBy are left unchanged, and a blank key does nothing.
        /// </summary>
        public void ClearOverride(string ruleKey)
        {
            EnsureSchema();

            if (string.IsNullOrWhiteSpace(ruleKey))
                return;

            _db.ExecuteNonQuery(@"
UPDATE sys_posting_rules
SET OVERRIDE_ACCOUNT_ID = NULL,
    updTime = NOW()
WHERE ruleKey = @ruleKey;",
                new MySqlParameter[] { new MySqlParameter("@ruleKey", ruleKey.Trim()) });
            InvalidateResolutionCache();
        }

        /// <summary>
        /// Example cache key: connection key "C1", rule " sales.x ", fallback 0, no code and no
        /// emergency fallback give "C1|sales.x|0||0". Only resolutions with Exists set are stored,
        /// so blank or unknown keys query the database on every call. The cache holds one copy and
        /// each hit returns another copy, so a caller changing its result never alters the cache.
        /// </summary>
        public PostingRuleResolution GetRuleResolution(string ruleKey, int fallbackAccountId = 0, string fallbackAccountCode = null, bool allowEmergencyFallback = false)
        {
            // Shared-cache lookup. The cache key pins down the exact resolution request
            // plus the connection instance, so two service instances can safely share it.
            string cacheKey = _db.ConnectionCacheKey + "|" + (ruleKey ?? string.Empty).Trim() + "|" + fallbackAccountId +
                              "|" + (fallbackAccountCode ?? string.Empty) + "|" + (allowEmergencyFallback ? 1 : 0);
            EnsureResolutionCacheFresh();
            lock (ResolutionCacheSync)
            {
                Tuple<PostingRuleResolution, DateTime> cached;
                if (ResolutionCache.TryGetValue(cacheKey, out cached) &&
                    DateTime.UtcNow - cached.Item2 < ResolutionCacheTtl)
                {
                    return cached.Item1.Copy();
                }
            }

            var resolved = GetRuleResolutionUncached(ruleKey, fallbackAccountId, fallbackAccountCode, allowEmergencyFallback);
            // Disabled rules and alias-resolved rules both come back with Exists set, so they are
            // cached like any other found rule.
            if (resolved != null && resolved.Exists)
            {
                lock (ResolutionCacheSync)
                    ResolutionCache[cacheKey] = new Tuple<PostingRuleResolution, DateTime>(resolved.Copy(), DateTime.UtcNow);
            }
            return resolved;
        }

        /// <summary>
        /// The order of attempts is: a blank key goes straight to the optional fallback; an unknown
        /// key tries its read alias and then the fallback; a disabled rule goes only to the
        /// fallback; a found rule tries its override, then its default, then the fallback.
        /// </summary>
        private PostingRuleResolution GetRuleResolutionUncached(string ruleKey, int fallbackAccountId = 0, string fallbackAccountCode = null, bool allowEmergencyFallback = false)
        {
            EnsureSchema();

            // IsEnabled starts as true, so a key with no row reports enabled but not existing.
            // ResolveRequiredAccount relies on that pair when it chooses its message.
            var resolution = new PostingRuleResolution
            {
                RuleKey = ruleKey?.Trim() ?? string.Empty,
                IsEnabled = true
            };

            if (string.IsNullOrWhiteSpace(resolution.RuleKey))
            {
                if (allowEmergencyFallback)
                {
                    int emergencyId = ResolveFallbackAccountId(fallbackAccountCode, fallbackAccountId);
                    resolution.EffectiveAccountID = emergencyId;
                    resolution.EffectiveAccountCode = GetAccountCodeByID(emergencyId);
                    resolution.Source = emergencyId > 0 ? "fallback" : string.Empty;
                    resolution.UsedEmergencyFallback = emergencyId > 0;
                }

                return resolution;
            }

            const string sql = @"
SELECT ruleKey,
       moduleCode,
       ruleName,
       OVERRIDE_ACCOUNT_ID,
       defaultAccountId,
       DEFAULT_ACCOUNT_CODE,
       defaultAccountName,
           isRequired,
           isEnabled,
           expectedAccountType
FROM sys_posting_rules
WHERE ruleKey = @ruleKey
LIMIT 1";
            DataTable dt = new DataTable();
            _db.GetData(sql, new MySqlParameter[] { new MySqlParameter("@ruleKey", resolution.RuleKey) }, dt);

            if (dt.Rows.Count == 0)
            {
                // No row under this key: resolve through its read alias, if one is defined.
                string aliasOfRuleKey;
                // The self-alias check stops a key that aliases to itself from recursing forever.
                // The aliased result keeps the requested RuleKey and records the alias. Example:
                // alias "b" resolved by its override gives Source "alias:b->override". If the
                // alias finds no row, the original key falls through to its own fallback below.
                if (PostingRuleKeys.TryGetReadAlias(resolution.RuleKey, out aliasOfRuleKey)
                    && !string.Equals(aliasOfRuleKey, resolution.RuleKey, StringComparison.Ordinal))
                {
                    PostingRuleResolution aliased = GetRuleResolutionUncached(
                        aliasOfRuleKey, fallbackAccountId, fallbackAccountCode, allowEmergencyFallback);
                    if (aliased != null && aliased.Exists)
                    {
                        aliased.AliasOfRuleKey = aliasOfRuleKey;
                        aliased.RuleKey = resolution.RuleKey;
                        aliased.Source = string.IsNullOrEmpty(aliased.Source)
                            ? ("alias:" + aliasOfRuleKey)
                            : ("alias:" + aliasOfRuleKey + "->" + aliased.Source);
                        return aliased;
                    }
                }

                if (allowEmergencyFallback)
                {
                    int emergencyId = ResolveFallbackAccountId(fallbackAccountCode, fallbackAccountId);
                    resolution.EffectiveAccountID = emergencyId;
                    resolution.EffectiveAccountCode = GetAccountCodeByID(emergencyId);
                    resolution.Source = emergencyId > 0 ? "fallback" : string.Empty;
                    resolution.UsedEmergencyFallback = emergencyId > 0;
                }

                return resolution;
            }

            DataRow row = dt.Rows[0];
            resolution.Exists = true;
            resolution.ModuleCode = row["moduleCode"] == DBNull.Value ? string.Empty : Convert.ToString(row["moduleCode"]);
            // A NULL ruleName falls back to the key, which gives ResolveRequiredAccount a readable
            // label.
            resolution.RuleName = row["ruleName"] == DBNull.Value ? resolution.RuleKey : Convert.ToString(row["ruleName"]);
            resolution.IsRequired = row["isRequired"] != DBNull.Value && Convert.ToBoolean(row["isRequired"]);
            // A NULL isEnabled counts as enabled, while a NULL isRequired counts as not required.
            resolution.IsEnabled = row["isEnabled"] == DBNull.Value || Convert.ToBoolean(row["isEnabled"]);
            if (!resolution.IsEnabled)
            {
                // A disabled rule is an explicit opt-out: it never falls through to its
                // default or override account.
                if (allowEmergencyFallback)
                {
                    int emergencyId = ResolveFallbackAccountId(fallbackAccountCode, fallbackAccountId);
                    resolution.EffectiveAccountID = emergencyId;
                    resolution.EffectiveAccountCode = GetAccountCodeByID(emergencyId);
                    resolution.Source = emergencyId > 0 ? "fallback" : string.Empty;
                    resolution.UsedEmergencyFallback = emergencyId > 0;
                }

                return resolution;
            }

            int overrideAccountID = row["OVERRIDE_ACCOUNT_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["OVERRIDE_ACCOUNT_ID"]);
            int defaultAccountID = row["defaultAccountId"] == DBNull.Value ? 0 : Convert.ToInt32(row["defaultAccountId"]);
            string defaultAccountCode = row["DEFAULT_ACCOUNT_CODE"] == DBNull.Value ? string.Empty : Convert.ToString(row["DEFAULT_ACCOUNT_CODE"]);
            resolution.ExpectedAccountType = row["expectedAccountType"] != DBNull.Value
                ? (Convert.ToString(row["expectedAccountType"]) ?? string.Empty).Trim()
                : string.Empty;
            // The expected-type check is always run and recorded, but it blocks a candidate only
            // when the current chart standard is Uas2026.
            bool enforceExpectedType = ChartStandardResolver.Current == ChartStandard.Uas2026;

            if (overrideAccountID > 0)
            {
                // The override is passed as an id with no code, so for POS it must be a
                // transactional account and for any other module an account not flagged as a
                // parent. If the override fails that check or the type check, the default is tried
                // next.
                int effectiveOverrideAccountId = ResolveQuickAccountId(resolution.ModuleCode, overrideAccountID, null);
                if (effectiveOverrideAccountId > 0 && Try(resolution, effectiveOverrideAccountId, "override", enforceExpectedType))
                    return resolution;
            }

            // The default may be given by id, by code, or both. For non-POS modules a code is
            // looked up through GetMainAccountCode, which takes the lowest-id non-parent account.
            if (defaultAccountID > 0 || !string.IsNullOrWhiteSpace(defaultAccountCode))
            {
                int resolvedDefaultId = ResolveQuickAccountId(resolution.ModuleCode, defaultAccountID, defaultAccountCode);
                if (resolvedDefaultId > 0 && Try(resolution, resolvedDefaultId, "default", enforceExpectedType))
                    return resolution;
            }

            // This is reached when neither the override nor the default was accepted. TypeMismatch
            // may already be true from a rejected candidate, even though the fallback itself is
            // not type-checked.
            if (allowEmergencyFallback)
            {
                int fallbackId = ResolveFallbackAccountId(fallbackAccountCode, fallbackAccountId);
                resolution.EffectiveAccountID = fallbackId;
                resolution.EffectiveAccountCode = GetAccountCodeByID(fallbackId);
                resolution.Source = fallbackId > 0 ? "fallback" : string.Empty;
                resolution.UsedEmergencyFallback = fallbackId > 0;
            }

            return resolution;
        }

        /// <summary>
        /// Returns the account id as soon as it is positive. Otherwise it throws a user-facing
        /// error labelled with uiLabel, then the rule name, then the raw key. The message wording
        /// differs between a found-and-enabled rule with no usable account and a rule that is
        /// missing or disabled.
        /// </summary>
        public int ResolveRequiredAccount(string ruleKey, string uiLabel, int fallbackAccountId = 0, string fallbackAccountCode = null, bool allowEmergencyFallback = false)
        {
            var resolution = GetRuleResolution(ruleKey, fallbackAccountId, fallbackAccountCode, allowEmergencyFallback);
            if (resolution.IsResolved)
                return resolution.EffectiveAccountID;

            string label = string.IsNullOrWhiteSpace(uiLabel) ? (string.IsNullOrWhiteSpace(resolution.RuleName) ? ruleKey : resolution.RuleName) : uiLabel.Trim();
            string state = resolution.Exists && resolution.IsEnabled ? "بدون حساب فعّال مناسب" : "معطلة أو غير متوفرة";
            throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                "وقف الترحيل لأن القاعدة المطلوبة (" + label + ") " + state + ". يرجى مراجعة شاشة إعدادات الحسابات التلقائية."));
        }

        /// <summary>
        /// Only an override clears the flag: a required, enabled rule that has an engine and is
        /// active for the current sector is listed even when it has a default account. The module
        /// filter is trimmed and compared ignoring case.
        /// </summary>
        public DataTable GetMissingRequiredRules(string moduleCode = null)
        {
            DataTable dt = GetRulesTable();
            if (!dt.Columns.Contains("missingRequired"))
            {
                dt.Columns.Add("missingRequired", typeof(bool));
            }

            foreach (DataRow row in dt.Rows)
            {
                bool isRequired = row["isRequired"] != DBNull.Value && Convert.ToBoolean(row["isRequired"]);
                bool isEnabled = row["isEnabled"] == DBNull.Value || Convert.ToBoolean(row["isEnabled"]);
                int overrideId = row.Table.Columns.Contains("overrideAccountId") && row["overrideAccountId"] != DBNull.Value ? Convert.ToInt32(row["overrideAccountId"]) : 0;
                string ruleKeyValue = row.Table.Columns.Contains("ruleKey") ? Convert.ToString(row["ruleKey"]) : null;
                string moduleCodeValue = row.Table.Columns.Contains("moduleCode") ? Convert.ToString(row["moduleCode"]) : null;
                row["missingRequired"] = isRequired && isEnabled && overrideId <= 0 && PostingRuleKeys.HasEngine(ruleKeyValue) &&
                                         IsRuleActiveForCurrentSector(moduleCodeValue, ruleKeyValue);
            }

            var query = dt.AsEnumerable().Where(r => r.Field<bool>("missingRequired"));
            if (!string.IsNullOrWhiteSpace(moduleCode))
            {
                query = query.Where(r => string.Equals(Convert.ToString(r["moduleCode"]), moduleCode.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (!query.Any())
            {
                // CopyToDataTable throws on an empty sequence, so Clone is used instead, which
                // returns the same columns with no rows.
                return dt.Clone();
            }

            return query.CopyToDataTable();
        }

        /// <summary>
        /// Always allows the emergency fallback and never throws. It returns 0 when the rule, its
        /// alias, its override, its default and the fallback all give nothing.
        /// </summary>
        public int ResolveAccount(string ruleKey, int fallbackAccountId = 0, string fallbackAccountCode = null)
        {
            return GetRuleResolution(ruleKey, fallbackAccountId, fallbackAccountCode, allowEmergencyFallback: true).EffectiveAccountID;
        }

        /// <summary>
        /// Queries the table directly without using the resolution cache or read aliases. A blank
        /// key, a missing row or a disabled rule returns the caller's fallback. Otherwise a
        /// positive COST_CENTER_ID override wins over a positive DEFAULT_COST_CENTER_ID.
        /// </summary>
        public int? ResolveCostCenter(string ruleKey, int? fallbackCostCenterId)
        {
            EnsureSchema();

            if (string.IsNullOrWhiteSpace(ruleKey))
                return fallbackCostCenterId;

            DataTable dt = new DataTable();
            _db.GetData(@"
SELECT ruleKey,
       DEFAULT_COST_CENTER_ID,
       COST_CENTER_ID,
       isEnabled
FROM sys_posting_rules
WHERE ruleKey = @ruleKey
LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("@ruleKey", ruleKey.Trim()) }, dt);
            if (dt.Rows.Count == 0)
            {
                dt.Clear();
                _db.GetData(@"
SELECT ruleKey,
       DEFAULT_COST_CENTER_ID,
       COST_CENTER_ID,
       isEnabled
FROM sys_posting_rules
WHERE ruleKey = @ruleKey
LIMIT 1",
                    new MySqlParameter[] { new MySqlParameter("@ruleKey", ruleKey.Trim()) }, dt);
                if (dt.Rows.Count == 0)
                    return fallbackCostCenterId;
            }

            DataRow row = dt.Rows[0];
            bool isEnabled = row["isEnabled"] == DBNull.Value || Convert.ToBoolean(row["isEnabled"]);
            if (!isEnabled)
                return fallbackCostCenterId;

            int overrideCostCenterId = row["COST_CENTER_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["COST_CENTER_ID"]);
            if (overrideCostCenterId > 0)
                return overrideCostCenterId;

            int defaultCostCenterId = row["DEFAULT_COST_CENTER_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["DEFAULT_COST_CENTER_ID"]);
            if (defaultCostCenterId > 0)
                return defaultCostCenterId;

            return fallbackCostCenterId;
        }

        /// <summary>
        /// Each of these four wrappers passes a fixed PostingRuleKeys key to ResolveAccount, so all
        /// of them share its emergency fallback and return 0 when nothing resolves.
        /// </summary>
        public int ResolveFxRealizedGainAccount(int fallbackAccountId = 0, string fallbackAccountCode = null)
        {
            return ResolveAccount(PostingRuleKeys.FxRealizedGain, fallbackAccountId, fallbackAccountCode);
        }

        public int ResolveFxRealizedLossAccount(int fallbackAccountId = 0, string fallbackAccountCode = null)
        {
            return ResolveAccount(PostingRuleKeys.FxRealizedLoss, fallbackAccountId, fallbackAccountCode);
        }

        public int ResolveFxUnrealizedGainAccount(int fallbackAccountId = 0, string fallbackAccountCode = null)
        {
            return ResolveAccount(PostingRuleKeys.FxUnrealizedGain, fallbackAccountId, fallbackAccountCode);
        }

        public int ResolveFxUnrealizedLossAccount(int fallbackAccountId = 0, string fallbackAccountCode = null)
        {
            return ResolveAccount(PostingRuleKeys.FxUnrealizedLoss, fallbackAccountId, fallbackAccountCode);
        }

        /// <summary>
        /// Accepts or rejects one candidate account, and writes the account's details into the
        /// resolution only when it is accepted. Example: expected "Asset" with an actual type of
        /// "asset " is not a mismatch, because both sides are trimmed and compared ignoring case.
        /// </summary>
        private bool Try(PostingRuleResolution resolution, int accountId, string source, bool enforceExpectedType)
        {
            string code, accountType;
            GetAccountDetails(accountId, out code, out accountType);
            bool mismatch = IsExpectedTypeMismatched(resolution.ExpectedAccountType, accountType);
            if (mismatch)
            {
                // Always record the mismatch, even when enforcement is off.
                resolution.TypeMismatch = true;
            }
            if (mismatch && enforceExpectedType)
                return false; // fail closed: let final fallback path handle resolution

            resolution.EffectiveAccountID = accountId;
            resolution.EffectiveAccountCode = code;
            resolution.EffectiveAccountType = accountType;
            resolution.Source = source;
            return true;
        }

        /// <summary>
        /// Both outputs stay empty for an id of 0 or less, or when no GL_ACCOUNTS row matches. A
        /// NULL column becomes an empty string.
        /// </summary>
        private void GetAccountDetails(int accountId, out string accountCode, out string accountType)
        {
            accountCode = string.Empty;
            accountType = string.Empty;
            if (accountId <= 0)
                return;

            DataTable dt = new DataTable();
            _db.GetData(@"SELECT ACC_NO, accountType FROM GL_ACCOUNTS WHERE ACC_ID=@ACC_ID LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("@ACC_ID", accountId) }, dt);
            if (dt.Rows.Count == 0)
                return;

            accountCode = Convert.ToString(dt.Rows[0]["ACC_NO"]) ?? string.Empty;
            accountType = Convert.ToString(dt.Rows[0]["accountType"]) ?? string.Empty;
        }

        // UAS-2026 expected-type enforcement: an account assigned to a rule must match
        // the rule's declared expected type. Returns true when there is a mismatch and
        // the expected type is set. Caller decides whether to block the post.
        private static bool IsExpectedTypeMismatched(string expectedType, string actualType)
        {
            // A blank value on either side never counts as a mismatch. Example: expected "Expense"
            // and actual "Revenue" returns true, while expected "Expense" and an empty actual type
            // returns false.
            return !string.IsNullOrWhiteSpace(expectedType) &&
                   !string.IsNullOrWhiteSpace(actualType) &&
                   !string.Equals(expectedType.Trim(), actualType.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // Pure snapshot-driven resolver: the enabled / override / default / type-enforcement
        // chain, resolved in memory from pre-fetched maps.
        public static PostingRuleResolution ResolveFromSnapshot(
            string ruleKey,
            string moduleCode,
            bool isEnabled,
            bool isRequired,
            int overrideAccountId,
            int defaultAccountId,
            string defaultAccountCode,
            string expectedAccountType,
            IReadOnlyDictionary<int, AccountSnapshot> accountsById,
            IReadOnlyDictionary<string, List<AccountSnapshot>> accountsByCode,
            bool enforceExpectedType)
        {
            // There is no rule name in the inputs, so RuleName repeats the key, and Exists is
            // always true because the caller supplies the rule's fields.
            var resolution = new PostingRuleResolution
            {
                RuleKey = ruleKey ?? string.Empty,
                ModuleCode = moduleCode ?? string.Empty,
                RuleName = ruleKey ?? string.Empty,
                Exists = true,
                IsEnabled = isEnabled,
                IsRequired = isRequired,
                ExpectedAccountType = (expectedAccountType ?? string.Empty).Trim()
            };

            // A disabled rule or a missing map returns with EffectiveAccountID 0 and an empty
            // Source. This path has no emergency fallback.
            if (!isEnabled || accountsById == null || accountsByCode == null)
            {
                return resolution;
            }

            bool quick = IsQuickModule(moduleCode);
            // The candidates are tried in order: the override by id only, then the default by id
            // and code. A candidate with no positive id and a blank code is skipped.
            var candidates = new[]
            {
                Tuple.Create("override", overrideAccountId, (string)null),
                Tuple.Create("default", defaultAccountId, defaultAccountCode)
            };

            foreach (var candidate in candidates)
            {
                if (candidate.Item2 <= 0 && string.IsNullOrWhiteSpace(candidate.Item3)) continue;
                AccountSnapshot account = ResolveSnapshotAccount(candidate.Item2, candidate.Item3, accountsById, accountsByCode, quick);
                if (account == null) continue;

                bool mismatch = IsExpectedTypeMismatched(resolution.ExpectedAccountType, account.AccountType);
                if (mismatch) resolution.TypeMismatch = true;
                // Under enforcement a mismatched candidate is skipped rather than failing the
                // whole call, so a rejected override still lets the default be tried.
                if (mismatch && enforceExpectedType) continue;

                resolution.EffectiveAccountID = account.AccountID;
                resolution.EffectiveAccountCode = account.AccountCode;
                resolution.EffectiveAccountType = account.AccountType;
                resolution.Source = candidate.Item1;
                return resolution;
            }
            return resolution;
        }

        /// <summary>
        /// Result of one resolution. IsResolved is derived from EffectiveAccountID alone. Source is
        /// "override", "default", "fallback", an "alias:" chain, or empty.
        /// </summary>
        public sealed class PostingRuleResolution
        {
            public string RuleKey { get; set; } = string.Empty;
            public string ModuleCode { get; set; } = string.Empty;
            public string RuleName { get; set; } = string.Empty;
            public bool Exists { get; set; }
            public bool IsEnabled { get; set; }
            public bool IsRequired { get; set; }
            public int EffectiveAccountID { get; set; }
            public string EffectiveAccountCode { get; set; } = string.Empty;
            public string Source { get; set; } = string.Empty;
            public bool UsedEmergencyFallback { get; set; }
            public bool IsResolved { get { return EffectiveAccountID > 0; } }
            public string AliasOfRuleKey { get; set; } = string.Empty;
            public string ExpectedAccountType { get; set; } = string.Empty;
            public string EffectiveAccountType { get; set; } = string.Empty;
            public bool TypeMismatch { get; set; }

            /// <summary>
            /// Every property is a string, bool or int, so this copy shares no mutable state with
            /// the original. A property added to the class must also be added here, or cached
            /// copies will silently drop it.
            /// </summary>
            public PostingRuleResolution Copy()
            {
                return new PostingRuleResolution
                {
                    RuleKey = RuleKey,
                    ModuleCode = ModuleCode,
                    RuleName = RuleName,
                    Exists = Exists,
                    IsEnabled = IsEnabled,
                    IsRequired = IsRequired,
                    EffectiveAccountID = EffectiveAccountID,
                    EffectiveAccountCode = EffectiveAccountCode,
                    Source = Source,
                    UsedEmergencyFallback = UsedEmergencyFallback,
                    AliasOfRuleKey = AliasOfRuleKey,
                    ExpectedAccountType = ExpectedAccountType,
                    EffectiveAccountType = EffectiveAccountType,
                    TypeMismatch = TypeMismatch
                };
            }
        }

        /// <summary>
        /// One account as held in the snapshot maps. ResolveSnapshotAccount skips accounts with
        /// IsMainAccount set for every module except POS.
        /// </summary>
        public sealed class AccountSnapshot
        {
            public int AccountID { get; set; }
            public string AccountCode { get; set; } = string.Empty;
            public string AccountType { get; set; } = string.Empty;
            public bool IsMainAccount { get; set; }
        }

        /// <summary>
        /// The id lookup comes first. For non-POS modules a main account found by id is rejected
        /// and the code is tried instead. Example: code "4100" lists ids 7 (main), 3 and 5: a
        /// non-POS module gets 3, the lowest non-main id, and POS gets 7, because main accounts
        /// sort first.
        /// </summary>
        private static AccountSnapshot ResolveSnapshotAccount(int id, string code,
            IReadOnlyDictionary<int, AccountSnapshot> accountsById,
            IReadOnlyDictionary<string, List<AccountSnapshot>> accountsByCode,
            bool quick)
        {
            AccountSnapshot account;
            if (id > 0 && accountsById.TryGetValue(id, out account))
            {
                if (quick || !account.IsMainAccount) return account;
            }
            List<AccountSnapshot> list;
            if (!string.IsNullOrWhiteSpace(code) && accountsByCode.TryGetValue(code.Trim(), out list) && list != null)
            {
                if (!quick)
                    return list.Where(a => !a.IsMainAccount).OrderBy(a => a.AccountID).FirstOrDefault();
                return list.OrderByDescending(a => a.IsMainAccount).ThenBy(a => a.AccountID).FirstOrDefault();
            }
            return null;
        }

        private DataTable GetChartAccounts()
        {
            return GetAccountsLookup(false, null);
        }

        /// <summary>
        /// Only "POS" in any letter case counts, and a null module is not quick.
        /// </summary>
        private static bool IsQuickModule(string moduleCode)
        {
            return string.Equals(moduleCode, "POS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the row exists, is not flagged as a parent, is not deleted, has a
        /// non-empty code that does not end in ".00" or "0000", and has no non-deleted child
        /// accounts. Example: "5100.00" and "12000000" both fail. A missing row gives a null
        /// scalar, which ?? turns into false.
        /// </summary>
        private bool IsTransactionalAccountId(int accountID)
        {
            if (accountID <= 0)
                return false;

            return Convert.ToInt32(_db.ExecuteScalar(@"
SELECT CASE
         WHEN COALESCE(IS_PARENT_ACCOUNT, 0) = 0
          AND COALESCE(is_deleted, 0) = 0
          AND COALESCE(ACC_NO, '') <> ''
          AND COALESCE(ACC_NO, '') NOT LIKE '%.00'
          AND COALESCE(ACC_NO, '') NOT LIKE '%0000'
          AND NOT EXISTS(SELECT 1 FROM GL_ACCOUNTS child WHERE child.PARENT_ACC_ID = GL_ACCOUNTS.ACC_ID AND COALESCE(child.is_deleted, 0) = 0)
         THEN 1 ELSE 0
       END AS IsTransactional
FROM GL_ACCOUNTS
WHERE ACC_ID = @ACC_ID
LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("@ACC_ID", MySqlDbType.Int32) { Value = accountID } }) ?? 0) > 0;
        }

        /// <summary>
        /// POS goes through the stricter transactional path. Every other module accepts any account
        /// not flagged as a parent by id, or else the lowest-id non-parent account with the given
        /// code.
        /// </summary>
        private int ResolveQuickAccountId(string moduleCode, int fallbackAccountId = 0, string fallbackAccountCode = null)
        {
            if (!IsQuickModule(moduleCode))
                return TryResolveEffectiveAccountIdInternal(fallbackAccountId, fallbackAccountCode);

            return ResolveMainAccountId(fallbackAccountId, fallbackAccountCode);
        }

        /// <summary>
        /// When the id fails the transactional test, the code lookup is used. That lookup checks
        /// only the parent and deleted flags, not the code pattern or child accounts.
        /// </summary>
        private int ResolveMainAccountId(int accountID, string accountCode = null)
        {
            if (accountID > 0 && IsTransactionalAccountId(accountID))
                return accountID;

            if (!string.IsNullOrWhiteSpace(accountCode))
            {
                int byCode = ResolveMainAccountIdByCode(accountCode);
                if (byCode > 0)
                    return byCode;
            }

            return 0;
        }

        private int ResolveMainAccountIdByCode(string accountCode)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return 0;

            object result = _db.ExecuteScalar(@"
SELECT ACC_ID
FROM GL_ACCOUNTS
WHERE ACC_NO = @ACC_NO
  AND COALESCE(IS_PARENT_ACCOUNT, 0) = 0
  AND COALESCE(is_deleted, 0) = 0
LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("@ACC_NO", accountCode.Trim()) });

            return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
        }

        /// <summary>
        /// True only when the row exists and IS_PARENT_ACCOUNT is 0 or NULL. The deleted flag is
        /// not checked.
        /// </summary>
        private bool IsPostableAccount(int accountID)
        {
            if (accountID <= 0)
                return false;

            object result = _db.ExecuteScalar(@"
SELECT COALESCE(IS_PARENT_ACCOUNT, 0)
FROM GL_ACCOUNTS
WHERE ACC_ID = @ACC_ID
LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("@ACC_ID", accountID) });

            if (result == null || result == DBNull.Value)
                return false;

            return Convert.ToInt32(result) == 0;
        }

        /// <summary>
        /// Returns the lowest id of a non-parent account with this code, as the snapshot resolver
        /// takes, or 0 for a blank code or no match. The deleted flag is not checked.
        /// </summary>
        private int GetMainAccountCode(string accountCode)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
                return 0;

            object result = _db.ExecuteScalar(@"
SELECT ACC_ID
FROM GL_ACCOUNTS
WHERE ACC_NO = @ACC_NO
  AND COALESCE(IS_PARENT_ACCOUNT, 0) = 0
ORDER BY ACC_ID
LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("@ACC_NO", accountCode.Trim()) });

            return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
        }

        /// <summary>
        /// Clears every override account at once. Cost center overrides and enabled flags are left
        /// as they are.
        /// </summary>
        public void ResetAllOverridesToDefaults()
        {
            EnsureSchema();

            _db.ExecuteNonQuery(@"
UPDATE sys_posting_rules
SET OVERRIDE_ACCOUNT_ID = NULL,
    updTime = NOW()
WHERE OVERRIDE_ACCOUNT_ID IS NOT NULL;", (MySqlParameter[])null);
        }

        /// <summary>
        /// Example: id 42 is a parent and code "5100" matches non-parent ids 9 and 12, so the
        /// result is 9. With neither the id nor the code matching, the result is 0.
        /// </summary>
        private int TryResolveEffectiveAccountIdInternal(int accountID, string fallbackAccountCode = null)
        {
            if (accountID > 0 && IsPostableAccount(accountID))
                return accountID;

            if (!string.IsNullOrWhiteSpace(fallbackAccountCode))
            {
                int mainByCode = GetMainAccountCode(fallbackAccountCode);
                if (mainByCode > 0)
                    return mainByCode;
            }

            return 0;
        }

        /// <summary>
        /// Turns a row value into a query parameter value. Example: 17 stays the boxed int 17,
        /// while 0, a negative number, DBNull or a missing column all become DBNull. It is used for
        /// both account and cost center columns.
        /// </summary>
        private object GetNullableAccountValue(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return DBNull.Value;

            int value = Convert.ToInt32(row[columnName]);
            return value > 0 ? (object)value : DBNull.Value;
        }

        /// <summary>
        /// Returns an empty string for an id of 0 or less, a missing row, or a NULL ACC_NO. As a
        /// result, a fallback that finds nothing leaves EffectiveAccountCode empty.
        /// </summary>
        private string GetAccountCodeByID(int accountID)
        {
            if (accountID <= 0)
                return string.Empty;

            object result = _db.ExecuteScalar(@"
SELECT ACC_NO
FROM GL_ACCOUNTS
WHERE ACC_ID = @ACC_ID
LIMIT 1",
                new MySqlParameter[] { new MySqlParameter("@ACC_ID", accountID) });

            return result == null || result == DBNull.Value ? string.Empty : Convert.ToString(result);
        }

        /// <summary>
        /// The fallback code is tried first and matches only a non-parent account. The fallback
        /// id is used only if it is not a parent. Example: a code with no non-parent match and id 15
        /// that is not a parent gives 15. Neither matching gives 0.
        /// </summary>
        private int ResolveFallbackAccountId(string fallbackAccountCode, int fallbackAccountId)
        {
            // The code is tried before the id, which is the reverse of
            // TryResolveEffectiveAccountIdInternal. Example: code "2100" matching non-parent id 8,
            // together with a given id of 15, returns 8.
            int byCode = GetMainAccountCode(fallbackAccountCode);
            if (byCode > 0)
                return byCode;

            if (fallbackAccountId > 0 && IsPostableAccount(fallbackAccountId))
                return fallbackAccountId;

            return 0;
        }
    }
}
