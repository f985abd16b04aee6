/*
 * Signs a mobile user in over one shared connection. It checks the credentials, and if that query
 * hits an unknown column it adds the mobile access and device columns and tries once more. After a
 * successful check it reads the user's defaults, settles the branch on an existing center, and
 * writes the device and branch back to the user row. It returns a session user rebuilt with these
 * values, plus the branch name, company summary and permissions, and logs the login last.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<(SessionUser user, string branchName, CompanySummary company, EffectivePermissionsDto permissions)?> AuthenticateAsync(
        string userName,
        string password,
        string? deviceId,
        string? deviceName,
        System.Threading.CancellationToken ct)
    {
        // The connection is disposed when the method returns. The authentication, defaults, center
        // lookup and both updates all use it.
        await using var c = Connection();
        await c.OpenAsync(ct);
        SessionUser? user;
        try
        {
            // Error 1054 is MySQL's unknown-column error. Only that error is caught here; any
            // other exception goes to the caller.
            user = await TryAuthenticateContractAsync(c, userName, password, deviceId, deviceName, ct);
        }
        catch (MySqlException ex) when (ex.Number == 1054)
        {
            // MySqlConnector requires every command on a connection with an open transaction to
            // carry that transaction, so both ALTER commands are given tx.
            var tx = await c.BeginTransactionAsync(ct);
            try
            {
                await using var addAccessColumn = new MySqlCommand(
                    "ALTER TABLE systemusers ADD COLUMN HasMobileAccess TINYINT DEFAULT 0",
                    c, tx);
                await addAccessColumn.ExecuteNonQueryAsync(ct);
                await using var addDeviceColumn = new MySqlCommand(
                    "ALTER TABLE systemusers ADD COLUMN MobileDeviceId VARCHAR(64) NULL",
                    c, tx);
                await addDeviceColumn.ExecuteNonQueryAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch
            {
                // A failed ALTER, for example when a concurrent login already added the column, is
                // ignored so the retry still runs.
                try { await tx.RollbackAsync(ct); } catch { }
            }
            // This retry has no guard. If the same or another error happens again, it goes to the
            // caller.
            user = await TryAuthenticateContractAsync(c, userName, password, deviceId, deviceName, ct);
        }
        // Null means the credentials were rejected.
        if (user is null) return null;

        // Both defaults are read on the open connection with no transaction, before the branch is
        // resolved. They do not depend on the branch.
        var (defaultWarehouseId, defaultCashboxAccountId) = await ReadUserDefaultsInternalAsync(c, null, user.UserId, ct);

        var branchName = "";
        // Starts from the center stored on the user. It stays unchanged, and the branch name stays
        // empty, only if no row is read.
        var branchId = user.CenterId;
        {
            await using var cmd = c.CreateCommand();
            // A stored center that no longer exists falls back to the first non-deleted center by
            // ID, or to 1 when there is none. The name falls back to a fixed label.
            if (user.AllowToMultiCenters)
            {
                // The existence checks ignore DelChk, so a stored center is kept even if it is
                // marked deleted. For example, stored center 7 with no row, center 2 deleted and
                // center 3 active gives CenterID 3 and center 3's name.
                var requestedBranch = branchId;
                cmd.CommandText = @"SELECT
    CASE
        WHEN EXISTS (SELECT 1 FROM centers a WHERE a.CenterID = @bid)
            THEN (SELECT CenterID FROM centers a WHERE a.CenterID = @bid LIMIT 1)
        WHEN EXISTS (SELECT 1 FROM centers b WHERE b.CenterID = @bid2)
            THEN (SELECT CenterID FROM centers b WHERE b.CenterID = @bid2 LIMIT 1)
        ELSE IFNULL((SELECT CenterID FROM centers WHERE ISNULL(DelChk) OR DelChk = 0 ORDER BY CenterID LIMIT 1), 1)
    END AS CenterID,
    COALESCE(
        (SELECT CenterName FROM centers WHERE CenterID = @bid3 LIMIT 1),
        (SELECT CenterName FROM centers WHERE CenterID = @bid4 LIMIT 1),
        (SELECT CenterName FROM centers WHERE ISNULL(DelChk) OR DelChk = 0 ORDER BY CenterID LIMIT 1),
        'الفرع'
    ) AS CenterName";
                cmd.Parameters.AddWithValue("@bid", requestedBranch);
                cmd.Parameters.AddWithValue("@bid2", requestedBranch);
                cmd.Parameters.AddWithValue("@bid3", requestedBranch);
                cmd.Parameters.AddWithValue("@bid4", requestedBranch);
            }
            else
            {
                // A center that is zero or negative fails the first arm and then the second,
                // unless a row with that ID exists. For example, stored 0 with centers 1 and 2
                // both active gives center 1.
                cmd.CommandText = @"SELECT
    CASE
        WHEN @bid > 0 AND EXISTS (SELECT 1 FROM centers a WHERE a.CenterID = @bid) THEN @bid
        WHEN EXISTS (SELECT 1 FROM centers b WHERE b.CenterID = @bid2) THEN @bid2
        ELSE IFNULL((SELECT CenterID FROM centers WHERE ISNULL(DelChk) OR DelChk = 0 ORDER BY CenterID LIMIT 1), 1)
    END AS CenterID,
    COALESCE(
        (SELECT CenterName FROM centers WHERE CenterID = @bid3 LIMIT 1),
        (SELECT CenterName FROM centers WHERE CenterID = @bid4 LIMIT 1),
        (SELECT CenterName FROM centers WHERE ISNULL(DelChk) OR DelChk = 0 ORDER BY CenterID LIMIT 1),
        'الفرع'
    ) AS CenterName";
                cmd.Parameters.AddWithValue("@bid", branchId);
                cmd.Parameters.AddWithValue("@bid2", branchId);
                cmd.Parameters.AddWithValue("@bid3", branchId);
                cmd.Parameters.AddWithValue("@bid4", branchId);
            }
            // The outer SELECT has no FROM and always yields one row, and neither column can be
            // NULL.
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                // CenterID comes from a CASE, so GetInt32 reads it directly. The name is read as a
                // string because the COALESCE ends in a literal.
                branchId = r.GetInt32(0);
                branchName = r.GetString(1);
            }
        }

        // This opens its own second connection.
        var company = await GetCompanySummaryAsync(ct);

        // Login still succeeds if these updates fail. A null device ID clears the stored one.
        await using var deviceCommand = c.CreateCommand();
        deviceCommand.CommandText = "UPDATE systemusers SET MobileDeviceId = @d, LastLoginDate = NOW() WHERE SystemAccountID = @id";
        deviceCommand.Parameters.AddWithValue("@d", (object?)deviceId ?? DBNull.Value);
        deviceCommand.Parameters.AddWithValue("@id", user.UserId);
        try { await deviceCommand.ExecuteNonQueryAsync(ct); } catch { }

        // The resolved branch is written back so the next login starts from it.
        await using var branchCommand = c.CreateCommand();
        branchCommand.CommandText = "UPDATE systemusers SET CenterID = @bid WHERE SystemAccountID = @id";
        branchCommand.Parameters.AddWithValue("@bid", branchId);
        branchCommand.Parameters.AddWithValue("@id", user.UserId);
        try { await branchCommand.ExecuteNonQueryAsync(ct); } catch { }

        // Rebuilt to carry the resolved branch and the user or company defaults.
        var sessionUser = new SessionUser(
            user.UserId,
            user.UserFullName,
            user.JobTitle,
            branchId,
            user.AllowToMultiCenters,
            user.AllowDiscount,
            user.AllowRemove,
            user.AllowModifySalePrice,
            user.AllowModifyPurchasePrice,
            user.CanCreateSales,
            user.CanCreatePurchases,
            defaultWarehouseId,
            defaultCashboxAccountId);

        // Permissions are looked up by user ID only. The resolved branch does not affect them.
        var permissions = await GetUserPermissionsAsync(user.UserId, ct);
        // A null device ID or device name prints as empty text in the message. The source label
        // uses the device name, then the device ID, then "Android".
        await LogSystemRecordAsync(
            user.UserId,
            "تسجيل دخول الجوال",
            $"المستخدم: {user.UserFullName}; الجهاز: {deviceId} ({deviceName})",
            "MobileLogin",
            "SystemUsers",
            user.UserId.ToString(),
            "Info",
            deviceName ?? deviceId ?? "Android",
            correlationId: deviceId,
            ct: ct);
        // Returns the rebuilt session user, not the one from authentication. The second element is
        // the resolved branch name.
        return (sessionUser, branchName, company, permissions);
    }
}
