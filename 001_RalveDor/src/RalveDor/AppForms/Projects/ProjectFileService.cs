/*
 * Lists, loads, saves and deletes projects that are stored as cost centers of type "F", each with
 * a ProjectProfile row. LoadList and Load only read. Save validates through NormalizeAndValidate
 * and may create a quick customer account; then, in one InTransaction call, it writes the center,
 * enforces the Cancelled-status rule and has ProjectProfileService ensure the profile and its WIP
 * account. Delete first asks CanDeleteReason, then removes the profile and center and may
 * re-parent the generated WIP account. Each public method opens its own DatabaseAccess, and
 * user-facing errors are built by Fail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppClasses.Accounts;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using App;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// Holds no instance state; every method creates its own DatabaseAccess, so instances are
    /// interchangeable and calls do not share a connection with one another.
    /// </summary>
    public sealed class ProjectFileService
    {
        /// <summary>
        /// Not read by this class's own methods; it is public so callers can check access to the
        /// project-file screen against it.
        /// </summary>
        public const string PermissionKey = "FrmProjectFile";
        /// <summary>
        /// Save checks this key for PermAction.Add before it creates a customer on the fly; without
        /// that right, a request carrying a new customer is rejected.
        /// </summary>
        private const string QuickCustomerPermissionKey = "FrmAccountQuickAddCustomer";

        public ProjectFileListRow[] LoadList(string search, string statusFilter)
        {
            // An empty result from NormalizeStatusFilter makes the "@StatusFilter = ''" branch
            // true, so no status filter is applied.
            string normalizedStatus = NormalizeStatusFilter(statusFilter);
            string normalizedSearch = (search ?? string.Empty).Trim();
            DataTable table;
            using (DatabaseAccess db = new DatabaseAccess())
                table = db.GetData(
                    @"SELECT c.CenterID, c.CenterCode, c.CenterName, c.IsActive,
       ISNULL(p.ProjectStatus, 'Planning') AS ProjectStatus,
       p.CustomerAccountID, ISNULL(ca.AccountName, '') AS CustomerName,
       ISNULL(p.ContractValue, 0) AS ContractValue,
       parent.CenterName AS ParentName,
       LEFT(LTRIM(RTRIM(ISNULL(p.Location, ''))), 160) AS Location
FROM dbo.CostCenter c
LEFT JOIN dbo.ProjectProfile p ON p.CenterID = c.CenterID
LEFT JOIN dbo.Accounts ca ON ca.AccountID = p.CustomerAccountID
LEFT JOIN dbo.CostCenter parent ON parent.CenterID = c.ParentID
WHERE ISNULL(c.CenterType, '') = 'F'
  AND (@CompanyID IS NULL OR c.CompanyID = @CompanyID)
  AND (@StatusFilter = '' OR ISNULL(p.ProjectStatus, 'Planning') = @StatusFilter)
  AND (@SearchText = '' OR c.CenterCode LIKE '%' + @SearchText + '%' OR c.CenterName LIKE '%' + @SearchText + '%'
       OR ISNULL(ca.AccountName, '') LIKE '%' + @SearchText + '%')
ORDER BY c.CenterCode, c.CenterID;",
                    new MySqlParameter("@CompanyID", MySqlDbType.Int32)
                    {
                        Value = AppSettings2.Default.CompanyID > 0 ? (object)AppSettings2.Default.CompanyID : DBNull.Value
                    },
                    new MySqlParameter("@StatusFilter", MySqlDbType.VarChar) { Value = normalizedStatus },
                    new MySqlParameter("@SearchText", MySqlDbType.VarChar) { Value = normalizedSearch });

            // The list is sized to the row count so it does not have to grow while rows are added.
            List<ProjectFileListRow> rows = new List<ProjectFileListRow>(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                // The same raw text feeds both the status code and its Arabic label, so the two
                // can never disagree. A missing profile arrives here as 'Planning' from the SQL.
                string rawStatus = AsText(row["ProjectStatus"]);
                rows.Add(new ProjectFileListRow
                {
                    CenterID = Convert.ToInt32(row["CenterID"], CultureInfo.InvariantCulture),
                    CenterCode = AsText(row["CenterCode"]),
                    CenterName = AsText(row["CenterName"]),
                    IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"]),
                    StatusCode = ProjectProfileService.NormalizeProjectStatus(rawStatus),
                    StatusArabic = ProjectProfileService.ProjectStatusToArabic(rawStatus),
                    CustomerAccountID = row["CustomerAccountID"] != DBNull.Value
                        ? (int?)Convert.ToInt32(row["CustomerAccountID"])
                        : null,
                    CustomerName = AsText(row["CustomerName"]),
                    ContractValue = row["ContractValue"] == DBNull.Value ? 0m : Convert.ToDecimal(row["ContractValue"]),
                    ParentName = AsText(row["ParentName"]),
                    Location = AsText(row["Location"])
                });
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Null, empty, the fixed Arabic label compared here, or "All" in any letter case all yield
        /// an empty string, which means no filter. Any other value is mapped through
        /// NormalizeProjectStatus, so a UI label matches the stored status code.
        /// </summary>
        public static string NormalizeStatusFilter(string statusFilter)
        {
            string normalized = (statusFilter ?? string.Empty).Trim();
            if (normalized.Length == 0 || normalized == "غير محدد"
                || string.Equals(normalized, "All", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return ProjectProfileService.NormalizeProjectStatus(normalized);
        }

        /// <summary>
        /// Returns null for an id of zero or less, for a missing row, or for a center whose
        /// CenterType is not "F" (compared without regard to case). The profile is read on the same
        /// connection. If none exists, a blank profile in Planning status is supplied so callers
        /// never receive a null Profile.
        /// </summary>
        public ProjectFileData Load(int centerId)
        {
            if (centerId <= 0) return null;
            using (DatabaseAccess db = new DatabaseAccess())
            {
                DataTable table = db.GetData(
                    @"SELECT c.CenterID, c.CenterCode, c.CenterName, c.ParentID, c.IsActive, c.CenterType
FROM dbo.CostCenter c
WHERE c.CenterID = @CenterID;",
                    new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId });
                if (table.Rows.Count == 0) return null;
                DataRow row = table.Rows[0];
                if (!string.Equals(AsText(row["CenterType"]), "F", StringComparison.OrdinalIgnoreCase)) return null;

                ProjectFileData data = new ProjectFileData
                {
                    CenterID = centerId,
                    CenterCode = AsText(row["CenterCode"]),
                    CenterName = AsText(row["CenterName"]),
                    ParentID = row["ParentID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["ParentID"]),
                    IsActive = row["IsActive"] != DBNull.Value && Convert.ToBoolean(row["IsActive"])
                };
                data.Profile = new ProjectProfileService(db).LoadProjectProfile(centerId);
                // The cast to object makes this a plain reference check that ignores any
                // overloaded == on the profile type.
                if ((object)data.Profile == null)
                    data.Profile = new ProjectProfileService.ProjectProfileData
                    {
                        CenterID = centerId,
                        ProjectStatus = ProjectStatuses.Planning
                    };
                return data;
            }
        }

        /// <summary>
        /// Sums the posted opening-kind journal lines booked to the center. For an id of zero or
        /// less, or when no row comes back, it returns an empty result object, never null.
        /// </summary>
        public ProjectPreSystemFigures LoadPreSystemFigures(int centerId)
        {
            ProjectPreSystemFigures result = new ProjectPreSystemFigures();
            if (centerId <= 0) return result;

            using (DatabaseAccess db = new DatabaseAccess())
            {
                // Only the Billing account id from the resolved set is used, as the parameter for
                // the BilledToDate sum.
                ProjectLedgerAccounts accounts = ProjectLedgerAccounts.Resolve(db);
                string wipParentCode = CenterResultSql.ResolveWipParentCode(db);
                // The condition text is appended to the JOIN's ON clause, so only accounts that
                // pass CenterResultSql's WIP rule take part in the sums.
                string wipCondition = CenterResultSql.WipCondition(
                    "ja.CenterID", "ja.AccountType", "@WipParentCode");

                // CostToDate per line: if net debit is positive, the debit is taken; else a
                // Debit-normal account adds 0; otherwise the negated net debit is added. Example:
                // debit 0, credit 50 on a credit-normal account gives a net debit of -50, so 50 is
                // added. RevenueToDate mirrors this on the credit side. BilledToDate is the net
                // debit on the billing account alone.
                DataTable openingTable = db.GetData(
                    @"SELECT COUNT(1) AS OpeningRows
       , ISNULL(SUM(CASE WHEN ISNULL(jld.Debit, 0) - ISNULL(jld.Credit, 0) > 0
                         THEN ISNULL(jld.Debit, 0)
                         WHEN ISNULL(ja.NormalBalance, '') IN ('Debit', 'مدين') THEN 0
                         ELSE -(ISNULL(jld.Debit, 0) - ISNULL(jld.Credit, 0)) END), 0) AS CostToDate
       , ISNULL(SUM(CASE WHEN ISNULL(jld.Credit, 0) - ISNULL(jld.Debit, 0) > 0
                         THEN ISNULL(jld.Credit, 0)
                         WHEN ISNULL(ja.NormalBalance, '') IN ('Credit', 'دائن') THEN 0
                         ELSE -(ISNULL(jld.Credit, 0) - ISNULL(jld.Debit, 0)) END), 0) AS RevenueToDate
       , ISNULL(SUM(CASE WHEN jld.AccountID = @BillingAccountID
                         THEN ISNULL(jld.Debit, 0) - ISNULL(jld.Credit, 0) ELSE 0 END), 0) AS BilledToDate
FROM dbo.JournalEntries je WITH (READPAST, ROWLOCK)
INNER JOIN dbo.JournalEntryDetails jld WITH (READPAST, ROWLOCK)
       ON jld.EntryID = je.EntryID
INNER JOIN dbo.JournalAccounts ja WITH (READPAST, ROWLOCK)
       ON ja.AccountID = jld.AccountID " + wipCondition + @"
WHERE jld.CenterID = @CenterID
  AND ISNULL(je.JournalKind, '') IN (" + CenterResultSql.OpeningKindsList + @")
" + PostedEntriesSqlFilter.Condition("je") + @";",
                    new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId },
                    new MySqlParameter("@WipParentCode", MySqlDbType.VarChar) { Value = wipParentCode },
                    new MySqlParameter("@BillingAccountID", MySqlDbType.Int32) { Value = accounts.Billing });

                if (openingTable.Rows.Count == 0) return result;
                DataRow row = openingTable.Rows[0];
                // Any opening line at all sets HasOpeningEntries, even if the amounts sum to zero.
                result.HasOpeningEntries = Convert.ToInt32(row["OpeningRows"]) > 0;
                result.CostToDate = Convert.ToDecimal(row["CostToDate"]);
                result.RevenueToDate = Convert.ToDecimal(row["RevenueToDate"]);
                result.BilledToDate = Convert.ToDecimal(row["BilledToDate"]);
                return result;
            }
        }

        /// <summary>
        /// Ids of zero or less, which means unsaved projects, skip the check. Otherwise the rule is
        /// left wholly to ProjectProfileService on its own connection.
        /// </summary>
        public void EnsureStatusTransitionAllowed(int centerId, string newStatus)
        {
            if (centerId <= 0) return;
            new ProjectProfileService().EnsureStatusTransitionAllowed(centerId, newStatus);
        }

        /// <summary>
        /// Returns the saved center id. Validation, the permission check and the duplicate-customer
        /// lookup all happen before the transaction, so any of them can reject the save before
        /// anything is written.
        /// </summary>
        public int Save(ProjectFileData data, QuickCustomerRequest newCustomer, int userId)
        {
            if (data == null) throw new ArgumentNullException("data");
            // Supplies a Planning profile so that NormalizeAndValidate and the later steps can use
            // data.Profile without null checks.
            if ((object)data.Profile == null)
                data.Profile = new ProjectProfileService.ProjectProfileData { ProjectStatus = ProjectStatuses.Planning };

            NormalizeAndValidate(data, newCustomer);
            // Permission is checked after input validation, so input errors are reported first.
            if (newCustomer != null && !PermissionService.Has(QuickCustomerPermissionKey, PermAction.Add))
                throw Fail("لا تملك صلاحية إضافة حساب جديد من شاشة الملف");

            DatabaseAccess db = new DatabaseAccess();
            CostCenter center = new CostCenter { DatabaseAccess = db };
            // isNew and centerId are captured once and used inside the delegate. centerId is
            // reassigned there after an insert.
            bool isNew = data.IsNew;
            int centerId = data.CenterID;
            int wipAccountId = 0;
            int createdCustomerId = 0;
            // A name or phone match on an existing account aborts the save with the duplicate
            // details, plus a prompt to pick that account.
            if (newCustomer != null)
            {
                AccountDuplicateGuard.DuplicateInfo customerDup = AccountDuplicateGuard.Find(
                    db, newCustomer.Name, newCustomer.Phone, 0);
                if (customerDup != null)
                    throw Fail(customerDup.BuildMessage() + Environment.NewLine + "اختر الحساب الموجود بدلًا من إضافة حساب جديد.");
            }

            // The customer, center, status check, profile and status log steps all run inside this
            // single InTransaction delegate.
            db.InTransaction(delegate ()
            {
                if (newCustomer != null)
                {
                    Account account = new Account { DatabaseAccess = db };
                    Account.QuickAcc quick = new Account.QuickAcc
                    {
                        AccountName = newCustomer.Name.Trim(),
                        Phone = string.IsNullOrWhiteSpace(newCustomer.Phone) ? null : newCustomer.Phone.Trim(),
                        QuickRuleKey = "customer",
                        Notes = "Project customer: " + (data.CenterName ?? string.Empty).Trim()
                    };
                    // The customer is created first so its id is already in the profile when
                    // EnsureProjectProfileState writes it. An id of zero or less aborts the save.
                    createdCustomerId = account.AddQuickAccountToDb(quick, null);
                    if (createdCustomerId <= 0)
                        throw new InvalidOperationException("تعذر إنشاء حساب العميل الجديد");
                    data.Profile.CustomerAccountID = createdCustomerId;
                }

                string code = (data.CenterCode ?? string.Empty).Trim();
                // A new project with an empty or already used code gets the next generated code.
                // The contract number is regenerated only if it was empty or equal to the default
                // built from the old code, so a number the user typed is kept. Example: "P5" is
                // taken and the next code is "P6"; a contract number equal to
                // BuildDefaultContractNo("P5") becomes BuildDefaultContractNo("P6").
                if (isNew)
                {
                    if (code.Length == 0 || CodeExists(db, code, 0))
                    {
                        string nextCode = center.GenerateNextCenterCode();
                        string oldDefaultNo = ProjectProfileService.BuildDefaultContractNo(code);
                        string currentNo = (data.Profile.ContractNo ?? string.Empty).Trim();
                        if (currentNo.Length == 0 || string.Equals(currentNo, oldDefaultNo, StringComparison.OrdinalIgnoreCase))
                            data.Profile.ContractNo = ProjectProfileService.BuildDefaultContractNo(nextCode);
                        code = nextCode;
                        data.CenterCode = code;
                    }
                }

                // CenterID 0 marks the row for insert; an update keeps the existing id.
                center.CenterID = isNew ? 0 : centerId;
                center.CenterCode = code;
                center.CenterName = data.CenterName.Trim();
                center.CenterType = "F";
                // A parent id of zero or less is stored as no parent.
                center.ParentID = data.ParentID.HasValue && data.ParentID.Value > 0 ? data.ParentID : (int?)null;
                center.IsActive = data.IsActive;
                string parentMessage;
                // CostCenter decides whether the parent choice is valid, and its message is shown
                // to the user as is.
                if (!center.IsValidParentSelection(center.ParentID, center.CenterID, out parentMessage))
                    throw Fail(parentMessage);
                if (isNew ? center.IsDuplicateForInsert() : center.IsDuplicateForUpdate())
                    throw Fail("يوجد مركز بنفس الاسم «" + center.CenterName + "» أو بنفس الكود «" + code + "»");

                string contractNo = (data.Profile.ContractNo ?? string.Empty).Trim();
                // A contract number typed by hand, not taken from a contract, must start with the
                // center code, ignoring case. With code "P6", "p6-01" passes and "X-01" is
                // rejected.
                if (!data.Profile.IsFromContract && contractNo.Length > 0
                    && !contractNo.StartsWith(code, StringComparison.OrdinalIgnoreCase))
                    throw Fail("رقم العقد للملف يجب أن يبدأ بكود المركز " + code + " مثل " + ProjectProfileService.BuildDefaultContractNo(code) + ".");

                if (isNew)
                {
                    // An insert must both report success and assign a positive id; otherwise the
                    // transaction is aborted.
                    if (!center.Save() || center.CenterID <= 0)
                        throw new InvalidOperationException("تعذر حفظ ملف المشروع كمركز");
                    centerId = center.CenterID;
                }
                else
                {
                    center.Update();
                }

                // The stored status is read back inside the transaction; a new project is compared
                // against Planning. Any change into or out of Cancelled is refused here, each
                // direction with its own message. Example: stored Active and desired Cancelled
                // fails, while Planning to Active passes this check.
                string desired = ProjectProfileService.NormalizeProjectStatus(data.Profile.ProjectStatus);
                string currentDb = isNew
                    ? ProjectStatuses.Planning
                    : ProjectProfileService.NormalizeProjectStatus(Convert.ToString(db.ExecuteScalar(
                        "SELECT ISNULL(ProjectStatus, 'Planning') FROM dbo.ProjectProfile WHERE CenterID = @CenterID",
                        new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId })) ?? ProjectStatuses.Planning);
                if (!string.Equals(currentDb, desired, StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(currentDb, ProjectStatuses.Cancelled, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(desired, ProjectStatuses.Cancelled, StringComparison.OrdinalIgnoreCase)))
                    throw Fail(string.Equals(desired, ProjectStatuses.Cancelled, StringComparison.OrdinalIgnoreCase)
                        ? "تغيير الحالة إلى ملغي من شاشة الملف غير مسموح — استخدم شاشة المشاريع وزر «إلغاء»."
                        : "لا يمكن تغيير حالة مشروع ملغي من شاشة الملف — أعد تفعيل المشروع من شاشة المشاريع إذا لزم.");

                // The profile receives the center id before EnsureProjectProfileState. That call
                // returns the WIP account id, and a value of zero or less aborts the save.
                data.Profile.CenterID = centerId;
                ProjectProfileService profileService = new ProjectProfileService(db);
                wipAccountId = profileService.EnsureProjectProfileState(
                    centerId, "F", center.CenterCode, center.CenterName, true, data.Profile);
                if (wipAccountId <= 0)
                    throw Fail("تعذر إنشاء حساب أعمال تحت التنفيذ لملف المشروع");

                // Only existing projects get a status log entry, recording the stored and desired
                // statuses.
                if (!isNew)
                    ProjectStatusLogService.LogRunningStatusChange(db, centerId, currentDb, desired,
                        "تغيير حالة المشروع من شاشة ملف المشروع", userId);
            });

            // The id and WIP account are copied back to the caller's object only after the
            // delegate has finished without throwing.
            data.CenterID = centerId;
            data.Profile.WipAccountID = wipAccountId;
            // The account cache is marked dirty only when a customer account was actually created.
            if (createdCustomerId > 0)
                DaqiqCacheInvalidationService.MarkAccountsDirty("ProjectFile.Save:CreateCustomer");

            ClsMain.Instance.LogAction(
                isNew ? "ProjectFileCreated" : "ProjectFileUpdated",
                "Project " + data.CenterCode + " - " + data.CenterName
                + " Status " + ProjectProfileService.ProjectStatusToArabic(data.Profile.ProjectStatus)
                + " ContractValue " + data.Profile.ContractValue.ToString("N2", CultureInfo.InvariantCulture)
                + (createdCustomerId > 0 ? " NewCustomerAccount " + newCustomer.Name.Trim() + " AccountID " + createdCustomerId : string.Empty)
                + " UserID " + userId,
                SystemRecord.RecordLevel.Info,
                isNew ? "Cre" : "Upd",
                "frm_ProjectFile",
                centerId.ToString(CultureInfo.InvariantCulture));

            return centerId;
        }

        /// <summary>
        /// Trims the project name and writes it back. It checks amount, date and percentage ranges,
        /// and the pricing and percent rules are skipped for profiles taken from a contract. A new
        /// customer needs a non-blank name, which is trimmed in place; otherwise a positive
        /// existing CustomerAccountID is checked against the Accounts table.
        /// </summary>
        private static void NormalizeAndValidate(ProjectFileData data, QuickCustomerRequest newCustomer)
        {
            string name = (data.CenterName ?? string.Empty).Trim();
            if (name.Length == 0) throw Fail("اسم المشروع مطلوب");
            data.CenterName = name;

            ProjectProfileService.ProjectProfileData p = data.Profile;
            if (p.ContractValue < 0m) throw Fail("قيمة العقد لا يمكن أن تكون سالبة");
            if (p.EstimatedTotalCost.HasValue && p.EstimatedTotalCost.Value < 0m)
                throw Fail("التكلفة التقديرية لا يمكن أن تكون سالبة");
            if (p.StartDate.HasValue && p.EndDate.HasValue && p.EndDate.Value.Date < p.StartDate.Value.Date)
                throw Fail("تاريخ الانتهاء الفعلي لا يمكن أن يسبق تاريخ البداية الفعلي");
            // The ManualPercent check comes first so that method gets its own message. The next
            // check then applies the same 0 to 100 range for every revenue method.
            if (ProjectProfileService.NormalizeRevenueMethod(p.RevenueMethod) == ProjectRevenueMethods.ManualPercent
                && (p.CompletionPercent < 0m || p.CompletionPercent > 100m))
                throw Fail("نسبة الإنجاز يجب أن تكون بين 0 و 100 عندما تكون طريقة الإيراد يدوي ونسبة الإنجاز");
            if (p.CompletionPercent < 0m || p.CompletionPercent > 100m)
                throw Fail("نسبة الإنجاز يجب أن تكون بين 0 و 100");

            // PricingMode is normalized and stored back before it is compared with 3 below.
            p.PricingMode = ProjectProfileService.NormalizePricingMode(p.PricingMode);
            if (!p.IsFromContract)
            {
                // Pricing mode 3, or the CostPlusMarkup revenue method, needs a CostPlusPercent
                // above zero. A null value counts as 0 and fails.
                if (p.PricingMode == 3
                    || ProjectProfileService.NormalizeRevenueMethod(p.RevenueMethod) == ProjectRevenueMethods.CostPlusMarkup)
                {
                    if ((p.CostPlusPercent ?? 0m) <= 0m)
                        throw Fail("نسبة التكفيل مطلوبة عندما يكون نموذج التسعير تكلفة + تكفيل أو طريقة الإيراد تكفيل تكلفة");
                }
                // When a CostPlusPercent is given, it must lie within 0 to 1000, so it may exceed
                // 100.
                if (p.CostPlusPercent.HasValue && (p.CostPlusPercent.Value < 0m || p.CostPlusPercent.Value > 1000m))
                    throw Fail("نسبة التكفيل يجب أن تكون بين 0 و 1000");
                ValidatePercent(p.RetentionPercent, "نسبة الحجز");
                ValidatePercent(p.AdvancePercent, "نسبة الدفعة المقدمة");
                ValidatePercent(p.AdvanceRecoveryPercent, "نسبة استرداد الدفعة المقدمة");
                ValidatePercent(p.MaintenanceProvisionPercent, "نسبة صيانة ما بعد التسليم");
                // A warranty of 0 to 600 months is accepted; null skips the check.
                if (p.WarrantyMonths.HasValue && (p.WarrantyMonths.Value < 0 || p.WarrantyMonths.Value > 600))
                    throw Fail("مدة الضمان بالأشهر غير منطقية");
            }

            if (newCustomer != null)
            {
                string customerName = (newCustomer.Name ?? string.Empty).Trim();
                if (customerName.Length == 0) throw Fail("اسم العميل الجديد مطلوب");
                newCustomer.Name = customerName;
            }
            else if (p.CustomerAccountID.HasValue && p.CustomerAccountID.Value > 0)
            {
                ValidateCustomerAccount(p.CustomerAccountID.Value);
            }
        }

        /// <summary>
        /// A null value passes; a present value must lie within 0 to 100 inclusive, and the label
        /// names the field in the message.
        /// </summary>
        private static void ValidatePercent(decimal? value, string label)
        {
            if (value.HasValue && (value.Value < 0m || value.Value > 100m))
                throw Fail(label + " يجب أن تكون بين 0 و 100");
        }

        /// <summary>
        /// Uses its own connection. It rejects a missing account, an inactive one (IsActive other
        /// than 1, with null read as 0) and a blocked one (IsBlocked other than 0).
        /// </summary>
        private static void ValidateCustomerAccount(int customerAccountId)
        {
            using (DatabaseAccess db = new DatabaseAccess())
            {
                DataTable table = db.GetData(
                    "SELECT AccountID, AccountName, ISNULL(AccountType, '') AS AccountType, ISNULL(IsBlocked, 0) AS IsBlocked, ISNULL(IsActive, 0) AS IsActive FROM dbo.Accounts WHERE AccountID = @AccountID",
                    new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = customerAccountId });
                if (table.Rows.Count == 0) throw Fail("حساب العميل غير موجود");
                DataRow row = table.Rows[0];
                string name = AsText(row["AccountName"]);
                if (Convert.ToInt32(row["IsActive"]) != 1) throw Fail("حساب العميل «" + name + "» غير نشط");
                if (Convert.ToInt32(row["IsBlocked"]) != 0) throw Fail("حساب العميل «" + name + "» محجوب");
            }
        }

        /// <summary>
        /// Counts centers with this code other than the given id. Save passes 0, so every existing
        /// center counts. A null or DBNull result reads as false.
        /// </summary>
        private static bool CodeExists(DatabaseAccess db, string code, int centerId)
        {
            object val = db.ExecuteScalar(
                "SELECT COUNT(1) FROM dbo.CostCenter WHERE CenterCode = @CenterCode AND CenterID <> @AccountID",
                new MySqlParameter("@CenterCode", MySqlDbType.VarChar) { Value = code },
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = centerId });
            return val != null && val != DBNull.Value && Convert.ToInt32(val) > 0;
        }

        /// <summary>
        /// Returns null when deletion is allowed; otherwise it returns the first blocking reason,
        /// checked in this order: invalid id, not a project center, posted ledger activity, a
        /// linked contract, milestones (only when that table exists), then CostCenter's own rules.
        /// </summary>
        public string CanDeleteReason(int centerId)
        {
            if (centerId <= 0)
                return "المشروع غير محدد";

            using (DatabaseAccess db = new DatabaseAccess())
            {
                if (!new ProjectProfileService(db).IsProjectCenter(centerId))
                    return "لا يمكن حذف مركز لا يمثل مشروعاً";

                // DateTime.MaxValue.Date as the cutoff lets the figures cover every posted date.
                List<ProjectLedgerFigures> figures = ProjectLedgerFigures.Load(db, DateTime.MaxValue.Date, centerId);
                if (figures.Count > 0 && figures[0].HasLedgerActivity)
                    return "لا يمكن حذف مشروع له حركات مالية في المحصلة المرحلة";

                if (new ProjectProfileService(db).GetLinkedContractId(centerId) > 0)
                    return "لا يمكن حذف مشروع مرتبط بعقد";

                if (DaqiqSchemaProbeCache.TableExists(db, "ContractMilestones"))
                {
                    object milestoneVal = db.ExecuteScalar(
                        "SELECT COUNT(1) FROM dbo.ContractMilestones WHERE CenterID = @CenterID",
                        new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId });
                    if (milestoneVal != null && milestoneVal != DBNull.Value && Convert.ToInt32(milestoneVal) > 0)
                        return "يوجد مراحل مرتبطة بالمشروع";
                }

                CostCenter centerRules = new CostCenter { DatabaseAccess = db, CenterID = centerId };
                string baseReason = centerRules.CanDeleteCenterReason(centerId, true);
                return String.IsNullOrWhiteSpace(baseReason) ? null : baseReason;
            }
        }

        /// <summary>
        /// Re-runs CanDeleteReason before changing anything. Inside the transaction it reads the
        /// label and WIP account id first, because those rows are gone once deleted. The profile
        /// row is removed before the center.
        /// </summary>
        public void Delete(int centerId, int userId)
        {
            string reason = CanDeleteReason(centerId);
            if (!String.IsNullOrWhiteSpace(reason))
                throw Fail(reason);

            DatabaseAccess db = new DatabaseAccess();
            string label = String.Empty;
            int wipAccountId = 0;
            bool wipDeleted = false;
            db.InTransaction(delegate ()
            {
                DataTable info = db.GetData(
                    "SELECT CenterCode, CenterName, ProjectWIPAccountID FROM dbo.CostCenter WHERE CenterID = @CenterID",
                    new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId });
                if (info.Rows.Count > 0)
                {
                    label = AsText(info.Rows[0]["CenterCode"]) + " - " + AsText(info.Rows[0]["CenterName"]);
                    wipAccountId = info.Rows[0]["ProjectWIPAccountID"] == DBNull.Value ? 0 : Convert.ToInt32(info.Rows[0]["ProjectWIPAccountID"]);
                }

                db.RunSql("DELETE FROM dbo.ProjectProfile WHERE CenterID = @CenterID;",
                    new MySqlParameter("@CenterID", MySqlDbType.Int32) { Value = centerId });

                CostCenter center = new CostCenter { DatabaseAccess = db, CenterID = centerId };
                // When Delete returns false, the center's own reason is shown, or a generic
                // message if that reason is null.
                if (!center.Delete())
                    throw Fail(center.CanDeleteCenterReason(centerId) ?? "تعذر حذف المشروع");

                // The WIP account is kept, not removed: it is moved under account 1 at level 1,
                // and its old parent is then settled through AccountHierarchyRules. The old parent
                // id is read before the UPDATE so it is still known afterwards.
                if (wipAccountId > 0 && CanDeleteGeneratedWip(db, wipAccountId))
                {
                    db.InTransaction(delegate(MySqlConnection c, MySqlTransaction t)
                    {
                        int oldParentId = RalveDor.AppClasses.Accounts.AccountHierarchyRules
                            .CurrentParentOf(c, t, wipAccountId);
                        using (MySqlCommand cmd = new MySqlCommand(@"
UPDATE dbo.JournalAccounts
   SET ParentAccountID = 1, Level = 1
 WHERE AccountID = @AccountID;", c, t))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = wipAccountId });
                            cmd.ExecuteNonQuery();
                        }
                        RalveDor.AppClasses.Accounts.AccountHierarchyRules.SettleParentAfterChildLeft(c, t, oldParentId);
                    });
                    // This flag drives the cache invalidation and the extra WIP text in the log
                    // entry.
                    wipDeleted = true;
                }
            });
            if (wipDeleted)
                DaqiqCacheInvalidationService.MarkAccountsDirty("ProjectFile.Delete");
            ClsMain.Instance.LogAction(
                "ProjectFileDeleted",
                "Project " + label + (wipDeleted ? " WIPAccountID " + wipAccountId : string.Empty) + " UserID " + userId,
                SystemRecord.RecordLevel.Info,
                "Del",
                "frm_ProjectFile",
                centerId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns false if the account has child accounts, if its id appears in any CenterID or
        /// CostCenterID column, if any journal line uses it, or if any center still names it as
        /// ProjectWIPAccountID. Delete calls this after deleting the project's own center in the
        /// same transaction, so that center's reference no longer counts.
        /// </summary>
        private static bool CanDeleteGeneratedWip(DatabaseAccess db, int wipAccountId)
        {
            object val = db.ExecuteScalar(
                "SELECT COUNT(1) FROM dbo.JournalAccounts WHERE ParentAccountID = @AccountID",
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = wipAccountId });
            // A null or DBNull child count is treated as in use, so the account is left in place.
            if (val == null || val == DBNull.Value || Convert.ToInt32(val) != 0) return false;

            DataTable dimensions = db.GetData(
                @"SELECT t.name AS TableName, c.name AS ColumnName
   FROM sys.columns c
   INNER JOIN sys.tables t ON t.object_id = c.object_id
  WHERE c.name IN ('CenterID', 'CostCenterID')", null);
            // One parameter array is shared by all the usage queries below.
            MySqlParameter[] idParam = new MySqlParameter[]
            {
                new MySqlParameter("@AccountID", MySqlDbType.Int32) { Value = wipAccountId }
            };
            foreach (DataRow d in dimensions.Rows)
            {
                string table = AsText(d["TableName"]);
                string column = AsText(d["ColumnName"]);
                // Rows with a blank table or column name are skipped, so no malformed statement is
                // built.
                if (table.Length == 0 || column.Length == 0) continue;
                object usage = db.ExecuteScalar(
                    "SELECT COUNT(1) FROM dbo.[" + table + "] WHERE [" + column + "] = @AccountID",
                    idParam);
                if (usage != null && usage != DBNull.Value && Convert.ToInt32(usage) > 0) return false;
            }
            object jv = db.ExecuteScalar("SELECT COUNT(1) FROM dbo.JournalEntryDetails WHERE AccountID = @AccountID", idParam);
            if (jv != null && jv != DBNull.Value && Convert.ToInt32(jv) > 0) return false;

            object wipDim = db.ExecuteScalar("SELECT COUNT(1) FROM dbo.CostCenter WHERE ProjectWIPAccountID = @AccountID", idParam);
            if (wipDim != null && wipDim != DBNull.Value && Convert.ToInt32(wipDim) > 0) return false;
            return true;
        }

        /// <summary>
        /// Returns, rather than throws, an InvalidOperationException marked as user-facing, so
        /// callers write "throw Fail(...)".
        /// </summary>
        private static InvalidOperationException Fail(string message)
        {
            return DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(message));
        }

        /// <summary>
        /// Maps null and DBNull to an empty string and trims all other values.
        /// </summary>
        private static string AsText(object value)
        {
            return value == null || value == DBNull.Value ? String.Empty : Convert.ToString(value).Trim();
        }
    }
}
