/*
 * Creates a manual journal entry from a mobile request as one header row in regs_h plus one row
 * per line in regs_b, all inside a single database transaction. It first checks permissions and
 * how far back the entry date may go. It then returns the stored entry unchanged if the client
 * operation key was already used. Before any insert it validates the fiscal year, the lines and
 * the accounts. A named MySQL lock serializes the per-month code numbering, and the full detail is
 * re-read after commit.
 */
using System.Data;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<JournalEntryDetailDto?> CreateManualJournalEntryAsync(
        SessionUser user,
        SaveJournalEntryRequest request,
        CancellationToken ct)
    {
        // Drafts only need create permission, while saving a permanent entry also needs post
        // permission, so a user without posting rights can still save drafts.
        var perm = await GetEffectivePermissionsAsync(user, ct);
        if (!perm.CanCreateJournal) throw new UnauthorizedAccessException("ليست لديك صلاحية تحرير أو إضافة القيود المحاسبية.");
        bool saveAsDraft = request.SaveAsDraft;
        if (!saveAsDraft && !perm.CanPostJournal)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية الترحيل الدائمي للقيود؛ يمكنك حفظ القيد كمسودة (مؤقت) ليتم اعتماده وترحيله من قبل المخول.");
        }

        DateTime entryDate = request.EntryDate ?? DateTime.Now;
        DateTime now = DateTime.Now;
        // Only past dates are limited, because a future date gives a negative day count. With
        // BackdateMaxDays 3, an entry dated 5 days ago fails since 5 > 3.
        if ((now.Date - entryDate.Date).TotalDays > perm.BackdateMaxDays)
        {
            throw new InvalidOperationException($"تاريخ القيد يتجاوز الحد المسموح للرجوع بالتاريخ ({perm.BackdateMaxDays} يوم).");
        }

        await using var conn = Connection();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The GUID is derived even when no key is sent, but the duplicate lookup below runs only
        // when a key exists.
        string syncGuid = ResolveSyncGuidFromOperationKey(request.ClientOperationKey);
        if (!string.IsNullOrWhiteSpace(request.ClientOperationKey))
        {
            // FOR UPDATE holds the matching index range for this transaction, so a concurrent
            // retry with the same key waits instead of inserting a second header.
            await using var existCmd = new MySqlCommand(
                @"
SELECT RegHeadID FROM regs_h WHERE SyncGuid = @guid LIMIT 1 FOR UPDATE",
                conn,
                tx);
            existCmd.Parameters.AddWithValue("@guid", syncGuid);
            object? existsObj = await existCmd.ExecuteScalarAsync(ct);
            if (existsObj != null && existsObj != DBNull.Value)
            {
                int existingId = Convert.ToInt32(existsObj);
                // The duplicate path commits the read-only transaction before fetching the
                // existing entry through the detail reader.
                await tx.CommitAsync(ct);
                var existingDetail = await GetJournalEntryDetailAsync(user, existingId, ct);
                if (existingDetail != null)
                {
                    return existingDetail; // قيد سبق تسجيله — idempotent: لا إدخال مكرر، لا فحوصات إضافية
                }
            }
        }

        var fy = await EnsureOpenFiscalYearForDateAsync(conn, tx, entryDate, ct);
        // A missing, zero or negative cost center falls back to center 1.
        int costCenterId = request.CostCenterId.HasValue && request.CostCenterId.Value > 0 ? request.CostCenterId.Value : 1;

        // تحقق الواصفة قبل أي INSERT (حساب وجد + غير تحليلي + ليس قيد مخزون).
        var lines = ValidateAndPrepareManualJournalLines(request, costCenterId, fy.BaseCurrencyId);
        // Each distinct account is checked once, even if it appears on several lines.
        foreach (int accId in lines.Select(x => x.AccountId).Distinct())
        {
            await EnsureLeafAccountExistsAsync(conn, tx, accId, "حساب القيد", ct);
        }
        await EnsureNoManualInventoryAccountAsync(conn, tx, lines.Select(x => x.AccountId), ct);

        string ym = entryDate.ToString("yyMM", System.Globalization.CultureInfo.InvariantCulture);
        string codePrefix = $"DJ-{ym}-";
        // The lock name is per month, so numbering in different months never blocks each other.
        string lockKey = $"MELROLIA_REG_DJ_{ym}";
        bool gotLock = false;
        // This is milliseconds times 100 plus a random value from 10 to 98. For 1,000 ms that
        // gives 100,010 to 100,098.
        long refBase = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 100L + Random.Shared.Next(10, 99);
        string statusText = saveAsDraft ? "مؤقت" : "دائمي";
        string regHeadCode;
        string noteText;
        int regHeadId;

        try
        {
            // GET_LOCK waits up to 15 seconds. Any result other than 1, including a null, counts
            // as not acquired and aborts before any insert.
            await using (var lockCmd = new MySqlCommand("SELECT GET_LOCK(@lk, 15)", conn, tx))
            {
                lockCmd.Parameters.AddWithValue("@lk", lockKey);
                gotLock = Convert.ToInt32(await lockCmd.ExecuteScalarAsync(ct) ?? 0) == 1;
                if (!gotLock) throw new InvalidOperationException("تعذر حجز قفل ترقيم القيد، حاول مجدداً بعد لحظة.");
            }

            int nextNum;
            await using (var maxCmd = new MySqlCommand(
                @"
SELECT COALESCE(MAX(CAST(SUBSTRING(RegHeadCode, @len) AS UNSIGNED)), 0) + 1
FROM regs_h
WHERE RegHeadCode LIKE @pat
FOR UPDATE",
                conn,
                tx))
            {
                // The prefix "DJ-yyMM-" has 8 characters, so SUBSTRING starts at position 9 and
                // reads only the numeric suffix.
                maxCmd.Parameters.AddWithValue("@len", codePrefix.Length + 1);
                maxCmd.Parameters.AddWithValue("@pat", codePrefix + "%");
                var maxObj = await maxCmd.ExecuteScalarAsync(ct);
                nextNum = Convert.ToInt32(maxObj ?? 1);
            }

            // D4 pads to four digits. For example, 7 becomes "DJ-yyMM-0007", and numbers above
            // 9999 simply get longer.
            regHeadCode = codePrefix + nextNum.ToString("D4");
            // This probes at most 200 successive numbers for a code not yet in regs_h and stops at
            // the first free one.
            for (int attempt = 0; attempt < 200; attempt++)
            {
                await using var existingCheck = new MySqlCommand("SELECT COUNT(*) FROM regs_h WHERE RegHeadCode = @c", conn, tx);
                existingCheck.Parameters.AddWithValue("@c", regHeadCode);
                if (Convert.ToInt64(await existingCheck.ExecuteScalarAsync(ct) ?? 0L) == 0L) break;
                nextNum++;
                regHeadCode = $"{codePrefix}{nextNum:D4}";
            }

            noteText = string.IsNullOrWhiteSpace(request.Notes) ? $"سند قيد يومية [{regHeadCode}]" : request.Notes!.Trim();

            await using var insH = new MySqlCommand(
                @"
INSERT INTO regs_h
(RegHeadRef, RegHeadCode, RegHeadStatus, CreatedDate, UpdatedDate, RegHeadType, RegHeadNotes,
 CurrencyID, BaseCurrencyID, ExchangeRate, RateDate, RateType,
 IsFxRevaluation, SourceDocType, SourceDocID, UserID, CenterID, IsClosed, FiscalYearID, SyncGuid)
VALUES
(@ref, @code, @status, @dt, NOW(), 2, @notes,
 @curr, @baseCurr, @rate, @dt, 'Document',
 0, 'ManualJournal', NULL, @uid, @cc, b'0', @fy, @guid);
SELECT LAST_INSERT_ID();",
                conn,
                tx);
            insH.Parameters.AddWithValue("@ref", refBase);
            insH.Parameters.AddWithValue("@code", regHeadCode);
            insH.Parameters.AddWithValue("@status", statusText);
            insH.Parameters.AddWithValue("@dt", entryDate);
            // Notes longer than 500 characters are cut to 499 plus an ellipsis, keeping the stored
            // value at 500 characters.
            insH.Parameters.AddWithValue("@notes", noteText.Length > 500 ? noteText.Substring(0, 499) + "…" : noteText);
            insH.Parameters.AddWithValue("@curr", request.CurrencyId ?? fy.BaseCurrencyId);
            insH.Parameters.AddWithValue("@baseCurr", fy.BaseCurrencyId);
            insH.Parameters.AddWithValue("@rate", request.ExchangeRate ?? 1.0m);
            insH.Parameters.AddWithValue("@uid", user.Id);
            insH.Parameters.AddWithValue("@cc", costCenterId);
            insH.Parameters.AddWithValue("@fy", fy.FiscalYearId);
            insH.Parameters.AddWithValue("@guid", syncGuid);

            object? hidObj = await insH.ExecuteScalarAsync(ct);
            regHeadId = Convert.ToInt32(hidObj);
        }
        finally
        {
            // The lock is released as soon as the header exists, not at commit, so the next caller
            // can number while this transaction still inserts lines. Release ignores cancellation
            // and swallows errors so the original exception, if any, is kept.
            if (gotLock)
            {
                try
                {
                    await using var releaseCmd = new MySqlCommand("SELECT RELEASE_LOCK(@lk)", conn, tx);
                    releaseCmd.Parameters.AddWithValue("@lk", lockKey);
                    await releaseCmd.ExecuteScalarAsync(CancellationToken.None);
                }
                catch
                {
                }
            }
        }

        // The header is stamped with the calling device before its lines are written, within the
        // same transaction.
        await StampMobileSourceStationAsync(conn, tx, "regs_h", "RegHeadID", regHeadId, user.DeviceId, ct);

        // Line numbers start at 1 and follow the order of the validated lines.
        int detailNo = 1;
        foreach (var ln in lines)
        {
            // Empty line notes inherit the header note, and an empty paper reference inherits the
            // entry code.
            string lineNote = string.IsNullOrWhiteSpace(ln.Notes) ? noteText : ln.Notes!;
            string paper = string.IsNullOrWhiteSpace(ln.NoPaper) ? regHeadCode : ln.NoPaper!;

            await using var insD = new MySqlCommand(
                @"
INSERT INTO regs_b
(RegHeadID, RegAccID, RegNotes, RegNoPaper, CurrencyID, BaseCurrencyID, ExchangeRate,
 RegM, RegMFC, RegD, RegDFC, RegType, RegNo, CostCenterID)
VALUES
(@rhid, @accId, @notes, @paper, @curr, @baseCurr, @rate,
 @dr, @dr, @cr, @cr, 'سند قيد', @rno, @cc)",
                conn,
                tx);
            insD.Parameters.AddWithValue("@rhid", regHeadId);
            insD.Parameters.AddWithValue("@accId", ln.AccountId);
            insD.Parameters.AddWithValue("@notes", lineNote.Length > 500 ? lineNote.Substring(0, 499) + "…" : lineNote);
            // The paper reference is hard-cut at 50 characters, with no ellipsis.
            insD.Parameters.AddWithValue("@paper", paper.Length > 50 ? paper.Substring(0, 50) : paper);
            insD.Parameters.AddWithValue("@curr", ln.CurrId);
            insD.Parameters.AddWithValue("@baseCurr", fy.BaseCurrencyId);
            insD.Parameters.AddWithValue("@rate", ln.CurrRate);
            // The same debit and credit values fill both the base columns and the FC columns.
            insD.Parameters.AddWithValue("@dr", ln.Debit);
            insD.Parameters.AddWithValue("@cr", ln.Credit);
            insD.Parameters.AddWithValue("@rno", detailNo++);
            insD.Parameters.AddWithValue("@cc", ln.CenterId);
            await insD.ExecuteNonQueryAsync(ct);
        }

        // Logging happens after commit, so a logging failure does not undo the saved entry.
        await tx.CommitAsync(ct);

        decimal totalDebit = lines.Sum(x => x.Debit);
        await LogSystemRecordAsync(user.Id, $"تحرير قيد محاسبي [{regHeadCode}] ({statusText})", $"تم حفظ القيد المحاسبي ({regHeadCode}) بحالة ({statusText}) وإجمالي ({totalDebit:0.###}) عبر تطبيق الموبايل.", "MOBILE_JOURNAL_CREATE", "regs_h", regHeadId.ToString(System.Globalization.CultureInfo.InvariantCulture), "Info", user.DeviceName, null, ct);

        // The result is re-read through the detail reader rather than built from the values just
        // inserted.
        return await GetJournalEntryDetailAsync(user, regHeadId, ct);
    }
}
