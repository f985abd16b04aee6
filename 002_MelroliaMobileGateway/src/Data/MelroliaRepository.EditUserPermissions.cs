/*
 * Replaces one user's mobile-app permissions, and only a caller with RoleId 1 may do it. It reads
 * the target user's name and role, refuses to change the owner or an administrator, then writes
 * permission columns for sixteen forms and reports inside one transaction through
 * UpsertUserFormPermissionAsync. After the commit it writes a log record, reads the user's
 * effective permissions back through GetEffectivePermissionsAsync, and returns them in a profile.
 */
using System.Text;
using System.Data;
using System.Data.Common;
using System.Globalization;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    #region Authentication

    /// <summary>
    /// Several request flags feed more than one form, so a single flag can grant columns on many
    /// forms at once.
    /// </summary>
    public async Task<UserPermissionsProfileDto> UpdateUserMobilePermissionsAsync(int targetUserId, UpdateUserMobilePermissionsRequest req, SessionUser caller, CancellationToken ct)
    {
        // The caller's role is checked before any connection is opened, so a refused caller causes
        // no database work.
        if (caller.RoleId != 1) throw new UnauthorizedAccessException("تعديل صلاحيات المستخدمين متاح لمدير النظام فقط.");

        await using var conn = Connection();
        await conn.OpenAsync(ct);

        // IFNULL makes FullName fall back to UserName and RoleID fall back to 0. The LEFT JOIN
        // keeps a user who has no matching roles row, and RoleName is then the empty string.
        const string sqlUser = @"
SELECT u.UserName, IFNULL(u.FullName, u.UserName), IFNULL(u.RoleID, 0), IFNULL(r.RoleName, '')
FROM users u
LEFT JOIN roles r ON r.RoleID = u.RoleID
WHERE u.UserID = @uid
LIMIT 1";
        // These are declared outside the command block so the reader is disposed before the
        // transaction starts, since a MySqlConnector connection allows only one open reader at a
        // time.
        string userName;
        string fullName;
        int roleId;
        string roleName;
        await using (var cmd = new MySqlCommand(sqlUser, conn))
        {
            cmd.Parameters.AddWithValue("@uid", targetUserId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // A missing user fails here, before any permission row is touched.
            if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("المستخدم المطلوب غير موجود.");
            userName = reader.GetString(0);
            fullName = reader.GetString(1);
            roleId = reader.GetInt32(2);
            roleName = reader.GetString(3);
        }

        // Either condition is enough to refuse. User 1 is refused whatever its role, and any user
        // whose RoleID is 1 is refused too.
        if (targetUserId == 1 || roleId == 1)
        {
            throw new InvalidOperationException("حساب المالك / مدير النظام الرئيسي يملك صلاحيات كاملة افتراضياً ولا يمكن تقييده.");
        }

        // All the upserts share this transaction. An exception thrown before the commit leaves
        // none of them committed.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The local function binds the connection, the transaction, the target id and the token,
        // so each call below passes only a form name and its columns. CanView is often an OR with
        // CanViewReports. For example, with CanCreateSalesInvoice false and CanViewReports true,
        // FrmInvoiceSal gets CanView true but CanAdd false.
        Task ApplyMobileFormGateAsync(string formName, Dictionary<string, bool> cols) => UpsertUserFormPermissionAsync(conn, tx, targetUserId, formName, cols, ct);

        // FrmHomeWelcome
        await ApplyMobileFormGateAsync("FrmHomeWelcome", new Dictionary<string, bool> { ["CanView"] = req.CanViewDashboard || req.CanViewReports, ["CanViewDashboardData"] = req.CanViewDashboard });
        // FrmAccounts
        await ApplyMobileFormGateAsync("FrmAccounts", new Dictionary<string, bool> { ["CanView"] = req.CanViewAccounts, ["CanAdd"] = req.CanManageParties, ["CanEdit"] = req.CanManageParties });
        // RptKashefHesab
        await ApplyMobileFormGateAsync("RptKashefHesab", new Dictionary<string, bool> { ["CanView"] = req.CanViewAccounts, ["CanPrint"] = req.CanPrintStatement, ["CanExport"] = req.CanPrintStatement });
        // FrmInvoiceSal
        await ApplyMobileFormGateAsync("FrmInvoiceSal", new Dictionary<string, bool> { ["CanView"] = req.CanCreateSalesInvoice || req.CanViewReports, ["CanAdd"] = req.CanCreateSalesInvoice, ["CanEdit"] = req.CanEditSalesInvoice, ["CanSellCash"] = req.CanCreateSalesInvoice, ["CanSellCredit"] = req.CanCreateSalesInvoice, ["CanChangePrice"] = req.CanChangePrice, ["CanViewCost"] = req.CanViewCostPrice, ["CanChangeCashAccount"] = req.CanChangeCashAccount });
        // FrmInvoicePos
        await ApplyMobileFormGateAsync("FrmInvoicePos", new Dictionary<string, bool> { ["CanView"] = req.CanCreateSalesInvoice, ["CanAdd"] = req.CanCreateSalesInvoice, ["CanEdit"] = req.CanEditSalesInvoice, ["CanSellCash"] = req.CanCreateSalesInvoice, ["CanSellCredit"] = req.CanCreateSalesInvoice, ["CanChangePrice"] = req.CanChangePrice, ["CanChangeCashAccount"] = req.CanChangeCashAccount });
        // FrmInvoicePur
        await ApplyMobileFormGateAsync("FrmInvoicePur", new Dictionary<string, bool> { ["CanView"] = req.CanCreatePurchaseInvoice || req.CanViewReports, ["CanAdd"] = req.CanCreatePurchaseInvoice, ["CanEdit"] = req.CanEditPurchaseInvoice, ["CanChangeCashAccount"] = req.CanChangeCashAccount });
        // FrmSanadAddQuick
        await ApplyMobileFormGateAsync("FrmSanadAddQuick", new Dictionary<string, bool> { ["CanView"] = req.CanCreateVoucher || req.CanViewReports, ["CanAdd"] = req.CanCreateVoucher, ["CanEdit"] = req.CanEditVoucher, ["CanChangeCashAccount"] = req.CanChangeCashAccount });
        // FrmSanadH
        await ApplyMobileFormGateAsync("FrmSanadH", new Dictionary<string, bool> { ["CanView"] = req.CanCreateVoucher || req.CanViewReports, ["CanAdd"] = req.CanCreateVoucher, ["CanEdit"] = req.CanEditVoucher, ["CanChangeCashAccount"] = req.CanChangeCashAccount });
        // FrmExpenseEntry
        await ApplyMobileFormGateAsync("FrmExpenseEntry", new Dictionary<string, bool> { ["CanView"] = req.CanCreateVoucher || req.CanViewReports, ["CanAdd"] = req.CanCreateVoucher, ["CanEdit"] = req.CanEditVoucher, ["CanChangeCashAccount"] = req.CanChangeCashAccount });
        // FrmRevenueEntry
        await ApplyMobileFormGateAsync("FrmRevenueEntry", new Dictionary<string, bool> { ["CanView"] = req.CanCreateVoucher || req.CanViewReports, ["CanAdd"] = req.CanCreateVoucher, ["CanEdit"] = req.CanEditVoucher, ["CanChangeCashAccount"] = req.CanChangeCashAccount });
        // FrmRegs
        await ApplyMobileFormGateAsync("FrmRegs", new Dictionary<string, bool> { ["CanView"] = req.CanViewJournals, ["CanAdd"] = req.CanCreateJournal, ["CanEdit"] = req.CanEditJournal, ["CanPost"] = req.CanPostJournal, ["CanApprove"] = req.CanPostJournal });
        // FrmRegsAddQuick
        await ApplyMobileFormGateAsync("FrmRegsAddQuick", new Dictionary<string, bool> { ["CanView"] = req.CanViewJournals, ["CanAdd"] = req.CanCreateJournal, ["CanEdit"] = req.CanEditJournal, ["CanPost"] = req.CanPostJournal, ["CanApprove"] = req.CanPostJournal });
        // FrmItems
        await ApplyMobileFormGateAsync("FrmItems", new Dictionary<string, bool> { ["CanView"] = req.CanViewInventory, ["CanAdd"] = req.CanQuickAddItems, ["CanEdit"] = req.CanEditItems, ["CanChangePrice"] = req.CanChangePrice, ["CanViewCost"] = req.CanViewCostPrice });
        // FrmItemsQuickAdd
        await ApplyMobileFormGateAsync("FrmItemsQuickAdd", new Dictionary<string, bool> { ["CanView"] = req.CanViewInventory, ["CanAdd"] = req.CanQuickAddItems, ["CanEdit"] = req.CanEditItems });
        // RptInventoryStockOnHand
        await ApplyMobileFormGateAsync("RptInventoryStockOnHand", new Dictionary<string, bool> { ["CanView"] = req.CanViewInventory });
        // FrmStockCount
        await ApplyMobileFormGateAsync("FrmStockCount", new Dictionary<string, bool> { ["CanView"] = req.CanCountStock, ["CanAdd"] = req.CanCountStock, ["CanEdit"] = req.CanApproveStockCount, ["CanApprove"] = req.CanApproveStockCount, ["CanPost"] = req.CanApproveStockCount });

        // The commit runs only after every one of the sixteen form calls has finished.
        await tx.CommitAsync(ct);

        // The log call receives neither the connection nor the transaction, so it is written
        // separately and only after the permissions are committed. The record id is the target id
        // formatted with the invariant culture.
        await LogSystemRecordAsync(caller.Id, $"تحديث صلاحيات المستخدم [{userName}]", $"قام المدير ({caller.UserName}) بتحديث صلاحيات تطبيق الموبايل للمستخدم ({userName}).", "MOBILE_USER_PERMS_UPDATE", "user_permissions", targetUserId.ToString(CultureInfo.InvariantCulture), "Info", caller.DeviceName, null, ct);

        // A SessionUser is built for the target with fixed device values, so the permission lookup
        // runs for that user rather than for the caller. It runs after the commit, so it reads the
        // rows just written.
        var effective = await GetEffectivePermissionsAsync(new SessionUser(targetUserId, userName, fullName, roleId, "default-device", "جهاز موبايل"), ct);

        // Blank names get fallbacks. A blank full name shows the user name, and a blank role name
        // shows the role id, so role 7 with no roles row shows "دور #7".
        return new UserPermissionsProfileDto(
            targetUserId,
            userName,
            string.IsNullOrWhiteSpace(fullName) ? userName : fullName,
            roleId,
            string.IsNullOrWhiteSpace(roleName) ? $"دور #{roleId}" : roleName,
            false,
            effective);
    }
    #endregion
}
