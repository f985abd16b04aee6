/*
 * Holds only constants. It gives the table, column and parameter names and the SQL text of the
 * permission store, plus the audit and log text used when saving. Most SQL is built by joining
 * shared fragments at compile time: one column list, one parameter list and one update list for
 * the permission flags feed the user and role upserts and both copy statements. The upserts use
 * MySQL's INSERT ... ON DUPLICATE KEY UPDATE with VALUES(), so writing a form that already has a
 * row updates its flags in place.
 */
using RalveDor.Classes;

namespace PermissionPersistence
{
    /// <summary>
    /// The names and SQL of the permission tables: role_permissions (RoleID, FormName, one flag
    /// column per permission), user_permissions (the same keyed by UserID, overriding the role's
    /// row of a form), role_policy (the limits of a role) and roles. Rows are read with form_name
    /// beside FormName, the name PermissionService looks the form up by.
    /// </summary>
    internal partial class PermissionRepository
    {
        /// <summary>
        /// Table names as written into the SQL. The SQL strings below spell them out literally
        /// rather than building them from these constants.
        /// </summary>
        private const string TableRolePermission = "role_permissions";
        private const string TableUserPermission = "user_permissions";
        private const string TableRolePolicy = "role_policy";
        private const string TableRoles = "roles";

        /// <summary>
        /// Column names for building parameters and reading rows. Each value is the column's exact
        /// name in the SQL below. ColUsr1UserID is plain "UserID".
        /// </summary>
        private const string ColFormName = "FormName";
        private const string ColRoleID = "RoleID";
        private const string ColRoleName = "RoleName";
        private const string ColUsr1UserID = "UserID";
        /// <summary>
        /// The limit columns of role_policy, read and written only by the policy SQL further down,
        /// not by the permission flag statements.
        /// </summary>
        private const string ColMaxDiscountPctLine = "MaxDiscountPctLine";
        private const string ColMaxDiscountPctInvoice = "MaxDiscountPctInvoice";
        private const string ColMaxPriceChangePct = "MaxPriceChangePct";
        private const string ColMaxExpensesPct = "MaxExpensesPct";
        private const string ColMaxGiftValuePct = "MaxGiftValuePct";
        private const string ColBackdateMaxDays = "BackdateMaxDays";
        private const string ColEditLockMinutes = "EditLockMinutes";
        /// <summary>
        /// The permission flag columns of role_permissions and user_permissions, listed in the same
        /// order as SqlPermFlagColumns.
        /// </summary>
        private const string ColCanView = "CanView";
        private const string ColCanAdd = "CanAdd";
        private const string ColCanEdit = "CanEdit";
        private const string ColCanDelete = "CanDelete";
        private const string ColCanChangePrice = "CanChangePrice";
        private const string ColCanPrint = "CanPrint";
        private const string ColCanReprint = "CanReprint";
        private const string ColCanExport = "CanExport";
        private const string ColCanApprove = "CanApprove";
        private const string ColCanClosePeriod = "CanClosePeriod";
        private const string ColCanSellCash = "CanSellCash";
        private const string ColCanSellPartial = "CanSellPartial";
        private const string ColCanSellCredit = "CanSellCredit";
        private const string ColCanSellDelivery = "CanSellDelivery";
        private const string ColCanBackdate = "CanBackdate";
        private const string ColCanChangeInvoiceCode = "CanChangeInvoiceCode";
        private const string ColCanDiscountHeader = "CanDiscountHeader";
        private const string ColCanDiscountLine = "CanDiscountLine";
        private const string ColCanSetExpenses = "CanSetExpenses";
        private const string ColCanSetAdditions = "CanSetAdditions";
        private const string ColCanSetTax = "CanSetTax";
        private const string ColCanAllocateExpenses = "CanAllocateExpenses";
        private const string ColCanSellBelowCost = "CanSellBelowCost";
        private const string ColCanExceedCreditLimit = "CanExceedCreditLimit";
        private const string ColRequireSupervisorHighDisc = "RequireSupervisorHighDisc";
        private const string ColRequireSupervisorCreditOver = "RequireSupervisorCreditOver";
        private const string ColRequireSupervisorEdit = "RequireSupervisorEdit";
        private const string ColRequireSupervisorNavigate = "RequireSupervisorNavigate";
        private const string ColRequireSupervisorChangePayType = "RequireSupervisorChangePayType";
        private const string ColRequireSupervisorChangeCustomer = "RequireSupervisorChangeCustomer";
        private const string ColRequireSupervisorBelowCost = "RequireSupervisorBelowCost";
        private const string ColRequireSupervisorChangePrice = "RequireSupervisorChangePrice";
        private const string ColCanSellNegativeStock = "CanSellNegativeStock";
        private const string ColCanViewCost = "CanViewCost";
        private const string ColCanViewProfit = "CanViewProfit";
        private const string ColCanDeleteInvoiceLine = "CanDeleteInvoiceLine";
        private const string ColCanChangePayTypeAfterSave = "CanChangePayTypeAfterSave";
        private const string ColCanChangeCustomerAfterSave = "CanChangeCustomerAfterSave";
        private const string ColCanGift = "CanGift";
        private const string ColCanConvertQuotation = "CanConvertQuotation";
        private const string ColCanPost = "CanPost";
        private const string ColCanUnpost = "CanUnpost";
        private const string ColCanVoid = "CanVoid";
        private const string ColCanNavigate = "CanNavigate";
        private const string ColCanChangeCashAccount = "CanChangeCashAccount";
        private const string ColCanViewDashboardData = "CanViewDashboardData";
        private const string ColCanUseForeignCurrency = "CanUseForeignCurrency";
        private const string ColCanOverrideExchangeRate = "CanOverrideExchangeRate";
        private const string ColCanOpenCashDrawer = "CanOpenCashDrawer";
        private const string ColCanChangeCostCenter = "CanChangeCostCenter";

        private const string ParamUserId = "@UserID";
        private const string ParamRoleId = "@RoleID";
        /// <summary>
        /// Used only by SqlPermCopyRolePermissions and SqlPermInsertRoleOverride, to name the role
        /// whose rows or origin are being recorded.
        /// </summary>
        private const string ParamSourceRoleId = "@SourceRoleID";
        private const string ParamPolicyRoleId = "@RoleID";
        private const string ParamLimitsRoleId = "@RoleID";
        private const string ParamRoleName = "@RoleName";
        private const string ParamFormName = "@FormName";
        private const string ParamGrantSource = "@GrantSource";
        /// <summary>
        /// Parameters of the policy limits. Their names match the placeholders in
        /// SqlPermUpsertRolePolicy one for one.
        /// </summary>
        private const string ParamMaxDiscountPctLine = "@MaxDiscountPctLine";
        private const string ParamMaxDiscountPctInvoice = "@MaxDiscountPctInvoice";
        private const string ParamMaxPriceChangePct = "@MaxPriceChangePct";
        private const string ParamMaxExpensesPct = "@MaxExpensesPct";
        private const string ParamMaxGiftValuePct = "@MaxGiftValuePct";
        private const string ParamBackdateMaxDays = "@BackdateMaxDays";
        private const string ParamEditLockMinutes = "@EditLockMinutes";
        /// <summary>
        /// The flag parameters. Each must be added, by the name in SqlPermFlagParams, to every
        /// upsert command, or that placeholder stays unbound.
        /// </summary>
        private const string ParamCanView = "@CanView";
        private const string ParamCanAdd = "@CanAdd";
        private const string ParamCanEdit = "@CanEdit";
        private const string ParamCanDelete = "@CanDelete";
        private const string ParamCanChangePrice = "@CanChangePrice";
        private const string ParamCanPrint = "@CanPrint";
        private const string ParamCanReprint = "@CanReprint";
        private const string ParamCanExport = "@CanExport";
        private const string ParamCanApprove = "@CanApprove";
        private const string ParamCanClosePeriod = "@CanClosePeriod";
        private const string ParamCanSellCash = "@CanSellCash";
        private const string ParamCanSellPartial = "@CanSellPartial";
        private const string ParamCanSellCredit = "@CanSellCredit";
        private const string ParamCanSellDelivery = "@CanSellDelivery";
        private const string ParamCanBackdate = "@CanBackdate";
        private const string ParamCanChangeInvoiceCode = "@CanChangeInvoiceCode";
        private const string ParamCanDiscountHeader = "@CanDiscountHeader";
        private const string ParamCanDiscountLine = "@CanDiscountLine";
        private const string ParamCanSetExpenses = "@CanSetExpenses";
        private const string ParamCanSetAdditions = "@CanSetAdditions";
        private const string ParamCanSetTax = "@CanSetTax";
        private const string ParamCanAllocateExpenses = "@CanAllocateExpenses";
        private const string ParamCanSellBelowCost = "@CanSellBelowCost";
        private const string ParamCanExceedCreditLimit = "@CanExceedCreditLimit";
        private const string ParamRequireSupervisorHighDisc = "@RequireSupervisorHighDisc";
        private const string ParamRequireSupervisorCreditOver = "@RequireSupervisorCreditOver";
        private const string ParamRequireSupervisorEdit = "@RequireSupervisorEdit";
        private const string ParamRequireSupervisorNavigate = "@RequireSupervisorNavigate";
        private const string ParamRequireSupervisorChangePayType = "@RequireSupervisorChangePayType";
        private const string ParamRequireSupervisorChangeCustomer = "@RequireSupervisorChangeCustomer";
        private const string ParamRequireSupervisorBelowCost = "@RequireSupervisorBelowCost";
        private const string ParamRequireSupervisorChangePrice = "@RequireSupervisorChangePrice";
        private const string ParamCanSellNegativeStock = "@CanSellNegativeStock";
        private const string ParamCanViewCost = "@CanViewCost";
        private const string ParamCanViewProfit = "@CanViewProfit";
        private const string ParamCanDeleteInvoiceLine = "@CanDeleteInvoiceLine";
        private const string ParamCanChangePayTypeAfterSave = "@CanChangePayTypeAfterSave";
        private const string ParamCanChangeCustomerAfterSave = "@CanChangeCustomerAfterSave";
        private const string ParamCanGift = "@CanGift";
        private const string ParamCanConvertQuotation = "@CanConvertQuotation";
        private const string ParamCanPost = "@CanPost";
        private const string ParamCanUnpost = "@CanUnpost";
        private const string ParamCanVoid = "@CanVoid";
        private const string ParamCanNavigate = "@CanNavigate";
        private const string ParamCanChangeCashAccount = "@CanChangeCashAccount";
        private const string ParamCanViewDashboardData = "@CanViewDashboardData";
        private const string ParamCanUseForeignCurrency = "@CanUseForeignCurrency";
        private const string ParamCanOverrideExchangeRate = "@CanOverrideExchangeRate";
        private const string ParamCanOpenCashDrawer = "@CanOpenCashDrawer";
        private const string ParamCanChangeCostCenter = "@CanChangeCostCenter";

        /// <summary>
        /// The flag columns in the order of BuildParameters, with their parameters and the update
        /// of an existing row.
        /// </summary>
        private const string SqlPermFlagColumns =
            "CanView, CanAdd, CanEdit, CanDelete, CanChangePrice, CanPrint, CanReprint, CanExport, " +
            "CanApprove, CanClosePeriod, CanSellCash, CanSellPartial, CanSellCredit, CanSellDelivery, " +
            "CanBackdate, CanChangeInvoiceCode, CanDiscountHeader, CanDiscountLine, CanSetExpenses, " +
            "CanSetAdditions, CanSetTax, CanAllocateExpenses, CanSellBelowCost, CanExceedCreditLimit, " +
            "RequireSupervisorHighDisc, RequireSupervisorCreditOver, RequireSupervisorEdit, " +
            "RequireSupervisorNavigate, RequireSupervisorChangePayType, RequireSupervisorChangeCustomer, " +
            "RequireSupervisorBelowCost, RequireSupervisorChangePrice, CanSellNegativeStock, CanViewCost, " +
            "CanViewProfit, CanDeleteInvoiceLine, CanChangePayTypeAfterSave, CanChangeCustomerAfterSave, " +
            "CanGift, CanConvertQuotation, CanPost, CanUnpost, CanVoid, CanNavigate, CanChangeCashAccount, " +
            "CanViewDashboardData, CanUseForeignCurrency, CanOverrideExchangeRate, CanOpenCashDrawer, " +
            "CanChangeCostCenter";
        /// <summary>
        /// The same flags in the same order as SqlPermFlagColumns, each written as its @ parameter.
        /// </summary>
        private const string SqlPermFlagParams =
            "@CanView, @CanAdd, @CanEdit, @CanDelete, @CanChangePrice, @CanPrint, @CanReprint, @CanExport, " +
            "@CanApprove, @CanClosePeriod, @CanSellCash, @CanSellPartial, @CanSellCredit, @CanSellDelivery, " +
            "@CanBackdate, @CanChangeInvoiceCode, @CanDiscountHeader, @CanDiscountLine, @CanSetExpenses, " +
            "@CanSetAdditions, @CanSetTax, @CanAllocateExpenses, @CanSellBelowCost, @CanExceedCreditLimit, " +
            "@RequireSupervisorHighDisc, @RequireSupervisorCreditOver, @RequireSupervisorEdit, " +
            "@RequireSupervisorNavigate, @RequireSupervisorChangePayType, @RequireSupervisorChangeCustomer, " +
            "@RequireSupervisorBelowCost, @RequireSupervisorChangePrice, @CanSellNegativeStock, " +
            "@CanViewCost, @CanViewProfit, @CanDeleteInvoiceLine, @CanChangePayTypeAfterSave, " +
            "@CanChangeCustomerAfterSave, @CanGift, @CanConvertQuotation, @CanPost, @CanUnpost, @CanVoid, " +
            "@CanNavigate, @CanChangeCashAccount, @CanViewDashboardData, @CanUseForeignCurrency, " +
            "@CanOverrideExchangeRate, @CanOpenCashDrawer, @CanChangeCostCenter";
        /// <summary>
        /// Used after ON DUPLICATE KEY UPDATE. VALUES(col) takes the value the INSERT tried to
        /// write, so a repeated key overwrites every flag with the new values. UserID or RoleID and
        /// FormName are not listed, so the key of the row stays the same.
        /// </summary>
        private const string SqlPermFlagUpdates =
            "CanView = VALUES(CanView), CanAdd = VALUES(CanAdd), CanEdit = VALUES(CanEdit), " +
            "CanDelete = VALUES(CanDelete), CanChangePrice = VALUES(CanChangePrice), " +
            "CanPrint = VALUES(CanPrint), CanReprint = VALUES(CanReprint), CanExport = VALUES(CanExport), " +
            "CanApprove = VALUES(CanApprove), CanClosePeriod = VALUES(CanClosePeriod), " +
            "CanSellCash = VALUES(CanSellCash), CanSellPartial = VALUES(CanSellPartial), " +
            "CanSellCredit = VALUES(CanSellCredit), CanSellDelivery = VALUES(CanSellDelivery), " +
            "CanBackdate = VALUES(CanBackdate), CanChangeInvoiceCode = VALUES(CanChangeInvoiceCode), " +
            "CanDiscountHeader = VALUES(CanDiscountHeader), CanDiscountLine = VALUES(CanDiscountLine), " +
            "CanSetExpenses = VALUES(CanSetExpenses), CanSetAdditions = VALUES(CanSetAdditions), " +
            "CanSetTax = VALUES(CanSetTax), CanAllocateExpenses = VALUES(CanAllocateExpenses), " +
            "CanSellBelowCost = VALUES(CanSellBelowCost), " +
            "CanExceedCreditLimit = VALUES(CanExceedCreditLimit), " +
            "RequireSupervisorHighDisc = VALUES(RequireSupervisorHighDisc), " +
            "RequireSupervisorCreditOver = VALUES(RequireSupervisorCreditOver), " +
            "RequireSupervisorEdit = VALUES(RequireSupervisorEdit), " +
            "RequireSupervisorNavigate = VALUES(RequireSupervisorNavigate), " +
            "RequireSupervisorChangePayType = VALUES(RequireSupervisorChangePayType), " +
            "RequireSupervisorChangeCustomer = VALUES(RequireSupervisorChangeCustomer), " +
            "RequireSupervisorBelowCost = VALUES(RequireSupervisorBelowCost), " +
            "RequireSupervisorChangePrice = VALUES(RequireSupervisorChangePrice), " +
            "CanSellNegativeStock = VALUES(CanSellNegativeStock), CanViewCost = VALUES(CanViewCost), " +
            "CanViewProfit = VALUES(CanViewProfit), CanDeleteInvoiceLine = VALUES(CanDeleteInvoiceLine), " +
            "CanChangePayTypeAfterSave = VALUES(CanChangePayTypeAfterSave), " +
            "CanChangeCustomerAfterSave = VALUES(CanChangeCustomerAfterSave), CanGift = VALUES(CanGift), " +
            "CanConvertQuotation = VALUES(CanConvertQuotation), CanPost = VALUES(CanPost), " +
            "CanUnpost = VALUES(CanUnpost), CanVoid = VALUES(CanVoid), CanNavigate = VALUES(CanNavigate), " +
            "CanChangeCashAccount = VALUES(CanChangeCashAccount), " +
            "CanViewDashboardData = VALUES(CanViewDashboardData), " +
            "CanUseForeignCurrency = VALUES(CanUseForeignCurrency), " +
            "CanOverrideExchangeRate = VALUES(CanOverrideExchangeRate), " +
            "CanOpenCashDrawer = VALUES(CanOpenCashDrawer), CanChangeCostCenter = VALUES(CanChangeCostCenter)";

        private const string SqlPermLoadUserBase = "SELECT p.*, p.FormName AS form_name FROM user_permissions p";
        private const string SqlPermUserFilterSuffix = " WHERE p.UserID = @UserID";
        private const string SqlPermLoadRoleBase = "SELECT p.*, p.FormName AS form_name FROM role_permissions p";
        private const string SqlPermRoleFilterSuffix = " WHERE p.RoleID = @RoleID";
        /// <summary>
        /// The suffixes begin with a space, so they can be joined straight onto the base text. The
        /// order suffix refers to alias p, which both base queries define.
        /// </summary>
        private const string SqlPermOrderSuffix = " ORDER BY p.FormName";
        /// <summary>
        /// Counts the user's own rows. 0 means the user has no rows of their own in
        /// user_permissions.
        /// </summary>
        private const string SqlPermBaseUserRowCount = "SELECT COUNT(*) FROM user_permissions WHERE UserID = @UserID";

        private const string SqlPermUpsertUser =
            "INSERT INTO user_permissions (UserID, FormName, " + SqlPermFlagColumns + ") VALUES (@UserID, @FormName, " + SqlPermFlagParams + ") " +
            "ON DUPLICATE KEY UPDATE " + SqlPermFlagUpdates;
        private const string SqlPermUpsertRolePerm =
            "INSERT INTO role_permissions (RoleID, FormName, " + SqlPermFlagColumns + ") VALUES (@RoleID, @FormName, " + SqlPermFlagParams + ") " +
            "ON DUPLICATE KEY UPDATE " + SqlPermFlagUpdates;

        /// <summary>
        /// Batched deletes: prefix, the form name parameters joined by SqlPermParams, suffix.
        /// </summary>
        private const string SqlPermDeleteUserBatchPrefix = "DELETE FROM user_permissions WHERE UserID = @UserID AND FormName IN (";
        /// <summary>
        /// Built like the user prefix, but removes rows of one role. The IN list is filled from the
        /// form-name parameters of one batch.
        /// </summary>
        private const string SqlPermDeleteRoleBatchPrefix = "DELETE FROM role_permissions WHERE RoleID = @RoleID AND FormName IN (";
        /// <summary>
        /// Joins the form-name parameter names inside IN. With two forms the text is prefix, first
        /// parameter name, ", ", second parameter name, then SqlPermDeleteBatchSuffix.
        /// </summary>
        private const string SqlPermParams = ", ";
        private const string SqlPermDeleteBatchSuffix = ")";
        /// <summary>
        /// Removes all of a user's own rows at once, whatever the form.
        /// </summary>
        private const string SqlPermDeleteAllUserRows = "DELETE FROM user_permissions WHERE UserID = @UserID";

        private const string SqlPermAssignDefaultRolePermissions =
            "INSERT INTO user_permissions (UserID, FormName, " + SqlPermFlagColumns + ") " +
            "SELECT @UserID, FormName, " + SqlPermFlagColumns + " FROM role_permissions WHERE RoleID = @RoleID";
        private const string SqlPermCopyRolePermissions =
            "INSERT INTO role_permissions (RoleID, FormName, " + SqlPermFlagColumns + ") " +
            "SELECT @RoleID, s.FormName, " + SqlPermFlagColumns + " FROM role_permissions s WHERE s.RoleID = @SourceRoleID " +
            "ON DUPLICATE KEY UPDATE " + SqlPermFlagUpdates;
        private const string SqlPermInsertRoleOverride =
            "UPDATE role_policy SET GrantSource = @GrantSource, SourceRoleID = @SourceRoleID WHERE RoleID = @RoleID";

        private const string SqlPermSelectUserIdsByRole = "SELECT usr1.UserID FROM users usr1 WHERE usr1.RoleID = @RoleID";
        /// <summary>
        /// Returns the role id of one user. A missing user returns no row.
        /// </summary>
        private const string SqlPermSelectUserRoleId = "SELECT RoleID FROM users WHERE UserID = @UserID";
        /// <summary>
        /// Every role id, ordered by id.
        /// </summary>
        private const string SqlPermSelectAllRoleIds = "SELECT RoleID FROM roles ORDER BY RoleID";

        /// <summary>
        /// Reads at most one policy row for the role, because of LIMIT 1. The columns come back in
        /// the order of ColRoleID through ColEditLockMinutes.
        /// </summary>
        private const string SqlPermSelectRolePolicy =
            "SELECT RoleID, RoleName, MaxDiscountPctLine, MaxDiscountPctInvoice, MaxPriceChangePct, MaxExpensesPct, MaxGiftValuePct, " +
            "BackdateMaxDays, EditLockMinutes FROM role_policy WHERE RoleID = @RoleID LIMIT 1";
        /// <summary>
        /// Points at the same text as SqlPermSelectRolePolicy, so the limits and the policy are
        /// read by the same query.
        /// </summary>
        private const string SqlPermSelectRoleLimits = SqlPermSelectRolePolicy;
        /// <summary>
        /// Counts policy rows for the role. 0 means the role has no policy row yet.
        /// </summary>
        private const string SqlPermCountRolePolicy = "SELECT COUNT(*) FROM role_policy WHERE RoleID = @RoleID";
        private const string SqlPermUpsertRolePolicy =
            "INSERT INTO role_policy (RoleID, RoleName, MaxDiscountPctLine, MaxDiscountPctInvoice, MaxPriceChangePct, MaxExpensesPct, MaxGiftValuePct, BackdateMaxDays, EditLockMinutes) " +
            "VALUES (@RoleID, @RoleName, @MaxDiscountPctLine, @MaxDiscountPctInvoice, @MaxPriceChangePct, @MaxExpensesPct, @MaxGiftValuePct, @BackdateMaxDays, @EditLockMinutes) " +
            "ON DUPLICATE KEY UPDATE RoleName = VALUES(RoleName), MaxDiscountPctLine = VALUES(MaxDiscountPctLine), MaxDiscountPctInvoice = VALUES(MaxDiscountPctInvoice), " +
            "MaxPriceChangePct = VALUES(MaxPriceChangePct), MaxExpensesPct = VALUES(MaxExpensesPct), MaxGiftValuePct = VALUES(MaxGiftValuePct), " +
            "BackdateMaxDays = VALUES(BackdateMaxDays), EditLockMinutes = VALUES(EditLockMinutes)";

        /// <summary>
        /// Audit action names are taken from AuditTrailService constants, so the action names
        /// written here match the ones that service defines. SecurityAuditRoleOverride uses the
        /// role-created action.
        /// </summary>
        private const string SecurityAuditPermissionChange = AuditTrailService.ActionUserPermissionsChanged;
        private const string SecurityAuditRolePermissionChange = AuditTrailService.ActionRolePermissionsChanged;
        private const string SecurityAuditPermissionReset = AuditTrailService.ActionUserPermissionsResetToRole;
        private const string SecurityAuditRolePolicyChange = AuditTrailService.ActionRolePolicyChanged;
        private const string SecurityAuditRoleOverride = AuditTrailService.ActionRoleCreated;

        /// <summary>
        /// Grant sources of a new role and the forms they open by default.
        /// </summary>
        private const string SecurityGrantSourceRoleUser = "User";
        private const string SecurityGrantSourceRoleReport = "Report";
        /// <summary>
        /// Form names used as FormName keys, matching the forms' class names.
        /// </summary>
        private const string FormMyInvoiceMain = "FrmMyInvoiceMain";
        private const string FormSetting = "FrmSetting";
        private const string FormReportsMenu = "FrmReportsMenu";

        /// <summary>
        /// Text pieces of audit entries, each ready to be joined with the value it names.
        /// AuditRoleNameRoleIdSep, " #", sits between a role name and its id. AuditDeltaSep, ": ",
        /// comes before a list of changes.
        /// </summary>
        private const string AuditSavedUserPrefix = "User permissions saved: user ";
        private const string AuditSavedRolePrefix = "Role permissions saved: ";
        private const string AuditRoleNameRoleIdSep = " #";
        private const string AuditDeltaSep = ": ";
        private const string AuditResetUserPrefix = "User permissions reset to the role: user ";
        private const string AuditResetUserSuffix = ".";
        /// <summary>
        /// Pieces of the audit text when a role's permissions are set up. The grant source is
        /// followed either by AuditOverrideCopiedFromPrefix and the source role, or by
        /// AuditOverrideNoSource, with AuditOverrideSourceSep between them.
        /// </summary>
        private const string AuditOverrideRolePrefix = "Role permissions set up, grant source ";
        private const string AuditOverrideSourceSep = ", ";
        private const string AuditOverrideCopiedFromPrefix = "copied from role ";
        private const string AuditOverrideNoSource = "no source role";
        /// <summary>
        /// Pieces of the policy audit line. Each label starts with ", ", so the labels can follow
        /// the role name one after another, each followed by its value.
        /// </summary>
        private const string AuditRolePolicyPrefix = "Role policy saved: ";
        private const string AuditMaxDiscountLineLabel = ", line discount % ";
        private const string AuditMaxDiscountInvoiceLabel = ", invoice discount % ";
        private const string AuditMaxPriceChangeLabel = ", price change % ";
        private const string AuditMaxExpensesLabel = ", expenses % ";
        private const string AuditMaxGiftLabel = ", gift % ";
        private const string AuditBackdateLabel = ", backdate days ";
        private const string AuditEditLockLabel = ", edit lock minutes ";

        /// <summary>
        /// Log source names and message pieces for a failed policy load. The prefix and suffix wrap
        /// the role id in parentheses.
        /// </summary>
        private const string LogSourceGetRolePolicy = "PermissionChecker.GetRolePolicy";
        private const string LogGetRolePolicyFailedPrefix = "Load role policy failed (roleId=";
        private const string LogGetRolePolicyFailedSuffix = ")";
        /// <summary>
        /// The prefix and suffix of the error text for a failed policy load. They wrap a value in
        /// parentheses.
        /// </summary>
        private const string ErrorLoadRolePolicyPrefix = "تعذر تحميل سياسة الدور (";
        private const string ErrorLoadRolePolicySuffix = ")";
        /// <summary>
        /// Log source name and message pieces for a failed save, wrapping the role id in
        /// parentheses like the load failure above.
        /// </summary>
        private const string LogSourceSaveUserOverride = "PermissionChecker.SaveUserOverride";
        private const string LogSaveUserOverrideFailedPrefix = "Save role override failed (roleId=";
        private const string LogSaveUserOverrideFailedSuffix = ")";
    }
}
