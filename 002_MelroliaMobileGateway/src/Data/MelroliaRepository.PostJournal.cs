/*
 * Promotes a draft journal entry to permanent status after checking permission, closed flags,
 * status and balance against a single locked read. Header, lines and fiscal year are read
 * together, and the checks run in memory. Only the status and update time are changed; the entry's
 * lines are not touched. After commit the action is logged and the detail is reloaded.
 */
using System.Globalization;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>ترحيل قيد مؤقت إلى دائمي بعد التحقق من التوازن.</summary>
    public async Task<JournalEntryDetailDto> PostDraftJournalEntryAsync(SessionUser user, int regHeadId, CancellationToken ct)
    {
        if (!(await GetEffectivePermissionsAsync(user, ct)).CanPostJournal)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية ترحيل القيود المؤقتة إلى دائمية.");
        }

        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);

        // الحالة + المدة + التوازن — مرة واحدة بقفل الصف
        await using var chkCmd = new MySqlCommand(@"
SELECT IFNULL(rh.RegHeadCode, CAST(rh.RegHeadID AS CHAR)),
       IFNULL(rh.RegHeadStatus, 'دائمي'),
       CAST(IFNULL(rh.IsClosed, 0) AS UNSIGNED),
       CAST(IFNULL(fy.IsClosed, 0) AS UNSIGNED),
       IFNULL(SUM(rb.RegM), 0),
       IFNULL(SUM(rb.RegD), 0),
       COUNT(rb.RegID)
FROM regs_h rh
LEFT JOIN regs_b rb ON rb.RegHeadID = rh.RegHeadID
LEFT JOIN fiscal_years fy ON fy.FiscalYearID = rh.FiscalYearID
WHERE rh.RegHeadID = @id
GROUP BY rh.RegHeadID, rh.RegHeadCode, rh.RegHeadStatus, rh.IsClosed, fy.IsClosed
LIMIT 1
FOR UPDATE", c, tx);
        chkCmd.Parameters.AddWithValue("@id", regHeadId);

        string existingCode;
        string existingStatus;
        bool isClosed;
        bool fyClosed;
        decimal totalDebit;
        decimal totalCredit;
        int linesCount;

        await using (var r = await chkCmd.ExecuteReaderAsync(ct))
        {
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("القيد المحاسبي المطلوب غير موجود.");
            }
            existingCode = r.GetString(0);
            existingStatus = r.GetString(1);
            isClosed = ToBool(r.GetValue(2));
            fyClosed = ToBool(r.GetValue(3));
            totalDebit = r.GetDecimal(4);
            totalCredit = r.GetDecimal(5);
            linesCount = Convert.ToInt32(r.GetValue(6));
        }

        // Closed checks run before the status check, so a closed permanent entry reports the
        // closed message.
        if (isClosed || fyClosed)
        {
            throw new InvalidOperationException("لا يمكن ترحيل قيد مقفل أو يقع في سنة مالية مقفلة.");
        }
        if (!string.Equals(existingStatus, "مؤقت", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"القيد [{existingCode}] مرحّل بالفعل ({existingStatus}).");
        }
        // At least two lines and a positive debit total are required, and debits and credits may
        // differ by at most 0.0005. For example, 100.0004 against 100 passes, while 100.001
        // against 100 fails.
        if (linesCount < 2 || totalDebit <= 0m || Math.Abs(totalDebit - totalCredit) > 0.0005m)
        {
            throw new InvalidOperationException("لا يمكن ترحيل قيد مؤقت غير متوازن أو يحتوي على أقل من طرفين.");
        }

        await using (var cmd = new MySqlCommand(@"
UPDATE regs_h
SET RegHeadStatus = 'دائمي',
    UpdatedDate = NOW()
WHERE RegHeadID = @id", c, tx))
        {
            cmd.Parameters.AddWithValue("@id", regHeadId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Commit comes before logging and reload, so GetJournalEntryDetailAsync reads the new
        // permanent status.
        await tx.CommitAsync(ct);

        await LogSystemRecordAsync(user.Id, $"ترحيل قيد مؤقت إلى دائمي [{existingCode}]", $"تم اعتماد وترحيل القيد المؤقت ({existingCode}) إلى دائمي عبر تطبيق الموبايل.", "MOBILE_JOURNAL_POST", "regs_h", regHeadId.ToString(CultureInfo.InvariantCulture), "Info", user.DeviceName, null, ct);

        return await GetJournalEntryDetailAsync(user, regHeadId, ct);
    }
}
