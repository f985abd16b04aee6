/*
 * Handles three mobile operations on the accounting tables: editing a cash voucher and reposting
 * its journal entry, listing customer and supplier accounts with balances, and creating such an
 * account quickly. UpdateVoucherAsync locks the voucher header, checks permissions and the date,
 * then rewrites the header and detail, deletes the old journal rows and posts new ones, all in one
 * transaction. GetQuickPartyAccountsAsync reads matching leaf accounts and then overlays any quick
 * opening balance found for them. CreateQuickPartyAccountAsync inserts the account under a named
 * MySQL lock, commits, logs, and returns the row by calling GetQuickPartyAccountsAsync.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{

    /// <summary>
    /// Every write goes through one connection and transaction, so the header, the detail and the
    /// journal change together or not at all. The audit log and the detail read-back happen only
    /// after the commit.
    /// </summary>
    public async Task<VoucherDetailDto> UpdateVoucherAsync(SessionUser user, int voucherId, UpdateVoucherRequest request, CancellationToken ct)
    {
        // These request checks run before any connection is opened, so bad input costs no database
        // work.
        if (request.Amount <= 0)
        {
            throw new InvalidOperationException("مبلغ السند يجب أن يكون أكبر من الصفر.");
        }
        if (request.AccountId <= 0)
        {
            throw new InvalidOperationException("يرجى اختيار الحساب المقابل للسند.");
        }

        await using var connection = Connection();
        await connection.OpenAsync(ct);
        // Nothing below is saved until CommitAsync. An exception before that point leaves the
        // transaction uncommitted when it is disposed.
        await using var tx = await connection.BeginTransactionAsync(ct);

        long shRef;
        string shCode;
        int shType;
        string? existingEntrySource;
        // FOR UPDATE holds the header row for the rest of the transaction, so a concurrent edit of
        // the same voucher waits. IFNULL turns a missing ShRef into 0 and a missing ShCode into
        // ShID as text.
        await using (var lockCmd = new MySqlCommand(@"
SELECT IFNULL(ShRef, 0), IFNULL(ShCode, CAST(ShID AS CHAR)), ShType, EntrySource
FROM sanad_h
WHERE ShID = @id
LIMIT 1
FOR UPDATE", connection, tx))
        {
            lockCmd.Parameters.AddWithValue("@id", voucherId);
            await using var r = await lockCmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("السند المطلوب غير موجود.");
            }
            shRef = r.GetInt64(0);
            shCode = r.GetString(1);
            shType = r.GetInt32(2);
            existingEntrySource = r.IsDBNull(3) ? null : r.GetString(3);
        }

        // An empty stored source counts as "FrmSanadAddQuick". The request's trimmed source
        // overrides it only when it is not blank.
        string storedEntrySource = string.IsNullOrWhiteSpace(existingEntrySource) ? "FrmSanadAddQuick" : existingEntrySource!;
        string effectiveEntrySource = !string.IsNullOrWhiteSpace(request.EntrySource)
            ? request.EntrySource.Trim()
            : storedEntrySource;

        var perms = await GetEffectivePermissionsAsync(user, ct);
        // Both the stored and the requested source are checked, so a voucher cannot be moved into
        // or out of a category the user may not edit. For example, stored FrmExpenseEntry and
        // requested FrmRevenueEntry need both CanEditExpense and CanEditRevenue. Any other source
        // needs CanEditVoucher.
        foreach (string source in new[] { storedEntrySource, effectiveEntrySource })
        {
            bool isExpense = string.Equals(source, "FrmExpenseEntry", StringComparison.OrdinalIgnoreCase);
            bool isRevenue = string.Equals(source, "FrmRevenueEntry", StringComparison.OrdinalIgnoreCase);
            if (isExpense && !perms.CanEditExpense)
            {
                throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل المصروفات.");
            }
            if (isRevenue && !perms.CanEditRevenue)
            {
                throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل الإيرادات.");
            }
            if (!isExpense && !isRevenue && !perms.CanEditVoucher)
            {
                throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل سندات القبض والدفع.");
            }
        }

        // A missing date becomes now. The check compares whole days: with BackdateMaxDays 3, today
        // the 10th and a date of the 6th give 4 > 3 and are rejected. A future date gives a
        // negative difference and passes.
        DateTime vDate = request.VoucherDate ?? DateTime.Now;
        if ((DateTime.Now.Date - vDate.Date).TotalDays > perms.BackdateMaxDays)
        {
            throw new InvalidOperationException($"تاريخ السند يتجاوز الحد المسموح للرجوع بالتاريخ ({perms.BackdateMaxDays} يوم).");
        }

        // The fiscal year result provides FiscalYearId and BaseCurrencyId, which the header, the
        // detail and the journal posting all use later.
        var fy = await EnsureOpenFiscalYearForDateAsync(connection, tx, vDate, ct);
        await EnsureLeafAccountExistsAsync(connection, tx, request.AccountId, "الحساب المقابل", ct);
        // A cash box id of zero or less is passed as null, so the resolver picks the box.
        int cashBoxId = await ResolveEffectiveCashBoxAsync(connection, tx, user, perms, request.CashBoxAccountId <= 0 ? null : request.CashBoxAccountId, ct);
        int centerId = await ResolveEffectiveCostCenterIdAsync(connection, tx, user, perms, request.CostCenterId, ct);

        // This comparison uses the resolved cash box, not the requested one, because the two can
        // differ.
        if (cashBoxId == request.AccountId)
        {
            throw new InvalidOperationException("لا يمكن أن يكون حساب الصندوق هو نفسه الحساب المقابل في السند.");
        }

        decimal amt = RoundToMoney(request.Amount);
        string customerNote = (request.Notes ?? string.Empty).Trim();
        string party = (request.PartyName ?? string.Empty).Trim();
        // The party name is appended to the customer note. Note "rent" with party "X" gives "rent
        // - X"; an empty note gives just "X"; an empty party keeps the note as it is.
        string finalNotes = !string.IsNullOrWhiteSpace(party)
            ? (string.IsNullOrWhiteSpace(customerNote) ? party : $"{customerNote} - {party}")
            : customerNote;

        await using (var upd = new MySqlCommand(@"
UPDATE sanad_h
SET ShDate = @dt,
    ShCashBoxID = @cbId,
    ShNotes = @notes,
    ShNoPaper = @paper,
    FiscalYearID = @fy,
    EntrySource = @esrc,
    CenterID = @centerId
WHERE ShID = @id", connection, tx))
        {
            upd.Parameters.AddWithValue("@dt", vDate);
            upd.Parameters.AddWithValue("@cbId", cashBoxId);
            upd.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(finalNotes) ? DBNull.Value : finalNotes);
            // A blank paper number falls back to the voucher's code, the same value passed as
            // noPaper to the journal posting below.
            upd.Parameters.AddWithValue("@paper", string.IsNullOrWhiteSpace(request.PaperNo) ? shCode : request.PaperNo.Trim());
            upd.Parameters.AddWithValue("@fy", fy.FiscalYearId);
            upd.Parameters.AddWithValue("@esrc", effectiveEntrySource);
            upd.Parameters.AddWithValue("@centerId", centerId);
            upd.Parameters.AddWithValue("@id", voucherId);
            await upd.ExecuteNonQueryAsync(ct);
        }

        // The old detail rows are replaced by exactly one line. That line stores the amount in all
        // three amount columns, uses the base currency for both currency ids and an exchange rate
        // of 1.
        await using (var delDet = new MySqlCommand("DELETE FROM sanad_b WHERE ShID = @id", connection, tx))
        {
            delDet.Parameters.AddWithValue("@id", voucherId);
            await delDet.ExecuteNonQueryAsync(ct);
        }

        await using (var insDet = new MySqlCommand(@"
INSERT INTO sanad_b
(ShID, SbAmount, SbAmountFC, SbAmountBC, CurrencyID, BaseCurrencyID, ExchangeRate, SbAccID, SbNotes, CenterID)
VALUES
(@shId, @amt, @amt, @amt, @curr, @curr, 1, @accId, @notes, @centerId)", connection, tx))
        {
            insDet.Parameters.AddWithValue("@shId", voucherId);
            insDet.Parameters.AddWithValue("@amt", amt);
            insDet.Parameters.AddWithValue("@curr", fy.BaseCurrencyId);
            insDet.Parameters.AddWithValue("@accId", request.AccountId);
            insDet.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(finalNotes) ? DBNull.Value : finalNotes);
            insDet.Parameters.AddWithValue("@centerId", centerId);
            await insDet.ExecuteNonQueryAsync(ct);
        }

        // Journal body rows are deleted before their heads because they are found by joining to
        // regs_h. If the heads went first, the join would match nothing and the bodies would
        // remain. A head matches either by the voucher's reference or by its Sanad source link.
        await using (var delRegsB = new MySqlCommand(@"
DELETE rb FROM regs_b rb
INNER JOIN regs_h rh ON rh.RegHeadID = rb.RegHeadID
WHERE rh.RegHeadRef = @ref OR (rh.SourceDocType = 'Sanad' AND rh.SourceDocID = @id)", connection, tx))
        {
            delRegsB.Parameters.AddWithValue("@ref", shRef);
            delRegsB.Parameters.AddWithValue("@id", voucherId);
            await delRegsB.ExecuteNonQueryAsync(ct);
        }

        await using (var delRegsH = new MySqlCommand(@"
DELETE FROM regs_h
WHERE RegHeadRef = @ref OR (SourceDocType = 'Sanad' AND SourceDocID = @id)", connection, tx))
        {
            delRegsH.Parameters.AddWithValue("@ref", shRef);
            delRegsH.Parameters.AddWithValue("@id", voucherId);
            await delRegsH.ExecuteNonQueryAsync(ct);
        }

        string vLabel = ResolveVoucherTypeLabel(shType, effectiveEntrySource);
        // Type 2 gets prefix CP and journal head type 2. Every other type gets SP and head type 1.
        string prefix = shType == 2 ? "CP" : "SP";
        string refNo = shCode;
        string journalDescription = string.IsNullOrWhiteSpace(finalNotes)
            ? $"تعديل {vLabel} [{refNo}]"
            : $"{vLabel} [{refNo}] - {finalNotes}";

        // Type 2 debits the cash box and credits the counter account; every other type does the
        // reverse. Either way the two lines carry the same rounded amount, so the entry balances.
        var lines = new List<(int accountId, decimal debit, decimal credit, string? description)>();
        if (shType == 2)
        {
            lines.Add((cashBoxId, amt, 0m, journalDescription));
            lines.Add((request.AccountId, 0m, amt, journalDescription));
        }
        else
        {
            lines.Add((request.AccountId, amt, 0m, journalDescription));
            lines.Add((cashBoxId, 0m, amt, journalDescription));
        }

        // When the voucher has a positive ShRef, it is passed as explicitRegHeadRef so the
        // reposted entry keeps the old reference. A zero ref passes null.
        await PostJournalEntryAsync(
            c: connection,
            tx: tx,
            regHeadType: shType == 2 ? 2 : 1,
            prefix: prefix,
            entryDate: vDate,
            fiscalYearId: fy.FiscalYearId,
            baseCurrencyId: fy.BaseCurrencyId,
            userId: user.Id,
            sourceDocType: "Sanad",
            sourceDocId: voucherId,
            noPaper: string.IsNullOrWhiteSpace(request.PaperNo) ? shCode : request.PaperNo.Trim(),
            headerNotes: journalDescription,
            lines: lines,
            ct: ct,
            explicitRegHeadRef: shRef > 0 ? shRef : null,
            costCenterId: centerId);

        await tx.CommitAsync(ct);

        // The log runs after the commit, so a failure here surfaces as an exception but does not
        // undo the saved edit.
        await LogSystemRecordAsync(
            user.Id,
            $"تعديل {vLabel} [{refNo}]",
            $"تم تعديل وإعادة ترحيل {vLabel} ({refNo}) بمبلغ ({amt:0.###}) عبر تطبيق الموبايل.",
            "MOBILE_VOUCHER_EDIT",
            "sanad_h",
            voucherId.ToString(CultureInfo.InvariantCulture),
            "Info",
            user.DeviceName,
            null,
            ct);

        return await GetVoucherDetailAsync(voucherId, ct);
    }

    public async Task<IReadOnlyList<QuickPartyAccountDto>> GetQuickPartyAccountsAsync(string? kind, string? search, int limit, CancellationToken ct)
    {
        // The limit is clamped to 1–2000, so 0 becomes 1 and 5000 becomes 2000.
        limit = Math.Clamp(limit, 1, 2000);
        await using var connection = Connection();
        await connection.OpenAsync(ct);

        string normalizedKind = (kind ?? "").Trim().ToLowerInvariant();
        // The kind is matched case-insensitively after trimming. Customers are codes starting 1321
        // and suppliers codes starting 2321; any other value, including null, returns both groups.
        string partyClause = normalizedKind switch
        {
            "customer" or "customers" => "AND CAST(a.AccountCode AS CHAR) LIKE '1321%'",
            "supplier" or "suppliers" => "AND CAST(a.AccountCode AS CHAR) LIKE '2321%'",
            _ => "AND (CAST(a.AccountCode AS CHAR) LIKE '1321%' OR CAST(a.AccountCode AS CHAR) LIKE '2321%')",
        };

        string q = (search ?? "").Trim();
        var rows = new List<QuickPartyAccountDto>();
        // Balance is the sum of RegM minus RegD over entries that pass the shared posted-entries
        // condition. Only non-main accounts are returned. An empty search makes @q = '' true, so
        // the name, code and phone filters are skipped.
        await using (var cmd = new MySqlCommand($@"
SELECT a.AccountID,
       IFNULL(a.AccountCode, ''),
       IFNULL(a.AccountName, ''),
       a.Phone,
       a.Address,
       IFNULL(a.CreditLimit, 0),
       a.AccountCatID,
       a.ParentAccountID,
       IFNULL(bal.MoveSum, 0) AS Balance,
       IFNULL(a.IsSystem, 0) AS IsSystem
FROM accounts a
LEFT JOIN (
    SELECT rb.RegAccID, IFNULL(SUM(IFNULL(rb.RegM, 0) - IFNULL(rb.RegD, 0)), 0) AS MoveSum
    FROM regs_b rb
    INNER JOIN regs_h h ON h.RegHeadID = rb.RegHeadID
    WHERE {PostedEntriesAliasHClause}
    GROUP BY rb.RegAccID
) bal ON bal.RegAccID = a.AccountID
WHERE IFNULL(a.IsMainAccount, b'0') = b'0'
  {partyClause}
  AND (@q = '' OR a.AccountName LIKE @like OR a.AccountCode LIKE @like OR IFNULL(a.Phone, '') LIKE @like)
ORDER BY a.AccountCode, a.AccountID
LIMIT @lim", connection))
        {
            cmd.Parameters.AddWithValue("@q", q);
            cmd.Parameters.AddWithValue("@like", $"%{q}%");
            cmd.Parameters.AddWithValue("@lim", limit);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                int id = r.GetInt32(0);
                string code = r.GetString(1);
                string name = r.GetString(2);
                string? phone = r.IsDBNull(3) ? null : r.GetString(3);
                string? address = r.IsDBNull(4) ? null : r.GetString(4);
                decimal limitAmount = r.GetDecimal(5);
                decimal balance = r.GetDecimal(8);
                bool isSystem = ToBool(r.GetValue(9));
                // Any code starting with "2" counts as a supplier and everything else as a
                // customer. Opening values start at 0, with OpeningIsDebit set to true for
                // customers.
                bool supplier = code.StartsWith("2321", StringComparison.Ordinal) || code.StartsWith("2", StringComparison.Ordinal);
                string kindName = supplier ? "supplier" : "customer";
                string kindLabel = supplier ? "مورد" : "زبون";
                rows.Add(new QuickPartyAccountDto(id, code, name, kindName, kindLabel, phone, address, balance, 0m, !supplier, limitAmount, isSystem));
            }
        }

        // Returning early here also avoids building an empty IN () list below.
        if (rows.Count == 0) return rows;

        var ids = rows.Select(x => x.AccountId).ToList();
        var openingMap = new Dictionary<int, (decimal Amount, bool IsDebit)>();
        // The ids are integers read from the previous query, so the joined list contains only
        // digits and commas. Only journal heads whose notes start with "[QUICK_OPENING:" are read.
        await using (var opCmd = new MySqlCommand(@"
SELECT rb.RegAccID, IFNULL(rb.RegM, 0), IFNULL(rb.RegD, 0)
FROM regs_h rh
INNER JOIN regs_b rb ON rb.RegHeadID = rh.RegHeadID
WHERE rh.RegHeadNotes LIKE '[QUICK_OPENING:%'
  AND rb.RegAccID IN (" + string.Join(",", ids) + ")", connection))
        {
            await using var opReader = await opCmd.ExecuteReaderAsync(ct);
            while (await opReader.ReadAsync(ct))
            {
                int accountId = opReader.GetInt32(0);
                decimal debit = opReader.GetDecimal(1);
                decimal credit = opReader.GetDecimal(2);
                // RegM is read as the debit and RegD as the credit. RegM 0 with RegD 150 gives
                // (150, false). Lines with neither side positive are skipped, and when one account
                // has several lines, the last one read overwrites the earlier ones.
                decimal amt = debit > 0 ? debit : credit;
                if (amt <= 0) continue;
                bool isDebit = debit > 0;
                openingMap[accountId] = (amt, isDebit);
            }
        }

        if (openingMap.Count > 0)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (openingMap.TryGetValue(rows[i].AccountId, out var op))
                {
                    // Each row is replaced with a copy that carries the opening values; rows
                    // without an entry keep their zeros.
                    rows[i] = rows[i] with { OpeningAmount = op.Amount, OpeningIsDebit = op.IsDebit };
                }
            }
        }

        return rows;
    }

    public async Task<QuickPartyAccountDto> CreateQuickPartyAccountAsync(SessionUser user, SaveQuickPartyAccountRequest request, CancellationToken ct)
    {
        // Permission and name checks run before any connection is opened.
        var perms = await GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanManageParties)
            throw new UnauthorizedAccessException("ليست لديك صلاحية إضافة حسابات الزبائن والموردين.");

        string cleanName = (request.AccountName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(cleanName))
            throw new InvalidOperationException("يرجى إدخال اسم الحساب.");

        string? cleanPhone = string.IsNullOrWhiteSpace(request.Phone) ? null : request.Phone.Trim();
        string? cleanAddress = string.IsNullOrWhiteSpace(request.Address) ? null : request.Address.Trim();

        // Only "supplier", compared case-insensitively, makes a supplier. Any other kind, or none,
        // creates a customer.
        bool isSupplier = string.Equals((request.PartyKind ?? "").Trim(), "supplier", StringComparison.OrdinalIgnoreCase);

        await using var connection = Connection();
        await connection.OpenAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);

        // The duplicate check runs inside the transaction, before the parent is resolved and the
        // code is allocated.
        await EnsurePartyNoDuplicateAsync(connection, tx, cleanName, cleanPhone, 0, ct);

        var (parentId, parentCode, catId, parentLevel) = await ResolveQuickPartyParentAsync(connection, tx, isSupplier, ct);

        // GET_LOCK waits up to 10 seconds for a server-wide named lock, and any result other than
        // 1 aborts the creation. Holding the lock across code generation, insert and commit keeps
        // two concurrent creators from computing the same next sub-account code.
        const string lockName = "MELROLIA_ACCOUNTS_NATIVE_CODE_LOCK";
        bool lockTaken = false;
        int newAccountId;
        string newAccountCode;
        // A negative opening amount is clamped to 0, which means no opening balance is posted.
        decimal openingAmt = RoundToMoney(Math.Max(0, request.OpeningAmount));
        try
        {
            await using (var lockCmd = new MySqlCommand("SELECT GET_LOCK(@lk, 10)", connection, tx))
            {
                lockCmd.Parameters.AddWithValue("@lk", lockName);
                int lockRes = Convert.ToInt32(await lockCmd.ExecuteScalarAsync(ct) ?? 0);
                if (lockRes != 1)
                    throw new InvalidOperationException("النظام مشغول بإضافة حساب آخر حالياً. أعد المحاولة بعد لحظة.");
                lockTaken = true;
            }

            newAccountCode = await GetNextSubAccountCodeAsync(connection, tx, parentId, parentCode, ct);

            // The insert and SELECT LAST_INSERT_ID() run as one batch, so ExecuteScalar returns
            // the new id. The level is the parent level plus one, and a negative credit limit is
            // stored as 0.
            await using (var insCmd = new MySqlCommand(@"
INSERT INTO accounts
(AccountCode, AccLevel, AccountName, ParentAccountID, AccountType, DMType, AccountCatID, Notes,
 IsMainAccount, Phone, Address, CurrencyPolicy, IsMonetary, AllowRevaluation, CreditLimit, DefaultPriceTier, IsSystem, UasFamily)
VALUES
(@code, @lvl, @name, @pid, @type, @dm, @catId, NULL,
 b'0', @phone, @addr, 0, 1, 1, @limit, 1, 0, 'CORE');
SELECT LAST_INSERT_ID();", connection, tx))
            {
                insCmd.Parameters.AddWithValue("@code", newAccountCode);
                insCmd.Parameters.AddWithValue("@lvl", parentLevel + 1);
                insCmd.Parameters.AddWithValue("@name", cleanName);
                insCmd.Parameters.AddWithValue("@pid", parentId);
                insCmd.Parameters.AddWithValue("@type", isSupplier ? "Liability" : "Asset");
                insCmd.Parameters.AddWithValue("@dm", isSupplier ? 1 : 0);
                // The category from the parent is used when it is positive; otherwise a fixed
                // category is chosen based on the party kind.
                insCmd.Parameters.AddWithValue("@catId", catId > 0 ? catId : (isSupplier ? 172 : 156));
                insCmd.Parameters.AddWithValue("@phone", (object?)cleanPhone ?? DBNull.Value);
                insCmd.Parameters.AddWithValue("@addr", (object?)cleanAddress ?? DBNull.Value);
                insCmd.Parameters.AddWithValue("@limit", Math.Max(0, request.CreditLimit));
                var newIdObj = await insCmd.ExecuteScalarAsync(ct);
                newAccountId = Convert.ToInt32(newIdObj);
            }

            // The opening balance is posted in the same transaction, so the account and its
            // opening entry commit together.
            if (openingAmt > 0)
            {
                await UpsertQuickOpeningBalanceInTransactionAsync(
                    connection,
                    tx,
                    newAccountId,
                    cleanName,
                    openingAmt,
                    request.OpeningIsDebit,
                    user.Id,
                    ct);
            }

            // The commit happens before the lock is released in finally, so the next creator sees
            // this code when it computes its own.
            await tx.CommitAsync(ct);
        }
        finally
        {
            // The lock is released only if it was taken. The release uses the transaction only
            // while it still has a connection, and it runs with CancellationToken.None so
            // cancellation cannot skip it. Release errors are swallowed so they do not replace the
            // original exception.
            if (lockTaken)
            {
                try
                {
                    await using var unlockCmd = new MySqlCommand("SELECT RELEASE_LOCK(@lk)", connection, tx.Connection is null ? null : tx);
                    unlockCmd.Parameters.AddWithValue("@lk", lockName);
                    await unlockCmd.ExecuteScalarAsync(CancellationToken.None);
                }
                catch
                {
                }
            }
        }

        await LogSystemRecordAsync(
            user.Id,
            $"إضافة {(isSupplier ? "مورد" : "زبون")} سريع [{cleanName}]",
            $"تم إنشاء حساب {(isSupplier ? "مورد" : "زبون")} ({newAccountCode} - {cleanName}) عبر تطبيق الموبايل.",
            "MOBILE_PARTY_CREATE",
            "accounts",
            newAccountId.ToString(CultureInfo.InvariantCulture),
            "Info",
            user.DeviceName,
            null,
            ct);

        // Searching by the new code uses LIKE, so other accounts whose code contains it can also
        // match; the result is therefore filtered by id. If it is not found, a DTO is built
        // locally, with the balance equal to the opening amount, positive when it is a debit and
        // negative otherwise.
        var refreshed = await GetQuickPartyAccountsAsync(kind: null, search: newAccountCode, limit: 10, ct);
        var created = refreshed.FirstOrDefault(x => x.AccountId == newAccountId);
        return created ?? new QuickPartyAccountDto(
            newAccountId,
            newAccountCode,
            cleanName,
            isSupplier ? "supplier" : "customer",
            isSupplier ? "مورد" : "زبون",
            cleanPhone,
            cleanAddress,
            openingAmt > 0 ? (request.OpeningIsDebit ? openingAmt : -openingAmt) : 0m,
            openingAmt,
            request.OpeningIsDebit,
            Math.Max(0, request.CreditLimit),
            false);
    }

}
