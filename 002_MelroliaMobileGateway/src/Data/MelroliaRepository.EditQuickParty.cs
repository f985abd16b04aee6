/*
 * Edits a customer or supplier account and supplies lookup data for the quick item screen, both
 * against MySQL. The update runs in one transaction. It locks the account row, rejects main and
 * system accounts, and checks that no other account has the same name or phone. It then writes the
 * new fields and replaces the account's opening-balance journal entry, which it finds by a marker
 * holding the account id in the entry's header notes. Only after commit does it write an audit
 * record and re-read the account for the response.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// تحديث حساب زبون/مورد مع الاحتفاظ بنفس AccountCode.
    /// يُعاد ترحيل الرصيد الافتتاحي: يُحذف قيده السابق ويُنشأ قيد جديد عند وجود مبلغ.
    /// </summary>
    public async Task<QuickPartyAccountDto?> UpdateQuickPartyAccountAsync(
        SessionUser user, int accountId, SaveQuickPartyAccountRequest request, CancellationToken ct)
    {
        // The permission check runs before any connection is opened, so an unauthorized caller
        // never touches the database.
        if (!(await GetEffectivePermissionsAsync(user, ct)).CanManageParties)
            throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل حسابات الزبائن والموردين.");

        var cleanName = (request.AccountName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(cleanName)) throw new InvalidOperationException("يرجى إدخال اسم الحساب.");

        var cleanPhone = string.IsNullOrWhiteSpace(request.Phone) ? null : request.Phone.Trim();
        var cleanAddress = string.IsNullOrWhiteSpace(request.Address) ? null : request.Address.Trim();
        // A negative credit limit is stored as zero.
        var limit = Math.Max(0, request.CreditLimit);

        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);

        // جلب الحساب مع قفل السجل (AccountCode ثابت، والتأكد من أنه ليس رئيسياً/نظامياً)
        string existingCode;
        bool isMain, isSystem;
        // FOR UPDATE holds a lock on this row until commit or rollback, so a concurrent edit of
        // the same account waits. The IFNULL defaults make missing flags read as false and a
        // missing code read as empty.
        await using (var chkCmd = new MySqlCommand(@"
SELECT IFNULL(AccountCode, ''), IFNULL(IsMainAccount, b'0'), IFNULL(IsSystem, 0)
FROM accounts
WHERE AccountID = @id
LIMIT 1
FOR UPDATE", c, tx))
        {
            chkCmd.Parameters.AddWithValue("@id", accountId);
            await using var r = await chkCmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException("الحساب المطلوب غير موجود.");
            existingCode = r.GetString(0);
            isMain = ToBool(r.GetValue(1));
            isSystem = ToBool(r.GetValue(2));
        }

        if (isMain) throw new InvalidOperationException("لا يمكن تعديل حساب رئيسي حفاظاً على هيكل الدليل المحاسبي.");
        if (isSystem) throw new InvalidOperationException("لا يمكن تعديل أو حذف الحسابات النظامية حفاظاً على هيكل الدليل المحاسبي.");

        // Passing accountId excludes the account itself, so saving an unchanged name or phone does
        // not count as a duplicate.
        await EnsurePartyNoDuplicateAsync(c, tx, cleanName, cleanPhone, accountId, ct);

        await using (var upd = new MySqlCommand(@"
UPDATE accounts
SET AccountName = @name,
    Phone = @phone,
    Address = @addr,
    CreditLimit = @limit
WHERE AccountID = @id", c, tx))
        {
            upd.Parameters.AddWithValue("@name", cleanName);
            upd.Parameters.AddWithValue("@phone", cleanPhone ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@addr", cleanAddress ?? (object)DBNull.Value);
            upd.Parameters.AddWithValue("@limit", limit);
            upd.Parameters.AddWithValue("@id", accountId);
            await upd.ExecuteNonQueryAsync(ct);
        }

        // A negative amount becomes zero. A zero amount removes the existing opening entry and
        // does not post a new one.
        var openingAmount = RoundToMoney(Math.Max(0m, request.OpeningAmount));
        await UpsertQuickOpeningBalanceInTransactionAsync(c, tx, accountId, cleanName, openingAmount, request.OpeningIsDebit, user.Id, ct);

        // The audit log is written after commit, so if logging throws, the account changes are
        // already saved.
        await tx.CommitAsync(ct);

        await LogSystemRecordAsync(user.Id, "تعديل حساب [" + cleanName + "]",
            $"تم تعديل بيانات الحساب ({existingCode} - {cleanName}) عبر تطبيق الموبايل.",
            "MOBILE_PARTY_UPDATE", "accounts", accountId.ToString(CultureInfo.InvariantCulture), "Info",
            user.DeviceName, null, ct);

        // Reloads by the unchanged code and picks the row with this id. Returns null if it is not
        // among the first 10 results.
        var latest = await GetQuickPartyAccountsAsync(null, existingCode, 10, ct);
        return latest.FirstOrDefault(x => x.AccountId == accountId);
    }

    /// <summary>
    /// Both checks compare against trimmed stored values and throw on the first match, naming the
    /// conflicting account. The phone check is skipped when no phone was given.
    /// </summary>
    private static async Task EnsurePartyNoDuplicateAsync(
        MySqlConnection c, MySqlTransaction tx, string cleanName, string? cleanPhone, int excludeAccountId, CancellationToken ct)
    {
        // 1) name duplicate
        await using (var nameCmd = new MySqlCommand(@"
SELECT AccountCode, AccountName
FROM accounts
WHERE TRIM(AccountName) = @name AND AccountID <> @exId
LIMIT 1", c, tx))
        {
            nameCmd.Parameters.AddWithValue("@name", cleanName);
            nameCmd.Parameters.AddWithValue("@exId", excludeAccountId);
            await using var r = await nameCmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                var dupCode = r.GetString(0);
                var dupName = r.GetString(1);
                throw new InvalidOperationException(
                    $"يوجد حساب مسجّل بنفس الاسم بالفعل: ({dupCode} - {dupName}).");
            }
        }

        // 2) phone duplicate
        if (!string.IsNullOrWhiteSpace(cleanPhone))
        {
            await using var nameCmd = new MySqlCommand(@"
SELECT AccountCode, AccountName
FROM accounts
WHERE TRIM(IFNULL(Phone, '')) = @phone AND AccountID <> @exId
LIMIT 1", c, tx);
            nameCmd.Parameters.AddWithValue("@phone", cleanPhone);
            nameCmd.Parameters.AddWithValue("@exId", excludeAccountId);
            await using var r = await nameCmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                var dupCode = r.GetString(0);
                var dupName = r.GetString(1);
                throw new InvalidOperationException(
                    $"رقم الهاتف ({cleanPhone}) مسجّل لحساب آخر: ({dupCode} - {dupName}).");
            }
        }
    }

    /// <summary>
    /// Must run inside the caller's transaction, so deleting the old entry and posting the new one
    /// commit or roll back together.
    /// </summary>
    private static async Task UpsertQuickOpeningBalanceInTransactionAsync(
        MySqlConnection c,
        MySqlTransaction tx,
        int accountId,
        string cleanName,
        decimal openingAmount,
        bool isDebit,
        int userId,
        CancellationToken ct)
    {
        // افتتاحي يُنشأ/يُستبدل من الموبايل: نمسح قيده السابق بالماركر
        // ثم ننشئ قيداً جديداً عند وجود مبلغ.
        var marker = $"[QUICK_OPENING:{accountId}]";
        // Body rows are deleted first because the join needs the header rows to still exist. For
        // account 12 the pattern is "[QUICK_OPENING:12]%". The closing bracket keeps it from
        // matching the marker of account 123.
        await using (var delB = new MySqlCommand(@"
DELETE rb FROM regs_b rb
INNER JOIN regs_h rh ON rh.RegHeadID = rb.RegHeadID
WHERE rh.RegHeadNotes LIKE @pat", c, tx))
        {
            delB.Parameters.AddWithValue("@pat", marker + "%");
            await delB.ExecuteNonQueryAsync(ct);
        }

        await using (var delB = new MySqlCommand(@"
DELETE FROM regs_h
WHERE RegHeadNotes LIKE @pat", c, tx))
        {
            delB.Parameters.AddWithValue("@pat", marker + "%");
            await delB.ExecuteNonQueryAsync(ct);
        }

        // Returning here after the deletes turns an edit to zero into removing the opening
        // balance.
        if (openingAmount <= 0m)
        {
            // إلغاء الافتتاحية
            return;
        }

        // The entry is dated today, so an open fiscal year must exist for today's date.
        var fy = await EnsureOpenFiscalYearForDateAsync(c, tx, DateTime.Today, ct);

        var offsetAccountId = 0;
        try
        {
            // Any exception from resolving the posting rule falls through to the query below. That
            // query takes the first non-main account among three fixed codes, in the listed order.
            // If no such account exists, offsetAccountId stays 0.
            offsetAccountId = await ResolvePostingRuleAccountAsync(
                c, tx, "OPENING_BALANCE_OFFSET", "INV_OPENING_EQUITY", ct);
        }
        catch
        {
            await using var delB = new MySqlCommand(@"
SELECT AccountID FROM accounts
WHERE IFNULL(IsMainAccount, b'0') = b'0' AND AccountCode IN ('2651', '359', '2329')
ORDER BY FIELD(AccountCode, '2651', '359', '2329')
LIMIT 1", c, tx);
            var ms = await delB.ExecuteScalarAsync(ct);
            if (ms is not null && ms != DBNull.Value)
            {
                offsetAccountId = Convert.ToInt32(ms);
            }
        }

        // The offset must differ from the party account. Otherwise both lines of the entry would
        // hit the same account.
        if (offsetAccountId <= 0 || offsetAccountId == accountId)
            throw new InvalidOperationException("تعذر تحديد حساب مقابل الأرصدة الافتتاحية في النظام.");

        var narration = marker + " رصيد سابق للحساب - " + cleanName;
        // The lines always balance. With 500 and isDebit true, the party is debited 500 and the
        // offset account credited 500. With isDebit false, the sides swap.
        var lines = new List<(int AccountId, decimal Debit, decimal Credit, string Note)>
        {
            (accountId, isDebit ? openingAmount : 0m, isDebit ? 0m : openingAmount, "رصيد سابق - " + cleanName),
            (offsetAccountId, isDebit ? 0m : openingAmount, isDebit ? openingAmount : 0m, "مقابل رصيد سابق - " + cleanName)
        };

        // The marker leads the header notes, so the LIKE pattern in the next call finds this entry
        // and replaces it.
        await PostJournalEntryAsync(
            c: c, tx: tx, regHeadType: 20, prefix: "OP", entryDate: DateTime.Today, fiscalYearId: fy.FiscalYearId, baseCurrencyId: fy.BaseCurrencyId, userId: userId,
            sourceDocType: "QuickOpeningBalance", sourceDocId: accountId, noPaper: accountId.ToString(CultureInfo.InvariantCulture),
            headerNotes: narration, lines: lines, ct: ct, costCenterId: 0);
    }

    /// <summary>
    /// يجلب البيانات المرجعية لشاشة الإضافة السريعة للأصناف (قائمة المجموعات + قائمة الوحدات + قائمة المخازن + كود الصنف المقترح).
    /// </summary>
    public async Task<QuickItemLookupsDto> GetQuickItemLookupsAsync(CancellationToken ct)
    {
        // No transaction is used, so these reads may reflect different moments if data changes
        // between queries.
        await using var c = Connection();
        await c.OpenAsync(ct);

        var categories = new List<ItemCategoryLookupDto>();
        await using (var catCmd = new MySqlCommand("SELECT CategoryID, CategoryName FROM itemcategories ORDER BY CategoryID", c))
        {
            await using var r = await catCmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                categories.Add(new ItemCategoryLookupDto(r.GetInt32(0), r.GetString(1)));
            }
        }

        var units = new List<UnitLookupDto>();
        await using (var catCmd = new MySqlCommand("SELECT UnitID, UnitName FROM units ORDER BY UnitID", c))
        {
            await using var r = await catCmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                units.Add(new UnitLookupDto(r.GetInt32(0), r.GetString(1)));
            }
        }

        // Reuses the shared store lookup, which does not go through this connection.
        var stores = await StoresAsync(ct);

        // توليد كود الصنف المقترح من 12 رقماً.
        var maxItemId = 0;
        await using (var catCmd = new MySqlCommand("SELECT COALESCE(MAX(ItemID), 0) FROM items", c))
        {
            var scalar = await catCmd.ExecuteScalarAsync(ct);
            maxItemId = Convert.ToInt32(scalar ?? 0);
        }
        // With a current maximum ItemID of 41 this yields "200000000042". IDs above nine digits
        // make the code longer than 12 digits, since D9 only sets a minimum width.
        var suggestedItemCode = "200" + (maxItemId + 1).ToString("D9", CultureInfo.InvariantCulture);

        return new QuickItemLookupsDto(categories, units, stores, suggestedItemCode);
    }
}
