/*
 * Works out what a session user may do in the mobile gateway by reading per-form flags from
 * user_permissions and role_permissions, plus numeric limits from role_policy. Role 1 gets a fixed
 * full-access result without querying; for every other role, each flag is resolved with a
 * user-row-first, role-row-second lookup. GetEffectivePermissionsAsync is the core.
 * GetUsersPermissionsProfilesAsync calls it once per listed user, and CanViewAsync repeats its
 * lookup for a single form's CanView column. Device session logs and the no-argument dashboard
 * overload also sit here, both branching on the caller's role the same way.
 */
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Builds the permission DTO by folding many form/action flags into mobile capabilities, mostly
    /// by OR-ing related forms. All lookups run one after another on a single connection opened
    /// here, and the nested HasFlag captures it.
    /// </summary>
    public async Task<EffectivePermissionsDto> GetEffectivePermissionsAsync(SessionUser user, CancellationToken ct)
    {
        // Role 1 returns the shared FullAccess value before any connection is opened.
        if (user.RoleId == 1)
            return EffectivePermissionsDto.FullAccess;

        await using var c = Connection();
        await c.OpenAsync(ct);

        // Resolves one flag with one query. COALESCE only skips NULL, so a user row holding 0
        // overrides a role row holding 1. A user row that is missing, or has NULL in that column,
        // falls back to the role row, then to 0.
        async Task<bool> HasFlag(string form, string action)
        {
            await using var cmd = c.CreateCommand();
            // Only the column name is spliced into the SQL; user, role and form go in as
            // parameters. The action values passed below are all fixed literals.
            cmd.CommandText = @"
SELECT COALESCE(
 (SELECT u.`" + action + @"` FROM user_permissions u WHERE u.UserID=@uid AND u.FormName=@form LIMIT 1),
 (SELECT r.`" + action + @"` FROM role_permissions r WHERE r.RoleID=@rid AND r.FormName=@form LIMIT 1),0)";
            cmd.Parameters.AddWithValue("@uid", user.Id);
            cmd.Parameters.AddWithValue("@rid", user.RoleId);
            cmd.Parameters.AddWithValue("@form", form);
            return ToBool(await cmd.ExecuteScalarAsync(ct));
        }

        // Each || awaits its right side only when the left is false, so an early true skips the
        // remaining queries for that capability.
        var canDashboard = await HasFlag("FrmHomeWelcome", "CanView")
            || await HasFlag("FrmHomeWelcome", "CanViewDashboardData");
        var canAccounts = await HasFlag("RptKashefHesab", "CanView") || await HasFlag("FrmAccounts", "CanView");
        // CanView on the statement form alone is enough to grant statement printing.
        var canPrintStmt = await HasFlag("RptKashefHesab", "CanPrint")
            || await HasFlag("RptKashefHesab", "CanExport")
            || await HasFlag("RptKashefHesab", "CanView");
        var canInventory = await HasFlag("RptInventoryStockOnHand", "CanView") || await HasFlag("FrmItems", "CanView");
        var canViewCost = await HasFlag("FrmInvoiceSal", "CanViewCost") || await HasFlag("FrmItems", "CanViewCost");
        var canCountStock = await HasFlag("FrmStockCount", "CanView")
            || await HasFlag("FrmStockCount", "CanAdd");
        var canApproveCount = await HasFlag("FrmStockCount", "CanApprove")
            || await HasFlag("FrmStockCount", "CanPost")
            || await HasFlag("FrmStockCount", "CanEdit");
        // Adding a sales or POS invoice also counts as permission to view them.
        var canViewSal = await HasFlag("FrmInvoiceSal", "CanView") || await HasFlag("FrmInvoicePos", "CanView")
            || await HasFlag("FrmInvoiceSal", "CanAdd") || await HasFlag("FrmInvoicePos", "CanAdd");
        var canAddSal = await HasFlag("FrmInvoiceSal", "CanAdd") || await HasFlag("FrmInvoicePos", "CanAdd");
        var canEditSal = await HasFlag("FrmInvoiceSal", "CanEdit") || await HasFlag("FrmInvoicePos", "CanEdit");
        var canViewPur = await HasFlag("FrmInvoicePur", "CanView") || await HasFlag("FrmInvoicePur", "CanAdd");
        var canAddPur = await HasFlag("FrmInvoicePur", "CanAdd");
        var canEditPur = await HasFlag("FrmInvoicePur", "CanEdit");
        var canViewVoucher = await HasFlag("FrmSanadAddQuick", "CanView") || await HasFlag("FrmSanadH", "CanView")
            || await HasFlag("FrmSanadAddQuick", "CanAdd") || await HasFlag("FrmSanadH", "CanAdd");
        var canAddVoucher = await HasFlag("FrmSanadAddQuick", "CanAdd") || await HasFlag("FrmSanadH", "CanAdd");
        var canEditVoucher = await HasFlag("FrmSanadAddQuick", "CanEdit") || await HasFlag("FrmSanadH", "CanEdit");
        var canViewExpense = await HasFlag("FrmExpenseEntry", "CanView") || await HasFlag("FrmExpenseEntry", "CanAdd");
        var canAddExpense = await HasFlag("FrmExpenseEntry", "CanAdd");
        var canEditExpense = await HasFlag("FrmExpenseEntry", "CanEdit");
        var canViewRevenue = await HasFlag("FrmRevenueEntry", "CanView") || await HasFlag("FrmRevenueEntry", "CanAdd");
        var canAddRevenue = await HasFlag("FrmRevenueEntry", "CanAdd");
        var canEditRevenue = await HasFlag("FrmRevenueEntry", "CanEdit");
        var canManageParties = await HasFlag("FrmAccounts", "CanAdd") || await HasFlag("FrmAccounts", "CanEdit");
        var canQuickItems = await HasFlag("FrmItems", "CanAdd") || await HasFlag("FrmItemsQuickAdd", "CanAdd");
        var canEditItems = await HasFlag("FrmItems", "CanEdit") || await HasFlag("FrmItemsQuickAdd", "CanEdit");
        var canDeleteItems = await HasFlag("FrmItems", "CanDelete") || await HasFlag("FrmItemsQuickAdd", "CanDelete");
        var canViewJournals = await HasFlag("FrmRegs", "CanView") || await HasFlag("FrmRegsAddQuick", "CanView");
        var canCreateJournal = await HasFlag("FrmRegsAddQuick", "CanAdd") || await HasFlag("FrmRegs", "CanAdd");
        var canEditJournal = await HasFlag("FrmRegsAddQuick", "CanEdit") || await HasFlag("FrmRegs", "CanEdit");
        var canDeleteJournal = await HasFlag("FrmRegsAddQuick", "CanDelete") || await HasFlag("FrmRegs", "CanDelete");
        var canPostJournal = await HasFlag("FrmRegsAddQuick", "CanPost") || await HasFlag("FrmRegs", "CanPost")
            || await HasFlag("FrmRegsAddQuick", "CanApprove") || await HasFlag("FrmRegs", "CanApprove");
        var canSellCash = await HasFlag("FrmInvoiceSal", "CanSellCash") || await HasFlag("FrmInvoicePos", "CanSellCash");
        var canSellCredit = await HasFlag("FrmInvoiceSal", "CanSellCredit") || await HasFlag("FrmInvoicePos", "CanSellCredit");
        // Edit rights on FrmItems also grant price changes on invoices.
        var canChangePrice = await HasFlag("FrmInvoiceSal", "CanChangePrice")
            || await HasFlag("FrmInvoicePos", "CanChangePrice")
            || await HasFlag("FrmItems", "CanEdit");
        var canDiscount = await HasFlag("FrmInvoiceSal", "CanDiscountHeader")
            || await HasFlag("FrmInvoiceSal", "CanDiscountLine");
        var canSellNegative = await HasFlag("FrmInvoiceSal", "CanSellNegativeStock")
            || await HasFlag("FrmInvoicePos", "CanSellNegativeStock");
        // No query is made for the CanChangeStore flag once canInventory is true, because it is
        // evaluated first and short-circuits.
        var canChangeStore = await HasFlag("FrmInvoiceSal", "CanChangeStore") || canInventory;
        var canPrintInvoice = await HasFlag("FrmInvoiceSal", "CanPrint") || await HasFlag("FrmInvoicePur", "CanPrint");
        // Viewing an invoice type implies printing it. For example, a user with only FrmInvoicePur
        // CanView ends up with canPrintInvoice true.
        canPrintInvoice |= canViewSal || canViewPur;
        var canPrintVoucher = await HasFlag("FrmSanadAddQuick", "CanPrint") || await HasFlag("FrmSanadH", "CanPrint");
        // Voucher printing also follows from viewing expenses or revenues, not just vouchers.
        canPrintVoucher |= canViewVoucher || canViewExpense || canViewRevenue;
        var canPrintJournal = await HasFlag("FrmRegs", "CanPrint") || await HasFlag("FrmRegsAddQuick", "CanPrint");
        canPrintJournal |= canViewJournals;
        // Report access is derived from the computed view flags and adds no queries of its own.
        // Purchase invoices and journals are not part of it.
        var canViewReports = canDashboard || canAccounts || canInventory || canViewSal || canViewVoucher
            || canViewExpense || canViewRevenue;
        var canChangeCashAccount = await HasFlag("FrmInvoiceSal", "CanChangeCashAccount")
            || await HasFlag("FrmInvoicePos", "CanChangeCashAccount")
            || await HasFlag("FrmSanadAddQuick", "CanChangeCashAccount")
            || await HasFlag("FrmSanadH", "CanChangeCashAccount")
            || await HasFlag("FrmExpenseEntry", "CanChangeCashAccount")
            || await HasFlag("FrmRevenueEntry", "CanChangeCashAccount");

        // Read on the already open connection, before the cost-center flags that use its second
        // item.
        var userDefaults = await ReadUserDefaultsInternalAsync(c, null, user.Id, ct);
        var hasCostCenterPermission = await HasFlag("FrmInvoicePro", "CanChangeCostCenter")
            || await HasFlag("FrmInvoicePos", "CanChangeCostCenter")
            || await HasFlag("FrmInvoiceSal", "CanChangeCostCenter")
            || await HasFlag("FrmSanadAddQuick", "CanChangeCostCenter")
            || await HasFlag("FrmRegsAddQuick", "CanChangeCostCenter");
        // Cost center changes are also allowed when the user's default (second item) is not a
        // positive number, such as 0. In that case there is no positive default to hold the user
        // to.
        var canChangeCostCenter = user.RoleId == 1 || hasCostCenterPermission
            || userDefaults.Item2 is not > 0;

        // These stay at zero when the role has no role_policy row.
        decimal maxDiscLine = 0m, maxDiscInv = 0m, maxPriceChange = 0m;
        var backdateDays = 0;
        await using (var polCmd = c.CreateCommand())
        {
            // IFNULL turns NULL columns into 0, so the typed getters below never see DBNull.
            polCmd.CommandText = @"
SELECT IFNULL(MaxDiscountPctLine, 0), IFNULL(MaxDiscountPctInvoice, 0), IFNULL(MaxPriceChangePct, 0), IFNULL(BackdateMaxDays, 0)
FROM role_policy
WHERE RoleID = @rid
LIMIT 1";
            polCmd.Parameters.AddWithValue("@rid", user.RoleId);
            await using var pr = await polCmd.ExecuteReaderAsync(ct);
            if (await pr.ReadAsync(ct))
            {
                maxDiscLine = pr.GetDecimal(0);
                maxDiscInv = pr.GetDecimal(1);
                maxPriceChange = pr.GetDecimal(2);
                backdateDays = pr.GetInt32(3);
            }
        }

        // Positional arguments come first and named ones follow. The named ones must match the
        // DTO's parameter names.
        return new EffectivePermissionsDto(
            canDashboard, canAccounts, canPrintStmt, canInventory, canViewCost,
            canCountStock, canApproveCount,
            canAddSal, canSellCash, canSellCredit,
            canChangePrice, canDiscount,
            canChangeStore, canSellNegative, false,
            maxDiscLine, maxDiscInv, maxPriceChange, backdateDays,
            CanEditSalesInvoice: canEditSal,
            CanCreatePurchaseInvoice: canAddPur,
            CanEditPurchaseInvoice: canEditPur,
            CanCreateVoucher: canAddVoucher,
            CanEditVoucher: canEditVoucher,
            CanQuickAddItems: canQuickItems,
            CanCreateExpense: canAddExpense,
            CanEditExpense: canEditExpense,
            CanCreateRevenue: canAddRevenue,
            CanEditRevenue: canEditRevenue,
            CanManageParties: canManageParties,
            CanViewJournals: canViewJournals,
            CanCreateJournal: canCreateJournal,
            CanEditJournal: canEditJournal,
            CanDeleteJournal: canDeleteJournal,
            CanPostJournal: canPostJournal,
            CanEditItems: canEditItems,
            CanDeleteItems: canDeleteItems,
            CanViewSalesInvoices: canViewSal,
            CanViewPurchaseInvoices: canViewPur,
            CanViewVouchers: canViewVoucher,
            CanViewExpenses: canViewExpense,
            CanViewRevenues: canViewRevenue,
            CanPrintInvoice: canPrintInvoice,
            CanPrintVoucher: canPrintVoucher,
            CanPrintJournal: canPrintJournal,
            CanViewReports: canViewReports,
            CanChangeCashAccount: canChangeCashAccount,
            CanChangeCostCenter: canChangeCostCenter);
    }

    /// <summary>
    /// Checks the CanView column for one form with the same precedence as HasFlag: a non-NULL user
    /// row wins, then the role row, then 0. It opens its own connection per call.
    /// </summary>
    public async Task<bool> CanViewAsync(SessionUser user, string formName, CancellationToken ct)
    {
        if (user.RoleId == 1) return true;
        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT COALESCE(
 (SELECT CanView FROM user_permissions WHERE UserID=@uid AND FormName=@form LIMIT 1),
 (SELECT CanView FROM role_permissions WHERE RoleID=@rid AND FormName=@form LIMIT 1),0)";
        cmd.Parameters.AddWithValue("@uid", user.Id);
        cmd.Parameters.AddWithValue("@rid", user.RoleId);
        cmd.Parameters.AddWithValue("@form", formName);
        var o = await cmd.ExecuteScalarAsync(ct);
        return ToBool(o);
    }

    /// <summary>
    /// Lists permission profiles. A role-1 caller gets every active user whose role is positive,
    /// ordered by UserID; a NULL IsActive counts as active. Any other caller gets only their own
    /// row, whatever its role or active state.
    /// </summary>
    public async Task<IReadOnlyList<UserPermissionsProfileDto>> GetUsersPermissionsProfilesAsync(
        SessionUser caller,
        CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        var rawUsers = new List<(int UserId, string UserName, string FullName, int RoleId, string RoleName)>();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = caller.RoleId == 1
            ? @"
SELECT u.UserID, u.UserName, IFNULL(u.FullName, u.UserName), IFNULL(u.RoleID, 0), IFNULL(r.RoleName, '')
FROM users u
LEFT JOIN roles r ON r.RoleID = u.RoleID
WHERE IFNULL(u.IsActive, 1) = 1 AND IFNULL(u.RoleID, 0) > 0
ORDER BY u.UserID"
            : @"
SELECT u.UserID, u.UserName, IFNULL(u.FullName, u.UserName), IFNULL(u.RoleID, 0), IFNULL(r.RoleName, '')
FROM users u
LEFT JOIN roles r ON r.RoleID = u.RoleID
WHERE u.UserID = @uid
LIMIT 1";
        // The @uid parameter exists only in the non-role-1 query text, so it is added only for
        // that branch.
        if (caller.RoleId != 1)
            cmd.Parameters.AddWithValue("@uid", caller.Id);
        // All rows are buffered into rawUsers, and the reader is disposed before the per-user
        // permission lookups start.
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                var roleId = r.GetInt32(3);
                var roleName = r.GetString(4);
                // A blank role name, including the empty string from IFNULL when the join finds no
                // role, is replaced with fixed text based on the role id.
                if (string.IsNullOrWhiteSpace(roleName))
                {
                    roleName = roleId == 1
                        ? "المالك / مدير النظام"
                        : $"دور #{roleId}";
                }
                rawUsers.Add((r.GetInt32(0), r.GetString(1), r.GetString(2), roleId, roleName));
            }
        }

        var profiles = new List<UserPermissionsProfileDto>(rawUsers.Count);
        foreach (var u in rawUsers)
        {
            // A temporary session is built just to feed GetEffectivePermissionsAsync, which reads
            // only Id and RoleId from it. The device values are fixed.
            var su = new SessionUser(u.UserId, u.UserName, u.FullName, u.RoleId,
                "default-device", "جهاز موبايل", null, null);
            // Each user costs one extra connection plus up to dozens of flag queries, and they run
            // one after another.
            var perms = await GetEffectivePermissionsAsync(su, ct);
            profiles.Add(new UserPermissionsProfileDto(
                u.UserId,
                u.UserName,
                string.IsNullOrWhiteSpace(u.FullName) ? u.UserName : u.FullName,
                u.RoleId,
                u.RoleName,
                u.RoleId == 1,
                perms));
        }

        return profiles;
    }

    /// <summary>
    /// Returns the newest mobile and login log entries, limited to the caller's own user id unless
    /// the caller has role 1.
    /// </summary>
    public async Task<IReadOnlyList<DeviceSessionLogDto>> GetDeviceSessionLogsAsync(
        SessionUser caller,
        int limit,
        CancellationToken ct)
    {
        // Keeps the row count between 5 and 100. For example, 0 becomes 5 and 500 becomes 100.
        limit = Math.Clamp(limit, 5, 100);
        await using var c = Connection();
        await c.OpenAsync(ct);
        var logs = new List<DeviceSessionLogDto>();
        // The interpolation only chooses between two fixed SQL fragments. Caller id and limit
        // still go in as parameters.
        await using var cmd = new MySqlCommand($@"
SELECT IFNULL(sr.SysRecordRef, 0),
       sr.SysRecordDate,
       IFNULL(sr.SysRecordTitel, ''),
       IFNULL(sr.SysRecordDetails, ''),
       IFNULL(sr.Operation, ''),
       IFNULL(sr.SysDeviceName, 'جهاز موبايل'),
       u.UserName,
       IFNULL(sr.SysRecordLevel, 1)
FROM systemrecords sr
LEFT JOIN users u ON u.UserID = sr.SysRecordUserID
WHERE (sr.SourceService = 'Melrolia.MobileGateway' OR sr.Operation LIKE 'MOBILE_%' OR sr.Operation LIKE 'LOGIN_%')
  {(caller.RoleId == 1 ? "" : "AND sr.SysRecordUserID = @uid")}
ORDER BY sr.SysRecordDate DESC
LIMIT @lim", c);
        if (caller.RoleId != 1)
            cmd.Parameters.AddWithValue("@uid", caller.Id);
        cmd.Parameters.AddWithValue("@lim", limit);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            logs.Add(new DeviceSessionLogDto(
                Convert.ToInt64(r.GetValue(0)),
                r.IsDBNull(1) ? DateTime.Now : r.GetDateTime(1),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                Convert.ToInt32(r.GetValue(7))));
        }
        return logs;
    }

    /// <summary>
    /// Passes FullAccess, so the overload gets the same permissions a role-1 user receives.
    /// </summary>
    public Task<DashboardSummary> DashboardAsync(CancellationToken ct)
    {
        return DashboardAsync(EffectivePermissionsDto.FullAccess, ct);
    }
}
