/*
 * Posts a balanced double-entry journal for a source document inside the caller's MySQL connection
 * and transaction. Lines are rounded and filtered, then rejected if fewer than two remain or if
 * debits and credits differ by more than 0.0005. Each distinct account is passed through
 * EnsureLeafAccountExistsAsync. Under a named MySQL lock scoped to prefix and month, it allocates
 * the next sequential code and inserts the regs_h header. The lock is released before one regs_b
 * row per line is inserted, and the new header id is returned; commit and rollback stay with the
 * caller.
 */
using System.Data.Common;
using System.Globalization;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    private static async Task<int> PostJournalEntryAsync(
    string prefix,
    DateTime entryDate,
    IReadOnlyList<(int AccountId, decimal Debit, decimal Credit, string Notes)> lines,
    int costCenterId,
    int regHeadType,
    string headerNotes,
    int baseCurrencyId,
    string sourceDocType,
    long sourceDocId,
    int userId,
    int fiscalYearId,
    string noPaper,
    MySqlConnection c,
    MySqlTransaction tx,
    CancellationToken ct,
    long? explicitRegHeadRef = null)
    {
        // A cost center of zero or below falls back to center 1, which is then used for the header
        // and every line.
        var centerId = costCenterId > 0 ? costCenterId : 1;
        // Lines whose rounded debit and credit are both zero are dropped before the count check,
        // so three inputs with one all-zero line still pass as two.
        var venLines = lines.Where(l => RoundToMoney(l.Debit) > 0m || RoundToMoney(l.Credit) > 0m)
                            .Select(l => (l.AccountId, Debit: RoundToMoney(l.Debit), Credit: RoundToMoney(l.Credit), l.Notes))
                            .ToList();
        if (venLines.Count < 2) {
            throw new InvalidOperationException("لا يمكن حفظ قيد محاسبي يحتوي على أقل من سطرين.");
        }
        var debitTotal = venLines.Sum(x => x.Debit);
        var creditTotal = venLines.Sum(x => x.Credit);
        // The tolerance absorbs rounding leftovers: a debit total of 100.0003 against a credit
        // total of 100 passes, while 100.001 against 100 is rejected.
        var venVariance = Math.Round(debitTotal - creditTotal, 7, MidpointRounding.AwayFromZero);
        if (Math.Abs(venVariance) > 0.0005m) {
            throw new InvalidOperationException($"رُفض حفظ قيد غير متوازن (الحارس المركزي للقيود): مدين={debitTotal:0.###}, دائن={creditTotal:0.###}, الفرق={venVariance:0.#######}.");
        }
        foreach (var accountId in venLines.Select(x => x.AccountId).Distinct()) {
            await EnsureLeafAccountExistsAsync(c, tx, accountId, "حساب القيد", ct);
        }
        var yy = entryDate.ToString("yyMM", CultureInfo.InvariantCulture);
        // A prefix "JV" gives "JV-YYMM-", while a prefix ending in + or -, such as "S+", gives
        // "S+YYMM-" with no extra dash.
        var codePrefix = prefix.EndsWith('+') || prefix.EndsWith('-') ? $"{prefix}{yy}-" : $"{prefix}-{yy}-";
        // Only postings that share a prefix and month compete for this lock, because only they
        // draw from the same code series.
        var lockName = $"MELROLIA_REG_{prefix}_{yy}";
        var got = false;
        // Without an explicit reference, this is the Unix time in milliseconds times 100 plus a
        // random 10 to 98, since the upper bound of Next is exclusive.
        var regRef = explicitRegHeadRef ?? (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 100 + Random.Shared.Next(10, 99));
        var regHeadId = 0;
        try {
            await using (var lockCmd = new MySqlCommand("SELECT GET_LOCK(@lk, 15)", c, tx)) {
                lockCmd.Parameters.AddWithValue("@lk", lockName);
                // GET_LOCK returns 1 when acquired, 0 when the 15-second wait times out, and NULL
                // on error; null is read as 0, and any result other than 1 aborts.
                var lockRes = Convert.ToInt32(await lockCmd.ExecuteScalarAsync(ct) ?? 0);
                if (lockRes != 1) {
                    throw new InvalidOperationException("تعذر حجز قفل ترقيم القيد، حاول مجدداً بعد لحظة.");
                }
                got = true;
            }
            int nextLimit;
            // @len is the 1-based SUBSTRING start just past the prefix, so an existing
            // "JV-YYMM-0007" yields 8, and an empty series yields 1.
            await using (var maxCmd = new MySqlCommand(@"
SELECT COALESCE(MAX(CAST(SUBSTRING(RegHeadCode, @len) AS UNSIGNED)), 0) + 1
FROM regs_h
WHERE RegHeadCode LIKE @pat
FOR UPDATE", c, tx)) {
                maxCmd.Parameters.AddWithValue("@len", codePrefix.Length + 1);
                maxCmd.Parameters.AddWithValue("@pat", codePrefix + "%");
                var n = await maxCmd.ExecuteScalarAsync(ct);
                nextLimit = Convert.ToInt32(n ?? 1);
            }
            // D4 pads to four digits, so 8 becomes "0008"; numbers above 9999 print wider.
            string regCode = $"{codePrefix}{nextLimit:D4}";
            // Probes at most 200 candidates forward and stops at the first code not already in
            // regs_h.
            for (var tries = 0; tries < 200; tries++) {
                await using var chk = new MySqlCommand("SELECT COUNT(*) FROM regs_h WHERE RegHeadCode = @c", c, tx);
                chk.Parameters.AddWithValue("@c", regCode);
                var cnt = Convert.ToInt64(await chk.ExecuteScalarAsync(ct) ?? 0L);
                if (cnt == 0) break;
                nextLimit++;
                regCode = $"{codePrefix}{nextLimit:D4}";
            }
            await using (var hdCmd = new MySqlCommand(@"
INSERT INTO regs_h
(RegHeadRef, RegHeadCode, RegHeadStatus, CreatedDate, UpdatedDate, RegHeadType, RegHeadNotes,
 CurrencyID, BaseCurrencyID, ExchangeRate, RateDate, RateType,
 IsFxRevaluation, SourceDocType, SourceDocID, UserID, CenterID, IsClosed, FiscalYearID, SyncGuid)
VALUES
(@ref, @code, 'مرحل', @dt, NOW(), @rtype, @notes,
 @curr, @curr, 1, @dt, 'Document',
 0, @sdocType, @sdocId, @uid, @centerId, b'0', @fy, @guid);
SELECT LAST_INSERT_ID();", c, tx)) {
                hdCmd.Parameters.AddWithValue("@ref", regRef);
                hdCmd.Parameters.AddWithValue("@code", regCode);
                hdCmd.Parameters.AddWithValue("@dt", entryDate);
                hdCmd.Parameters.AddWithValue("@rtype", regHeadType);
                // Notes longer than 500 characters are cut to 499 plus an ellipsis, giving 500 in
                // total.
                hdCmd.Parameters.AddWithValue("@notes", headerNotes.Length > 500 ? headerNotes[..499] + "…" : headerNotes);
                hdCmd.Parameters.AddWithValue("@curr", baseCurrencyId);
                hdCmd.Parameters.AddWithValue("@sdocType", sourceDocType);
                hdCmd.Parameters.AddWithValue("@sdocId", sourceDocId);
                hdCmd.Parameters.AddWithValue("@uid", userId);
                hdCmd.Parameters.AddWithValue("@centerId", centerId);
                hdCmd.Parameters.AddWithValue("@fy", fiscalYearId);
                hdCmd.Parameters.AddWithValue("@guid", Guid.NewGuid().ToString());
                var hIdObj = await hdCmd.ExecuteScalarAsync(ct);
                // LAST_INSERT_ID runs in the same batch, so it returns this header's
                // auto-increment id, which every line row references.
                regHeadId = Convert.ToInt32(hIdObj);
            }
        }
        finally
        {
            // The lock is released only if it was acquired. CancellationToken.None lets a
            // cancelled call still free it, and release errors are swallowed so they cannot
            // replace an exception already in flight.
            if (got)
            {
                try
                {
                    await using var relCmd = new MySqlCommand("SELECT RELEASE_LOCK(@lk)", c, tx);
                    relCmd.Parameters.AddWithValue("@lk", lockName);
                    await relCmd.ExecuteScalarAsync(CancellationToken.None);
                }
                catch
                {
                }
            }
        }
        // RegNo numbers the kept lines from 1 in input order; dropped zero lines leave no gaps.
        var lineSerial = 1;
        foreach (var l in venLines) {
            await using var rbCmd = new MySqlCommand(@"
INSERT INTO regs_b
(RegHeadID, RegAccID, RegNotes, RegNoPaper, CurrencyID, BaseCurrencyID, ExchangeRate,
 RegM, RegMFC, RegD, RegDFC, RegType, RegNo, CostCenterID)
VALUES
(@rhid, @accId, @notes, @paper, @curr, @curr, 1,
 @dr, @dr, @cr, @cr, 'سند قيد', @rno, @centerId)", c, tx);
            rbCmd.Parameters.AddWithValue("@rhid", regHeadId);
            rbCmd.Parameters.AddWithValue("@accId", l.AccountId);
            rbCmd.Parameters.AddWithValue("@notes", l.Notes.Length > 500 ? l.Notes[..499] + "…" : l.Notes);
            // Paper numbers are cut to 50 characters with no ellipsis.
            rbCmd.Parameters.AddWithValue("@paper", noPaper.Length > 50 ? noPaper[..50] : noPaper);
            rbCmd.Parameters.AddWithValue("@curr", baseCurrencyId);
            // Each amount fills both the base and foreign-currency columns at rate 1, because
            // lines are posted in base currency.
            rbCmd.Parameters.AddWithValue("@dr", l.Debit);
            rbCmd.Parameters.AddWithValue("@cr", l.Credit);
            rbCmd.Parameters.AddWithValue("@rno", lineSerial++);
            rbCmd.Parameters.AddWithValue("@centerId", centerId);
            await rbCmd.ExecuteNonQueryAsync(ct);
        }
        return regHeadId;
    }
}
