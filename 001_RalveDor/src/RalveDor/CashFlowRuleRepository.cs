/*
 * Reads, caches, writes and deletes the configurable cash flow rules stored in cash_flow_rules,
 * and derives from them the account-code prefixes treated as cash roots. Reads go through
 * GetActiveRules, which keeps one static cache entry shared by all instances; each write path
 * (UpsertRule, DeleteRule, ResetDefaultRules) clears that entry and then the caches of other
 * services that depend on the rules. The static prefix helpers build a new repository, filter its
 * statement-role rules and fall back to the chart map's default cash roots when no rule yields a
 * prefix. Schema checks run before seeding or restoring, and restoring parses a CSV resource
 * embedded in the assembly, upserts each row by rule code inside one transaction, then runs a
 * final statement parameterized with every seed code and the statement-role module name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.Models;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;

namespace RalveDor
{
    /// <summary>
    /// طبقة الوصول لقواعد التدفق النقدي القابلة للتهيئة (جدول cash_flow_rules):
    /// قراءة القواعد مع كاش قصير، الحفظ والحذف، التحقق من جاهزية المخطط، واستعادة القواعد الافتراضية.
    /// </summary>
    public sealed class CashFlowRuleRepository : ClsStatic
    {
        /// <summary>
        /// Single shared cache slot, replaced as a whole and never edited in place; null means
        /// nothing is cached. Readers copy it to a local first so Rules, At and Fingerprint all
        /// come from one entry.
        /// </summary>
        private static volatile CacheEntry _cacheEntry;

        /// <summary>sourceModule لقواعد الأدوار البنيوية للميزانية.</summary>
        public const string StatementRoleSourceModule = "StatementRole";

        // StatementRole role keys - language-neutral business meaning (balance sheet / income statement).
        public const string RoleCash = "ROLE_CASH";
        public const string RoleFixedAssets = "ROLE_FIXED_ASSETS";
        public const string RoleInventory = "ROLE_INVENTORY";
        public const string RoleInvestments = "ROLE_INVESTMENTS";
        public const string RoleArTrade = "ROLE_AR_TRADE";
        public const string RoleArAccrued = "ROLE_AR_ACCRUED";
        public const string RoleOtherDebtors = "ROLE_OTHER_DEBTORS";
        public const string RoleApTrade = "ROLE_AP_TRADE";
        public const string RoleApAccrued = "ROLE_AP_ACCRUED";
        public const string RoleTaxPayable = "ROLE_TAX_PAYABLE";
        public const string RoleOtherCreditors = "ROLE_OTHER_CREDITORS";
        public const string RoleProvisions = "ROLE_PROVISIONS";
        public const string RoleEquity = "ROLE_EQUITY";
        public const string RoleLoans = "ROLE_LOANS";
        public const string RoleRevOperating = "ROLE_REV_OPERATING";
        public const string RoleRevTransfer = "ROLE_REV_TRANSFER";
        public const string RoleRevFx = "ROLE_REV_FX";
        public const string RoleExpSupplies = "ROLE_EXP_SUPPLIES";
        public const string RoleExpOperating = "ROLE_EXP_OPERATING";
        public const string RoleExpDepreciation = "ROLE_EXP_DEPRECIATION";
        public const string RoleExpTaxes = "ROLE_EXP_TAXES";
        public const string RoleInvestingReceivables = "ROLE_INVESTING_RECEIVABLES";
        public const string RoleInvestingPayables = "ROLE_INVESTING_PAYABLES";
        public const string RoleNonCashOther = "ROLE_NONCASH_OTHER";
        public const string RoleCashRestricted = "ROLE_CASH_RESTRICTED";

        /// <summary>
        /// Guards RoleSeedVerified, because HashSet is not synchronized on its own.
        /// </summary>
        private static readonly object RoleSeedSync = new object();
        /// <summary>
        /// Connection cache keys for which SeedStatementRoleDefaults has already run the coverage
        /// check in this process; ResetDefaultRules removes the current key so the check runs again
        /// after a restore.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> RoleSeedVerified =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>Error raised when the active chart standard has no protected seed set.</summary>
        public const string RestoreDefaultRulesUnavailableReason =
            "استعادة القواعد الافتراضية متاحة لقواعد الدليل المحاسبي الموحد 2026 فقط؛ فمصدرها قالب قاعدة البيانات نفسه. على الدليل القديم لا قوائم قواعد في البرنامج: أعد إنشاء القاعدة من القالب (المثبّت / إنشاء قاعدة جديدة) لتحصل على قواعد التدفق النقدي الكاملة.";

        /// <summary>Resource of the bundled 2026 user-facing seed rules.</summary>
        public const string TemplateRules2026ResourceName = "RalveDor.Resources.UasCashFlowRules2026.csv";

        /// <summary>
        /// Runs once, before the type is first used, and registers InvalidateRuleCache with
        /// DaqiqDatabaseContext under this class's name, so that context can drop the static cache.
        /// </summary>
        static CashFlowRuleRepository()
        {
            DaqiqDatabaseContext.Register("CashFlowRuleRepository", InvalidateRuleCache);
        }

        /// <summary>تفريغ الكاش يدويًا (يُستدعى بعد أي تحديث).</summary>
        public static void InvalidateRuleCache()
        {
            // After this, the next GetActiveRules call queries the database, and inside a
            // transaction the fingerprint shortcut is also gone because no entry is left to
            // compare against.
            _cacheEntry = null;
        }

        /// <summary>Validate that the rule tables, columns, indexes and constraints are in place.</summary>
        public void EnsureSchema(MySqlTransaction transaction = null)
        {
            // The application-wide schema validation runs only outside a transaction; inside one,
            // only the rule-specific checks below run.
            if (transaction == null)
            {
                DaqiqSchemaContract.ValidateApplicationSchema(DatabaseAccess, false);
            }

            // Throws InvalidOperationException at the first missing table, column, index or
            // constraint.
            EnsureRuleSchemaReady(transaction);
        }

        public void SeedDefaultRules(MySqlTransaction transaction = null)
        {
            // No rows are written here; the method only runs the schema checks, so a database
            // without the rule tables surfaces as an exception.
            EnsureSchema(transaction);
        }

        public void SeedStatementRoleDefaults(MySqlTransaction transaction = null)
        {
            // Verification is recorded per database connection key, so switching databases runs
            // the coverage check again.
            var key = DatabaseAccess.ConnectionCacheKey;
            // The lock covers only the set lookups and not EnsureCashRoleCoverage, so concurrent
            // callers with the same key can each run the check before either records the key.
            lock (RoleSeedSync)
            {
                if (RoleSeedVerified.Contains(key))
                {
                    return;
                }
            }
            // Without a transaction, EnsureCashRoleCoverage logs and swallows its own errors, so
            // the key is still marked verified after a failed check. With a transaction it
            // rethrows, and the key is not added.
            EnsureCashRoleCoverage(transaction);
            lock (RoleSeedSync)
            {
                RoleSeedVerified.Add(key);
            }
        }

        public System.Collections.Generic.List<CashFlowRule> GetStatementRoleRules(MySqlTransaction transaction = null)
        {
            // Keeps statement-role rules with a non-blank bucket, sorts by ascending priority,
            // then puts longer account codes first, then orders by rule id. Example: two
            // priority-10 rules with codes "1" and "11" come out as "11" before "1".
            return GetActiveRules(false, transaction).Where(i => string.Equals(i.SourceModule, StatementRoleSourceModule, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(i.CashFlowBucket)).OrderBy(i => i.Priority).ThenByDescending(i => (i.AccountCode ?? string.Empty).Length).ThenBy(i => i.RuleID).ToList();
        }

        public static string[] GetCashAccountPrefixes()
        {
            // Before a database is applied, no query is attempted. The default array is cloned so
            // a caller cannot change the shared chart-map array.
            if (!RalveDor.Classes.DatabaseAccess.IsDatabaseApplied)
            {
                return (string[])DefaultCashRootPrefixes.Clone();
            }

            try
            {
                // Goes through GetActiveRules, so while the cache is fresh this costs no database
                // read.
                var fromRules = ExtractCashRootPrefixes(new CashFlowRuleRepository().GetStatementRoleRules());
                // Reset on every successful read, even one that yields no prefixes, so a later
                // failure is logged again.
                _cashPrefixFaultLogged = false;
                if (fromRules.Length > 0)
                {
                    return fromRules;
                }
            }
            catch (Exception ex)
            {
                // Only the first failure in an unbroken run of failures is logged; later ones fall
                // through to the defaults silently.
                if (!_cashPrefixFaultLogged)
                {
                    _cashPrefixFaultLogged = true;
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.Accounting,
                        "تفادي القاعدة المكسورة في تحديد جذور النقد",
                        null,
                        "CashFlowRuleRepository",
                        "تعذّر قراءة قواعد الأدوار من قاعدة البيانات — سيُستخدم الدليل 2026: " + string.Join(",", DefaultCashRootPrefixes) + UiStrings.LdI(),
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                }
            }

            // No usable role rules: fall back to the UAS 2026 cash roots.
            return (string[])DefaultCashRootPrefixes.Clone();
        }

        /// <summary>
        /// Shared across all threads and callers without synchronization; it only throttles
        /// logging.
        /// </summary>
        private static bool _cashPrefixFaultLogged;

        public static bool IsCashAccountCode(string accountCode)
        {
            // Null, empty or whitespace codes are never cash.
            if (string.IsNullOrWhiteSpace(accountCode))
            {
                return false;
            }

            // Ordinal prefix test on the untrimmed code. Example: with prefixes {"11"}, "1102" is
            // cash, while " 1102" and "12" are not.
            foreach (var prefix in GetCashAccountPrefixes())
            {
                if (accountCode.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        // كاش (10 دقائق) خارج Transaction؛ داخل Transaction يُعاد استخدامه فقط إن تطابقت بصمة القواعد.
        public System.Collections.Generic.List<CashFlowRule> GetActiveRules(bool forceRefresh = false, MySqlTransaction transaction = null)
        {
            // Snapshot of the volatile field, so the checks and the returned rules both come from
            // the same entry even if another thread replaces it.
            var cached = _cacheEntry;
            if (!forceRefresh && transaction == null && cached != null)
            {
                // The time test applies only outside a transaction. Entries written inside a
                // transaction carry At = DateTime.MinValue, so they never pass it and can be
                // reused only through a matching fingerprint.
                if ((DateTime.Now - cached.At).TotalMinutes < 10)
                {
                    // Returns clones, so callers may change the rules they receive without
                    // altering the cache.
                    return cached.Rules.Select(CloneRule).ToList();
                }
            }

            // forceRefresh skips the fingerprint query, and the entry stored below then has a null
            // fingerprint. Outside a transaction the fingerprint is still read when the cache is
            // stale, so that entry can later be reused inside a transaction.
            var fingerprint = forceRefresh ? null : ReadRuleFingerprint(transaction);
            // Inside a transaction the cache is reused only when a fingerprint was read and equals
            // the stored one exactly. A null fingerprint on either side never matches.
            if (!forceRefresh && transaction != null && cached != null && fingerprint != null && string.Equals(fingerprint, cached.Fingerprint, StringComparison.Ordinal))
            {
                return cached.Rules.Select(CloneRule).ToList();
            }

            var rules = new System.Collections.Generic.List<CashFlowRule>();
            // The transaction path reads through the transaction's own connection, so rows written
            // earlier in the same transaction are seen. The other path fills a DataTable through
            // DatabaseAccess. Both run the same query text.
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(UiStrings.Ldi(), transaction.Connection, transaction))
                {
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            rules.Add(MapRuleRecord(rdr));
                        }
                    }
                }
            }
            else
            {
                var dt = new DataTable();
                DatabaseAccess.GetData(UiStrings.Ldi(), null, dt);
                foreach (DataRow row in dt.Rows)
                {
                    rules.Add(MapRuleRow(row));
                }
            }

            // Outside a transaction the entry is timestamped now. Inside one, it is stored only
            // with a known fingerprint and with At = MinValue, so it never serves a later
            // non-transaction read on age alone. A forced refresh inside a transaction leaves the
            // cache untouched.
            if (transaction == null)
            {
                _cacheEntry = new CacheEntry { Rules = rules.Select(CloneRule).ToList(), At = DateTime.Now, Fingerprint = fingerprint };
            }
            else if (fingerprint != null)
            {
                _cacheEntry = new CacheEntry { Rules = rules.Select(CloneRule).ToList(), At = DateTime.MinValue, Fingerprint = fingerprint };
            }
            // The caller gets the freshly mapped list, and the cache keeps its own clones.
            return rules;
        }

        /// <summary>
        /// Null, DBNull or blank results become null. Only MySqlException is absorbed; any other
        /// exception reaches the caller.
        /// </summary>
        private string ReadRuleFingerprint(MySqlTransaction transaction)
        {
            try
            {
                var value = RunScalar(UiStrings.LdJ(), null, transaction);
                var text = value == null || value == DBNull.Value ? null : Convert.ToString(value);
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch (MySqlException)
            {
                // Fingerprint unavailable: treat as unknown.
                return null;
            }
        }

        /// <summary>
        /// The cache is cleared only after the write returns. A failed write throws before that,
        /// leaving the previous cache entry in place.
        /// </summary>
        public void UpsertRule(CashFlowRule rule, MySqlTransaction transaction = null)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            UpsertRuleInternal(rule, transaction, true);
            InvalidateRuleCache();
            ClearCashFlowRuleDependentCaches();
        }

        /// <summary>
        /// A RuleID above zero means update that row; zero or below means insert a new row.
        /// </summary>
        private void UpsertRuleInternal(CashFlowRule rule, MySqlTransaction transaction, bool requireUniqueCodeBeforeInsert)
        {
            if (rule.RuleID > 0)
            {
                // Only updates get this pre-check. Inserts are checked only by the database's
                // ux_cash_flow_rules_rule_code unique index, whose presence EnsureRuleIndexesReady
                // requires.
                if (requireUniqueCodeBeforeInsert)
                {
                    // Counts other rows with the same code. A null rule code is sent as SQL NULL,
                    // and "= NULL" matches no row, so it never counts as a duplicate.
                    const string dupSql = "SELECT COUNT(*) FROM cash_flow_rules WHERE rule_code = ?ruleCode AND rule_id <> ?ruleId;";
                    var dupParams = new[]
                    {
                        new MySqlParameter("?ruleCode", MySqlDbType.VarChar) { Value = (object)rule.RuleCode ?? DBNull.Value },
                        new MySqlParameter("?ruleId", MySqlDbType.Int64) { Value = rule.RuleID }
                    };
                    // The null coalesce turns a null scalar into zero before conversion.
                    if (Convert.ToInt64(RunScalar(dupSql, dupParams, transaction) ?? 0L) > 0)
                    {
                        throw new InvalidOperationException("رمز القاعدة «" + rule.RuleCode + "» مستخدم بالفعل لقاعدة أخرى. اختر رمزًا يصعب تكراره (مثل TPL_TAX_PAYABLE مع البادئة).");
                    }
                }

                // The update uses the same 15 rule parameters as the insert plus ?ruleId at the
                // end, so 16 parameters in all, with ?ruleId at index 15.
                var values = RuleParameters(rule);
                var updateParams = new MySqlParameter[values.Length + 1];
                Array.Copy(values, updateParams, values.Length);
                updateParams[updateParams.Length - 1] = new MySqlParameter("?ruleId", MySqlDbType.Int64) { Value = rule.RuleID };
                RunSql(UiStrings.LdM(), updateParams, transaction);
                return;
            }

            // The insert passes no ?ruleId; the rule object's RuleID is not updated after the
            // insert.
            var insertParams = RuleParameters(rule);
            RunSql(UiStrings.Ldm(), insertParams, transaction);
        }

        private static MySqlParameter[] RuleParameters(CashFlowRule rule)
        {
            // Fixed set of 15 parameters whose names must match the placeholders in both the
            // insert and the update SQL. Null strings and empty nullable ints become DBNull, and
            // enums are sent as their int values.
            var parameters = new MySqlParameter[15];
            parameters[0] = new MySqlParameter("?ruleCode", MySqlDbType.VarChar) { Value = (object)rule.RuleCode ?? DBNull.Value };
            parameters[1] = new MySqlParameter("?name", MySqlDbType.VarChar) { Value = (object)rule.RuleName ?? DBNull.Value };
            parameters[2] = new MySqlParameter("?active", MySqlDbType.Bit) { Value = rule.IsActive };
            parameters[3] = new MySqlParameter("?priority", MySqlDbType.Int32) { Value = rule.Priority };
            parameters[4] = new MySqlParameter("?matchMode", MySqlDbType.Int32) { Value = (int)rule.MatchMode };
            parameters[5] = new MySqlParameter("?code2", MySqlDbType.VarChar) { Value = (object)rule.AccountCode ?? DBNull.Value };
            parameters[6] = new MySqlParameter("?pattern", MySqlDbType.VarChar) { Value = (object)rule.AccountNamePattern ?? DBNull.Value };
            parameters[7] = new MySqlParameter("?direction", MySqlDbType.Int32) { Value = (int)rule.Direction };
            parameters[8] = new MySqlParameter("?module", MySqlDbType.VarChar) { Value = (object)rule.SourceModule ?? DBNull.Value };
            parameters[9] = new MySqlParameter("?docType", MySqlDbType.VarChar) { Value = (object)rule.SourceDocType ?? DBNull.Value };
            parameters[10] = new MySqlParameter("?regHead", MySqlDbType.Int32) { Value = rule.RegHeadType.HasValue ? (object)rule.RegHeadType.Value : DBNull.Value };
            parameters[11] = new MySqlParameter("?treatment", MySqlDbType.Int32) { Value = (int)rule.Treatment };
            parameters[12] = new MySqlParameter("?section", MySqlDbType.Int32) { Value = rule.CashFlowSection.HasValue ? (object)rule.CashFlowSection.Value : DBNull.Value };
            parameters[13] = new MySqlParameter("?bucket", MySqlDbType.VarChar) { Value = (object)rule.CashFlowBucket ?? DBNull.Value };
            parameters[14] = new MySqlParameter("?notes", MySqlDbType.VarChar) { Value = (object)rule.Notes ?? DBNull.Value };
            return parameters;
        }

        public void DeleteRule(long ruleId)
        {
            // Non-positive ids return without any database call and without clearing caches.
            if (ruleId <= 0)
            {
                return;
            }
            // Always runs outside any transaction.
            RunSql(UiStrings.Ldp(), new[] { new MySqlParameter(UiStrings.adn(), MySqlDbType.Int64) { Value = ruleId } }, null);
            InvalidateRuleCache();
            ClearCashFlowRuleDependentCaches();
        }

        /// <summary>
        /// Called after InvalidateRuleCache on each write path. It clears the settings summary
        /// cache and the cash box lookup cache, and marks a named cache dirty in
        /// MelroliaCacheInvalidationService.
        /// </summary>
        private static void ClearCashFlowRuleDependentCaches()
        {
            CriticalSettingsService.InvalidateSummaryCache();
            Account.InvalidateCashBoxLookupCache();
            RalveDor.Classes.MelroliaCacheInvalidationService.MarkDirty(UiStrings.boE(), UiStrings.LdQ());
        }

        /// <summary>
        /// Checks run in a fixed order: rule table, second table, rule-table columns, second-table
        /// columns, then indexes. The first missing item throws, so later items are not reported.
        /// </summary>
        private void EnsureRuleSchemaReady(MySqlTransaction transaction)
        {
            if (!TableExists("cash_flow_rules", transaction))
            {
                throw new InvalidOperationException(
                    "لا يمكن ضمان جدول قواعد التدفق النقدي قبل تهيئة قاعدة البيانات. " +
                    "تأكد من اكتمال إنشاء قاعدة البيانات قبل استخدام الميزة المحاسبية.");
            }

            if (!TableExists(UiStrings.cFH(), transaction))
            {
                throw new InvalidOperationException(UiStrings.LdR());
            }

            var ruleTableColumns = new[]
            {
                UiStrings.cED(), UiStrings.dLn(), UiStrings.dLO(), UiStrings.dLo(), UiStrings.dLP(), UiStrings.CRS(),
                UiStrings.CRs(), UiStrings.CRT(), UiStrings.eM(), UiStrings.HA(), UiStrings.HB(), UiStrings.HC()
            };
            // Covers every column name that MapRuleRecord and MapRuleRow read, plus two more.
            var secondTableColumns = new[]
            {
                UiStrings.cFg(), UiStrings.ehR(), UiStrings.FB(), UiStrings.tR(), UiStrings.eIF(), UiStrings.ehP(),
                "AccountCode", UiStrings.eIy(), UiStrings.dKx(), UiStrings.CRS(), UiStrings.CRs(), UiStrings.bes(),
                UiStrings.ehr(), UiStrings.dLn(), UiStrings.dLO(), UiStrings.HA(), UiStrings.HB(), UiStrings.HC()
            };

            foreach (var column in ruleTableColumns)
            {
                if (!ColumnExists("cash_flow_rules", column, transaction))
                {
                    // The message is two resource strings placed around the missing column's name.
                    throw new InvalidOperationException(UiStrings.Ldr() + column + UiStrings.LdS());
                }
            }

            foreach (var column in secondTableColumns)
            {
                if (!ColumnExists(UiStrings.cFH(), column, transaction))
                {
                    throw new InvalidOperationException(UiStrings.Lds() + column + UiStrings.LdS());
                }
            }

            EnsureRuleIndexesReady(transaction);
        }

        private void EnsureRuleIndexesReady(MySqlTransaction transaction)
        {
            // The scalar result, with null read as an empty string, must start with
            // UiStrings.EUF(), compared case-insensitively. The outcome is memoized through
            // DaqiqSchemaProbeCache under the UiStrings.LdT() key.
            if (!DaqiqSchemaProbeCache.Get(DatabaseAccess, UiStrings.LdT(), () =>
                Convert.ToString(RunScalar(MessageTexts.aym(), null, transaction) ?? string.Empty)
                    .StartsWith(UiStrings.EUF(), StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(UiStrings.Ldt());
            }

            // Both unique indexes must exist: one on the account code and one on the rule code.
            // UpsertRuleInternal's inserts depend on the rule-code index to reject duplicates.
            if (!HasUniqueIndex("cash_flow_rules", "ux_cash_flow_rules_account_code", transaction)
                || !HasUniqueIndex("cash_flow_rules", "ux_cash_flow_rules_rule_code", transaction))
            {
                throw new InvalidOperationException(
                    "لا يمكن ضمان الفهارس الفريدة لقواعد التدفق النقدي قبل تهيئة قاعدة البيانات. " +
                    "تأكد من اكتمال إنشاء قاعدة البيانات بالـ schema الموحّد.");
            }

            // The named check constraint must also be present, or the rule schema counts as
            // incomplete.
            if (!HasCheckConstraint("cash_flow_rules", "ck_rules_module_type_range", transaction))
            {
                throw new InvalidOperationException(
                    "لا يمكن ضمان المغلف الذي يقيّد تطابق اسم المستند مع نطاق نوع الرقاع؛ قاعدة البيانات لم تكتمل تهيئة القواعد.");
            }
        }

        private bool TableExists(string tableName, MySqlTransaction transaction)
        {
            // The transaction argument is not forwarded; the probe runs through DatabaseAccess and
            // its cache.
            return DaqiqSchemaProbeCache.TableExists(DatabaseAccess, tableName);
        }

        private bool ColumnExists(string tableName, string columnName, MySqlTransaction transaction)
        {
            // As with TableExists, the probe goes through DatabaseAccess, not the transaction.
            return DaqiqSchemaProbeCache.ColumnExists(DatabaseAccess, tableName, columnName);
        }

        private bool HasUniqueIndex(string tableName, string indexName, MySqlTransaction transaction)
        {
            // The memo key joins a fixed prefix, the table name, a separator and the index name,
            // so each table and index pair is probed and cached separately. Any count above zero
            // means the index exists.
            return DaqiqSchemaProbeCache.Get(DatabaseAccess, UiStrings.Ldw() + tableName + UiStrings.El() + indexName, () =>
                Convert.ToInt32(RunScalar(
                    MessageTexts.ayN(),
                    new[]
                    {
                        new MySqlParameter("?tableName", MySqlDbType.VarChar) { Value = tableName },
                        new MySqlParameter("?indexName", MySqlDbType.VarChar) { Value = indexName }
                    },
                    transaction)) > 0);
        }

        private bool HasCheckConstraint(string tableName, string constraintName, MySqlTransaction transaction)
        {
            // Same pattern as HasUniqueIndex, with its own key prefix. A null scalar is read as
            // zero, so the constraint counts as missing.
            return DaqiqSchemaProbeCache.Get(DatabaseAccess, UiStrings.LdX() + tableName + UiStrings.El() + constraintName, () =>
                Convert.ToInt32(RunScalar(MessageTexts.ayO(), new[]
                {
                    new MySqlParameter("?tableName", MySqlDbType.VarChar) { Value = tableName },
                    new MySqlParameter("?constraintName", MySqlDbType.VarChar) { Value = constraintName }
                }, transaction) ?? 0) > 0);
        }

        private CashFlowRule MapRuleRecord(IDataRecord record)
        {
            // The non-nullable numeric fields use Convert, which throws on DBNull. RuleCode and
            // RuleName use Convert.ToString, which turns DBNull into an empty string rather than
            // null. Enum values are cast without a range check.
            return new CashFlowRule
            {
                RuleID = Convert.ToInt64(record[UiStrings.cFg()]),
                RuleCode = Convert.ToString(record[UiStrings.ehR()]),
                RuleName = Convert.ToString(record[UiStrings.FB()]),
                IsActive = Convert.ToBoolean(record[UiStrings.tR()]),
                Priority = Convert.ToInt32(record[UiStrings.eIF()]),
                MatchMode = (CashFlowMatchMode)Convert.ToInt32(record[UiStrings.ehP()]),
                AccountCode = TextOrNull(record["AccountCode"]),
                AccountNamePattern = TextOrNull(record[UiStrings.eIy()]),
                Direction = (CashFlowEntryDirection)Convert.ToInt32(record[UiStrings.dKx()]),
                SourceModule = TextOrNull(record[UiStrings.CRS()]),
                SourceDocType = TextOrNull(record[UiStrings.CRs()]),
                RegHeadType = IntOrNull(record[UiStrings.bes()]),
                Treatment = (CashFlowTreatment)Convert.ToInt32(record[UiStrings.ehr()]),
                CashFlowSection = IntOrNull(record[UiStrings.dLn()]),
                CashFlowBucket = TextOrNull(record[UiStrings.dLO()]),
                Notes = TextOrNull(record[UiStrings.HA()])
            };
        }

        private CashFlowRule MapRuleRow(DataRow row)
        {
            // Same mapping as MapRuleRecord, but for DataTable rows; the two must be kept in step
            // when a column is added.
            return new CashFlowRule
            {
                RuleID = Convert.ToInt64(row[UiStrings.cFg()]),
                RuleCode = Convert.ToString(row[UiStrings.ehR()]),
                RuleName = Convert.ToString(row[UiStrings.FB()]),
                IsActive = Convert.ToBoolean(row[UiStrings.tR()]),
                Priority = Convert.ToInt32(row[UiStrings.eIF()]),
                MatchMode = (CashFlowMatchMode)Convert.ToInt32(row[UiStrings.ehP()]),
                AccountCode = TextOrNull(row["AccountCode"]),
                AccountNamePattern = TextOrNull(row[UiStrings.eIy()]),
                Direction = (CashFlowEntryDirection)Convert.ToInt32(row[UiStrings.dKx()]),
                SourceModule = TextOrNull(row[UiStrings.CRS()]),
                SourceDocType = TextOrNull(row[UiStrings.CRs()]),
                RegHeadType = IntOrNull(row[UiStrings.bes()]),
                Treatment = (CashFlowTreatment)Convert.ToInt32(row[UiStrings.ehr()]),
                CashFlowSection = IntOrNull(row[UiStrings.dLn()]),
                CashFlowBucket = TextOrNull(row[UiStrings.dLO()]),
                Notes = TextOrNull(row[UiStrings.HA()])
            };
        }

        private static string TextOrNull(object value)
        {
            // DBNull becomes null. A C# null becomes an empty string through Convert.ToString.
            return value == DBNull.Value ? null : Convert.ToString(value);
        }

        private static int? IntOrNull(object value)
        {
            // DBNull becomes null. Any other value goes through Convert.ToInt32, which turns a C#
            // null into 0.
            return value != DBNull.Value ? Convert.ToInt32(value) : (int?)null;
        }

        private CashFlowRule CloneRule(CashFlowRule rule)
        {
            // Copies all 16 properties field by field. A new CashFlowRule property must also be
            // added here, in both mappers, in RuleParameters and in the CSV loader, or it is lost
            // on some path.
            return new CashFlowRule
            {
                RuleID = rule.RuleID,
                RuleCode = rule.RuleCode,
                RuleName = rule.RuleName,
                IsActive = rule.IsActive,
                Priority = rule.Priority,
                MatchMode = rule.MatchMode,
                AccountCode = rule.AccountCode,
                AccountNamePattern = rule.AccountNamePattern,
                Direction = rule.Direction,
                SourceModule = rule.SourceModule,
                SourceDocType = rule.SourceDocType,
                RegHeadType = rule.RegHeadType,
                Treatment = rule.Treatment,
                CashFlowSection = rule.CashFlowSection,
                CashFlowBucket = rule.CashFlowBucket,
                Notes = rule.Notes
            };
        }

        private object RunScalar(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            // With a transaction, the command is bound to that transaction and its connection;
            // without one, DatabaseAccess runs it. Parameters are added only when there are any.
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    if (parameters != null && parameters.Length > 0)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    return cmd.ExecuteScalar();
                }
            }
            return DatabaseAccess.ExecuteScalar(sql, parameters);
        }

        private void RunSql(string sql, MySqlParameter[] parameters, MySqlTransaction transaction)
        {
            // Same routing as RunScalar, for statements whose result is not read.
            if (transaction != null)
            {
                using (var cmd = new MySqlCommand(sql, transaction.Connection, transaction))
                {
                    if (parameters != null && parameters.Length > 0)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                DatabaseAccess.RunSql(sql, parameters);
            }
        }

        /// <summary>استعادة القواعد الافتراضية متاحة فقط مع الدليل المحاسبي الموحد 2026.</summary>
        public static bool CanRestoreDefaultRules
        {
            // True only when the resolved chart standard is Uas2026; any other standard blocks
            // ResetDefaultRules.
            get { return ChartStandardResolver.Current == RalveDor.AppClasses.Accounts.Chart.ChartStandard.Uas2026; }
        }

        public void ResetDefaultRules(MySqlTransaction transaction = null)
        {
            // The standard is checked before any schema query or resource read.
            if (!CanRestoreDefaultRules)
            {
                throw new InvalidOperationException(RestoreDefaultRulesUnavailableReason);
            }

            EnsureSchema(transaction);
            var seeds = LoadTemplateRules();
            // An empty seed list stops the restore before anything is written.
            if (seeds.Count == 0)
            {
                throw new InvalidOperationException("تعذّر تحميل ملفّ قواعد الدليل الموحد (مورد مضمّن ناقص).");
            }

            // A caller-supplied transaction is used as is, and committing it is left to the
            // caller; otherwise the whole seeding runs inside one DatabaseAccess.InTransaction
            // call.
            if (transaction != null)
            {
                SeedTemplateRulesList(seeds, transaction);
            }
            else
            {
                DatabaseAccess.InTransaction(delegate(MySqlConnection c, MySqlTransaction tr)
                {
                    SeedTemplateRulesList(seeds, tr);
                });
            }

            lock (RoleSeedSync)
            {
                // Forgets the coverage verification for this database, so the next
                // SeedStatementRoleDefaults call checks the restored rules again.
                RoleSeedVerified.Remove(DatabaseAccess.ConnectionCacheKey);
            }
            InvalidateRuleCache();
            ClearCashFlowRuleDependentCaches();
        }

        /// <summary>Bundled 2026 user-facing seed rules (source of truth for «restore defaults»).</summary>
        private System.Collections.Generic.List<CashFlowRule> LoadTemplateRules()
        {
            // Parses the resource again on each call, so the RuleID values set later on the seeds
            // never carry over between restores.
            return LoadEngineSeedResource();
        }

        private void SeedTemplateRulesList(System.Collections.Generic.List<CashFlowRule> seeds, MySqlTransaction transaction)
        {
            // Each seed is matched to an existing row by its trimmed rule code. A match becomes an
            // update of that row; no match becomes an insert. The duplicate-code pre-check is
            // skipped here.
            foreach (var seed in seeds)
            {
                var existingId = RunScalar(UiStrings.LdY(), new[]
                {
                    new MySqlParameter("?ruleCode", MySqlDbType.VarChar) { Value = seed.RuleCode.Trim() }
                }, transaction);
                // A null or DBNull lookup result gives RuleID 0, which makes UpsertRuleInternal
                // insert the seed.
                seed.RuleID = existingId == null || existingId == DBNull.Value ? 0L : Convert.ToInt64(existingId);
                UpsertRuleInternal(seed, transaction, false);
            }

            var keepParams = new List<MySqlParameter>();
            var keepNames = new List<string>();
            // One placeholder per seed. Example: three seeds give ?seedCode0, ?seedCode1 and
            // ?seedCode2, plus the module parameter added below, so four parameters in all.
            for (var i = 0; i < seeds.Count; i++)
            {
                var paramName = "?seedCode" + i.ToString(CultureInfo.InvariantCulture);
                keepNames.Add(paramName);
                keepParams.Add(new MySqlParameter(paramName, MySqlDbType.VarChar) { Value = seeds[i].RuleCode.Trim() });
            }
            keepParams.Add(new MySqlParameter(UiStrings.LBE(), MySqlDbType.VarChar) { Value = StatementRoleSourceModule });
            // The placeholder names are joined with a separator between two fixed SQL fragments,
            // so the statement always lists exactly one placeholder per seed.
            RunSql(UiStrings.Ldy() + string.Join(UiStrings.ld(), keepNames) + UiStrings.mc(), keepParams.ToArray(), transaction);
        }

        /// <summary>قراءة قواعد 2026 من المورد المضمّن في البرنامج.</summary>
        private static System.Collections.Generic.List<CashFlowRule> LoadEngineSeedResource()
        {
            var parsed = new System.Collections.Generic.List<CashFlowRule>();
            using (var stream = typeof(CashFlowRuleRepository).Assembly.GetManifestResourceStream(TemplateRules2026ResourceName))
            {
                // A missing resource throws, with the resource name included in the message.
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "ملفّ القواعد الافتراضي مفقود من تجميع البرنامج (المورد " + TemplateRules2026ResourceName + " غير مضمّن).");
                }
                // Reads as UTF-8 and detects a byte order mark, so a BOM at the start of the file
                // does not end up in the first header field.
                using (var reader = new System.IO.StreamReader(stream, new UTF8Encoding(true), true))
                {
                    // The first record is discarded as the header. An empty resource yields no
                    // rows, which makes ResetDefaultRules throw.
                    ReadCsvLine(reader); // header
                    System.Collections.Generic.List<string> row;
                    while ((row = ReadCsvLine(reader)) != null)
                    {
                        // Records with fewer than 15 fields or a blank first field are skipped,
                        // and fields after the fifteenth are ignored. Defaults are applied for
                        // unparsable numbers: priority 100, match mode Prefix, direction 0 and
                        // treatment 0. IsActive is true only for the exact trimmed text "1", so
                        // "true" gives false.
                        if (row.Count < 15 || string.IsNullOrWhiteSpace(row[0])) continue;
                        parsed.Add(new CashFlowRule
                        {
                            RuleCode = row[0].Trim(),
                            RuleName = NullableText(row[1])
                        , IsActive = row[2].Trim() == "1"
                        , Priority = ParseInt(row[3]) ?? 100
                        , MatchMode = (CashFlowMatchMode)(ParseInt(row[4]) ?? (int)CashFlowMatchMode.Prefix)
                        , AccountCode = NullableText(row[5])
                        , AccountNamePattern = NullableText(row[6])
                        , Direction = (CashFlowEntryDirection)(ParseInt(row[7]) ?? 0)
                        , SourceModule = NullableText(row[8])
                        , SourceDocType = NullableText(row[9])
                        , RegHeadType = ParseInt(row[10])
                        , Treatment = (CashFlowTreatment)(ParseInt(row[11]) ?? 0)
                        , CashFlowSection = ParseInt(row[12])
                        , CashFlowBucket = NullableText(row[13])
                        , Notes = NullableText(row[14])
                        });
                    }
                }
            }
            return parsed;
        }

        private static string NullableText(string v)
        {
            // Only the exact, case-sensitive text NULL becomes null. Other text is returned
            // untrimmed, so an empty field stays an empty string.
            return v == null || v == "NULL" ? null : v;
        }

        private static int? ParseInt(string v)
        {
            int n;
            // NumberStyles.Integer allows surrounding whitespace and a sign. Example: " 12" gives
            // 12, while "NULL" or "abc" gives null.
            return int.TryParse(NullableText(v), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (int?)null;
        }

        /// <summary>
        /// قراءة سطر CSV واحد مع دعم الحقول المقتبسة والاقتباس المزدوج داخلها.
        /// يُرجع null عند نهاية الملف.
        /// </summary>
        private static System.Collections.Generic.List<string> ReadCsvLine(System.IO.TextReader reader)
        {
            // Returns null at end of input. A trailing newline at the end of the file therefore
            // ends the loop cleanly instead of producing an extra empty record.
            if (reader.Peek() < 0)
            {
                return null;
            }

            var fields = new System.Collections.Generic.List<string>();
            var current = new StringBuilder();
            var inQuotes = false;
            while (true)
            {
                var next = reader.Read();
                // If input ends mid-record, the record is returned with its last field, including
                // a quoted field that was never closed.
                if (next < 0)
                {
                    fields.Add(current.ToString());
                    return fields;
                }

                var c = (char)next;
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote becomes one literal quote, and a single
                        // quote closes the quoted part. Commas and line breaks inside quotes stay
                        // in the field.
                        if (reader.Peek() == '"')
                        {
                            reader.Read();
                            current.Append('"');
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                    continue;
                }

                switch (c)
                {
                    // A quote opens quoted mode anywhere in a field, not only at its start.
                    // Example: ab"c,d"e reads as one field, abc,de.
                    case '"':
                        inQuotes = true;
                        break;
                    case ',':
                        fields.Add(current.ToString());
                        current.Clear();
                        break;
                    // CR, LF and CRLF all end a record; CRLF is consumed as a single break.
                    // Example: a,"x""y", followed by a line break gives three fields: a, x"y, and
                    // an empty field.
                    case '\r':
                    case '\n':
                        if (c == '\r' && reader.Peek() == '\n')
                        {
                            reader.Read();
                        }
                        fields.Add(current.ToString());
                        return fields;
                    default:
                        current.Append(c);
                        break;
                }
            }
        }

        /// <summary>
        /// Counts cash accounts that no role rule covers and logs a warning listing a sample of them.
        /// Returns the number of uncovered accounts.
        /// </summary>
        public int EnsureCashRoleCoverage(MySqlTransaction transaction = null)
        {
            // Holds the uncovered-account count. It stays 0 if counting itself fails.
            var changed = 0;
            try
            {
                List<string> sample;
                string[] roots;
                changed = CountUncoveredCashAccounts(out sample, out roots, transaction);
                // A warning is logged only when some cash account is uncovered. The sample holds
                // at most 10 accounts, and an ellipsis is added when the count is larger.
                if (changed > 0)
                {
                    DaqiqErrorHandling.LogWarning(
                        UiStrings.LEa() + string.Join(",", roots) + ") بلا قاعدة نقدية تربطه بأمثلة مراجعة — ستستمر الحركات غير الصريحة في الدليل 2024، ولن تُطبّق على الحسابات الجديدة إلا قاعدة صريحة. المدى/الترقيم: " + string.Join(", ", sample) + (changed > sample.Count ? " …" : string.Empty),
                        DaqiqErrorCategory.Accounting,
                        "ضمان تغطية حسابات النقد",
                        null,
                        "CashFlowRuleRepository",
                        "صنّف الحسابات الجديدة (المدى/الترقيم) من الإعدادات إن أردت تقسيمها في التدفق النقدي",
                        UiStrings.LEc(),
                        null,
                        null);
                }
            }
            catch (Exception ex)
            {
                // In-transaction callers must propagate; read paths just record the coverage gap.
                if (transaction != null)
                {
                    // Inside a transaction the exception reaches the caller. Outside one, it is
                    // logged and the method returns whatever count was reached before the failure.
                    throw;
                }
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ضمان تغطية حسابات النقد", null, "CashFlowRuleRepository", UiStrings.LED(), null, null, null, DaqiqErrorSeverity.Error);
            }
            return changed;
        }

        public int CountUncoveredCashAccounts(out List<string> sample, out string[] cashRoots, MySqlTransaction transaction = null)
        {
            sample = new List<string>();
            // Restricted to statement-role rules whose bucket equals UiStrings.DG(), the same
            // bucket ExtractCashRootPrefixes uses.
            var rules = GetStatementRoleRules(transaction).Where(i => string.Equals(i.CashFlowBucket, UiStrings.DG(), StringComparison.OrdinalIgnoreCase)).ToList();
            cashRoots = ExtractCashRootPrefixes(rules);
            if (cashRoots.Length == 0)
            {
                // With no rule-defined roots, the chart map's defaults decide which accounts are
                // checked.
                cashRoots = (string[])DefaultCashRootPrefixes.Clone();
            }

            var roots = cashRoots;
            var dt = new DataTable();
            // The account list is read through DatabaseAccess, not through the given transaction.
            DatabaseAccess.GetData(UiStrings.LEd(), null, dt);
            var changed = 0;
            foreach (DataRow row in dt.Rows)
            {
                // Expects AccountCode and AccountNameLocalized columns; DBNull values become empty
                // strings and are trimmed.
                var code = (Convert.ToString(row["AccountCode"]) ?? string.Empty).Trim();
                var name = (Convert.ToString(row["AccountNameLocalized"]) ?? string.Empty).Trim();
                // An account counts as uncovered when its code starts with a root and no rule
                // covers it by exact code, by trimmed code prefix, or by case-insensitive name
                // substring. Example: an ExactCode rule "1101" makes "1101" a root, so account
                // "11011" falls under that root but matches no rule and is counted.
                if (code.Length > 0 && roots.Any(p => code.StartsWith(p, StringComparison.Ordinal))
                    && !rules.Any(r => r.MatchMode == CashFlowMatchMode.ExactCode
                                       && string.Equals(code, (r.AccountCode ?? string.Empty).Trim(), StringComparison.Ordinal))
                    && !rules.Any(r => r.MatchMode == CashFlowMatchMode.Prefix && !string.IsNullOrWhiteSpace(r.AccountCode)
                                       && code.StartsWith(r.AccountCode.Trim(), StringComparison.Ordinal))
                    && !rules.Any(r => r.MatchMode == CashFlowMatchMode.NameContains && !string.IsNullOrWhiteSpace(r.AccountNamePattern)
                                       && name.IndexOf(r.AccountNamePattern.Trim(), StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    changed++;
                    if (sample.Count < 10)
                    {
                        // Each sample entry is the code, followed by " — " and the name when a
                        // name is present.
                        sample.Add(code + (name.Length > 0 ? " — " + name : string.Empty));
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Every method here that returns this array returns a clone, so the chart map's shared
        /// array is not handed to callers.
        /// </summary>
        private static string[] DefaultCashRootPrefixes { get { return UasChartMap.CashFlow.DefaultCashRoots.Prefixes; } }

        public static string[] CashRootPrefixesFromRules(System.Collections.Generic.IEnumerable<CashFlowRule> rules)
        {
            // A null sequence is treated as empty, and null or inactive rules are dropped before
            // the roots are derived. ExtractCashRootPrefixes itself does not check IsActive.
            var prefixes = ExtractCashRootPrefixes((rules ?? Enumerable.Empty<CashFlowRule>()).Where(i => i != null && i.IsActive));
            if (prefixes.Length == 0)
            {
                return (string[])DefaultCashRootPrefixes.Clone();
            }
            return prefixes;
        }

        private static string[] ExtractCashRootPrefixes(System.Collections.Generic.IEnumerable<CashFlowRule> rules)
        {
            // Keeps rules with the UiStrings.DG() bucket, the statement-role module, and Prefix or
            // ExactCode matching, then takes their trimmed non-empty codes, removes ordinal
            // duplicates and keeps first-seen order. Example: codes "11", " 11" and "12" give
            // ["11", "12"].
            return (rules ?? Enumerable.Empty<CashFlowRule>())
                .Where(i => string.Equals(i.CashFlowBucket, UiStrings.DG(), StringComparison.OrdinalIgnoreCase))
                .Where(i => string.Equals(i.SourceModule, StatementRoleSourceModule, StringComparison.OrdinalIgnoreCase))
                .Where(i => i.MatchMode == CashFlowMatchMode.Prefix || i.MatchMode == CashFlowMatchMode.ExactCode)
                .Select(i => (i.AccountCode ?? string.Empty).Trim())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>Enabled cash role rules that match by account name, so they do not define cash roots.</summary>
        public static System.Collections.Generic.List<CashFlowRule> CashRoleRulesIgnoredByDefinition(System.Collections.Generic.IEnumerable<CashFlowRule> rules)
        {
            // NameContains rules are left out of root derivation by ExtractCashRootPrefixes; this
            // returns the active ones so they can be reported.
            return (rules ?? Enumerable.Empty<CashFlowRule>())
                .Where(i => i != null && i.IsActive
                            && string.Equals(i.CashFlowBucket, UiStrings.DG(), StringComparison.OrdinalIgnoreCase)
                            && string.Equals(i.SourceModule, StatementRoleSourceModule, StringComparison.OrdinalIgnoreCase)
                            && i.MatchMode == CashFlowMatchMode.NameContains)
                .ToList();
        }

        public static string[] GetBalanceSheetCashPrefixes()
        {
            // Same derivation as GetCashAccountPrefixes, but with no catch: a failed read reaches
            // the caller.
            if (!RalveDor.Classes.DatabaseAccess.IsDatabaseApplied)
            {
                return (string[])DefaultCashRootPrefixes.Clone();
            }

            var fromRules = ExtractCashRootPrefixes(new CashFlowRuleRepository().GetStatementRoleRules());
            if (fromRules.Length == 0)
            {
                return (string[])DefaultCashRootPrefixes.Clone();
            }
            return fromRules;
        }

        public static string[] ResolveCashAndEquivalentsRoots(string operation, string userMessage)
        {
            try
            {
                // Wraps GetBalanceSheetCashPrefixes. On failure it logs with the caller's
                // operation and message, or with built-in text when those are blank, and returns
                // the defaults.
                var roots = GetBalanceSheetCashPrefixes();
                if (roots != null && roots.Length > 0)
                {
                    return roots;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Reporting,
                    string.IsNullOrWhiteSpace(operation) ? UiStrings.LEE() : operation,
                    null,
                    "CashFlowRuleRepository",
                    string.IsNullOrWhiteSpace(userMessage) ? UiStrings.LEe() + string.Join(",", DefaultCashRootPrefixes) + UiStrings.LdI() : userMessage,
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
            return (string[])DefaultCashRootPrefixes.Clone();
        }

        public static string[] GetCashAccountPrefixesForSql()
        {
            // Keeps only trimmed, non-empty prefixes made entirely of digits, without duplicates.
            // Example: {"11", " 12", "1A", "11"} gives {"11", "12"}. char.IsDigit also accepts
            // non-ASCII decimal digits, such as Arabic-Indic digits.
            return (GetCashAccountPrefixes() ?? new string[0]).Select(p => (p ?? string.Empty).Trim()).Where(p => p.Length > 0 && p.All(char.IsDigit)).Distinct(StringComparer.Ordinal).ToArray();
        }

        public static bool IsWithinCashRoots(string accountCode, string[] cashRoots)
        {
            // A null code is treated as empty and the code is trimmed before matching.
            return ChartFamily.MatchesAny((accountCode ?? string.Empty).Trim(), cashRoots);
        }

        public static bool IsFamilyWithinCashRoots(ChartFamily family, string[] cashRoots)
        {
            // False for a null family or one with no prefixes. Otherwise true only when every
            // prefix of the family lies within the cash roots.
            return family != null && family.Prefixes.Length != 0 && family.Prefixes.All(p => IsWithinCashRoots(p, cashRoots));
        }

        /// <summary>
        /// Built in one step and never changed after it is stored. Rules holds clones, At equal to
        /// MinValue marks an entry written inside a transaction, and Fingerprint may be null.
        /// </summary>
        private sealed class CacheEntry
        {
            public System.Collections.Generic.List<CashFlowRule> Rules;
            public DateTime At;
            public string Fingerprint;
        }
    }
}
