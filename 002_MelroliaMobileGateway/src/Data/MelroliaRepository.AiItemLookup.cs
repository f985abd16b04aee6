/*
 * Builds two repository results: a chat-style item lookup answer with stock, prices, table rows,
 * KPI cards, quick actions and follow-up prompts, and a login that checks stored credentials and
 * assembles the session. The lookup prefers details from ItemDetailsAsync and uses the preloaded
 * item only when those details carry no item. Login reads the user row first, rejects inactive,
 * role-less or hash-less accounts, and verifies the BCrypt hash. Only then does it read store and
 * branch defaults, the company summary and the effective permissions, returning null on any failed
 * check.
 */
using System.Runtime.CompilerServices;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<MobileAiChatResponse?> AiItemLookupAsync(int itemUnitId, CancellationToken ct, bool canViewCost, StockItem? preloadedItem, string curr, DateTimeOffset now)
    {
        var details = await ItemDetailsAsync(itemUnitId, ct, null, canViewCost);
        
        var item = details?.Item ?? preloadedItem;
        // Null comes back only when neither the loaded details nor the preloaded item yield an
        // item.
        if (item is null) return null;

        // Without details, balances and units are empty and the total falls back to item.Quantity,
        // so the summary names the item's single store.
        var balances = details?.StoreBalances ?? Array.Empty<ItemStoreBalanceDto>();
        var units = details?.Units ?? Array.Empty<ItemUnitPriceDto>();
        var totalQty = details?.TotalQuantityAllStores ?? item.Quantity;

        // Stores A with 5 and B with 0, unit "pcs", give "A: **5 pcs** | B: **0 pcs**".
        var stockSummary = balances.Count > 0 
            ? string.Join(" | ", balances.Select(b => $"{b.StoreName}: **{b.Quantity:0.###} {item.Unit}**")) 
            : $"{item.Store}: **{item.Quantity:0.###} {item.Unit}**";

        var rows = new List<MobileAiTableRowDto>();
        // Each store balance becomes a row; a quantity of zero or below gets the out-of-stock
        // label and the danger tone.
        foreach (var b in balances)
        {
            rows.Add(new MobileAiTableRowDto(
                "مخزن: " + b.StoreName,
                $"الوحدة: {item.Unit} • كود المخزن: #{b.StoreId}",
                $"{b.Quantity:0.###} {item.Unit}",
                b.Quantity > 0 ? "متوفر" : "نافذ (0)",
                b.Quantity > 0 ? "success" : "danger",
                "inventory",
                item.ItemUnitId
            ));
        }

        // Units other than the looked-up unit become alternate-unit rows, so the current unit is
        // not listed again.
        foreach (var u in units.Where(x => x.ItemUnitId != item.ItemUnitId))
        {
            rows.Add(new MobileAiTableRowDto(
                $"وحدة بديلة: {u.UnitName} (معامل {u.UnitFactor:0.###})",
                $"باركود: {u.Barcode ?? "-"} • المتاح: {u.AvailableQuantity:0.###}",
                $"مفرد: {u.SalePrice1:N0} {curr} | جملة: {u.SalePrice2:N0} {curr}",
                "وحدة قياس",
                "info",
                "inventory",
                u.ItemUnitId
            ));
        }

        // Wholesale, half-wholesale and special price segments appear only when above zero. The
        // cost line and cost KPI card appear only when canViewCost is true, giving two or three
        // cards.
        return new MobileAiChatResponse(
            "item_lookup",
            "بطاقة وأسعار الصنف: " + item.Name,
            $"📦 **{item.Name}** (كود `{item.Code}` — باركود `{item.Barcode ?? "-"}`):\n" +
            $"• **إجمالي الرصيد المتوفر:** **{totalQty:0.###} {item.Unit}** ({stockSummary})\n" +
            $"• **سعر البيع المفرد:** **{item.SalePrice:N0} {curr}**" +
            (item.SalePrice2 > 0 ? $" | **سعر الجملة:** **{item.SalePrice2:N0} {curr}**" : "") +
            (item.SalePrice3 > 0 ? $" | **نصف الجملة:** **{item.SalePrice3:N0} {curr}**" : "") +
            (item.SalePrice4 > 0 ? $" | **السعر الخاص:** **{item.SalePrice4:N0} {curr}**" : "") +
            (canViewCost ? $"\n• **سعر الشراء / الكلفة:** **{item.PurchasePrice:N0} {curr}**" : ""),
            now,
            new MobileAiKpiCardDto[]
            {
                new MobileAiKpiCardDto("الرصيد المتاح", $"{totalQty:0.###} {item.Unit}", item.Store, totalQty > 0 ? "success" : "danger"),
                new MobileAiKpiCardDto("سعر البيع (مفرد)", $"{item.SalePrice:N0} {curr}", item.SalePrice2 > 0 ? $"جملة: {item.SalePrice2:N0} {curr}" : "السعر المعتمد", "primary")
            }.Concat(canViewCost ? new MobileAiKpiCardDto[]
            {
                new MobileAiKpiCardDto("سعر الكلفة (الشراء)", $"{item.PurchasePrice:N0} {curr}", item.IsPackagingMaterial ? "مادة تعبئة وتغليف" : "كلفة الوحدة", "info")
            } : Array.Empty<MobileAiKpiCardDto>()).ToArray(),
            rows,
            new MobileAiQuickActionDto[]
            {
                new MobileAiQuickActionDto("فتح بطاقة الصنف بالمخزون", "inventory", item.ItemUnitId, item.Name, "route"),
                new MobileAiQuickActionDto("إنشاء فاتورة بيع", "invoices", null, null, "route")
            },
            new[] { "وبالجملة بيش؟ وشكد كلفته؟", "وين موجود وبأي مخزن؟", "ما هي المواد الناقصة أو النافذة في المخزن؟" },
            ResolvedItemUnitId: item.ItemUnitId,
            ResolvedItemName: item.Name
        );
    }

    public async Task<(SessionUser user, string role, CompanySummary company, EffectivePermissionsDto perms)?> LoginAsync(
        string userName, string password, string deviceId, string? deviceName, CancellationToken ct)
    {
        await using var connection = Connection();
        await connection.OpenAsync(ct);

        int userId;
        string name;
        string fullName;
        string passwordHash;
        int roleId;
        bool isActive;
        string roleName;

        await using (var command = connection.CreateCommand())
        {
            // Both sides are trimmed, so surrounding spaces in the stored or typed name do not
            // block a match; LIMIT 1 keeps one row if trimmed names collide.
            command.CommandText = """
SELECT u.UserID, u.UserName, IFNULL(u.FullName,''), IFNULL(u.PasswordHash,''), IFNULL(u.RoleID,0), IFNULL(u.IsActive,0), IFNULL(r.RoleName,'')
FROM users u
LEFT JOIN roles r ON r.RoleID = u.RoleID
WHERE TRIM(u.UserName) = TRIM(@name)
LIMIT 1
""";
            command.Parameters.AddWithValue("@name", userName.Trim());
            await using (var reader = await command.ExecuteReaderAsync(ct))
            {
                // An unknown user yields the same null as a wrong password, so callers cannot tell
                // which check failed.
                if (!await reader.ReadAsync(ct)) return null;

                userId = reader.GetInt32(0);
                name = reader.GetString(1);
                fullName = reader.GetString(2);
                passwordHash = reader.GetString(3);
                roleId = reader.GetInt32(4);
                isActive = ToBool(reader.GetValue(5));
                roleName = reader.GetString(6);
            }
        }

        // IFNULL turns a missing role into 0, so users without a role are rejected here before any
        // hash work.
        if (!isActive || roleId <= 0 || string.IsNullOrWhiteSpace(passwordHash)) return null;

        var ok = false;
        // An exception from Verify, for example on a malformed stored hash, counts as a mismatch.
        try { ok = BCrypt.Net.BCrypt.Verify(password, passwordHash); } catch { ok = false; }
        if (!ok) return null;

        // Defaults are read on the still-open connection before it is disposed at the end of the
        // method.
        var (storeId, branchId) = await ReadUserDefaultsInternalAsync(connection, null, userId, ct);
        // A blank full name falls back to the user name, and a blank device id or name falls back
        // to fixed defaults; given values are trimmed.
        var user = new SessionUser(userId, name, string.IsNullOrWhiteSpace(fullName) ? name : fullName, roleId,
            string.IsNullOrWhiteSpace(deviceId) ? "default-device" : deviceId.Trim(), string.IsNullOrWhiteSpace(deviceName) ? "هاتف زيتون موبايل" : deviceName.Trim(), storeId, branchId);
        
        var company = await GetCompanySummaryAsync(ct);
        var permissions = await GetEffectivePermissionsAsync(user, ct);
        // A role without a name shows the owner label for id 1, otherwise "دور #" plus the id, so
        // role 4 gives "دور #4".
        var displayRoleName = string.IsNullOrWhiteSpace(roleName) ? (roleId == 1 ? "المالك" : $"دور #{roleId}") : roleName;

        return (user, displayRoleName, company, permissions);
    }
}
