/*
 * Stores and reads the project profile row in StuProject for a cost center, and keeps a
 * work-in-progress ledger sub-account for each project center. EnsureProjectProfile and
 * EnsureProjectProfileState check the center and normalize the contract number. They then find,
 * rename or create the WIP sub-account under the configured WIP parent and upsert the profile
 * through EnsureProfileRow, which writes the full or the reduced column set depending on whether
 * the PricingMode column exists. Before a status of Closed is saved,
 * EnsureStatusToActiveConsistency sums the center's posted balances and refuses the change while
 * any remain. Static helpers fold pricing modes, revenue methods, statuses and center types onto
 * canonical codes and Arabic labels. Instance queries go through the DatabaseAccess given to the
 * constructor, while the WIP parent and receivables parent rules come from a separately created
 * PostingAccountSettingsService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Accounts.Platform;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// يدير ملف المشروع المرتبط بمركز التكلفة: حساب الأعمال تحت التنفيذ، بيانات العقد والتسعير، وشروط إغلاق المشروع.
    /// </summary>
    public sealed partial class ProjectProfileService
    {
        /// <summary>
        /// Pricing mode codes stored in StuProject.PricingMode. NormalizePricingMode keeps only 2
        /// and 3 as given and folds every other value onto PricingLumpSum, so 0 and 9 both read as
        /// 1.
        /// </summary>
        public const byte PricingLumpSum = 1;
        public const byte PricingUnitRate = 2;
        public const byte PricingCostPlus = 3;

        // Status codes the project services name (written from their callers): the operating and
        // reopened states are InProgress, as NormalizeProjectStatus reads them; suspension is
        // stored as its own name.
        public const string StatusInProgress = ProjectStatuses.InProgress;
        public const string StatusOperating = ProjectStatuses.InProgress;
        public const string ProjectStatusActive = ProjectStatuses.InProgress;
        public const string StatusClosed = ProjectStatuses.Closed;
        public const string ProjectStatusClosed = ProjectStatuses.Closed;
        public const string StatusSuspended = "Suspended";
        public const string ProjectStatusOnHold = StatusSuspended;
        /// <summary>
        /// Finished stays distinct from Closed through NormalizeProjectStatus; only a save into
        /// Closed runs the balance check in EnsureStatusToActiveConsistency.
        /// </summary>
        public const string ProjectStatusCompleted = ProjectStatuses.Finished;

        /// <summary>The measurement service's names for the unit-rate pricing mode and the measured method.</summary>
        public static class PricingModes
        {
            /// <summary>
            /// Equals the unit-rate code 2, which NormalizePricingMode returns unchanged.
            /// </summary>
            public const byte Measured = PricingUnitRate;
        }
        public static class RevenueMethods
        {
            /// <summary>
            /// Same string as MethodMeasured, so NormalizeRevenueMethod returns it unchanged.
            /// </summary>
            public const string MeasuredContractRevenue = MethodMeasured;
        }

        /// <summary>
        /// Canonical revenue-method codes written to StuProject.RevenueMethod.
        /// NormalizeRevenueMethod maps English codes ignoring case, and Arabic or legacy labels
        /// exactly, onto these five, falling back to CostToCost.
        /// </summary>
        public const string MethodCostToCost = "CostToCost";
        public const string MethodManual = "Manual";
        public const string MethodCertified = "Certified";
        public const string MethodMeasured = "Measured";
        public const string MethodCostPlus = "CostPlus";

        /// <summary>
        /// Length of the numeric suffix that GenerateChildCode appends below the WIP parent's code
        /// when a project account is created.
        /// </summary>
        public const int ProjectWipSuffixDigits = 4;

        /// <summary>
        /// The five canonical codes with CostToCost first; each one is returned unchanged by
        /// NormalizeRevenueMethod.
        /// </summary>
        public static readonly string[] MethodCodes = new[]
        {
            MethodCostToCost,
            MethodManual,
            MethodMeasured,
            MethodCostPlus,
            MethodCertified
        };

        /// <summary>
        /// Picks a starting revenue method from the pricing mode. Mode 2 gives Measured and mode 3
        /// gives CostPlus. Mode 1 with an estimated cost of 500000 gives CostToCost, but with 0 or
        /// less gives Manual, since the cost-to-cost ratio in RevenueMethodExplanation divides by
        /// that total. An unknown mode such as 7 is folded onto lump sum first.
        /// </summary>
        public static string DefaultRevenueMethodFor(byte pricingMode, decimal estimatedTotalCost)
        {
            switch (NormalizePricingMode(pricingMode))
            {
                case PricingUnitRate: return MethodMeasured;
                case PricingCostPlus: return MethodCostPlus;
                default: return estimatedTotalCost > 0 ? MethodCostToCost : MethodManual;
            }
        }

        /// <summary>
        /// Returns 2 or 3 as given; everything else, including 0 and values above 3, becomes
        /// PricingLumpSum (1).
        /// </summary>
        public static byte NormalizePricingMode(byte value)
        {
            return value == PricingUnitRate || value == PricingCostPlus
                ? value
                : PricingLumpSum;
        }

        /// <summary>
        /// Arabic label for the normalized mode. The unit-rate and cost-plus labels are also
        /// accepted by NormalizeRevenueMethod, where they map to Measured and CostPlus.
        /// </summary>
        public static string PricingModeToArabic(byte value)
        {
            switch (NormalizePricingMode(value))
            {
                case PricingUnitRate: return "سعر وحدة";
                case PricingCostPlus: return "تكلفة + نسبة ربح";
                default: return "مقطوع";
            }
        }

        /// <summary>
        /// Arabic help text for the normalized mode; an unknown mode gets the lump-sum text from
        /// the default branch.
        /// </summary>
        public static string PricingModeExplanation(byte value)
        {
            switch (NormalizePricingMode(value))
            {
                case PricingUnitRate:
                    return "يُستخدم لأعمال تقاس بالمتر أو الخرسانة أو الحديد أو نسبة البنود المقررة من العقد.";
                case PricingCostPlus:
                    return "يحتسب إيراد التكلفة زائداً نسبة الربح المحددة للمشروع.";
                default:
                    return "العمل مبلغ إجمالي ويمكن اعتماد الإنجاز وإيراده بناءً على تكلفة الأعمال المنفذة ونسبة إنجازها.";
            }
        }

        /// <summary>
        /// Normalizes first, so an empty or unrecognized method shows the cost-to-cost explanation
        /// from the default branch.
        /// </summary>
        public static string RevenueMethodExplanation(string value)
        {
            switch (NormalizeRevenueMethod(value))
            {
                case MethodManual: return "أدخل صافي التسليم والزيادة والخصم مباشرة بموجب قرار إداري أو اتفاق معتمد.";
                case MethodCertified: return "يُسجَّل الإيراد على أساس الأعمال المنفذة التي حُصِّلت موافقة مالك العمل عليها وشهادتها.";
                case MethodMeasured: return "يُسجَّل الإيراد بعد قياس الكميات المنفذة واعتماد القياس.";
                case MethodCostPlus: return "يُسجَّل الإيراد بتكلفة التنفيذ الفعلية مضاف إليها نسبة ربح المشروع.";
                default: return "التكلفة إلى التكلفة: النسبة = تكلفة الأعمال المنفذة ÷ الإجمالي التقديري × قيمة العقد.";
            }
        }

        /// <summary>
        /// True for Manual, Measured and CostPlus. False for Certified and for CostToCost, and
        /// CostToCost also covers any unrecognized or empty input after normalization.
        /// </summary>
        public static bool IsOutputRevenueMethod(string value)
        {
            var method = NormalizeRevenueMethod(value);
            return method == MethodManual
                || method == MethodMeasured
                || method == MethodCostPlus;
        }

        /// <summary>
        /// Used by every instance query and write; its InTransaction call supplies the connection
        /// and transaction for account creation.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// The parameterless form builds its own DatabaseAccess.
        /// </summary>
        public ProjectProfileService() : this(new DatabaseAccess())
        {
        }

        public ProjectProfileService(DatabaseAccess db)
        {
            // A null access object is rejected here, so later calls never reach a null _db.
            _db = db ?? throw new ArgumentNullException("db");
        }

        /// <summary>
        /// Runs the application schema validation with its second argument false. The public entry
        /// points call this before they touch StuProject.
        /// </summary>
        public void EnsureSchema()
        {
            MelroliaSchemaContract.ValidateApplicationSchema(_db, false);
        }

        /// <summary>
        /// ينشئ حساب مشروع مرتبط بمركز تكلفة.
        /// </summary>
        public int EnsureProjectProfile(int centerId, string centerCode, string centerName)
        {
            return EnsureProjectProfile(centerId, centerCode, centerName, null);
        }

        /// <summary>
        /// The id, the schema, the stored center type and the name are all checked before this
        /// method writes anything. Any of these failures leaves the accounts and StuProject
        /// unchanged.
        /// </summary>
        public int EnsureProjectProfile(int centerId, string centerCode, string centerName, ProjectProfileData data)
        {
            if (centerId <= 0)
                throw new ArgumentException("مركز التكلفة غير محدد.", "centerId");

            EnsureSchema();
            if (!IsProjectCenter(centerId))
                throw new InvalidOperationException("مركز التكلفة الحالي ليس من نوع مشروع.");

            // A null or blank name becomes empty and is rejected. Otherwise the trimmed name is
            // used for both the lookup and the rename.
            centerName = NormalizeCenterName(centerName);
            if (string.IsNullOrWhiteSpace(centerName))
                throw new InvalidOperationException("اسم مركز التكلفة غير محدد.");

            // Settles the contract number before anything is stored. It throws when a typed number
            // does not start with the center code and the center has no linked contract.
            var normalized = NormalizeContractInput(centerCode, data, HasLinkedContract(centerId, data));
            // An existing link takes priority: the linked account is renamed to the current center
            // name instead of searching for or creating another account.
            int existingId = GetLinkedWipAccountId(centerId);
            if (existingId > 0)
            {
                RenameAccount(existingId, centerName);
                // EnsureProfileRow runs the closing check, so a save into Closed can throw after
                // the rename above has already been written.
                EnsureProfileRow(centerId, existingId, normalized.ProjectStatus, normalized);
                return existingId;
            }

            // With no link, an existing child of the WIP parent with the same trimmed name is
            // reused. A center whose name matches such an account is attached to it rather than
            // getting a second account.
            int accountId = AccountIdByName(centerName);
            // A new sub-account with a generated code is created only when no such child exists.
            if (accountId <= 0)
                accountId = CreateProjectAccount(centerCode, centerName);

            EnsureProfileRow(centerId, accountId, normalized.ProjectStatus, normalized);
            return accountId;
        }

        /// <summary>
        /// Saves a center of any type. Returns the linked WIP account id, or 0 when the center is
        /// not a project.
        /// </summary>
        public int EnsureProjectProfileState(
            int centerId,
            string centerType,
            string centerCode,
            string centerName,
            bool autoCreateProjectAccount,
            ProjectProfileData data = null)
        {
            EnsureSchema();
            // Normalizes the caller's type, so legacy project spellings count here.
            // EnsureProjectProfile later also requires the stored type to equal the canonical
            // project value.
            if (NormalizeCenterType(centerType) != MelroliaCenterTypes.Project)
            {
                // A non-project center keeps its row and account but loses its active flag, so
                // IsBillableProjectForCustomer then reports it as not billable.
                SuspendProfileIfCenterIsNotProject(centerId);
                return 0;
            }

            // الوضع اليدوي: لا نفك ارتباط المشروع بحسابه المرتبط حتى لو كانت مواصفات المشروع غير مكتملة.
            if (!autoCreateProjectAccount)
            {
                // The manual flag only changes the result when a link already exists: the profile
                // is updated without renaming the account. With no link, control still falls
                // through to EnsureProjectProfile, which finds or creates an account.
                int existingId = GetLinkedWipAccountId(centerId);
                if (existingId > 0)
                {
                    var manualNormalized = NormalizeContractInput(centerCode, data, HasLinkedContract(centerId, data));
                    EnsureProfileRow(centerId, existingId, manualNormalized.ProjectStatus, manualNormalized);
                    return existingId;
                }
            }

            return EnsureProjectProfile(centerId, centerCode, centerName, data);
        }

        /// <summary>
        /// Reads a profile for display. A non-positive id returns a blank profile with status
        /// InProgress and CenterID left at 0.
        /// </summary>
        public ProjectProfileData LoadProjectProfile(int centerId)
        {
            EnsureSchema();
            if (centerId <= 0)
                return new ProjectProfileData { ProjectStatus = ProjectStatuses.InProgress };

            // MaintenanceProvisionPercent is probed only when PricingMode exists, the same rule
            // EnsureProfileRow applies, so reads and writes use one column set.
            bool hasPricingMode = MelroliaSchemaProbeCache.ColumnExists(_db, "stuproject", "PricingMode");
            bool hasMaintenanceProvision = hasPricingMode
                && MelroliaSchemaProbeCache.ColumnExists(_db, "stuproject", "MaintenanceProvisionPercent");

            var dt = new System.Data.DataTable();
            // Without PricingMode, the query keeps only the contract and account ids from the
            // table and returns constants for everything else. The mapping below can then read
            // every column name unconditionally.
            string sql = hasPricingMode
                ? "SELECT ContractID, PricingMode, WipAccountID, CustomerAccountID, AdvancesAccountID, RevenueAccountID, ContractNo, ContractValue, StartDate, EndDate, ProjectStatus, CompletionPercent, ProjectManager, Location, Notes, EstimatedTotalCost, RevenueMethod, ContractAssetAccountID, CostPlusPercent, RetentionPercent, AdvancePercent, AdvanceRecoveryPercent, WarrantyMonths"
                    + (hasMaintenanceProvision ? ", MaintenanceProvisionPercent" : string.Empty)
                    + " FROM StuProject WHERE CenterID=@p0 LIMIT 1"
                : "SELECT ContractID, 0 AS PricingMode, WipAccountID, CustomerAccountID, AdvancesAccountID, RevenueAccountID, NULL AS ContractNo, 0 AS ContractValue, NULL AS StartDate, NULL AS EndDate, 'جاري' AS ProjectStatus, 0 AS CompletionPercent, NULL AS ProjectManager, NULL AS Location, NULL AS Notes, NULL AS EstimatedTotalCost, NULL AS RevenueMethod, NULL AS ContractAssetAccountID, NULL AS CostPlusPercent, NULL AS RetentionPercent, NULL AS AdvancePercent, NULL AS AdvanceRecoveryPercent, NULL AS WarrantyMonths FROM StuProject WHERE CenterID=@p0 LIMIT 1";

            // One parameterized lookup by center; LIMIT 1 returns at most one row.
            _db.GetData(sql, new[] { new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId } }, dt);

            // A center with no profile row gets a blank profile that still carries its id, with
            // status InProgress.
            if (dt.Rows.Count == 0)
                return new ProjectProfileData { CenterID = centerId, ProjectStatus = ProjectStatuses.InProgress };

            var row = dt.Rows[0];
            // Status is copied as stored, without NormalizeProjectStatus, while RevenueMethod is
            // normalized, so an empty stored method reads back as CostToCost. Non-positive ids
            // become null through GetNullableInt, and a NULL EstimatedTotalCost reads as 0 rather
            // than null.
            return new ProjectProfileData
            {
                CenterID = centerId,
                ContractID = GetNullableInt(row, "ContractID"),
                WipAccountID = GetInt(row, "WipAccountID"),
                CustomerAccountID = GetNullableInt(row, "CustomerAccountID"),
                AdvancesAccountID = GetNullableInt(row, "AdvancesAccountID"),
                RevenueAccountID = GetNullableInt(row, "RevenueAccountID"),
                ContractNo = Convert.ToString(row["ContractNo"] == DBNull.Value ? string.Empty : row["ContractNo"]),
                ContractValue = GetDecimal(row, "ContractValue"),
                StartDate = GetNullableDate(row, "StartDate"),
                EndDate = GetNullableDate(row, "EndDate"),
                ProjectStatus = Convert.ToString(row["ProjectStatus"] == DBNull.Value ? ProjectStatuses.InProgress : row["ProjectStatus"]),
                CompletionPercent = GetDecimal(row, "CompletionPercent"),
                ProjectManager = Convert.ToString(row["ProjectManager"] == DBNull.Value ? string.Empty : row["ProjectManager"]),
                Location = Convert.ToString(row["Location"] == DBNull.Value ? string.Empty : row["Location"]),
                Notes = Convert.ToString(row["Notes"] == DBNull.Value ? string.Empty : row["Notes"]),
                EstimatedTotalCost = GetDecimal(row, "EstimatedTotalCost"),
                RevenueMethod = NormalizeRevenueMethod(Convert.ToString(row["RevenueMethod"] == DBNull.Value
                    ? string.Empty
                    : row["RevenueMethod"])),
                ContractAssetAccountID = GetNullableInt(row, "ContractAssetAccountID"),
                PricingMode = hasPricingMode && row.Table.Columns.Contains("PricingMode") && row["PricingMode"] != DBNull.Value
                    ? Convert.ToByte(row["PricingMode"])
                    : PricingLumpSum,
                CostPlusPercent = hasPricingMode ? GetNullableDecimal(row, "CostPlusPercent") : null,
                RetentionPercent = hasPricingMode ? GetNullableDecimal(row, "RetentionPercent") : null,
                AdvancePercent = hasPricingMode ? GetNullableDecimal(row, "AdvancePercent") : null,
                AdvanceRecoveryPercent = hasPricingMode ? GetNullableDecimal(row, "AdvanceRecoveryPercent") : null,
                WarrantyMonths = hasPricingMode ? GetNullableInt(row, "WarrantyMonths") : null,
                MaintenanceProvisionPercent = hasMaintenanceProvision ? GetNullableDecimal(row, "MaintenanceProvisionPercent") : null
            };
        }

        /// <summary>
        /// Active sub-accounts ordered by code, with AccountID as the value and "code — name" as
        /// the display text.
        /// </summary>
        public System.Data.DataTable LoadProjectAccountLookup()
        {
            return LoadAccountLookupBySql(
                "WHERE a.InActive = 0 AND a.IsActiveCode = 1 AND a.AccountType = 'فرعي' ORDER BY a.AccountCode");
        }

        /// <summary>
        /// Same filter, narrowed by the chart-map prefix condition for the customers position.
        /// </summary>
        public System.Data.DataTable LoadProjectCustomerAccountLookup()
        {
            return LoadAccountLookupBySql(
                "WHERE a.InActive = 0 AND a.IsActiveCode = 1 AND a.AccountType = 'فرعي'"
                + UasChartMap.SqlPrefixCondition("AccountCode", UasChartMap.Position.Customers)
                + " ORDER BY a.AccountCode");
        }

        /// <summary>
        /// Resolves the ledger billing account on each call and excludes it, so it is never offered
        /// as the project's advances account.
        /// </summary>
        public System.Data.DataTable LoadProjectAdvancesAccountLookup()
        {
            int billingAccountId = ProjectLedgerAccounts.Resolve(_db).Billing;
            return LoadAccountLookupBySql(
                "WHERE a.InActive = 0 AND a.IsActiveCode = 1 AND a.AccountType = 'فرعي'"
                + UasChartMap.SqlPrefixCondition("AccountCode", UasChartMap.Position.ProjectAdvancesReceived)
                + " AND a.AccountID <> " + billingAccountId.ToString(CultureInfo.InvariantCulture)
                + " ORDER BY a.AccountCode");
        }

        /// <summary>
        /// Lists the possible contract-asset accounts, excluding the ledger's own contract-asset
        /// account.
        /// </summary>
        public System.Data.DataTable LoadProjectContractAssetAccountLookup()
        {
            int contractAssetAccountId = ProjectLedgerAccounts.Resolve(_db).ContractAsset;
            // Looks up the account set for the project customer receivable rule and then reads
            // that account's code.
            int receivablesParentId = new PostingAccountSettingsService().ResolveAccount(
                PostingOperationCodes.ProjectCustomerReceivable, 0, null);
            string receivablesParentCode = receivablesParentId > 0
                ? Convert.ToString(_db.ExecuteScalar(PlatformSql.AccountCodeById, new MySqlParameter("@id", MySqlDbType.Int32) { Value = receivablesParentId }) ?? string.Empty).Trim()
                : string.Empty;
            // Only a code made entirely of digits is kept for the filter. For parent code 1203 the
            // list is limited to codes starting with 1203. A missing or non-numeric code drops the
            // prefix filter, and every active sub-account is listed.
            if (!System.Text.RegularExpressions.Regex.IsMatch(receivablesParentCode, @"^[0-9]+$"))
                receivablesParentCode = string.Empty;
            string receivablesFilter = receivablesParentCode.Length == 0
                ? string.Empty
                : "AND a.AccountCode LIKE '" + receivablesParentCode + "%'";

            return LoadAccountLookupBySql(
                @"WHERE a.InActive = 0 AND a.IsActiveCode = 1 AND a.AccountType = 'فرعي'
                " + receivablesFilter + @"
                AND a.AccountID <> " + contractAssetAccountId.ToString(CultureInfo.InvariantCulture) + @"
              ORDER BY a.AccountCode");
        }

        public System.Data.DataTable LoadProjectRevenueAccountLookup()
        {
            return LoadAccountLookupBySql(
                "WHERE a.InActive = 0 AND a.IsActiveCode = 1 AND a.AccountType = 'فرعي' ORDER BY a.AccountCode");
        }

        /// <summary>
        /// Appends the caller's clause after "FROM accounts a". Callers pass a WHERE and ORDER BY,
        /// and the table returned has the columns AccountID and Display.
        /// </summary>
        private System.Data.DataTable LoadAccountLookupBySql(string filterClause)
        {
            var dt = new System.Data.DataTable();
            if (string.IsNullOrWhiteSpace(filterClause))
                filterClause = "a.AccountCode, a.AccountName, a.level, a.AccountFamily, a.AccountCatID, a.AccountType";

            _db.GetData(@"
                SELECT AccountID, CONCAT(AccountCode, ' — ', AccountName) AS Display
                FROM accounts a "
                + filterClause,
                null, dt);
            return dt;
        }

        /// <summary>
        /// Returns 0 for a non-positive id, for no profile row and for a NULL link. Callers treat
        /// any value above 0 as an existing link.
        /// </summary>
        public int GetLinkedWipAccountId(int centerId)
        {
            if (centerId <= 0)
                return 0;

            object value = _db.ExecuteScalar("SELECT WipAccountID FROM StuProject WHERE CenterID=@p0 LIMIT 1", new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId });
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// يحلّ حساب WIP من ملف المشروع المرتبط بالمركز.
        /// </summary>
        public int ResolveWipAccountId(int? centerId)
        {
            // Only a positive center id with a linked account resolves. Null, zero and unlinked
            // centers all give 0, which callers must handle.
            EnsureSchema();
            if (centerId.HasValue && centerId.Value > 0)
            {
                int linked = GetLinkedWipAccountId(centerId.Value);
                if (linked > 0)
                    return linked;
            }

            return 0;
        }

        /// <summary>
        /// Compares the raw stored status with ProjectStatuses.Closed ignoring case, without
        /// NormalizeProjectStatus. No row, or a non-positive id, reads as not closed.
        /// </summary>
        public bool IsProjectClosed(int centerId)
        {
            if (centerId <= 0)
                return false;

            object value = _db.ExecuteScalar(
                "SELECT ProjectStatus FROM StuProject WHERE CenterID=@p0 LIMIT 1",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId });
            string status = Convert.ToString(value ?? string.Empty);
            return string.Equals(status, ProjectStatuses.Closed, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the stored center type directly with MelroliaCenterTypes.Project,
        /// case-insensitively, without NormalizeCenterType.
        /// </summary>
        public bool IsProjectCenter(int centerId)
        {
            if (centerId <= 0)
                return false;

            object value = _db.ExecuteScalar(
                "SELECT centertype FROM costcenter WHERE costcenterid=@p0 LIMIT 1",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId });
            string centerType = Convert.ToString(value ?? string.Empty);
            return string.Equals(centerType, MelroliaCenterTypes.Project, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts profile rows that match both ids and have IsProjectActive set, with a NULL flag
        /// counting as 0. EnsureProfileRow sets the flag only when a contract is linked, so
        /// unlinked projects are not billable here.
        /// </summary>
        public bool IsBillableProjectForCustomer(int centerId, int customerAccountId)
        {
            if (centerId <= 0 || customerAccountId <= 0)
                return false;

            object value = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM StuProject WHERE CenterID=@p0 AND CustomerAccountID=@p1 AND IFNULL(IsProjectActive, 0)=1",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@p1", MySqlDbType.Int32) { Value = customerAccountId });

            return Convert.ToInt32(value ?? 0) > 0;
        }

        /// <summary>
        /// يوقف تفعيل ملف المشروع للمركز دون تغيير حساب المشروع أو بياناته التاريخية.
        /// </summary>
        public void SuspendProfileIfCenterIsNotProject(int centerId)
        {
            // Only the flag changes. A later save of the center as a project sets the flag again
            // when a contract is linked.
            if (centerId <= 0)
                return;

            _db.RunSql(
                "UPDATE StuProject SET IsProjectActive=0 WHERE CenterID=@p0",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId });
        }

        /// <summary>
        /// Static lookup of the configured WIP parent through the posting rules. An unresolved rule
        /// gives 0 rather than throwing.
        /// </summary>
        public static int TryResolveWipParentAccountId()
        {
            var resolution = new PostingAccountSettingsService().GetRuleResolution(PostingOperationCodes.ProjectWipAccount, 0, null, false);
            return resolution != null && resolution.IsResolved ? resolution.EffectiveAccountID : 0;
        }

        /// <summary>
        /// Throwing form, called before any search or creation under the WIP parent, so an
        /// unconfigured parent stops the save with a message to the user.
        /// </summary>
        private int RequireParentWipAccountId()
        {
            int parentId = TryResolveWipParentAccountId();
            if (parentId <= 0)
                throw new InvalidOperationException("حدد «حساب الأعمال تحت التنفيذ (WIP)» في إعدادات الحسابات قبل إنشاء مشاريع.");

            return parentId;
        }

        /// <summary>
        /// Trims the names on both sides, so "Tower A " matches "Tower A". Only direct children of
        /// the WIP parent are searched.
        /// </summary>
        private int AccountIdByName(string accountName)
        {
            int parentId = RequireParentWipAccountId();
            object value = _db.ExecuteScalar(
                "SELECT AccountID FROM accounts WHERE AccountParentID=@p0 AND TRIM(AccountName)=TRIM(@p1) LIMIT 1",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = parentId },
                new MySqlParameter("@p1", MySqlDbType.VarChar) { Value = accountName });

            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Copies the parent's code, level, type, category, posting type and family onto the new
        /// child. A NULL parent level reads as 1, which gives the child level 2.
        /// </summary>
        private int CreateProjectAccount(string centerCode, string centerName)
        {
            int parentId = RequireParentWipAccountId();
            var dt = new System.Data.DataTable();
            // Probed once before the transaction. The same flag decides both whether the parent's
            // family is read and whether the insert writes the family column.
            bool hasFamilyColumn = MelroliaSchemaProbeCache.ColumnExists(_db, "accounts", "AccountFamily");
            _db.GetData(
                "SELECT AccountCode, level, AccountType, AccountCatID, DefaultPostingType, " +
                (hasFamilyColumn ? "AccountFamily" : "NULL AS AccountFamily") +
                " FROM accounts WHERE AccountID=@p0 LIMIT 1",
                new[] { new MySqlParameter("@p0", MySqlDbType.Int32) { Value = parentId } }, dt);

            // A parent that is set in the rules but has no accounts row throws here, before the
            // transaction starts.
            if (dt.Rows.Count == 0)
                throw new InvalidOperationException("حساب WIP الأب غير موجود.");

            var row = dt.Rows[0];
            string parentCode = Convert.ToString(row["AccountCode"]);
            int parentLevel = row["level"] == DBNull.Value ? 1 : Convert.ToInt32(row["level"]);
            // A NULL type converts to an empty string here; the insert then replaces it with the
            // sub-account label.
            string accountType = Convert.ToString(row["AccountType"] ?? "فرعي");
            int accountCatId = row["AccountCatID"] == DBNull.Value ? 0 : Convert.ToInt32(row["AccountCatID"]);
            int dmType = row["DefaultPostingType"] == DBNull.Value ? 0 : Convert.ToInt32(row["DefaultPostingType"]);
            string parentFamily = row["AccountFamily"] == DBNull.Value
                ? null
                : Convert.ToString(row["AccountFamily"]).Trim();
            // A blank family is treated as missing, and the child then gets NULL.
            if (string.IsNullOrEmpty(parentFamily))
                parentFamily = null;

            object id = null;

            // Parent hierarchy, level enrollment and the new leaf must be one write unit.
            _db.InTransaction((connection, transaction) =>
            {
                // Called before the child code is generated, inside the same transaction, so code
                // generation works on the parent state this call leaves.
                AccountHierarchyRules.PrepareParentForChild(connection, transaction, parentId);

                bool probeMatched = false;
                try
                {
                    using (var probeCommand = new MySqlCommand(
                        "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'accounts' AND COLUMN_NAME = 'AccountFamily'",
                        connection,
                        transaction))
                    {
                        object probe = probeCommand.ExecuteScalar();
                        probeMatched = probe != null
                            && probe != DBNull.Value
                            && Convert.ToInt32(probe, CultureInfo.InvariantCulture) == 1;
                    }

                    // Generates the code on the same connection and transaction, so it sees every
                    // account written earlier in this unit.
                    string childCode = GenerateProjectChildCode(connection, transaction, parentId, parentCode);
                    // The id from LAST_INSERT_ID leaves the lambda through the captured variable
                    // and is converted after InTransaction returns.
                    id = CreateProjectAccountInTransaction(
                        connection,
                        transaction,
                        childCode,
                        parentLevel,
                        centerName,
                        parentId,
                        accountType,
                        accountCatId,
                        dmType,
                        centerCode,
                        parentFamily,
                        hasFamilyColumn);
                }
                finally
                {
                    if (probeMatched)
                    {
                        using (var finalizeCommand = new MySqlCommand("SELECT 1", connection, transaction))
                        {
                            finalizeCommand.ExecuteScalar();
                        }
                    }
                }
            });

            // If the insert returned nothing, Convert.ToInt32 on null gives 0.
            return Convert.ToInt32(id);
        }

        /// <summary>
        /// Inserts the leaf with ControlType 1, AccountNoChildType 0 and InActive 0, and reads
        /// LAST_INSERT_ID in the same command batch. The family column is written only when it
        /// exists. Parameters bind by name, so their order in the array does not matter.
        /// </summary>
        private object CreateProjectAccountInTransaction(
            MySqlConnection connection,
            MySqlTransaction transaction,
            string childCode,
            int parentLevel,
            string centerName,
            int parentId,
            string accountType,
            int accountCatId,
            int dmType,
            string centerCode,
            string parentFamily,
            bool hasFamilyColumn)
        {
            string sql =
                "INSERT INTO accounts " +
                "(AccountCode, level, AccountName, AccountParentID, AccountType, AccountCatID, " +
                "DefaultPostingType, AccountNote, ControlType, AccountNoChildType, InActive" +
                (hasFamilyColumn ? ", AccountFamily" : string.Empty) +
                ") VALUES " +
                "(@p0, @p2, @p1, @p3, @p4, @p5, @p6, @p14, 1, 0, 0" +
                (hasFamilyColumn ? ", @p8" : string.Empty) +
                "); SELECT LAST_INSERT_ID();";

            // The child's level is the parent level plus one, and a non-positive category is
            // stored as NULL. The note is fixed Arabic text followed by the center code when there
            // is one.
            MySqlParameter[] parameters = new[]
            {
                new MySqlParameter("@p8", MySqlDbType.VarChar) { Value = (object)parentFamily ?? DBNull.Value },
                new MySqlParameter("@p0", MySqlDbType.VarChar) { Value = childCode },
                new MySqlParameter("@p2", MySqlDbType.Int32) { Value = parentLevel + 1 },
                new MySqlParameter("@p1", MySqlDbType.VarChar) { Value = centerName },
                new MySqlParameter("@p3", MySqlDbType.Int32) { Value = parentId },
                new MySqlParameter("@p4", MySqlDbType.VarChar) { Value = string.IsNullOrWhiteSpace(accountType) ? "فرعي" : accountType },
                new MySqlParameter("@p5", MySqlDbType.Int32) { Value = accountCatId <= 0 ? (object)DBNull.Value : accountCatId },
                new MySqlParameter("@p6", MySqlDbType.Byte) { Value = dmType },
                new MySqlParameter("@p14", MySqlDbType.Text) { Value = "مشروع مرتبط بمركز التكلفة" + (string.IsNullOrWhiteSpace(centerCode) ? string.Empty : " " + centerCode) }
            };

            using (var command = new MySqlCommand(sql, connection, transaction))
            {
                command.Parameters.AddRange(parameters);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Reads the parent inside the transaction and asks the tree service for a child code with
        /// a ProjectWipSuffixDigits-long suffix. A missing parent or a blank generated code throws,
        /// with the parent code in the message.
        /// </summary>
        private static string GenerateProjectChildCode(
            MySqlConnection connection,
            MySqlTransaction transaction,
            int parentId,
            string parentCode)
        {
            var parent = AccountTreeMoveService.ReadAccount(connection, transaction, parentId);
            if (parent == null)
                throw new InvalidOperationException("تعذر قراءة الحساب الأم " + (parentCode ?? string.Empty) + ".");

            string generated = AccountTreeMoveService.GenerateChildCode(
                connection,
                transaction,
                parent,
                ProjectWipSuffixDigits,
                null);
            if (string.IsNullOrWhiteSpace(generated))
                throw new InvalidOperationException("تعذر توليد كود حساب مشروع " + (parentCode ?? string.Empty) + ".");

            return generated;
        }

        /// <summary>
        /// Works out the status, runs the closing check, then upserts with whichever column set the
        /// schema has.
        /// </summary>
        private void EnsureProfileRow(
            int centerId,
            int wipAccountId,
            string projectStatus,
            ProjectProfileData data = null)
        {
            data = data ?? new ProjectProfileData();
            // The status comes from data when it is set and from the argument otherwise. Unknown
            // values become InProgress.
            string normalizedStatus = NormalizeProjectStatus(data.ProjectStatus ?? projectStatus);

            // Must run before the upsert, so that the "already closed" test inside reads the
            // status stored before this save. Writing first would make every save into Closed skip
            // the balance check.
            EnsureStatusToActiveConsistency(centerId, wipAccountId, normalizedStatus);
            // IsProjectActive follows this value: 1 when data or the stored row has a positive
            // ContractID, otherwise 0.
            bool storesContractLink = HasLinkedContract(centerId, data);
            bool hasPricingMode = MelroliaSchemaProbeCache.ColumnExists(_db, "stuproject", "PricingMode");
            bool hasMaintenanceProvision = hasPricingMode
                && MelroliaSchemaProbeCache.ColumnExists(_db, "stuproject", "MaintenanceProvisionPercent");
            if (hasPricingMode)
            {
                UpsertPricingModeProfileRow(centerId, wipAccountId, normalizedStatus, storesContractLink, data, hasMaintenanceProvision);
                return;
            }

            UpsertLegacyProfileRow(
                centerId,
                wipAccountId,
                normalizedStatus,
                storesContractLink,
                data);
        }

        /// <summary>
        /// Inserts the row or, on a duplicate key, overwrites every listed column. A field left
        /// empty in data is therefore written as NULL rather than kept from the stored row.
        /// </summary>
        private void UpsertPricingModeProfileRow(
            int centerId,
            int wipAccountId,
            string projectStatus,
            bool storesContractLink,
            ProjectProfileData data,
            bool hasMaintenanceProvision)
        {
            // The three maintenance fragments are all empty or all present, which keeps the column
            // list, value list and update list aligned with @p24.
            string maintenanceColumn = hasMaintenanceProvision ? ", MaintenanceProvisionPercent" : string.Empty;
            string maintenanceValue = hasMaintenanceProvision ? ", @p24" : string.Empty;
            string maintenanceUpdate = hasMaintenanceProvision ? ", MaintenanceProvisionPercent=@p24" : string.Empty;
            string sql =
                "INSERT INTO StuProject (CenterID, IsProjectActive, WipAccountID, CustomerAccountID, AdvancesAccountID, RevenueAccountID, ContractNo, ContractValue, StartDate, EndDate, ProjectStatus, CompletionPercent, ProjectManager, Location, Notes, EstimatedTotalCost, RevenueMethod, ContractAssetAccountID, PricingMode, CostPlusPercent, RetentionPercent, AdvancePercent, AdvanceRecoveryPercent, WarrantyMonths"
                + maintenanceColumn
                + ") VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19, @p20, @p21, @p22, @p23"
                + maintenanceValue
                + ") ON DUPLICATE KEY UPDATE" +
                " IsProjectActive=@p1, WipAccountID=@p2, CustomerAccountID=@p3, AdvancesAccountID=@p4, RevenueAccountID=@p5," +
                " ContractNo=@p6, ContractValue=@p7, StartDate=@p8, EndDate=@p9, ProjectStatus=@p10, CompletionPercent=@p11," +
                " ProjectManager=@p12, Location=@p13, Notes=@p14, EstimatedTotalCost=@p15, RevenueMethod=@p16, ContractAssetAccountID=@p17, PricingMode=@p18," +
                " CostPlusPercent=@p19, RetentionPercent=@p20, AdvancePercent=@p21, AdvanceRecoveryPercent=@p22, WarrantyMonths=@p23"
                + maintenanceUpdate
                + ";";

            // Ids above 0 are written as given, and others as NULL. Blank texts become NULL and
            // other texts are trimmed. ContractValue, EstimatedTotalCost, CostPlusPercent and
            // WarrantyMonths are floored at 0, and percentages are clamped to 0..100, so a
            // retention of 120 is stored as 100. ContractAssetAccountID stores 0, not NULL, for a
            // non-positive id. A PricingMode of 0 is stored as lump sum, and other values are
            // stored as given.
            var p = new[]
            {
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@p1", MySqlDbType.Int32) { Value = storesContractLink ? 1 : 0 },
                new MySqlParameter("@p2", MySqlDbType.Int32) { Value = wipAccountId },
                new MySqlParameter("@p3", MySqlDbType.Int32)
                {
                    Value = data.CustomerAccountID.HasValue && data.CustomerAccountID.Value > 0
                        ? (object)data.CustomerAccountID.Value
                        : DBNull.Value
                },
                new MySqlParameter("@p4", MySqlDbType.Int32)
                {
                    Value = data.AdvancesAccountID.HasValue && data.AdvancesAccountID.Value > 0
                        ? (object)data.AdvancesAccountID.Value
                        : DBNull.Value
                },
                new MySqlParameter("@p5", MySqlDbType.Int32)
                {
                    Value = data.RevenueAccountID.HasValue && data.RevenueAccountID.Value > 0
                        ? (object)data.RevenueAccountID.Value
                        : DBNull.Value
                },
                new MySqlParameter("@p6", MySqlDbType.VarChar)
                {
                    Value = !string.IsNullOrWhiteSpace(data.ContractNo)
                        ? data.ContractNo.Trim()
                        : (object)DBNull.Value
                },
                new MySqlParameter("@p7", MySqlDbType.Decimal) { Value = data.ContractValue < 0 ? 0 : data.ContractValue },
                new MySqlParameter("@p8", MySqlDbType.Date)
                {
                    Value = data.StartDate.HasValue ? data.StartDate.Value.Date : (object)DBNull.Value
                },
                new MySqlParameter("@p9", MySqlDbType.Date)
                {
                    Value = data.EndDate.HasValue ? data.EndDate.Value.Date : (object)DBNull.Value
                },
                new MySqlParameter("@p10", MySqlDbType.VarChar) { Value = projectStatus },
                new MySqlParameter("@p11", MySqlDbType.Decimal) { Value = NormalizePercent(data.CompletionPercent) },
                new MySqlParameter("@p12", MySqlDbType.VarChar)
                {
                    Value = !string.IsNullOrWhiteSpace(data.ProjectManager)
                        ? data.ProjectManager.Trim()
                        : (object)DBNull.Value
                },
                new MySqlParameter("@p13", MySqlDbType.VarChar)
                {
                    Value = !string.IsNullOrWhiteSpace(data.Location)
                        ? data.Location.Trim()
                        : (object)DBNull.Value
                },
                new MySqlParameter("@p14", MySqlDbType.VarChar)
                {
                    Value = !string.IsNullOrWhiteSpace(data.Notes)
                        ? data.Notes.Trim()
                        : (object)DBNull.Value
                },
                new MySqlParameter("@p15", MySqlDbType.Decimal)
                {
                    Value = data.EstimatedTotalCost.HasValue
                        ? (object)Math.Max(0m, data.EstimatedTotalCost.Value)
                        : DBNull.Value
                },
                new MySqlParameter("@p16", MySqlDbType.VarChar)
                {
                    Value = !string.IsNullOrWhiteSpace(data.RevenueMethod)
                        ? NormalizeRevenueMethod(data.RevenueMethod)
                        : (object)DBNull.Value
                },
                new MySqlParameter("@p17", MySqlDbType.Int32)
                {
                    Value = data.ContractAssetAccountID.HasValue
                        ? (object)Math.Max(0, data.ContractAssetAccountID.Value)
                        : DBNull.Value
                },
                new MySqlParameter("@p18", MySqlDbType.Byte) { Value = data.PricingMode > 0 ? data.PricingMode : PricingLumpSum },
                new MySqlParameter("@p19", MySqlDbType.Decimal) { Value = data.CostPlusPercent.HasValue ? (object)Math.Max(0m, data.CostPlusPercent.Value) : DBNull.Value },
                new MySqlParameter("@p20", MySqlDbType.Decimal) { Value = data.RetentionPercent.HasValue ? (object)NormalizePercent(data.RetentionPercent.Value) : DBNull.Value },
                new MySqlParameter("@p21", MySqlDbType.Decimal) { Value = data.AdvancePercent.HasValue ? (object)NormalizePercent(data.AdvancePercent.Value) : DBNull.Value },
                new MySqlParameter("@p22", MySqlDbType.Decimal) { Value = data.AdvanceRecoveryPercent.HasValue ? (object)NormalizePercent(data.AdvanceRecoveryPercent.Value) : DBNull.Value },
                new MySqlParameter("@p23", MySqlDbType.Int32) { Value = data.WarrantyMonths.HasValue ? (object)Math.Max(0, data.WarrantyMonths.Value) : DBNull.Value },
                new MySqlParameter("@p24", MySqlDbType.Decimal) { Value = data.MaintenanceProvisionPercent.HasValue ? (object)NormalizePercent(data.MaintenanceProvisionPercent.Value) : DBNull.Value }
            };

            // A single statement; the rename and the closing check that ran earlier are not part
            // of it.
            _db.RunSql(sql, p);
        }

        /// <summary>
        /// Same upsert and value rules for schemas without PricingMode. It covers the columns
        /// through ContractAssetAccountID only, so the pricing, retention, advance, warranty and
        /// maintenance fields in data are not stored.
        /// </summary>
        private void UpsertLegacyProfileRow(
            int centerId,
            int wipAccountId,
            string projectStatus,
            bool storesContractLink,
            ProjectProfileData data)
        {
            _db.RunSql("INSERT INTO StuProject (CenterID, IsProjectActive, WipAccountID, CustomerAccountID, AdvancesAccountID, RevenueAccountID, ContractNo, ContractValue, StartDate, EndDate, ProjectStatus, CompletionPercent, ProjectManager, Location, Notes, EstimatedTotalCost, RevenueMethod, ContractAssetAccountID)" +
                " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17)" +
                " ON DUPLICATE KEY UPDATE" +
                " IsProjectActive=@p1, WipAccountID=@p2, CustomerAccountID=@p3, AdvancesAccountID=@p4, RevenueAccountID=@p5," +
                " ContractNo=@p6, ContractValue=@p7, StartDate=@p8, EndDate=@p9, ProjectStatus=@p10, CompletionPercent=@p11," +
                " ProjectManager=@p12, Location=@p13, Notes=@p14, EstimatedTotalCost=@p15, RevenueMethod=@p16, ContractAssetAccountID=@p17;",
                new[]
                {
                    new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter("@p1", MySqlDbType.Int32) { Value = storesContractLink ? 1 : 0 },
                    new MySqlParameter("@p2", MySqlDbType.Int32) { Value = wipAccountId },
                    new MySqlParameter("@p3", MySqlDbType.Int32)
                    {
                        Value = data.CustomerAccountID.HasValue && data.CustomerAccountID.Value > 0
                            ? (object)data.CustomerAccountID.Value
                            : DBNull.Value
                    },
                    new MySqlParameter("@p4", MySqlDbType.Int32)
                    {
                        Value = data.AdvancesAccountID.HasValue && data.AdvancesAccountID.Value > 0
                            ? (object)data.AdvancesAccountID.Value
                            : DBNull.Value
                    },
                    new MySqlParameter("@p5", MySqlDbType.Int32)
                    {
                        Value = data.RevenueAccountID.HasValue && data.RevenueAccountID.Value > 0
                            ? (object)data.RevenueAccountID.Value
                            : DBNull.Value
                    },
                    new MySqlParameter("@p6", MySqlDbType.VarChar)
                    {
                        Value = !string.IsNullOrWhiteSpace(data.ContractNo)
                            ? data.ContractNo.Trim()
                            : (object)DBNull.Value
                    },
                    new MySqlParameter("@p7", MySqlDbType.Decimal) { Value = data.ContractValue < 0 ? 0 : data.ContractValue },
                    new MySqlParameter("@p8", MySqlDbType.Date)
                    {
                        Value = data.StartDate.HasValue ? data.StartDate.Value.Date : (object)DBNull.Value
                    },
                    new MySqlParameter("@p9", MySqlDbType.Date)
                    {
                        Value = data.EndDate.HasValue ? data.EndDate.Value.Date : (object)DBNull.Value
                    },
                    new MySqlParameter("@p10", MySqlDbType.VarChar) { Value = projectStatus },
                    new MySqlParameter("@p11", MySqlDbType.Decimal) { Value = NormalizePercent(data.CompletionPercent) },
                    new MySqlParameter("@p12", MySqlDbType.VarChar)
                    {
                        Value = !string.IsNullOrWhiteSpace(data.ProjectManager)
                            ? data.ProjectManager.Trim()
                            : (object)DBNull.Value
                    },
                    new MySqlParameter("@p13", MySqlDbType.VarChar)
                    {
                        Value = !string.IsNullOrWhiteSpace(data.Location)
                            ? data.Location.Trim()
                            : (object)DBNull.Value
                    },
                    new MySqlParameter("@p14", MySqlDbType.VarChar)
                    {
                        Value = !string.IsNullOrWhiteSpace(data.Notes)
                            ? data.Notes.Trim()
                            : (object)DBNull.Value
                    },
                    new MySqlParameter("@p15", MySqlDbType.Decimal)
                    {
                        Value = data.EstimatedTotalCost.HasValue
                            ? (object)Math.Max(0m, data.EstimatedTotalCost.Value)
                            : DBNull.Value
                    },
                    new MySqlParameter("@p16", MySqlDbType.VarChar)
                    {
                        Value = !string.IsNullOrWhiteSpace(data.RevenueMethod)
                            ? NormalizeRevenueMethod(data.RevenueMethod)
                            : (object)DBNull.Value
                    },
                    new MySqlParameter("@p17", MySqlDbType.Int32)
                    {
                        Value = data.ContractAssetAccountID.HasValue
                            ? (object)Math.Max(0, data.ContractAssetAccountID.Value)
                            : DBNull.Value
                    }
                });
        }

        /// <summary>
        /// Checks a status change without writing anything. It loads the current WIP link and
        /// applies the same closing rule that EnsureProfileRow uses.
        /// </summary>
        public void EnsureStatusTransitionAllowed(int centerId, string newStatus)
        {
            if (centerId <= 0)
                return;

            int wipAccountId = GetLinkedWipAccountId(centerId);
            // Normalizes first, so legacy and Arabic spellings of the closed status also trigger
            // the balance check.
            EnsureStatusToActiveConsistency(centerId, wipAccountId, NormalizeProjectStatus(newStatus));
        }

        /// <summary>
        /// Only a move into Closed is checked. Any other target status, and any non-positive
        /// center, returns at once.
        /// </summary>
        private void EnsureStatusToActiveConsistency(int centerId, int wipAccountId, string normalizedStatus)
        {
            if (!string.Equals(normalizedStatus, ProjectStatuses.Closed, StringComparison.OrdinalIgnoreCase))
                return;

            if (centerId <= 0)
                return;

            // المشروع المغلق مسبقاً لا يُعاد فحص أرصدته.
            if (string.Equals(
                Convert.ToString(_db.ExecuteScalar(
                    "SELECT ProjectStatus FROM stuproject WHERE CenterID=@p0 LIMIT 1",
                    new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId })
                    ?? string.Empty),
                ProjectStatuses.Closed,
                StringComparison.OrdinalIgnoreCase))
                return;

            // The ledger supplies the billing and loss-provision accounts. The contract-asset and
            // advances accounts come from the profile when it sets them, and from the ledger
            // otherwise.
            ProjectLedgerAccounts ledger = ProjectLedgerAccounts.Resolve(_db);
            // The WIP balance covers accounts matched by the WIP-parent code condition through
            // @p2, not only the linked account. The linked account id goes into the life-to-date
            // date condition as @p1.
            string wipParentCode = CenterResultSql.ResolveWipParentCode(_db);
            string wipCondition = CenterResultSql.WipCondition("a.AccountCode", "a.AccountParentID", "@p2");
            string projectDateCondition = CenterResultSql.ProjectLifeToDateCondition("e", "d", "@p1");
            var dt = new System.Data.DataTable();
            // Returns one aggregate row over the center's posted entries. WIP, contract asset and
            // loss provision are summed as debit minus credit, billing and advances as credit
            // minus debit, and each is 0 when nothing matches.
            _db.GetData(@"
                SELECT
                    IFNULL(SUM(CASE WHEN " + wipCondition + @" THEN d.Debit - d.Credit ELSE 0 END), 0) AS WipBalance,
                    IFNULL(SUM(CASE WHEN d.AccountID = @p3 THEN d.Debit - d.Credit ELSE 0 END), 0) AS ContractAssetBalance,
                    IFNULL(SUM(CASE WHEN d.AccountID = @p4 THEN d.Credit - d.Debit ELSE 0 END), 0) AS UndeliveredWorkBalance,
                    IFNULL(SUM(CASE WHEN d.AccountID = @p5 THEN d.Credit - d.Debit ELSE 0 END), 0) AS AdvancesBalance,
                    IFNULL(SUM(CASE WHEN d.AccountID = @p6 THEN d.Debit - d.Credit ELSE 0 END), 0) AS LossProvisionBalance
                FROM entrydetails d
                INNER JOIN entryhead h ON h.EntryID = d.EntryID
                INNER JOIN entrymaster e ON e.EntryID = h.EntryID
                INNER JOIN accounts a ON a.AccountID = d.AccountID
                WHERE e.CenterID = @p0
                  " + projectDateCondition + @"
                  " + PostedEntriesSqlFilter.Condition("e") + " LIMIT 1",
                new[]
                {
                    new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter("@p1", MySqlDbType.Int32) { Value = wipAccountId },
                    new MySqlParameter("@p2", MySqlDbType.VarChar) { Value = wipParentCode },
                    new MySqlParameter("@p3", MySqlDbType.Int32) { Value = ResolveProjectAccount(centerId, "ContractAssetAccountID", ledger.ContractAsset) },
                    new MySqlParameter("@p4", MySqlDbType.Int32) { Value = ledger.Billing },
                    new MySqlParameter("@p5", MySqlDbType.Int32) { Value = ResolveProjectAccount(centerId, "AdvancesAccountID", ledger.AdvancesReceived) },
                    new MySqlParameter("@p6", MySqlDbType.Int32) { Value = ledger.LossProvision }
                }, dt);

            // Collects every blocker before deciding, so one message can report them all.
            var remainingAmounts = new List<string>();
            if (dt.Rows.Count > 0)
            {
                DataRow row = dt.Rows[0];
                // A balance adds a line only when its absolute value reaches 0.005. The printed
                // amount keeps its sign next to the side label.
                AddClosingBlocker(remainingAmounts, GetDecimal(row, "WipBalance"), "الأعمال تحت التنفيذ", "مدين");
                AddClosingBlocker(remainingAmounts, GetDecimal(row, "ContractAssetBalance"), "عقد مشروع", "مدين");
                AddClosingBlocker(remainingAmounts, GetDecimal(row, "UndeliveredWorkBalance"), "أعمال قيد التنفيذ", "دائن");
                AddClosingBlocker(remainingAmounts, GetDecimal(row, "AdvancesBalance"), "فواتير مصدرة / دفعات", "دائن");
                AddClosingBlocker(remainingAmounts, GetDecimal(row, "LossProvisionBalance"), "مخصص الخسارة", "مدين");
            }

            // Counts the center's entries with an op type in the listed set whose lines do not net
            // to zero (absolute difference at least 0.005) and that pass the not-effective filter.
            // Any such entry also blocks closing.
            object openDistributionValue = _db.ExecuteScalar(
                @"SELECT COUNT(*)
                    FROM EntryMaster e
                  WHERE CenterID=@p0
                    AND ABS(IFNULL((SELECT SUM(d.Debit - d.Credit) FROM entrydetails d INNER JOIN entryhead h ON h.EntryID = d.EntryID WHERE h.EntryID = e.EntryID), 0)) >= 0.005
                    AND (EntryOpType BETWEEN 711 AND 719 OR EntryOpType IN (690, 691))
                    " + PostedEntriesSqlFilter.NotEffectiveClause("e") + " LIMIT 1",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId });

            int openDistributionCount = openDistributionValue == null || openDistributionValue == DBNull.Value
                ? 0
                : Convert.ToInt32(openDistributionValue);
            // The count is written into the message, so the user sees how many entries are
            // involved.
            if (openDistributionCount > 0)
                remainingAmounts.Add(string.Format("يوجد {0} قيد توزيع / فتح غير مستحق تحت الاعتماد.", openDistributionCount));

            // Throws only after both checks, with every remaining item listed one per line, and
            // marks the exception as user-facing.
            if (remainingAmounts.Count > 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "توجد أرصدة عالقة وإغلاق هذا المشروع قبل تصفيتها." + Environment.NewLine +
                    string.Join(Environment.NewLine, remainingAmounts) + Environment.NewLine +
                    "سدد الحسابات أو انقل العمل للمستخلصات قبل محاولة الإغلاق."));
            }
        }

        /// <summary>
        /// Skips amounts below 0.005 in absolute value, which would show as 0.00 at two decimals.
        /// Others use invariant N2 formatting, so 1234.5 prints as "1,234.50".
        /// </summary>
        private static void AddClosingBlocker(List<string> blockers, decimal amount, string accountName, string side)
        {
            if (Math.Abs(amount) < 0.005m)
                return;

            blockers.Add("- " + accountName + ": " + amount.ToString("N2", CultureInfo.InvariantCulture) + " " + side + ".");
        }

        /// <summary>
        /// The column name is concatenated into the SQL, so only fixed column names belong here. A
        /// missing, NULL or non-positive stored id returns the fallback.
        /// </summary>
        private int ResolveProjectAccount(int centerId, string columnName, int fallbackAccountId)
        {
            var value = _db.ExecuteScalar(
                "SELECT " + columnName + " FROM stuproject WHERE CenterID=@p0 LIMIT 1",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId });
            int accountId = value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            return accountId > 0 ? accountId : fallbackAccountId;
        }

        /// <summary>
        /// Does nothing for a non-positive id or a blank name.
        /// </summary>
        private void RenameAccount(int accountId, string name)
        {
            if (accountId <= 0 || string.IsNullOrWhiteSpace(name))
                return;

            _db.RunSql("UPDATE accounts SET AccountName=@p1 WHERE AccountID=@p0",
                new MySqlParameter("@p0", MySqlDbType.Int32) { Value = accountId },
                new MySqlParameter("@p1", MySqlDbType.VarChar) { Value = name });
        }

        /// <summary>
        /// Changes and returns the given data object, or a new one when data is null. A linked
        /// center keeps whatever trimmed number it carries, even an empty one. Otherwise, for
        /// center "P12": an empty number becomes "P12-C01", "p12-C02" passes because the prefix
        /// test ignores case, and "X-9" throws with "P12-C01" as the suggested number. With a blank
        /// center code no prefix is required, and the number is kept as typed.
        /// </summary>
        private static ProjectProfileData NormalizeContractInput(string centerCode, ProjectProfileData data, bool alreadyLinkedToContract)
        {
            if (data == null)
                data = new ProjectProfileData();

            centerCode = (centerCode ?? string.Empty).Trim();
            string contractNo = BuildDefaultContractNo(centerCode);
            string incomingContractNo = (data.ContractNo ?? string.Empty).Trim();

            if (alreadyLinkedToContract)
            {
                data.ContractNo = incomingContractNo;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(incomingContractNo) && !string.IsNullOrWhiteSpace(contractNo))
                {
                    data.ContractNo = contractNo;
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(incomingContractNo)
                        && !string.IsNullOrWhiteSpace(centerCode)
                        && !incomingContractNo.StartsWith(centerCode, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "رقم العقد يجب أن يبدأ بنفس كود المركز. التوصية: " + contractNo + ".");
                    }

                    data.ContractNo = incomingContractNo;
                }
            }

            return data;
        }

        /// <summary>
        /// Reads the stored ContractID; 0 means no row, a NULL value or a non-positive id.
        /// </summary>
        public int GetLinkedContractId(int centerId)
        {
            if (centerId <= 0)
                return 0;

            object value = _db.ExecuteScalar("SELECT ContractID FROM StuProject WHERE CenterID=@p0 LIMIT 1", new MySqlParameter("@p0", MySqlDbType.Int32) { Value = centerId });
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Builds a short Arabic line from the contract number and its status name. Returns empty
        /// when the center has no linked contract or the contract row is missing; a NULL status is
        /// read as 0.
        /// </summary>
        public string DescribeContractSource(int centerId)
        {
            int contractId = GetLinkedContractId(centerId);
            if (contractId <= 0)
                return string.Empty;

            var dt = new System.Data.DataTable();
            _db.GetData(
                "SELECT ContractNo, Status FROM StuContract WHERE ContractID=@id LIMIT 1",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = contractId } },
                dt);
            if (dt.Rows.Count == 0)
                return string.Empty;

            string no = Convert.ToString(dt.Rows[0]["ContractNo"] == DBNull.Value ? string.Empty : dt.Rows[0]["ContractNo"]);
            ContractStatus status = (ContractStatus)(dt.Rows[0]["Status"] == DBNull.Value
                ? (byte)0
                : Convert.ToByte(dt.Rows[0]["Status"]));
            return "العقد «" + no + "» — " + ContractDisplay.StatusName(status) + ".";
        }

        /// <summary>
        /// Data that carries a positive ContractID counts as linked even before it is saved.
        /// Otherwise the stored link decides, at the cost of one query.
        /// </summary>
        private bool HasLinkedContract(int centerId, ProjectProfileData data)
        {
            if (data != null && data.IsFromContract)
                return true;

            return GetLinkedContractId(centerId) > 0;
        }

        /// <summary>
        /// Trims the code and appends "-C01", so " P12 " gives "P12-C01" and a blank code gives an
        /// empty string.
        /// </summary>
        public static string BuildDefaultContractNo(string centerCode)
        {
            centerCode = (centerCode ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(centerCode)
                ? string.Empty
                : centerCode + "-C01";
        }

        /// <summary>
        /// Returns the trimmed name, or an empty string for null or blank input.
        /// </summary>
        private static string NormalizeCenterName(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();

            return string.Empty;
        }

        /// <summary>
        /// Folds each known label and its legacy spellings onto one value; the department group
        /// maps to DepartmentLegacy, not Department. Unknown labels come back trimmed, and blank
        /// input becomes Center.
        /// </summary>
        public static string NormalizeCenterType(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            switch (normalized)
            {
                case MelroliaCenterTypes.Department:
                case MelroliaCenterTypes.DepartmentLegacy:
                case MelroliaCenterTypes.DepartmentSpaced:
                    return MelroliaCenterTypes.DepartmentLegacy;
                case MelroliaCenterTypes.Branch:
                case MelroliaCenterTypes.BranchLegacy:
                    return MelroliaCenterTypes.Branch;
                case MelroliaCenterTypes.Section:
                case MelroliaCenterTypes.SectionLegacy:
                    return MelroliaCenterTypes.Section;
                case MelroliaCenterTypes.Project:
                case MelroliaCenterTypes.ProjectLegacy:
                    return MelroliaCenterTypes.Project;
                case MelroliaCenterTypes.Center:
                case MelroliaCenterTypes.CenterLegacy:
                    return MelroliaCenterTypes.Center;
                default:
                    return string.IsNullOrWhiteSpace(value)
                        ? MelroliaCenterTypes.Center
                        : value.Trim();
            }
        }

        /// <summary>
        /// Maps canonical, legacy and Arabic spellings onto InProgress, Finished or Closed.
        /// Anything else, blank included, becomes InProgress.
        /// </summary>
        public static string NormalizeProjectStatus(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            switch (normalized)
            {
                case ProjectStatuses.InProgress:
                case ProjectStatuses.InProgressLegacy:
                case "قيد التنفيذ":
                    return ProjectStatuses.InProgress;
                case ProjectStatuses.Finished:
                case "منتهي":
                    return ProjectStatuses.Finished;
                case ProjectStatuses.Closed:
                case ProjectStatuses.ClosedLegacy:
                case "تم التسليم":
                    return ProjectStatuses.Closed;
                default:
                    return ProjectStatuses.InProgress;
            }
        }

        /// <summary>
        /// The three Arabic labels returned here are among the inputs NormalizeProjectStatus
        /// accepts, so each label maps back to its status.
        /// </summary>
        public static string ProjectStatusToArabic(string value)
        {
            string normalized = NormalizeProjectStatus(value);
            switch (normalized)
            {
                case ProjectStatuses.Finished:
                    return "منتهي";
                case ProjectStatuses.Closed:
                    return "تم التسليم";
                default:
                    return "قيد التنفيذ";
            }
        }

        /// <summary>
        /// يوحّد رمز طريقة احتساب الإيراد؛ القيمة غير المعروفة تُعامل كطريقة التكلفة إلى التكلفة.
        /// </summary>
        public static string NormalizeRevenueMethod(string value)
        {
            // The checks run in a fixed order: Certified, Measured, CostPlus, then Manual. English
            // codes match ignoring case, as does the legacy manual code, while Arabic labels and
            // the other legacy codes must match exactly. So "costplus" gives CostPlus, and "xyz"
            // or null gives CostToCost.
            string normalized = (value ?? string.Empty).Trim();
            if (string.Equals(normalized, MethodCertified, StringComparison.OrdinalIgnoreCase)
                || normalized == RevenueMethodCodes.CertifiedLegacy
                || normalized == "موافقة ومستخلصات")
                return MethodCertified;

            if (string.Equals(normalized, MethodMeasured, StringComparison.OrdinalIgnoreCase)
                || normalized == "سعر وحدة"
                || normalized == RevenueMethodCodes.MeasuredLegacy)
                return MethodMeasured;

            if (string.Equals(normalized, MethodCostPlus, StringComparison.OrdinalIgnoreCase)
                || normalized == "تكلفة + نسبة ربح"
                || normalized == RevenueMethodCodes.CostPlusLegacy
                || normalized == "تكلفة + ربح")
                return MethodCostPlus;

            if (string.Equals(normalized, MethodManual, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, RevenueMethodCodes.ManualLegacy, StringComparison.OrdinalIgnoreCase)
                || normalized == "يدوي"
                || normalized == RevenueMethodCodes.ManualAar)
                return MethodManual;

            return MethodCostToCost;
        }

        /// <summary>
        /// Each returned label maps back through NormalizeRevenueMethod. The cost-to-cost label is
        /// not a listed alias but reaches CostToCost through the default.
        /// </summary>
        public static string RevenueMethodToArabic(string value)
        {
            string normalized = NormalizeRevenueMethod(value);
            switch (normalized)
            {
                case MethodCertified: return "موافقة ومستخلصات";
                case MethodMeasured: return "سعر وحدة";
                case MethodCostPlus: return "تكلفة + ربح";
                case MethodManual: return "يدوي";
                default: return "تكلفة / تكلفة";
            }
        }

        // ────── DB helpers ──────
        private static decimal NormalizePercent(decimal value)
        {
            // Clamps to the range 0..100: -5 gives 0, 150 gives 100, and 37.5 is unchanged.
            if (value < 0)
                return 0m;
            if (value > 100)
                return 100m;
            return value;
        }

        /// <summary>
        /// Returns 0 for a null row, a missing column or DBNull, so result sets with fewer columns
        /// can be read with the same calls.
        /// </summary>
        private static int GetInt(DataRow r, string col)
        {
            if (r != null && r.Table.Columns.Contains(col) && r[col] != DBNull.Value)
                return Convert.ToInt32(r[col]);

            return 0;
        }

        /// <summary>
        /// Treats 0 and negatives as absent, so a stored 0 reads back as null.
        /// </summary>
        private static int? GetNullableInt(DataRow r, string col)
        {
            int value = GetInt(r, col);
            return value > 0 ? (int?)value : null;
        }

        /// <summary>
        /// Returns 0 for a missing column or DBNull, which makes an absent amount indistinguishable
        /// from a zero one.
        /// </summary>
        private static decimal GetDecimal(DataRow r, string col)
        {
            if (r != null && r.Table.Columns.Contains(col) && r[col] != DBNull.Value)
                return Convert.ToDecimal(r[col]);

            return 0m;
        }

        /// <summary>
        /// Unlike GetDecimal, keeps an absent value as null, so an unset percentage stays distinct
        /// from 0.
        /// </summary>
        private static decimal? GetNullableDecimal(DataRow r, string col)
        {
            if (r != null && r.Table.Columns.Contains(col) && r[col] != DBNull.Value)
                return Convert.ToDecimal(r[col]);

            return null;
        }

        /// <summary>
        /// Returns null for a null row, a missing column or DBNull; otherwise converts the stored
        /// value to DateTime.
        /// </summary>
        private static DateTime? GetNullableDate(DataRow r, string col)
        {
            if (r != null && r.Table.Columns.Contains(col) && r[col] != DBNull.Value)
                return Convert.ToDateTime(r[col]);

            return null;
        }

        /// <summary>
        /// Carries profile values between callers and this service. NormalizeContractInput may
        /// rewrite ContractNo in place.
        /// </summary>
        public sealed class ProjectProfileData
        {
            public int CenterID { get; set; }
            /// <summary>
            /// The upserts do not read this property; they write the account id that was passed to
            /// EnsureProfileRow.
            /// </summary>
            public int WipAccountID { get; set; }
            public int? CustomerAccountID { get; set; }
            public int? AdvancesAccountID { get; set; }
            public int? RevenueAccountID { get; set; }
            public int? ContractID { get; set; }

            /// <summary>
            /// True only for a positive ContractID. HasLinkedContract checks it before querying the
            /// database.
            /// </summary>
            public bool IsFromContract
            {
                get { return ContractID.HasValue && ContractID.Value > 0; }
            }

            public string ContractNo { get; set; }
            public decimal ContractValue { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            /// <summary>
            /// Defaults to InProgress, so EnsureProfileRow falls back to its status argument only
            /// when a caller sets this to null.
            /// </summary>
            public string ProjectStatus { get; set; } = ProjectStatuses.InProgress;
            public decimal CompletionPercent { get; set; }
            public string ProjectManager { get; set; }
            public string Location { get; set; }
            public string Notes { get; set; }
            /// <summary>
            /// Nullable, so an unset estimate is stored as NULL. LoadProjectProfile reads a NULL
            /// back as 0.
            /// </summary>
            public decimal? EstimatedTotalCost { get; set; }
            public string RevenueMethod { get; set; }
            public int? ContractAssetAccountID { get; set; }
            /// <summary>
            /// Defaults to lump sum; the upsert also stores lump sum when this is 0.
            /// </summary>
            public byte PricingMode { get; set; } = PricingLumpSum;
            public decimal? CostPlusPercent { get; set; }
            public decimal? RetentionPercent { get; set; }
            public decimal? AdvancePercent { get; set; }
            public decimal? AdvanceRecoveryPercent { get; set; }
            public int? WarrantyMonths { get; set; }
            public decimal? MaintenanceProvisionPercent { get; set; }
        }
    }
}
