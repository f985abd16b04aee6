/*
 * Saves a cash receipt or payment voucher sent from the mobile app and posts its double-entry
 * journal in one database transaction. SaveVoucherAsync first checks the request and the user's
 * permissions. It then opens a connection and transaction and returns an already-saved voucher
 * when the client operation key matches one. Otherwise it takes a named MySQL lock to number the
 * voucher, inserts the header and one detail line, and posts a balanced two-line journal. It
 * commits, writes a system log record, and reloads the saved voucher as the result.
 */
using System.Globalization;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Input checks and permission checks all run before any connection is opened, so a rejected
    /// request never touches the database.
    /// </summary>
    public async Task<VoucherDetailDto> SaveVoucherAsync(
        CreateVoucherRequest request,
        SessionUser user,
        CancellationToken ct)
    {
        if (request.VoucherType != 1 && request.VoucherType != 2)
        {
            throw new InvalidOperationException("نوع السند غير صالح (1 = سند دفع، 2 = سند قبض).");
        }

        if (request.Amount <= 0m)
        {
            throw new InvalidOperationException("مبلغ السند يجب أن يكون أكبر من الصفر.");
        }

        if (request.AccountId <= 0)
        {
            throw new InvalidOperationException("يرجى اختيار الحساب المقابل للسند.");
        }

        // A blank entry source falls back to the quick-voucher form name, which then counts as a
        // plain voucher for the permission checks below.
        var entrySource = string.IsNullOrWhiteSpace(request.EntrySource)
            ? "FrmSanadAddQuick"
            : request.EntrySource.Trim();
        var isExpenseEntry = string.Equals(entrySource, "FrmExpenseEntry", StringComparison.OrdinalIgnoreCase);
        var isRevenueEntry = string.Equals(entrySource, "FrmRevenueEntry", StringComparison.OrdinalIgnoreCase);
        // Expense and revenue entries each need their own permission. Any other entry source,
        // including the default, needs CanCreateVoucher instead.
        var permissions = await GetEffectivePermissionsAsync(user, ct);
        if (isExpenseEntry && !permissions.CanCreateExpense)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تسجيل المصروفات.");
        }

        if (isRevenueEntry && !permissions.CanCreateRevenue)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تسجيل الإيرادات.");
        }

        if (!isExpenseEntry && !isRevenueEntry && !permissions.CanCreateVoucher)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية إنشاء سند قبض أو دفع.");
        }

        var voucherDate = request.VoucherDate ?? DateTime.Now;
        var today = DateTime.Now.Date;
        // Only past dates are limited, since a future date gives negative days. With
        // BackdateMaxDays 3, a voucher dated 5 days ago fails (5 > 3), and one dated 3 days ago
        // passes.
        if ((today - voucherDate.Date).TotalDays > permissions.BackdateMaxDays)
        {
            throw new InvalidOperationException($"تاريخ السند يتجاوز الحد المسموح للرجوع بالتاريخ ({permissions.BackdateMaxDays} يوم).");
        }

        await using var connection = Connection();
        await connection.OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);

        // The resolved guid is written into the new header's SyncGuid, so a later request whose
        // key resolves to the same guid finds that row here.
        var syncGuid = ResolveSyncGuidFromOperationKey(request.ClientOperationKey);
        if (!string.IsNullOrWhiteSpace(request.ClientOperationKey))
        {
            // FOR UPDATE holds any matching header row until this transaction ends.
            await using (var existingCommand = new MySqlCommand(
                "SELECT ShID FROM sanad_h WHERE SyncGuid = @guid LIMIT 1 FOR UPDATE",
                connection,
                transaction))
            {
                existingCommand.Parameters.AddWithValue("@guid", syncGuid);
                var existingRaw = await existingCommand.ExecuteScalarAsync(ct);
                if (existingRaw is not null && existingRaw != DBNull.Value)
                {
                    var existingId = Convert.ToInt32(existingRaw);
                    // The transaction is committed before the existing voucher is read and
                    // returned.
                    await transaction.CommitAsync(ct);
                    var existing = await GetVoucherDetailAsync(existingId, ct);
                    if (existing is not null)
                    {
                        return existing;
                    }
                }
            }
        }

        // The fiscal year found for the voucher date supplies the FiscalYearId and BaseCurrencyId
        // used by the header, the detail line and the journal.
        var fiscal = await EnsureOpenFiscalYearForDateAsync(connection, transaction, voucherDate, ct);
        await EnsureLeafAccountExistsAsync(connection, transaction, request.AccountId, "الحساب المقابل", ct);
        // A cash box id of zero or less is passed as null, which leaves the choice of cash box to
        // the resolver.
        var effectiveCashBoxId = await ResolveEffectiveCashBoxAsync(
            connection,
            transaction,
            user,
            permissions,
            request.CashBoxAccountId > 0 ? request.CashBoxAccountId : null,
            ct);
        var effectiveCostCenterId = await ResolveEffectiveCostCenterIdAsync(
            connection,
            transaction,
            user,
            permissions,
            request.CostCenterId,
            ct);
        // This check runs after resolution because the cash box used may differ from the one
        // requested.
        if (effectiveCashBoxId == request.AccountId)
        {
            throw new InvalidOperationException("لا يمكن أن يكون حساب الصندوق هو نفسه الحساب المقابل في السند.");
        }

        // Validation allows only types 1 and 2, so type 2 gives "CP" and type 1 gives "SP".
        var moduleCode = request.VoucherType == 2 ? "CP" : "SP";
        var yymm = voucherDate.ToString("yyMM", CultureInfo.InvariantCulture);
        var codePattern = moduleCode + "-" + yymm + "-";
        // The lock name covers one module and one month, so vouchers are numbered one at a time
        // within each such sequence.
        var journalTypeCode = $"MELROLIA_SANAD_{moduleCode}_{yymm}";
        // The flag makes the finally block release the lock only if GET_LOCK actually granted it.
        var offsetLockAcquired = false;
        // Milliseconds times 100 plus a two-digit value from 10 to 98. For example, 1,000 ms with
        // 42 gives 100,042.
        var referenceNo = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 100L + Random.Shared.Next(10, 99);
        var amount = RoundToMoney(request.Amount);
        var notes = (request.Notes ?? "").Trim();
        var party = (request.PartyName ?? "").Trim();
        // With notes "N" and party "P" this gives "N - P". With empty notes it gives "P", and with
        // no party it gives just the notes.
        var usedNotes = !string.IsNullOrWhiteSpace(party)
            ? (string.IsNullOrWhiteSpace(notes) ? party : notes + " - " + party)
            : notes;
        string voucherCode;
        int vouchId;
        try
        {
            // GET_LOCK waits up to 15 seconds and returns 1 only on success. A timeout (0) or
            // NULL, converted to 0, throws.
            await using (var lockCommand = new MySqlCommand("SELECT GET_LOCK(@lk, 15)", connection, transaction))
            {
                lockCommand.Parameters.AddWithValue("@lk", journalTypeCode);
                var lockResult = await lockCommand.ExecuteScalarAsync(ct);
                if (Convert.ToInt32(lockResult ?? 0) != 1)
                {
                    throw new InvalidOperationException("تعذر حجز قفل ترقيم السند، حاول مجدداً بعد لحظة.");
                }
                offsetLockAcquired = true;
            }

            var nextOffset = 1;
            // If the pattern is "CP-NNNN-" (8 characters), @len is 9, so SUBSTRING reads the
            // digits after the prefix. If the highest existing code is "CP-NNNN-0007", this query
            // yields 8.
            await using (var nextCommand = new MySqlCommand("""
                SELECT COALESCE(MAX(CAST(SUBSTRING(ShCode, @len) AS UNSIGNED)), 0) + 1
                FROM sanad_h
                WHERE ShType = @vtype AND ShCode LIKE @pat
                FOR UPDATE
                """, connection, transaction))
            {
                nextCommand.Parameters.AddWithValue("@len", codePattern.Length + 1);
                nextCommand.Parameters.AddWithValue("@vtype", request.VoucherType);
                nextCommand.Parameters.AddWithValue("@pat", codePattern + "%");
                var scalar = await nextCommand.ExecuteScalarAsync(ct);
                nextOffset = Convert.ToInt32(scalar ?? 1);
            }

            // D4 pads the number to four digits, as in 0008. Numbers above 9999 simply print
            // longer.
            voucherCode = $"{codePattern}{nextOffset:D4}";

            // The probe checks ShCode across all voucher types, unlike the MAX query, and moves to
            // the next number until it finds a free code, for at most 200 tries.
            for (var attempt = 0; attempt < 200; attempt++)
            {
                await using var existsCommand = new MySqlCommand(
                    "SELECT COUNT(*) FROM sanad_h WHERE ShCode = @c",
                    connection,
                    transaction);
                existsCommand.Parameters.AddWithValue("@c", voucherCode);
                if (Convert.ToInt64(await existsCommand.ExecuteScalarAsync(ct) ?? 0L) == 0L)
                {
                    break;
                }

                nextOffset++;
                voucherCode = $"{codePattern}{nextOffset:D4}";
            }

            // The header stores the base currency as both document and base currency at rate 1.
            // LAST_INSERT_ID in the same batch returns the new ShID.
            await using (var insertCommand = new MySqlCommand("""
                INSERT INTO sanad_h
                (ShRef, ShCode, ShDate, ShType, ShCashBoxID, ShNotes, ShNoPaper,
                 FiscalYearID, UserID, CenterID, CurrencyID, BaseCurrencyID, CurrencyRate, RateDate, RateType, RateSource, EntrySource, SyncGuid)
                VALUES
                (@ref, @code, @dt, @type, @cbId, @notes, @paper,
                 @fy, @uid, @centerId, @curr, @curr, 1, @dt, 'Document', 'BASE', @esrc, @guid);
                SELECT LAST_INSERT_ID();
                """, connection, transaction))
            {
                insertCommand.Parameters.AddWithValue("@ref", referenceNo);
                insertCommand.Parameters.AddWithValue("@code", voucherCode);
                insertCommand.Parameters.AddWithValue("@dt", voucherDate);
                insertCommand.Parameters.AddWithValue("@type", request.VoucherType);
                insertCommand.Parameters.AddWithValue("@cbId", effectiveCashBoxId);
                insertCommand.Parameters.AddWithValue("@notes",
                    string.IsNullOrWhiteSpace(usedNotes) ? (object)DBNull.Value : usedNotes);
                // When no paper number is given, the voucher code is stored in its place. The
                // journal posting below does the same.
                insertCommand.Parameters.AddWithValue("@paper",
                    string.IsNullOrWhiteSpace(request.PaperNo) ? voucherCode : request.PaperNo.Trim());
                insertCommand.Parameters.AddWithValue("@fy", fiscal.FiscalYearId);
                insertCommand.Parameters.AddWithValue("@uid", user.Id);
                insertCommand.Parameters.AddWithValue("@centerId", effectiveCostCenterId);
                insertCommand.Parameters.AddWithValue("@curr", fiscal.BaseCurrencyId);
                insertCommand.Parameters.AddWithValue("@esrc", entrySource);
                insertCommand.Parameters.AddWithValue("@guid", syncGuid);
                var vouchResult = await insertCommand.ExecuteScalarAsync(ct);
                vouchId = Convert.ToInt32(vouchResult);
            }
        }
        finally
        {
            // The release uses CancellationToken.None so a cancelled request still frees the lock.
            // Its errors are swallowed so they cannot replace an exception from the try block.
            if (offsetLockAcquired)
            {
                try
                {
                    await using var releaseCommand = new MySqlCommand("SELECT RELEASE_LOCK(@lk)", connection, transaction);
                    releaseCommand.Parameters.AddWithValue("@lk", journalTypeCode);
                    await releaseCommand.ExecuteScalarAsync(CancellationToken.None);
                }
                catch
                {
                }
            }
        }

        // Records the caller's device on the new header row, inside the same transaction.
        await StampMobileSourceStationAsync(
            connection,
            transaction,
            "sanad_h",
            "ShID",
            vouchId,
            user.DeviceId,
            ct);

        // The single detail line holds the counter account. The amount fills the document, foreign
        // and base columns alike because the rate is 1.
        await using (var lineCommand = new MySqlCommand("""
            INSERT INTO sanad_b
            (ShID, SbAmount, SbAmountFC, SbAmountBC, CurrencyID, BaseCurrencyID, ExchangeRate, SbAccID, SbNotes, CenterID)
            VALUES
            (@shId, @amt, @amt, @amt, @curr, @curr, 1, @accId, @notes, @centerId)
            """, connection, transaction))
        {
            lineCommand.Parameters.AddWithValue("@shId", vouchId);
            lineCommand.Parameters.AddWithValue("@amt", amount);
            lineCommand.Parameters.AddWithValue("@curr", fiscal.BaseCurrencyId);
            lineCommand.Parameters.AddWithValue("@accId", request.AccountId);
            lineCommand.Parameters.AddWithValue("@notes",
                string.IsNullOrWhiteSpace(usedNotes) ? (object)DBNull.Value : usedNotes);
            lineCommand.Parameters.AddWithValue("@centerId", effectiveCostCenterId);
            await lineCommand.ExecuteNonQueryAsync(ct);
        }

        var voucherTypeLabel = ResolveVoucherTypeLabel(request.VoucherType, entrySource);
        var narration = string.IsNullOrWhiteSpace(usedNotes)
            ? voucherTypeLabel + " [" + voucherCode + "]"
            : $"{voucherTypeLabel} [{voucherCode}] - {usedNotes}";

        // Both branches produce one debit and one credit of the same amount, so the entry always
        // balances. For a receipt of 150, the cash box is debited 150 and the counter account
        // credited 150. A payment reverses the two sides.
        var lines = new List<(int AccountId, decimal Debit, decimal Credit, string? Narration)>();
        if (request.VoucherType == 2)
        {
            // سند قبض (إيراد): من حـ/ الصندوق إلى حـ/ الإيرادات
            lines.Add((effectiveCashBoxId, amount, 0m, narration));
            lines.Add((request.AccountId, 0m, amount, narration));
        }
        else
        {
            // سند دفع (مصروف): من حـ/ المصروف إلى حـ/ الصندوق
            lines.Add((request.AccountId, amount, 0m, narration));
            lines.Add((effectiveCashBoxId, 0m, amount, narration));
        }

        // The journal reuses referenceNo as its header reference and points back to the voucher
        // through the "Sanad" source type and vouchId.
        await PostJournalEntryAsync(
            c: connection,
            tx: transaction,
            regHeadType: request.VoucherType == 2 ? 2 : 1,
            prefix: moduleCode,
            entryDate: voucherDate,
            fiscalYearId: fiscal.FiscalYearId,
            baseCurrencyId: fiscal.BaseCurrencyId,
            userId: user.Id,
            sourceDocType: "Sanad",
            sourceDocId: vouchId,
            noPaper: string.IsNullOrWhiteSpace(request.PaperNo) ? voucherCode : request.PaperNo.Trim(),
            headerNotes: narration,
            lines: lines,
            ct: ct,
            explicitRegHeadRef: referenceNo,
            costCenterId: effectiveCostCenterId);

        // Nothing written so far is visible until this commit. An exception before it leaves no
        // header, line or journal saved.
        await transaction.CommitAsync(ct);

        // Logging runs after the commit. The amount is printed with at most three decimals, so
        // 12.5 prints as "12.5".
        await LogSystemRecordAsync(
            user.Id,
            "حفظ " + ResolveVoucherTypeLabel(request.VoucherType, entrySource) + " [" + voucherCode + "]",
            "تم حفظ وترحيل " + ResolveVoucherTypeLabel(request.VoucherType, entrySource) + " (" + voucherCode + ") بمبلغ (" + amount.ToString("0.###") + ") عبر تطبيق الموبايل.",
            "MOBILE_VOUCHER_POST",
            "sanad_h",
            vouchId.ToString(CultureInfo.InvariantCulture),
            "Info",
            user.DeviceName,
            null,
            ct);

        // The saved voucher is reloaded through GetVoucherDetailAsync to build the returned
        // detail.
        return (await GetVoucherDetailAsync(vouchId, ct))!;
    }
}
