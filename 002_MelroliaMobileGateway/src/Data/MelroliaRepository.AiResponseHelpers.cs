/*
 * Helpers for the repository's AI chat and permission features. A permission bit is read with the
 * user's row taking priority over the role's row. Per-user form permissions are written inside the
 * caller's transaction. Voucher sub-accounts are matched by exact code, then code prefix, then a
 * fallback prefix. Each AI reply is merged with the user's remembered account and item, and that
 * merged context is stored back into `_aiSessions`. The row builders turn stock, journal, debt,
 * item and invoice summaries into display rows carrying a status label, colour tone, target
 * section and record id.
 */
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// One payment history entry with its RegHead id and code, type, creation date, debit and
    /// credit amounts, and optional notes.
    /// </summary>
    private sealed record AiPaymentHistoryItem(
        int RegHeadId,
        string RegHeadCode,
        string RegType,
        DateTime CreatedDate,
        decimal Debit,
        decimal Credit,
        string? Notes);

    /// <summary>
    /// One invoice history entry with its amounts and a list of per-line summary strings.
    /// </summary>
    private sealed record AiInvoiceHistoryItem(
        int InvoiceId,
        string InvoiceCode,
        int InvoiceType,
        int PayType,
        DateTime InvoiceDate,
        decimal NetAmount,
        decimal PaidAmount,
        decimal RemainingAmount,
        IReadOnlyList<string> LineSummaries);

    // Reads one bit from the user's permission row, falling back to the role's row.
    private static async Task<bool> GetBitAsync(MySqlConnection c, SessionUser user, string formName, string column, CancellationToken ct)
    {
        // Any exception, for example a query error on a column name that does not exist, returns
        // false, so an unreadable permission counts as denied.
        try
        {
            await using var cmd = c.CreateCommand();
            // An identifier cannot be bound as a parameter, so the column name is spliced in with
            // backticks doubled to keep it inside the quoted identifier; ids and form name are
            // parameters.
            var safeColumn = column.Replace("`", "``");
            // A matching user row wins even when its value is 0 or NULL, because IFNULL turns NULL
            // into 0 before COALESCE sees it; the role row is used only when no user row exists,
            // and 0 is returned when neither exists.
            cmd.CommandText = $"""
SELECT COALESCE(
  (SELECT CAST(IFNULL(`{safeColumn}`, 0) AS UNSIGNED) FROM user_permissions WHERE UserID = @uid AND FormName = @form LIMIT 1),
  (SELECT CAST(IFNULL(`{safeColumn}`, 0) AS UNSIGNED) FROM role_permissions WHERE RoleID = @rid AND FormName = @form LIMIT 1),
  0)
""";
            cmd.Parameters.AddWithValue("@uid", user.Id);
            cmd.Parameters.AddWithValue("@rid", user.RoleId);
            cmd.Parameters.AddWithValue("@form", formName);
            var v = await cmd.ExecuteScalarAsync(ct);
            return ToBool(v);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Check-then-write upsert inside the caller's transaction. Only the columns named in cols are
    /// set; on insert, every other column gets its table default.
    /// </summary>
    private async Task UpsertUserFormPermissionAsync(MySqlConnection c, MySqlTransaction tx, int targetUserId, string formName, Dictionary<string, bool> cols, CancellationToken ct)
    {
        // 1) Update or Insert into user_permissions
        bool exists;
        await using (var chk = new MySqlCommand("SELECT COUNT(*) FROM user_permissions WHERE UserID = @uid AND FormName = @fn", c, tx))
        {
            chk.Parameters.AddWithValue("@uid", targetUserId);
            chk.Parameters.AddWithValue("@fn", formName);
            // A null scalar is treated as a count of 0, which leads to an insert.
            exists = Convert.ToInt32(await chk.ExecuteScalarAsync(ct) ?? 0) > 0;
        }

        if (exists)
        {
            // Placeholders @p0, @p1… follow the key order of cols, and the loop below binds values
            // by walking the same dictionary, so each index pairs with its own column.
            var setClauses = cols.Keys.Select((k, idx) => $"`{k.Replace("`", "``")}` = @p{idx}").ToList();
            await using var upd = new MySqlCommand($"UPDATE user_permissions SET {string.Join(", ", setClauses)} WHERE UserID = @uid AND FormName = @fn", c, tx);
            upd.Parameters.AddWithValue("@uid", targetUserId);
            upd.Parameters.AddWithValue("@fn", formName);
            int idx = 0;
            foreach (var kv in cols)
            {
                // Booleans are stored as 1/0.
                upd.Parameters.AddWithValue($"@p{idx++}", kv.Value ? 1 : 0);
            }
            await upd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            var columns = new List<string> { "UserID", "FormName" };
            var valuesParams = new List<string> { "@uid", "@fn" };
            int idx = 0;
            foreach (var k in cols.Keys)
            {
                columns.Add($"`{k.Replace("`", "``")}`");
                valuesParams.Add($"@p{idx++}");
            }
            await using var ins = new MySqlCommand($"INSERT INTO user_permissions ({string.Join(", ", columns)}) VALUES ({string.Join(", ", valuesParams)})", c, tx);
            ins.Parameters.AddWithValue("@uid", targetUserId);
            ins.Parameters.AddWithValue("@fn", formName);
            // The counter is reset so that bound names match the @pN placeholders built in the
            // column loop.
            idx = 0;
            foreach (var kv in cols)
            {
                ins.Parameters.AddWithValue($"@p{idx++}", kv.Value ? 1 : 0);
            }
            await ins.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Three passes: exact code lookup for every code, then a prefix match for every code, then the
    /// first account starting with prefixFallback. Because the exact pass runs over all codes
    /// first, a later exact code beats an earlier prefix hit.
    /// </summary>
    private static (int? AccountId, string? AccountCode, string? AccountName) ResolveVoucherSub(
        Dictionary<string, (int AccountId, string AccountCode, string AccountName)> subAccountsByCode,
        List<(int AccountId, string AccountCode, string AccountName, string)> subAccountsList,
        string[] codes,
        string prefixFallback)
    {
        foreach (var code in codes)
        {
            if (subAccountsByCode.TryGetValue(code.Trim(), out var sub))
            {
                return (sub.AccountId, sub.AccountCode, sub.AccountName);
            }
        }

        foreach (var code in codes)
        {
            // FirstOrDefault on a value tuple returns the default tuple with AccountId 0 when
            // nothing matches, so the `> 0` test means "found". Example: code "181" with no exact
            // key picks the first listed account starting with "181", such as "18101".
            var sub = subAccountsList.FirstOrDefault(a => a.AccountCode.StartsWith(code.Trim(), StringComparison.OrdinalIgnoreCase));
            if (sub.AccountId > 0)
            {
                return (sub.AccountId, sub.AccountCode, sub.AccountName);
            }
        }

        // prefixFallback is not trimmed, unlike the codes, and all-null is returned when even this
        // pass finds nothing.
        var fallbackSub = subAccountsList.FirstOrDefault(a => a.AccountCode.StartsWith(prefixFallback, StringComparison.OrdinalIgnoreCase));
        return fallbackSub.AccountId > 0 ? (fallbackSub.AccountId, fallbackSub.AccountCode, fallbackSub.AccountName) : (null, null, null);
    }

    private static VoucherCategoryPresetDto BuildVoucherCategoryPreset(
        Dictionary<string, (int AccountId, string AccountCode, string AccountName)> subAccountsByCode,
        List<(int AccountId, string AccountCode, string AccountName, string)> subAccountsList,
        (string Id, string Code, string Name, string DebitClass, string CreditClass, string[] SearchTexts) preset,
        string prefixFallback)
    {
        // The preset's SearchTexts serve as the candidate account codes.
        var sub = ResolveVoucherSub(subAccountsByCode, subAccountsList, preset.SearchTexts, prefixFallback);
        return new VoucherCategoryPresetDto(
            preset.Id, preset.Code, preset.Name, preset.DebitClass, preset.CreditClass,
            preset.SearchTexts, sub.AccountId, sub.AccountCode, sub.AccountName);
    }

    private static MobileAiChatResponse FinalizeAiResponse(
        SessionUser user,
        MobileAiChatResponse resp,
        int? activeAccountId,
        string? activeAccountName,
        int? activeItemUnitId,
        string? activeItemName,
        DateTimeOffset now)
    {
        // Values resolved in this reply take precedence over the remembered session values; names
        // fall back when the reply's name is null or whitespace.
        var accountId = resp.ResolvedAccountId ?? activeAccountId;
        var accountName = !string.IsNullOrWhiteSpace(resp.ResolvedAccountName) ? resp.ResolvedAccountName : activeAccountName;
        var itemUnitId = resp.ResolvedItemUnitId ?? activeItemUnitId;
        var itemName = !string.IsNullOrWhiteSpace(resp.ResolvedItemName) ? resp.ResolvedItemName : activeItemName;
        // Overwrites the user's previous session memory with the merged context, the reply's
        // intent kind and the given time.
        _aiSessions[user.Id] = new AiSessionMemory(accountId, accountName, itemUnitId, itemName, resp.IntentKind, now);
        // Names here use `??`, so a whitespace-only resolved name stays in the response while the
        // session stores the fallback. Example: resolved " " and active "X" gives session "X" and
        // response " ".
        return resp with
        {
            ResolvedAccountId = accountId,
            ResolvedAccountName = resp.ResolvedAccountName ?? accountName,
            ResolvedItemUnitId = itemUnitId,
            ResolvedItemName = resp.ResolvedItemName ?? itemName
        };
    }

    private static MobileAiTableRowDto StockRow(StockItem item, EffectivePermissionsDto perms, string curr)
    {
        return new MobileAiTableRowDto(
            item.Name,
            $"الكود: {item.Code} • الوحدة: {item.Unit} • المخزن: {item.Store}",
            perms.CanViewCostPrice ? $"الرصيد: {item.Quantity:0.###} | الكلفة: {item.PurchasePrice:N0} {curr}" : $"الرصيد: {item.Quantity:0.###}",
            item.Quantity <= decimal.Zero ? "نافذ" : "مادة تغليف",
            item.Quantity <= decimal.Zero ? "danger" : "info",
            "inventory",
            item.ItemUnitId);
    }

    private static MobileAiTableRowDto JournalRow(JournalEntrySummaryDto e, string curr)
    {
        var title = $"{e.RegHeadCode} — {e.RegTypeName}";
        return new MobileAiTableRowDto(
            title,
            $"{e.CreatedDate:yyyy-MM-dd} • {e.Notes ?? "بدون بيان"}",
            $"{e.TotalDebit:N0} {curr}",
            e.IsUnbalanced ? "غير متوازن!" : e.Status,
            e.IsUnbalanced ? "danger" : (e.Status == "مؤقت" ? "warning" : "success"),
            "journals",
            e.RegHeadId);
    }

    private static MobileAiTableRowDto DebtRow(DebtAccountItemDto d, string curr)
    {
        return new MobileAiTableRowDto(
            d.AccountName,
            $"كود: {d.AccountCode} • {d.PartyKindLabel}" + (string.IsNullOrWhiteSpace(d.Phone) ? "" : $" • هاتف: {d.Phone}"),
            $"{d.Balance:N0} {curr}",
            d.ExceededCreditLimit ? "تجاوز السقف!" : (d.IsDebit ? "لنا (مدين)" : "علينا (دائن)"),
            d.ExceededCreditLimit ? "danger" : (d.IsDebit ? "primary" : "warning"),
            "accounts",
            d.AccountId);
    }

    private static MobileAiTableRowDto ItemRow(StockItem item, string shortCurr)
    {
        var title = item.Name;
        return new MobileAiTableRowDto(
            title,
            $"#{item.Code} • {item.Unit} • {item.CategoryName ?? "عام"}",
            $"الرصيد: {item.Quantity:0.###} | {item.SalePrice:N0} {shortCurr}",
            item.Quantity <= decimal.Zero ? "نافذ (0)" : (item.Quantity <= (item.ReorderLevel > decimal.Zero ? item.ReorderLevel : 5m)) ? "منخفض" : "متوفر",
            item.Quantity <= decimal.Zero ? "danger" : (item.Quantity <= (item.ReorderLevel > decimal.Zero ? item.ReorderLevel : 5m)) ? "warning" : "success",
            "inventory",
            item.ItemUnitId);
    }

    private static MobileAiTableRowDto InvoiceRow(SalesInvoiceSummaryDto inv, string shortCurr)
    {
        var title = $"{inv.InvoiceCode} — {inv.CustomerName}";
        return new MobileAiTableRowDto(
            title,
            $"{inv.InvoiceDate:yyyy-MM-dd HH:mm} • {inv.PaymentTypeLabel}",
            $"{inv.NetAmount:N0} {shortCurr}",
            inv.RemainingAmount > decimal.Zero ? $"متبقي: {inv.RemainingAmount:N0}" : "مسددة",
            inv.RemainingAmount > decimal.Zero ? "warning" : "success",
            "invoices",
            inv.InvoiceId);
    }
}
