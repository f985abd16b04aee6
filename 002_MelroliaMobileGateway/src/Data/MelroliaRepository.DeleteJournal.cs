/*
 * Deletes one journal entry, both its header and its lines, for a mobile user inside a single
 * transaction. The method checks the delete permission first. It then locks the header row and
 * reads its status, closed flags and source type, and EvaluateJournalEntryCapabilities decides
 * whether deletion is allowed. Only after that are rows removed and the transaction committed,
 * with the system log written last.
 */
using System.Globalization;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>حذف قيد محاسبي مع التحقق من الصلاحية وحالة القيد والسنة المالية.</summary>
    public async Task DeleteJournalEntryAsync(SessionUser user, int regHeadId, CancellationToken ct)
    {
        // Permission is checked before any connection is opened, so an unauthorized call does no
        // database work.
        var perms = await GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanDeleteJournal)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية حذف القيود المحاسبية.");
        }

        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);

        // FOR UPDATE locks the header row until commit or rollback, so a concurrent edit or post
        // cannot change the status between this check and the deletes. A missing fiscal year row
        // yields closed = 0 through IFNULL.
        await using var chkCmd = new MySqlCommand(@"
SELECT IFNULL(rh.RegHeadCode, CAST(rh.RegHeadID AS CHAR)),
       IFNULL(rh.RegHeadStatus, 'دائمي'),
       CAST(IFNULL(rh.IsClosed, 0) AS UNSIGNED),
       rh.SourceDocType,
       CAST(IFNULL(fy.IsClosed, 0) AS UNSIGNED)
FROM regs_h rh
LEFT JOIN fiscal_years fy ON fy.FiscalYearID = rh.FiscalYearID
WHERE rh.RegHeadID = @id
LIMIT 1
FOR UPDATE", c, tx);
        chkCmd.Parameters.AddWithValue("@id", regHeadId);

        string existingCode;
        string existingStatus;
        bool isClosed;
        string? sourceDocType;
        bool fyClosed;

        await using (var r = await chkCmd.ExecuteReaderAsync(ct))
        {
            // An unknown id ends here, and the transaction is disposed without a commit, so
            // nothing changes.
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("القيد المحاسبي المطلوب غير موجود.");
            }
            existingCode = r.GetString(0);
            existingStatus = r.GetString(1);
            isClosed = ToBool(r.GetValue(2));
            sourceDocType = r.IsDBNull(3) ? null : r.GetString(3);
            fyClosed = ToBool(r.GetValue(4));
        }

        // التحقق المركزي من قابلية الحذف
        var (_, canDelete, _, deleteReason) =
            EvaluateJournalEntryCapabilities(existingStatus, isClosed, fyClosed, sourceDocType, perms);
        if (!canDelete)
        {
            throw new InvalidOperationException(deleteReason ?? "لا يمكن حذف هذا القيد.");
        }

        // حذف الأسطر أولاً
        await using (var cmd = new MySqlCommand("DELETE FROM regs_b WHERE RegHeadID = @id", c, tx))
        {
            cmd.Parameters.AddWithValue("@id", regHeadId);
            // Lines are removed before the header, so neither statement leaves line rows under a
            // header that no longer exists.
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // حذف الرأس
        await using (var cmd = new MySqlCommand("DELETE FROM regs_h WHERE RegHeadID = @id", c, tx))
        {
            cmd.Parameters.AddWithValue("@id", regHeadId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);

        // The log runs after commit, so a failure here surfaces as an exception while the delete
        // itself stays committed.
        await LogSystemRecordAsync(user.Id, $"حذف قيد محاسبي [{existingCode}]", $"تم حذف القيد المحاسبي ({existingCode}) عبر تطبيق الموبايل.", "MOBILE_JOURNAL_DELETE", "regs_h", regHeadId.ToString(CultureInfo.InvariantCulture), "Warning", user.DeviceName, null, ct);
    }
}
