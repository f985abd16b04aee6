/*
 * Rewrites an existing journal entry from a mobile request in one transaction: header fields are
 * updated in place, and all lines are deleted and inserted again. Permission and capability checks
 * run first against the locked header row. Then the entry date is tied to an open fiscal year, and
 * lines pass through ValidateAndPrepareManualJournalLines and the account checks before any row is
 * written. After commit the change is logged, and the detail is read back through
 * GetJournalEntryDetailAsync, which sees the committed data.
 */
using System.Globalization;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<JournalEntryDetailDto> UpdateJournalEntryAsync(SessionUser user, int regHeadId, SaveJournalEntryRequest request, CancellationToken ct)
    {
        var perms = await GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanEditJournal)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل القيود المحاسبية.");
        }

        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);

        // حالة قيد، مقفل، مصدر، تاريخ، مدة مالية
        await using var chkCmd = new MySqlCommand(@"
SELECT IFNULL(rh.RegHeadCode, CAST(rh.RegHeadID AS CHAR)),
       IFNULL(rh.RegHeadStatus, 'دائمي'),
       CAST(IFNULL(rh.IsClosed, 0) AS UNSIGNED),
       rh.SourceDocType,
       rh.CreatedDate,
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
        DateTime existingDate;
        bool fyClosed;

        await using (var r = await chkCmd.ExecuteReaderAsync(ct))
        {
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("القيد المحاسبي المطلوب غير موجود.");
            }
            existingCode = r.GetString(0);
            existingStatus = r.GetString(1);
            isClosed = ToBool(r.GetValue(2));
            sourceDocType = r.IsDBNull(3) ? null : r.GetString(3);
            existingDate = r.GetDateTime(4);
            fyClosed = ToBool(r.GetValue(5));
        }

        // التحقق المركزي من قابلية التعديل — لا تجاوز للواجهة.
        var (canEdit, _, _, editReason) =
            EvaluateJournalEntryCapabilities(existingStatus, isClosed, fyClosed, sourceDocType, perms);
        if (!canEdit)
        {
            throw new InvalidOperationException(editReason ?? "هذا القيد غير قابل للتعديل.");
        }

        // التاريخ المحدث (أو الحالي) — وضمان تواجد سنة مفتوحة له
        var entryDate = request.EntryDate ?? existingDate;
        var fy = await EnsureOpenFiscalYearForDateAsync(c, tx, entryDate, ct);

        var saveAsDraft = request.SaveAsDraft;
        // Only a draft being saved as permanent needs post permission. An entry already permanent
        // may be re-saved as permanent without it, and any entry may be saved as draft.
        if (!saveAsDraft && !perms.CanPostJournal)
        {
            // ترقية مؤقت→دائمي تتطلب صلاحية الترحيل
            if (string.Equals(existingStatus, "مؤقت", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("ليست لديك صلاحية ترحيل المسودة إلى قيد دائمي.");
        }

        // A null or non-positive cost center falls back to 1, so 0 or -3 become 1 while 7 stays 7.
        var centerId = request.CostCenterId is > 0 ? request.CostCenterId.Value : 1;
        var preparedLines = ValidateAndPrepareManualJournalLines(request, centerId, fy.BaseCurrencyId);

        // التحقق من الحسابات
        foreach (var accId in preparedLines.Select(x => x.AccountId).Distinct())
        {
            await EnsureLeafAccountExistsAsync(c, tx, accId, "حساب القيد", ct);
        }
        await EnsureNoManualInventoryAccountAsync(c, tx, preparedLines.Select(x => x.AccountId), ct);

        var newStatus = saveAsDraft ? "مؤقت" : "دائمي";
        var headerNotes = string.IsNullOrWhiteSpace(request.Notes)
            ? $"سند قيد يومية [{existingCode}]"
            : request.Notes.Trim();

        await using (var cmd = new MySqlCommand(@"
UPDATE regs_h
SET RegHeadStatus = @status,
    CreatedDate = @dt,
    UpdatedDate = NOW(),
    RegHeadNotes = @notes,
    CenterID = @cc,
    FiscalYearID = @fy,
    UserID = @uid
WHERE RegHeadID = @id", c, tx))
        {
            cmd.Parameters.AddWithValue("@status", newStatus);
            cmd.Parameters.AddWithValue("@dt", entryDate);
            // Notes longer than 500 characters are cut to 499 plus an ellipsis, giving exactly
            // 500; a 600-character note keeps its first 499.
            cmd.Parameters.AddWithValue("@notes", headerNotes.Length > 500 ? headerNotes[..499] + "…" : headerNotes);
            cmd.Parameters.AddWithValue("@cc", centerId);
            cmd.Parameters.AddWithValue("@fy", fy.FiscalYearId);
            cmd.Parameters.AddWithValue("@uid", user.Id);
            cmd.Parameters.AddWithValue("@id", regHeadId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // حذف البنود القديمة
        await using (var cmd = new MySqlCommand("DELETE FROM regs_b WHERE RegHeadID = @id", c, tx))
        {
            cmd.Parameters.AddWithValue("@id", regHeadId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // إعادة بناء البنود — العملة الأساسية للبنود مرتبطة دائماً بالعملة الأساسية للسنة
        var regNo = 1;
        foreach (var line in preparedLines) {
            // Empty line notes inherit the header notes, and an empty paper number inherits the
            // entry code. The paper number is then cut to 50 characters with no ellipsis.
            var notes = string.IsNullOrWhiteSpace(line.Notes) ? headerNotes : line.Notes;
            var noPaper = string.IsNullOrWhiteSpace(line.NoPaper) ? existingCode : line.NoPaper;
            await using var cmd = new MySqlCommand(@"
INSERT INTO regs_b
(RegHeadID, RegAccID, RegNotes, RegNoPaper, CurrencyID, BaseCurrencyID, ExchangeRate,
 RegM, RegMFC, RegD, RegDFC, RegType, RegNo, CostCenterID)
VALUES
(@rhid, @accId, @notes, @paper, @curr, @baseCurr, @rate,
 @dr, @dr, @cr, @cr, 'سند قيد', @rno, @cc)", c, tx);

            cmd.Parameters.AddWithValue("@rhid", regHeadId);
            cmd.Parameters.AddWithValue("@accId", line.AccountId);
            cmd.Parameters.AddWithValue("@notes", notes.Length > 500 ? notes[..499] + "…" : notes);
            cmd.Parameters.AddWithValue("@paper", noPaper.Length > 50 ? noPaper[..50] : noPaper);
            cmd.Parameters.AddWithValue("@curr", line.CurrId);
            cmd.Parameters.AddWithValue("@baseCurr", fy.BaseCurrencyId);
            cmd.Parameters.AddWithValue("@rate", line.CurrRate);
            // The same debit and credit values fill both the plain and the FC amount columns.
            cmd.Parameters.AddWithValue("@dr", line.Debit);
            cmd.Parameters.AddWithValue("@cr", line.Credit);
            cmd.Parameters.AddWithValue("@rno", regNo++);
            cmd.Parameters.AddWithValue("@cc", line.CenterId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);

        // The logged total is the sum of debits only, so lines of 300/0 and 0/300 log 300.
        var totalAmount = preparedLines.Sum(x => x.Debit);
        await LogSystemRecordAsync(user.Id, $"تعديل قيد محاسبي [{existingCode}]", $"تم تعديل القيد المحاسبي ({existingCode}) إلى الحالة ({newStatus}) بإجمالي ({totalAmount:0.###}) عبر تطبيق الموبايل.", "MOBILE_JOURNAL_UPDATE", "regs_h", regHeadId.ToString(CultureInfo.InvariantCulture), "Info", user.DeviceName, null, ct);

        return await GetJournalEntryDetailAsync(user, regHeadId, ct);
    }
}
