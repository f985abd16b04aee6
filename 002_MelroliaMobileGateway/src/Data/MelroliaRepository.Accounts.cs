/*
 * Lists and edits chart-of-accounts rows in MySQL and builds a cash-box statement on top of the
 * listing. AccountsAsync turns a category keyword, a search text and paging into one SQL query,
 * and attaches each account's balance from a grouped sum over journal lines. UpdateAccountAsync
 * checks permission and input, then locks, edits and re-reads one account in a single transaction,
 * and logs the change after commit. CashBoxStatementAsync reuses AccountsAsync with the
 * "cashboxes" category to pick a cash box, then asks StatementAsync for its statement.
 */
using System.Globalization;
using Melrolia.MobileGateway.Models;
using MySqlConnector;
namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Returns one page plus a HasMore flag. It reads pageSize + 1 rows and drops the extra one, so
    /// it needs no COUNT query.
    /// </summary>
    public async Task<PagedResponse<AccountSummary>> AccountsAsync(string? search, int page, int pageSize, bool onlyCustomers = false, CancellationToken ct = default, string? category = null, bool includeMain = false)
    {
        // Page values below 1 become page 1, and pageSize is held to 1..5000, so OFFSET is never
        // negative.
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 1, 5000);
        await using var c = Connection();
        await c.OpenAsync(ct);

        // category: null / "all" | "main" | "sub" | "customers" | "suppliers" | "employees" | "cashboxes" | "expenses" | "revenues"
        var catNorm = (category ?? "").Trim().ToLowerInvariant();
        // onlyCustomers only takes effect when no category was passed. An explicit category wins
        // over it.
        if (onlyCustomers && string.IsNullOrWhiteSpace(catNorm)) catNorm = "customers";

        // "chart", "tree" and "main" also turn on main accounts. For "main", the filter switch
        // below then keeps only main accounts.
        var effectiveIncludeMain = includeMain || catNorm is "chart" or "tree" or "main";
        // Only the "cashboxes" category loads cash prefixes from the database. Every other
        // category uses the default roots, which the grouped ORDER BY still needs.
        var cashRoots = catNorm == "cashboxes"
            ? await GetCashAccountPrefixesAsync(c, null, ct)
            : DefaultUasCashAccountRoots;
        var cashCond = BuildCashAccountsSqlCondition(cashRoots, "a");
        // Unless main accounts are asked for, only sub accounts (IsMainAccount 0 or NULL) are
        // listed.
        var filter = catNorm switch
        {
            "main" => "IFNULL(a.IsMainAccount, b'0') = b'1'",
            "sub" => "IFNULL(a.IsMainAccount, b'0') = b'0'",
            _ => effectiveIncludeMain ? "1 = 1" : "IFNULL(a.IsMainAccount, b'0') = b'0'"
        };
        // An unknown or empty category adds no code condition, so "all", "chart" and "tree" narrow
        // only by the main/sub filter. Most branches test both code prefixes and other columns, so
        // an account can match without the prefix.
        var sqlCategory = catNorm switch
        {
            "customers" => "AND CAST(a.AccountCode AS CHAR) LIKE '1321%'",
            "suppliers" => "AND CAST(a.AccountCode AS CHAR) LIKE '2321%'",
            "employees" => "AND (a.AccountCode LIKE '1327%' OR a.AccountCode LIKE '2322%' OR a.AccountCode LIKE '31%' OR a.AccountCatID IN (19, 161) OR a.ParentAccountID IN (347, 676))",
            "cashboxes" => $"AND ({cashCond} OR a.ParentAccountID IN (937, 681))",
            "expenses" => "AND (a.AccountCode LIKE '3%' OR a.AccountType = 'Expense')",
            "revenues" => "AND (a.AccountCode LIKE '4%' OR a.AccountType = 'Revenue')",
            _ => ""
        };

        // Chart-style views sort strictly by code. The default view groups rows: customers first,
        // then suppliers, cash, codes starting 3, codes starting 4, and the rest; each group is
        // sorted by code and name. A code "1321005" ranks 1 and a code "5100" ranks 6.
        var orderClause = effectiveIncludeMain || catNorm is "all" or "chart" or "tree" or "main" or "sub"
            ? """
ORDER BY a.AccountCode, a.AccountID
"""
            : $"""
ORDER BY
  CASE
    WHEN CAST(a.AccountCode AS CHAR) LIKE '1321%' THEN 1
    WHEN CAST(a.AccountCode AS CHAR) LIKE '2321%' THEN 2
    WHEN {cashCond} OR a.ParentAccountID IN (937, 681) THEN 3
    WHEN a.AccountCode LIKE '3%' THEN 4
    WHEN a.AccountCode LIKE '4%' THEN 5
    ELSE 6
  END,
  a.AccountCode, a.AccountName
""";

        await using var cmd = c.CreateCommand();
        // The LEFT JOIN gives accounts with no posted lines a balance of 0. The balance is the sum
        // of RegM minus RegD over lines whose header passes PostedEntriesAliasHClause.
        cmd.CommandText = $"""
SELECT a.AccountID,
       IFNULL(a.AccountCode, ''),
       IFNULL(a.AccountName, ''),
       a.Phone,
       IFNULL(a.AccountType, ''),
       IFNULL(bal.MoveSum, 0) AS Balance,
       a.Address,
       IFNULL(a.CreditLimit, 0) AS CreditLimit,
       a.AccountCatID,
       a.ParentAccountID,
       IFNULL(a.IsMainAccount, b'0') AS IsMainAccount,
       IFNULL(a.AccLevel, 1) AS AccLevel,
       a.Notes,
       IFNULL(a.IsSystem, 0) AS IsSystem
FROM accounts a
LEFT JOIN (
    SELECT rb.RegAccID, IFNULL(SUM(IFNULL(rb.RegM, 0) - IFNULL(rb.RegD, 0)), 0) AS MoveSum
    FROM regs_b rb
    INNER JOIN regs_h h ON h.RegHeadID = rb.RegHeadID
    WHERE {PostedEntriesAliasHClause}
    GROUP BY rb.RegAccID
) bal ON bal.RegAccID = a.AccountID
WHERE {filter}
  {sqlCategory}
  AND (@q = '' OR a.AccountName LIKE @like OR a.AccountCode LIKE @like OR IFNULL(a.Phone, '') LIKE @like)
{orderClause}
LIMIT @take OFFSET @skip
""";
        // An empty or null search sets @q to '', which turns the whole search condition off.
        // Otherwise the text is matched as a substring of name, code or phone.
        var q = search?.Trim() ?? "";
        cmd.Parameters.AddWithValue("@q", q);
        cmd.Parameters.AddWithValue("@like", $"%{q}%");
        // With page 3 and pageSize 50, OFFSET is 100 and LIMIT is 51.
        cmd.Parameters.AddWithValue("@take", pageSize + 1);
        cmd.Parameters.AddWithValue("@skip", (page - 1) * pageSize);

        var rows = new List<AccountSummary>();

        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var accountCode = r.GetString(1);
            var accountType = r.GetString(4);
            var catId = r.IsDBNull(8) ? (int?)null : r.GetInt32(8);
            var parentId = r.IsDBNull(9) ? (int?)null : r.GetInt32(9);
            // The bit column comes back as a non-boolean value, so ToBool normalizes it.
            var isMain = ToBool(r.GetValue(10));
            var accLevel = r.IsDBNull(11) ? Math.Max(1, accountCode.Length) : Math.Max(1, Convert.ToInt32(r.GetValue(11)));
            var notes = r.IsDBNull(12) ? null : r.GetString(12);
            var isSystem = ToBool(r.GetValue(13));
            rows.Add(new AccountSummary(
                r.GetInt32(0),
                accountCode,
                r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3),
                accountType,
                r.GetDecimal(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.GetDecimal(7),
                ClassifyAccountCategoryLabel(accountCode, catId, parentId, accountType, isMain),
                isMain,
                parentId,
                accLevel,
                notes,
                isSystem
            ));
        }

        // If the extra row arrived, a next page exists and the extra row is removed before
        // returning.
        var hasMore = rows.Count > pageSize;
        if (hasMore) rows.RemoveAt(rows.Count - 1);
        return new PagedResponse<AccountSummary>(rows, page, pageSize, hasMore);
    }

    /// <summary>
    /// Rejects main and system accounts. Only name, phone, address, notes and credit limit can
    /// change; code, type and hierarchy are kept as read.
    /// </summary>
    public async Task<AccountSummary> UpdateAccountAsync(
        SessionUser user,
        int accountId,
        UpdateAccountRequest request,
        CancellationToken ct)
    {
        var perms = await GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanManageParties)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل الحسابات في دليل الحسابات.");
        }

        var cleanName = (request.AccountName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(cleanName))
        {
            throw new InvalidOperationException("يرجى إدخال اسم الحساب.");
        }

        // Blank phone, address or notes are stored as NULL, not as empty strings.
        var cleanPhone = string.IsNullOrWhiteSpace(request.Phone) ? null : request.Phone.Trim();
        var cleanAddress = string.IsNullOrWhiteSpace(request.Address) ? null : request.Address.Trim();
        var cleanNotes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();

        await using var c = Connection();
        await c.OpenAsync(ct);
        // If any check below throws, the transaction is disposed without a commit, so no update is
        // kept.
        await using var tx = await c.BeginTransactionAsync(ct);

        string existingCode;
        string existingType;
        int? catId;
        int? parentId;
        bool isMain;
        int accLevel;
        bool isSystem;

        // 1. Verify existing account and check protection flags (IsMainAccount and IsSystem)
        await using (var chkCmd = new MySqlCommand(
                   """
SELECT IFNULL(AccountCode, ''),
       IFNULL(AccountType, 'Asset'),
       AccountCatID,
       ParentAccountID,
       IFNULL(IsMainAccount, b'0'),
       IFNULL(AccLevel, 1),
       IFNULL(IsSystem, 0)
FROM accounts
WHERE AccountID = @id
LIMIT 1
FOR UPDATE
""",
                   c,
                   tx))
        {
            chkCmd.Parameters.AddWithValue("@id", accountId);
            await using var r = await chkCmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("الحساب المطلوب تعديله غير موجود في الدليل المحاسبي.");
            }

            existingCode = r.GetString(0);
            existingType = r.GetString(1);
            catId = r.IsDBNull(2) ? (int?)null : r.GetInt32(2);
            parentId = r.IsDBNull(3) ? (int?)null : r.GetInt32(3);
            isMain = ToBool(r.GetValue(4));
            accLevel = r.IsDBNull(5) ? Math.Max(1, existingCode.Length) : Math.Max(1, Convert.ToInt32(r.GetValue(5)));
            isSystem = ToBool(r.GetValue(6));
        }

        if (isMain)
        {
            throw new InvalidOperationException("لا يمكن تعديل أو حذف الحسابات الرئيسية حفاظاً على هيكل الدليل المحاسبي.");
        }

        if (isSystem)
        {
            throw new InvalidOperationException("لا يمكن تعديل أو حذف الحسابات النظامية حفاظاً على هيكل الدليل المحاسبي.");
        }

        // 2. Check for duplicate name/phone
        await EnsurePartyNoDuplicateAsync(c, tx, cleanName, cleanPhone, accountId, ct);

        // 3. Update allowed fields only
        await using (var updCmd = new MySqlCommand(
                   """
UPDATE accounts
SET AccountName = @name,
    Phone = @phone,
    Address = @addr,
    Notes = @notes,
    CreditLimit = @limit
WHERE AccountID = @id
""",
                   c,
                   tx))
        {
            updCmd.Parameters.AddWithValue("@name", cleanName);
            updCmd.Parameters.AddWithValue("@phone", (object?)cleanPhone ?? DBNull.Value);
            updCmd.Parameters.AddWithValue("@addr", (object?)cleanAddress ?? DBNull.Value);
            updCmd.Parameters.AddWithValue("@notes", (object?)cleanNotes ?? DBNull.Value);
            // A negative credit limit is stored as 0. For example, -500 becomes 0.
            updCmd.Parameters.AddWithValue("@limit", Math.Max(0m, request.CreditLimit));
            updCmd.Parameters.AddWithValue("@id", accountId);
            await updCmd.ExecuteNonQueryAsync(ct);
        }

        // 4. Calculate current balance for response
        decimal balance = 0m;
        // This status list is written inline here. It does not use the posted-entry clause from
        // AccountsAsync, so the two balances agree only if both select the same headers.
        await using (var balCmd = new MySqlCommand(
                   """
SELECT IFNULL(SUM(IFNULL(rb.RegM, 0) - IFNULL(rb.RegD, 0)), 0)
FROM regs_b rb
INNER JOIN regs_h h ON h.RegHeadID = rb.RegHeadID
WHERE rb.RegAccID = @id AND TRIM(IFNULL(h.RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')
""",
                   c,
                   tx))
        {
            balCmd.Parameters.AddWithValue("@id", accountId);
            var s = await balCmd.ExecuteScalarAsync(ct);
            balance = Convert.ToDecimal(s ?? 0m);
        }

        // The commit releases the row lock. Any failure before this point leaves the account
        // unchanged.
        await tx.CommitAsync(ct);

        // Logging happens after the commit. A logging failure therefore throws to the caller even
        // though the edit is already saved.
        await LogSystemRecordAsync(
            user.Id,
            "تعديل حساب [" + cleanName + "]",
            $"تم تعديل بيانات الحساب ({existingCode} - {cleanName}) في دليل الحسابات عبر تطبيق الموبايل.",
            "MOBILE_ACCOUNT_UPDATE",
            "accounts",
            accountId.ToString(CultureInfo.InvariantCulture),
            "Info",
            user.DeviceName,
            null,
            ct);

        // IsSystem is returned as false because a system account would already have been rejected
        // above.
        return new AccountSummary(
            accountId,
            existingCode,
            cleanName,
            cleanPhone,
            existingType,
            balance,
            cleanAddress,
            Math.Max(0m, request.CreditLimit),
            ClassifyAccountCategoryLabel(existingCode, catId, parentId, existingType, isMain),
            isMain,
            parentId,
            accLevel,
            cleanNotes,
            false);
    }

    public async Task<CashBoxStatementResponse> CashBoxStatementAsync(int? cashBoxAccountId, DateOnly from, DateOnly to, string? search, CancellationToken ct)
    {
        // Only the first 100 cash boxes in the cash ordering can be selected. An id that is
        // missing from that page falls back to the first cash box, not to an error.
        var cashBoxPage = await AccountsAsync(null, 1, 100, false, ct, "cashboxes");
        var cashBoxes = cashBoxPage.Items;
        var selected = cashBoxAccountId is null
            ? cashBoxes.FirstOrDefault()
            : cashBoxes.FirstOrDefault(x => x.Id == cashBoxAccountId.Value) ?? cashBoxes.FirstOrDefault();
        AccountStatementResponse? statement = null;
        // With no cash boxes, the response carries an empty list, a null selection and a null
        // statement.
        if (selected is not null)
        {
            statement = await StatementAsync(selected.Id, from, to, search, ct);
        }

        return new CashBoxStatementResponse(cashBoxes, selected, statement);
    }
}
