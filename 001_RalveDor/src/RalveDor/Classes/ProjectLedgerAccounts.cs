/*
 * Reads the account ids used by project postings from the posting-account settings into one object
 * whose properties are read-only from outside. It also builds SQL fragments and id lists from
 * those ids. Resolve is the only way to get an instance: it reads each setting key, turns
 * unresolved ones into 0, tries a second key for RecognizedCost, and finds the default revenue
 * account by code. The instance list properties turn ids into comma lists for SQL IN clauses. The
 * static condition builders work from aliases and parameter placeholders the caller supplies.
 * NotAgedAccountIds merges the resolved ids with active accounts found under a code group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.Settings;
using RalveDor.AppReports.Common;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// حسابات المشاريع المعتمدة من Settings\PostingAccountSettings.
    /// </summary>
    public sealed class ProjectLedgerAccounts
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public static string RecognitionReleaseLegCondition(string detailsTable, string wipScopeCodes, string detailsTable2, int recognizedCostAccountId) => nameof(RecognitionReleaseLegCondition);
        public string ContractAssetColumn => nameof(ContractAssetColumn);
        public string AdvancesColumn => nameof(AdvancesColumn);
        /// <summary>رمز حساب إيراد العقود الافتراضي.</summary>
        public const string DefaultRevenueAccountCode = "4131";

        /// <summary>UAS 24510: تكاليف مُعترف بها.</summary>
        public int RecognizedCost { get; private set; }

        /// <summary>UAS 32110: مستحقات مستخلصات.</summary>
        public int ContractAsset { get; private set; }

        /// <summary>UAS 33110: مطالبات أعمال.</summary>
        public int Billing { get; private set; }

        /// <summary>UAS 33210: دفعات مقدمة مستلمة.</summary>
        public int AdvancesReceived { get; private set; }

        /// <summary>UAS 50130: مصروف خسائر.</summary>
        public int LossExpense { get; private set; }

        /// <summary>UAS 33140: مخصص خسارة.</summary>
        public int LossProvision { get; private set; }

        /// <summary>UAS 40150: عكس خسارة.</summary>
        public int LossRelease { get; private set; }

        /// <summary>UAS 50110: مصروف صيانة.</summary>
        public int MaintenanceExpense { get; private set; }

        /// <summary>UAS 40110: عكس صيانة.</summary>
        public int MaintenanceRelease { get; private set; }

        /// <summary>UAS 40160: غرامات وجزاءات.</summary>
        public int Penalties { get; private set; }

        /// <summary>معرّف الحساب ذي الرمز 4131.</summary>
        public int DefaultRevenue { get; private set; }

        /// <summary>UAS 32120: مخصص صيانة.</summary>
        public int MaintenanceProvision { get; private set; }

        /// <summary>UAS 32140: محتجزات مدينة.</summary>
        public int RetentionReceivable { get; private set; }

        /// <summary>UAS 33150: محتجزات دائنة.</summary>
        public int RetentionPayable { get; private set; }

        /// <summary>ضريبة مستقطعة من مقاولي الباطن.</summary>
        public int SubcontractorWithholdingTax { get; private set; }

        /// <summary>غرامات مقاولي الباطن.</summary>
        public int SubcontractorPenalty { get; private set; }

        /// <summary>
        /// Private, so instances come only from Resolve, which fills every property.
        /// </summary>
        private ProjectLedgerAccounts()
        {
        }

        /// <summary>يحلّ الحسابات من إعدادات الترحيل.</summary>
        public static ProjectLedgerAccounts Resolve(DatabaseAccess db)
        {
            // Unlike NotAgedAccountIds, which returns an empty set, a null db throws here.
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            // Most keys are account codes; the two subcontractor entries use named keys instead.
            // Any key that does not resolve becomes 0, never a negative id.
            var service = new PostingAccountSettingsService();
            var accounts = new ProjectLedgerAccounts
            {
                RecognizedCost = ResolveSetting(service, "24510"),
                ContractAsset = ResolveSetting(service, "32110"),
                Billing = ResolveSetting(service, "33110"),
                AdvancesReceived = ResolveSetting(service, "33210"),
                LossExpense = ResolveSetting(service, "50130"),
                LossProvision = ResolveSetting(service, "33140"),
                LossRelease = ResolveSetting(service, "40150"),
                MaintenanceExpense = ResolveSetting(service, "50110"),
                MaintenanceRelease = ResolveSetting(service, "40110"),
                Penalties = ResolveSetting(service, "40160"),
                MaintenanceProvision = ResolveSetting(service, "32120"),
                RetentionReceivable = ResolveSetting(service, "32140"),
                RetentionPayable = ResolveSetting(service, "33150"),
                SubcontractorWithholdingTax = ResolveSetting(service, "SubcontractorWithholdingTax"),
                SubcontractorPenalty = ResolveSetting(service, "SubcontractorPenalty")
            };

            // The second key is tried only when the first resolves to nothing, and the result may
            // still be 0.
            if (accounts.RecognizedCost <= 0)
            {
                accounts.RecognizedCost = ResolveSetting(service, "24501");
            }

            // Looked up directly by code rather than through settings, skipping soft-deleted
            // accounts.
            object revenueCode
                = db.ExecuteScalar(
                "SELECT id FROM uas_accounts WHERE code = @code AND deleted_at IS NULL",
                new[] { new MySqlParameter("code", MySqlDbType.VarChar) { Value = DefaultRevenueAccountCode } });

            // With no matching account, DefaultRevenue stays 0 like any other unresolved id.
            accounts.DefaultRevenue
                = revenueCode == null || revenueCode == DBNull.Value
                    ? 0
                    : Convert.ToInt32(revenueCode, CultureInfo.InvariantCulture);
            return accounts;
        }

        /// <summary>
        /// شرط حسابات إيراد العقود: إيراد النشاط ومبيعات الخردة.
        /// </summary>
        public static string ContractRevenueAccountCondition(string accountCodeColumn)
        {
            // The outer parentheses keep the OR between the two prefix conditions inside the
            // caller's AND chain.
            return " ("
                + UasChartMap.SqlPrefixCondition(
                    accountCodeColumn, UasStatementMap.IncomeStatement.ActivityRevenue)
                + " OR " + UasChartMap.SqlPrefixCondition(
                    accountCodeColumn, UasStatementMapB3.IncomeStatement.ScrapSales)
                + ")";
        }

        /// <summary>حسابات لا يُعدّ مدينها ضمن تكلفة AIPA (صيانة + اعتراف خسائر).</summary>
        public string ExcludedCostAccountsSqlList
        {
            // JoinIds drops zero ids, so unresolved accounts are left out of the list, and "0" is
            // returned if both are missing.
            get { return JoinIds(LossExpense, MaintenanceExpense); }
        }

        /// <summary>رجل ترحيل الصرف/الاستلام الدفاتري لتسوية قوائم AIPA.</summary>
        public static string RecognitionTransferLegCondition(
            string lineAlias,
            string wipCondition,
            string recognizedCostParam,
            int recognizedCostAccountId,
            string transferHeadCondition)
        {
            // Without a recognized-cost account the fragment is the always-false 0=1, so a query
            // that ANDs it returns no rows instead of failing to build.
            if (recognizedCostAccountId <= 0)
            {
                return "0=1";
            }

            // A blank alias falls back to rlLeg, so in that case the caller's line table must use
            // that alias.
            string lineName = string.IsNullOrWhiteSpace(lineAlias) ? "rlLeg" : lineAlias;

            // transferHeadCondition is inserted as given, so its own aliases must exist in the
            // caller's query.
            return " ("
                + transferHeadCondition
                + " AND " + lineName + ".account_id = " + recognizedCostParam
                + " AND " + wipCondition
                + " AND " + lineName + ".account_id IS NOT NULL)";
        }

        /// <inheritdoc cref="RecognitionTransferLegCondition(string, string, string, int, string)"/>
        public static string RecognitionTransferLegCondition(
            string lineAlias,
            string wipCondition,
            string recognizedCostParam,
            int recognizedCostAccountId)
        {
            if (recognizedCostAccountId <= 0)
            {
                return "0=1";
            }

            string lineName = string.IsNullOrWhiteSpace(lineAlias) ? "rlLeg" : lineAlias;

            // This overload uses a fixed header filter on alias rh with register types 7, 8 and 9,
            // so the header table must be aliased rh.
            string transferByAccount =
                " (rh.register_type IN (7,8,9) AND " + lineName + ".account_id = " + recognizedCostParam
                + ")";

            return " ("
                + transferByAccount
                + " AND " + lineName + ".account_id = " + recognizedCostParam
                + " AND " + wipCondition
                + " AND " + lineName + ".account_id IS NOT NULL)";
        }

        /// <summary>حسابات إيراد مستبعدة (عكس خسارة، عكس صيانة، غرامات).</summary>
        public string ExcludedRevenueAccountsSqlList
        {
            // The same rules as ExcludedCostAccountsSqlList apply, over three ids.
            get { return JoinIds(LossRelease, MaintenanceRelease, Penalties); }
        }

        /// <summary>
        /// حسابات المستحقات/المطالبات التي يجب استثناؤها من تقارير الديون القديمة.
        /// تشمل الحسابات المحلولة ثابتاً، والفروع تحت مجموعات 321/331 إذا وُجدت.
        /// </summary>
        public static HashSet<int> NotAgedAccountIds(DatabaseAccess db, bool payables)
        {
            var ids = new HashSet<int>();
            // A null db gives an empty set rather than throwing.
            if (db == null)
            {
                return ids;
            }

            ProjectLedgerAccounts accounts = Resolve(db);
            // payables selects the billing, advances and retention-payable ids; otherwise the
            // contract-asset and retention-receivable ids are used.
            int[] resolved = payables
                ? new[] { accounts.Billing, accounts.AdvancesReceived, accounts.RetentionPayable }
                : new[] { accounts.ContractAsset, accounts.RetentionReceivable };
            foreach (int value in resolved)
            {
                if (value > 0)
                {
                    ids.Add(value);
                }
            }

            // If the accounts table is absent, only the resolved ids are returned.
            if (!MelroliaSchemaProbeCache.TableExists(db, "uas_accounts"))
            {
                return ids;
            }

            string groupCode = payables
                ? "331"
                : "321";
            // Selects active, undeleted accounts whose code equals the group, starts with the
            // group and a dot, or starts with the group digits.
            DataTable rows = db.GetData(
                "SELECT id FROM uas_accounts WHERE deleted_at IS NULL AND is_active = 1"
                + " AND (code = '" + groupCode + "'"
                + " OR code LIKE '" + groupCode + ".%'"
                + " OR code LIKE '" + groupCode + "%')");
            // The HashSet merges duplicates between the resolved ids and the group members.
            foreach (DataRow row in rows.Rows)
            {
                if (row["id"] != DBNull.Value)
                {
                    ids.Add(Convert.ToInt32(row["id"], CultureInfo.InvariantCulture));
                }
            }

            return ids;
        }

        private static int ResolveSetting(PostingAccountSettingsService service, string settingKey)
        {
            // Any result of 0 or below is reported as 0, so callers test unresolved accounts with
            // > 0.
            int id = service.ResolveAccount(settingKey, 0, null);
            return id > 0 ? id : 0;
        }

        private static string JoinIds(params int[] ids)
        {
            // Non-positive ids are removed and duplicates collapsed, so (0, 12, 12) becomes "12".
            List<string> parts = ids
                .Where(id => id > 0)
                .Distinct()
                .Select(id => id.ToString(CultureInfo.InvariantCulture))
                .ToList();

            // An empty list yields "0", so an IN (...) built from it stays well-formed and only
            // matches an id of 0.
            return parts.Count == 0 ? "0" : string.Join(",", parts);
        }
    }
}
