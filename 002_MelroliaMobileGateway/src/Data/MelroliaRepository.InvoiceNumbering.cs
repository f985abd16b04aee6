/*
 * Allocates the next invoice code and sequence number for one fiscal year and invoice type, using
 * the caller's open connection and optional transaction. A named MySQL server lock serializes
 * allocations for the same key. While holding it, the code seeds a GLOBAL counter row in
 * invoice_number_sequences from the highest number already used in invoices, then reads that
 * counter with FOR UPDATE. It skips past any code that already exists and writes the chosen number
 * back. The lock is released in a finally block.
 */
using System.Globalization;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Types 0 to 3 get fixed prefixes. Any other type uses typePrefix, or INV when typePrefix is
    /// blank. For example, type 1 in a fiscal year starting in 2024 yields codes like SAL24_17.
    /// </summary>
    public async Task<(string InvoiceCode, long InvoiceSeqNo)> AllocateInvoiceNumberAsync(
        MySqlConnection c,
        MySqlTransaction? tx,
        string typePrefix,
        int invoiceType,
        DateTime invoiceDate,
        int fiscalYearId,
        CancellationToken ct)
    {
        // نوع المخزون (الشراء والبيع والمرتجع) يخضع لعدّاد واحد شامل لكل المستخدمين
        string codePrefix = invoiceType switch
        {
            0 => "PUR",   // شراء
            1 => "SAL",   // بيع
            2 => "RPUR",  // مرتجع شراء
            3 => "RSAL",  // مرتجع بيع
            _ => string.IsNullOrWhiteSpace(typePrefix) ? "INV" : typePrefix
        };

        // yy starts as the invoice date's two-digit year. It is replaced by the fiscal year's
        // start year only when that lookup returns exactly two characters, so an invoice dated
        // early 2025 in a fiscal year begun in 2024 still uses 24. Any lookup failure is swallowed
        // and the date's year stays.
        var yy = invoiceDate.ToString("yy", CultureInfo.InvariantCulture);
        try
        {
            await using var fiscalYearCmd = new MySqlCommand(
                "SELECT DATE_FORMAT(StartDate, '%y') FROM fiscal_years WHERE FiscalYearID = @fy LIMIT 1",
                c, tx);
            fiscalYearCmd.Parameters.AddWithValue("@fy", fiscalYearId);
            var startYear = Convert.ToString(await fiscalYearCmd.ExecuteScalarAsync(ct))?.Trim();
            if (!string.IsNullOrWhiteSpace(startYear) && startYear.Length == 2) yy = startYear;
        }
        catch { }

        // إنشاء القفل لتسلسل مولّد الفواتير لكل (سنة مالية × نوع × سنة) عبر الخادم بالكامل لمنع حالات التسابق (Race Conditions)
        var lockKey = $"MELROLIA_INVNO_GLOBAL_{fiscalYearId}_{invoiceType}_{yy}";
        var lockHeld = false;
        try
        {
            // GET_LOCK waits up to 15 seconds and returns 1 only when the lock is acquired. A
            // timeout ends in an exception, and lockHeld stays false, so no release is attempted.
            // The key includes fiscal year, type and yy, so different combinations never block
            // each other.
            await using var lockCmd = new MySqlCommand("SELECT GET_LOCK(@lk, 15)", c, tx);
            lockCmd.Parameters.AddWithValue("@lk", lockKey);
            var lockResult = Convert.ToInt32(await lockCmd.ExecuteScalarAsync(ct) ?? 0);
            if (lockResult != 1) throw new InvalidOperationException("تعذر حجز قفل ترقيم الفاتورة. أعد المحاولة.");
            lockHeld = true;

            // ======================================================================================
            // استخراج الأساس (BASE) من مصدرين: أعلى InvoiceSeqNo وأعلى لاحقة رقمية في InvoiceCode
            // نأخذ الأعلى منهما (GREATEST)
            // ======================================================================================
            long seedBase = 0;
            await using (var seedCmd = new MySqlCommand(@"
SELECT COALESCE(MAX(GREATEST(
    IFNULL(InvoiceSeqNo, 0),
    CASE WHEN InvoiceCode REGEXP @rx THEN CAST(SUBSTRING(InvoiceCode, @plen) AS UNSIGNED) ELSE 0 END
)), 0)
FROM invoices
WHERE FiscalYearID = @fy AND InvoiceType = @itype", c, tx))
            {
                // The pattern matches codes such as PUR24_123 exactly. @plen is the 1-based
                // SUBSTRING start just past the underscore: for PUR and 24 that is 3+2+2 = 7, so
                // SUBSTRING yields 123.
                seedCmd.Parameters.AddWithValue("@rx", $"^{codePrefix}{yy}_[0-9]+$");
                seedCmd.Parameters.AddWithValue("@plen", codePrefix.Length + yy.Length + 2);
                seedCmd.Parameters.AddWithValue("@fy", fiscalYearId);
                seedCmd.Parameters.AddWithValue("@itype", invoiceType);
                var v = await seedCmd.ExecuteScalarAsync(ct);
                // seedBase is the larger of each row's InvoiceSeqNo and parsed code suffix,
                // maximized over the fiscal year and type. It is 0 when no invoices exist.
                seedBase = Convert.ToInt64(v ?? 0L);
            }

            // SEED: seed counter table if row doesn't exist (INSERT IGNORE).
            await using (var insertCmd = new MySqlCommand(@"
INSERT IGNORE INTO invoice_number_sequences (FiscalYearID, InvoiceType, ScopeKind, UserID, PosID, YearCode, LastNo, CreatedAt, UpdatedAt)
VALUES (@fy, @itype, 'GLOBAL', 0, 0, @yy, @seed, NOW(), NOW())", c, tx))
            {
                // INSERT IGNORE leaves an existing row untouched, so seedBase initializes the
                // counter only the first time this key combination appears.
                insertCmd.Parameters.AddWithValue("@fy", fiscalYearId);
                insertCmd.Parameters.AddWithValue("@itype", invoiceType);
                insertCmd.Parameters.AddWithValue("@yy", yy);
                insertCmd.Parameters.AddWithValue("@seed", seedBase);
                await insertCmd.ExecuteNonQueryAsync(ct);
            }

            // lastNo stays 0 if the counter row cannot be read. FOR UPDATE holds a row lock until
            // the transaction ends.
            long lastNo = 0;
            await using (var lastNoCmd = new MySqlCommand(@"
SELECT LastNo FROM invoice_number_sequences
WHERE FiscalYearID = @fy AND InvoiceType = @itype AND ScopeKind = 'GLOBAL' AND UserID = 0 AND PosID = 0 AND YearCode = @yy
LIMIT 1
FOR UPDATE", c, tx))
            {
                lastNoCmd.Parameters.AddWithValue("@fy", fiscalYearId);
                lastNoCmd.Parameters.AddWithValue("@itype", invoiceType);
                lastNoCmd.Parameters.AddWithValue("@yy", yy);
                var v = await lastNoCmd.ExecuteScalarAsync(ct);
                if (v != null && v != DBNull.Value) lastNo = Convert.ToInt64(v);
            }

            // SELF-HEAL: protect against a stale sequence counter
            var nextSeq = Math.Max(lastNo, seedBase) + 1;
            // Taking the maximum with seedBase lets a counter that lags behind existing invoices
            // jump ahead. For example, a counter of 10 with invoices up to 14 gives 15.
            var code = $"{codePrefix}{yy}_{nextSeq}";

            // Each probe checks the code against every invoice of this type regardless of fiscal
            // year. A taken code bumps the number by one and builds a new code.
            for (var attempt = 0; attempt < 500; attempt++)
            {
                await using var chk = new MySqlCommand("SELECT COUNT(*) FROM invoices WHERE InvoiceCode = @code AND InvoiceType = @itype", c, tx);
                chk.Parameters.AddWithValue("@code", code);
                chk.Parameters.AddWithValue("@itype", invoiceType);
                var collided = Convert.ToInt64(await chk.ExecuteScalarAsync(ct) ?? 0L) != 0L;
                if (collided)
                {
                    nextSeq++;
                    code = $"{codePrefix}{yy}_{nextSeq}";
                    continue;
                }
                break;
            }

            // GREATEST keeps the counter from moving backwards if it already exceeds nextSeq.
            await using (var updateCmd = new MySqlCommand(@"
UPDATE invoice_number_sequences
SET LastNo = GREATEST(LastNo, @next), UpdatedAt = NOW()
WHERE FiscalYearID = @fy AND InvoiceType = @itype AND ScopeKind = 'GLOBAL' AND UserID = 0 AND PosID = 0 AND YearCode = @yy", c, tx))
            {
                updateCmd.Parameters.AddWithValue("@fy", fiscalYearId);
                updateCmd.Parameters.AddWithValue("@itype", invoiceType);
                updateCmd.Parameters.AddWithValue("@yy", yy);
                updateCmd.Parameters.AddWithValue("@next", nextSeq);
                await updateCmd.ExecuteNonQueryAsync(ct);
            }

            return (code, nextSeq);
        }
        finally
        {
            // The release uses CancellationToken.None so a cancelled call still frees the lock.
            // Release errors are ignored so they cannot replace the returned value or the original
            // exception.
            if (lockHeld)
            {
                try
                {
                    await using var releaseCmd = new MySqlCommand("SELECT RELEASE_LOCK(@lk)", c, tx);
                    releaseCmd.Parameters.AddWithValue("@lk", lockKey);
                    await releaseCmd.ExecuteScalarAsync(CancellationToken.None);
                }
                catch { }
            }
        }
    }
}
