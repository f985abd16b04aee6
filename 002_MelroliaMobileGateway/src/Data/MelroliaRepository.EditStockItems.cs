/*
 * Edits and deletes stock items for a session user, and each public method opens its own
 * connection and transaction. Each method first resolves the user's effective permissions. It then
 * reads the target item unit row with FOR UPDATE, checks the request against the stored values,
 * and writes the changes. Audit records are written only after commit, and the two update methods
 * return a fresh read through ItemDetailsAsync. Each transaction is disposed in a finally block,
 * so an exception thrown before CommitAsync leaves the method's writes uncommitted.
 */
using System.Globalization;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    // ==========================================
    // دوال تعديل وحذف الأصناف والمخزون من تطبيق الموبايل
    // ==========================================

    public async Task<ItemDetailsResponse> UpdateStockItemAsync(
        SessionUser user,
        int itemUnitId,
        UpdateStockItemRequest request,
        CancellationToken ct)
    {
        // This first gate lets through a user who holds either right. The finer checks further
        // down decide which fields that user may actually change, once the current values are
        // known.
        var perms = await GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanEditItems && !perms.CanChangePrice)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل بيانات أو أسعار الأصناف.");
        }

        // A null name counts as empty, so a missing or whitespace-only name is rejected before any
        // database work starts.
        var cleanName = (request.ItemName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(cleanName))
        {
            throw new InvalidOperationException("اسم الصنف مطلوب ولا يمكن تركه فارغاً.");
        }

        // A blank barcode or code becomes null. A null barcode is later written as NULL, while a
        // null code makes the update keep the stored code.
        var cleanBarcode = string.IsNullOrWhiteSpace(request.Barcode) ? null : request.Barcode!.Trim();
        var cleanCode = string.IsNullOrWhiteSpace(request.ItemCode) ? null : request.ItemCode!.Trim();

        await using var c = Connection();
        await c.OpenAsync(ct);
        // The transaction is not declared with using. The finally block disposes it, so an
        // exception anywhere before CommitAsync leaves every write in this method uncommitted.
        var tx = await c.BeginTransactionAsync(ct);
        try
        {
            // 1. Fetch current item info
            int itemId, currentCatId, currentUnitId;
            string currentCode, currentName;
            decimal currentPurPrice, currentSalePrice1, currentSalePrice2, currentSalePrice3, currentSalePrice4;
            string? currentBarcode;
            bool currentIsActive;

            // FOR UPDATE locks the unit and joined item rows until commit, so the later
            // comparisons and UPDATEs work on the same data. The IFNULL defaults let the typed
            // getters below run without null checks, except for Barcode, which stays nullable.
            await using (var findCmd = new MySqlCommand(@"
SELECT iu.ItemID,
       IFNULL(i.CategoryID, 1),
       IFNULL(iu.UnitID, 1),
       IFNULL(i.ItemCode, ''),
       IFNULL(iu.PurPrice, 0),
       IFNULL(i.ItemName, ''),
       iu.Barcode,
       IFNULL(iu.SalePrice1, 0),
       IFNULL(iu.SalePrice2, 0),
       IFNULL(iu.SalePrice3, 0),
       IFNULL(iu.SalePrice4, 0),
       IFNULL(i.IsActive, 1)
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
WHERE iu.ItemUnitID = @iuid
LIMIT 1
FOR UPDATE", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await using var r = await findCmd.ExecuteReaderAsync(ct);
                // No row means the unit id is unknown, and the method throws before anything has
                // been written.
                if (!await r.ReadAsync(ct))
                    throw new InvalidOperationException("الصنف المطلوب تعديله غير موجود.");

                itemId = r.GetInt32(0);
                currentCatId = r.GetInt32(1);
                currentUnitId = r.GetInt32(2);
                currentCode = r.GetString(3);
                currentPurPrice = r.GetDecimal(4);
                currentName = r.GetString(5);
                currentBarcode = r.IsDBNull(6) ? null : r.GetString(6);
                currentSalePrice1 = r.GetDecimal(7);
                currentSalePrice2 = r.GetDecimal(8);
                currentSalePrice3 = r.GetDecimal(9);
                currentSalePrice4 = r.GetDecimal(10);
                currentIsActive = ToBool(r.GetValue(11));
            }

            // A null, zero or negative id means keep the stored value. For example, CategoryId = 0
            // leaves currentCatId in place.
            var finalCatId = request.CategoryId.HasValue && request.CategoryId.Value > 0 ? request.CategoryId.Value : currentCatId;
            var finalUnitId = request.UnitId.HasValue && request.UnitId.Value > 0 ? request.UnitId.Value : currentUnitId;
            var finalCode = !string.IsNullOrWhiteSpace(cleanCode) ? cleanCode! : currentCode;
            // The request's cost price is used only when the user may both see and edit cost;
            // otherwise the stored price is written back unchanged. Negative input is clamped to 0
            // before rounding.
            var finalPurPrice = (perms.CanViewCostPrice && perms.CanEditItems)
                ? RoundToMoney(Math.Max(0m, request.PurPrice))
                : currentPurPrice;

            // Sale prices always come from the request. Negatives are clamped to 0 before
            // rounding.
            var salePrice1 = RoundToMoney(Math.Max(0m, request.SalePrice1));
            var salePrice2 = RoundToMoney(Math.Max(0m, request.SalePrice2));
            var salePrice3 = RoundToMoney(Math.Max(0m, request.SalePrice3));
            var salePrice4 = RoundToMoney(Math.Max(0m, request.SalePrice4));
            // Reorder level keeps three decimals, rounding away from zero; for example, 2.0005
            // becomes 2.001.
            var reorder = Math.Round(Math.Max(0m, request.ReorderLevel), 3, MidpointRounding.AwayFromZero);

            // The stored values are trimmed and compared ordinally, so a change of letter case
            // alone counts as a change. A null barcode on either side compares as empty.
            bool isDataChanged = !string.Equals(cleanName, currentName.Trim(), StringComparison.Ordinal) ||
                                 !string.Equals(finalCode, currentCode.Trim(), StringComparison.Ordinal) ||
                                 finalCatId != currentCatId ||
                                 finalUnitId != currentUnitId ||
                                 !string.Equals(cleanBarcode ?? "", (currentBarcode ?? "").Trim(), StringComparison.Ordinal) ||
                                 (request.IsActive != currentIsActive);

            // A price counts as changed only when it differs by more than 0.001. Only sale prices
            // are compared here; cost price is handled through finalPurPrice.
            bool isPriceChanged = Math.Abs(salePrice1 - currentSalePrice1) > 0.001m ||
                                  Math.Abs(salePrice2 - currentSalePrice2) > 0.001m ||
                                  Math.Abs(salePrice3 - currentSalePrice3) > 0.001m ||
                                  Math.Abs(salePrice4 - currentSalePrice4) > 0.001m;

            // A user holding only the price right can still submit this form, as long as every
            // identity field matches what is stored.
            if (isDataChanged && !perms.CanEditItems)
            {
                throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل البطاقة التعريفية للصنف (الاسم أو الكود أو الباركود أو المجموعة).");
            }

            if (isPriceChanged && !perms.CanChangePrice && !perms.CanEditItems)
            {
                throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل أسعار بيع الأصناف.");
            }

            // The percent cap applies only to users without the edit right whose role id is not 1,
            // and only when the cap is below 100. Only SalePrice1 is measured, and a zero current
            // price skips the check, which avoids dividing by zero. Example: current 100,
            // requested 112, cap 10 gives 12, which exceeds 10.001, so the request is rejected.
            if (isPriceChanged && user.RoleId != 1 && !perms.CanEditItems && perms.MaxPriceChangePct < 100m)
            {
                if (currentSalePrice1 > 0m)
                {
                    var requestedPctChange = Math.Abs(salePrice1 - currentSalePrice1) * 100m / currentSalePrice1;
                    if (requestedPctChange > perms.MaxPriceChangePct + 0.001m)
                    {
                        throw new InvalidOperationException(
                            $"نسبة تعديل سعر البيع ({requestedPctChange:0.##}%) تتجاوز السقف المسموح لدورك ({perms.MaxPriceChangePct:0.##}%).");
                    }
                }
            }

            // The uniqueness check excludes this unit, so keeping the unit's own barcode passes.
            if (!string.IsNullOrWhiteSpace(cleanBarcode))
            {
                await using var findCmd = new MySqlCommand(@"
SELECT i.ItemName
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
WHERE iu.Barcode = @bc AND iu.ItemUnitID <> @iuid
LIMIT 1", c, tx);
                findCmd.Parameters.AddWithValue("@bc", cleanBarcode);
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                var ch = await findCmd.ExecuteScalarAsync(ct);
                if (ch != null && ch != DBNull.Value)
                {
                    throw new InvalidOperationException($"الباركود ({cleanBarcode}) مستخدم بالفعل لصنف آخر ({ch}).");
                }
            }

            // Item-level fields are written only for users with the edit right. Users with only
            // the price right go straight to the unit update.
            if (perms.CanEditItems)
            {
                // A packaging item moves to the lowest-id category whose name matches the
                // packaging pattern. If no such category exists, the category chosen above is
                // kept.
                if (request.IsPackagingMaterial)
                {
                    await using var findCmd = new MySqlCommand(@"
SELECT CategoryID FROM itemcategories
WHERE CategoryName = 'مواد التعبئة والتغليف' OR CategoryName LIKE '%تغليف%'
ORDER BY CategoryID LIMIT 1", c, tx);
                    var dt = await findCmd.ExecuteScalarAsync(ct);
                    if (dt != null && dt != DBNull.Value && Convert.ToInt32(dt) > 0)
                    {
                        finalCatId = Convert.ToInt32(dt);
                    }
                    // العبوات لا تُباع؛ تصفير أسعار البيع لضمان عدم ظهورها في المبيعات.
                    salePrice1 = salePrice2 = salePrice3 = salePrice4 = 0m;
                }

                await using (var findCmd = new MySqlCommand(@"
UPDATE items
SET ItemName = @name,
    ItemCode = @code,
    CategoryID = @catId,
    ItemType = @itype,
    IsActive = @act
WHERE ItemID = @iid", c, tx))
                {
                    findCmd.Parameters.AddWithValue("@name", cleanName);
                    findCmd.Parameters.AddWithValue("@code", finalCode);
                    findCmd.Parameters.AddWithValue("@catId", finalCatId);
                    // ItemType is 2 for a service and 0 otherwise, and the packaging flag takes
                    // precedence over the service flag.
                    findCmd.Parameters.AddWithValue("@itype", (!request.IsPackagingMaterial && request.IsService) ? 2 : 0);
                    findCmd.Parameters.AddWithValue("@act", request.IsActive ? 1 : 0);
                    findCmd.Parameters.AddWithValue("@iid", itemId);
                    await findCmd.ExecuteNonQueryAsync(ct);
                }

                // The reorder quantity is written as a separate statement, and any exception it
                // raises is caught here, so the unit update still runs.
                try
                {
                    await using var findCmd = new MySqlCommand("UPDATE items SET ReorderQty = @rq WHERE ItemID = @iid", c, tx);
                    findCmd.Parameters.AddWithValue("@rq", reorder);
                    findCmd.Parameters.AddWithValue("@iid", itemId);
                    await findCmd.ExecuteNonQueryAsync(ct);
                }
                catch { }
            }

            // The unit row is always written. For users without the edit right, unit id, barcode
            // and cost already equal the stored values, because any identity change was rejected
            // above. Notes are replaced only for packaging items.
            await using (var findCmd = new MySqlCommand(@"
UPDATE itemsunit
SET UnitID = @uid,
    Barcode = @bc,
    PurPrice = @pur,
    SalePrice1 = @s1,
    SalePrice2 = @s2,
    SalePrice3 = @s3,
    SalePrice4 = @s4,
    Notes = CASE WHEN @isPkg = 1 THEN '[تغليف] مادة تعبئة وتغليف مرافقة للبيع' ELSE Notes END
WHERE ItemUnitID = @iuid", c, tx))
            {
                findCmd.Parameters.AddWithValue("@uid", finalUnitId);
                // A null barcode is stored as NULL, never as an empty string.
                findCmd.Parameters.AddWithValue("@bc", (object?)cleanBarcode ?? DBNull.Value);
                findCmd.Parameters.AddWithValue("@pur", finalPurPrice);
                findCmd.Parameters.AddWithValue("@s1", salePrice1);
                findCmd.Parameters.AddWithValue("@s2", salePrice2);
                findCmd.Parameters.AddWithValue("@s3", salePrice3);
                findCmd.Parameters.AddWithValue("@s4", salePrice4);
                findCmd.Parameters.AddWithValue("@isPkg", request.IsPackagingMaterial ? 1 : 0);
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await findCmd.ExecuteNonQueryAsync(ct);
            }

            // Commit comes before logging, so the audit writes below are outside this transaction.
            await tx.CommitAsync(ct);

            // Each final value is compared with the value read under the lock, using the same
            // 0.001 tolerance. This covers cost price and any packaging prices that were zeroed.
            var priceChangesLog = new List<string>();
            if (Math.Abs(finalPurPrice - currentPurPrice) > 0.001m)
                priceChangesLog.Add($"سعر الشراء: {currentPurPrice:0.###} -> {finalPurPrice:0.###}");
            if (Math.Abs(salePrice1 - currentSalePrice1) > 0.001m)
                priceChangesLog.Add($"سعر البيع (مفرد): {currentSalePrice1:0.###} -> {salePrice1:0.###}");
            if (Math.Abs(salePrice2 - currentSalePrice2) > 0.001m)
                priceChangesLog.Add($"سعر الجملة: {currentSalePrice2:0.###} -> {salePrice2:0.###}");
            if (Math.Abs(salePrice3 - currentSalePrice3) > 0.001m)
                priceChangesLog.Add($"سعر خاص: {currentSalePrice3:0.###} -> {salePrice3:0.###}");
            if (Math.Abs(salePrice4 - currentSalePrice4) > 0.001m)
                priceChangesLog.Add($"سعر وكيل: {currentSalePrice4:0.###} -> {salePrice4:0.###}");

            if (priceChangesLog.Count > 0)
            {
                await LogSystemRecordAsync(user.Id, $"تغيير أسعار الصنف [{cleanName}]", $"المستخدم ({user.UserName}) عدّل أسعار الصنف ({finalCode} - {cleanName}): {string.Join(" | ", priceChangesLog)}", "ITEM_PRICE_CHANGE", "itemsunit", itemUnitId.ToString(CultureInfo.InvariantCulture), "Info", user.DeviceName, null, ct);
            }

            // This general update record is written on every successful call, even when nothing
            // changed.
            await LogSystemRecordAsync(user.Id, $"تعديل بيانات صنف [{cleanName}]", $"تم تعديل بيانات وأسعار الصنف ({finalCode} - {cleanName}) عبر تطبيق الموبايل.", "MOBILE_ITEM_UPDATE", "items", itemId.ToString(CultureInfo.InvariantCulture), "Info", user.DeviceName, null, ct);

            // The response is re-read from the database, and cost is visible only if the user's
            // permissions allow it.
            return await ItemDetailsAsync(itemUnitId, ct, null, perms.CanViewCostPrice);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Edits the prices of one unit only and never touches identity fields. Cost price changes only
    /// when the request supplies it and the user may both see and edit cost.
    /// </summary>
    public async Task<ItemDetailsResponse> UpdateItemUnitPricesAsync(
        SessionUser user,
        int itemUnitId,
        UpdateItemUnitPricesRequest request,
        CancellationToken ct)
    {
        var perms = await GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanChangePrice && !perms.CanEditItems)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل أسعار بيع الأصناف.");
        }

        await using var c = Connection();
        await c.OpenAsync(ct);
        var tx = await c.BeginTransactionAsync(ct);
        try
        {
            string itemCode, itemName;
            decimal currentPurPrice, currentSalePrice1;

            // Locks the unit row and reads just the code and name for the log, plus the cost and
            // first sale price needed for the fallback and the cap.
            await using (var findCmd = new MySqlCommand(@"
SELECT IFNULL(i.ItemCode, ''),
       IFNULL(i.ItemName, ''),
       IFNULL(iu.PurPrice, 0),
       IFNULL(iu.SalePrice1, 0)
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
WHERE iu.ItemUnitID = @iuid
LIMIT 1
FOR UPDATE", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await using var r = await findCmd.ExecuteReaderAsync(ct);
                if (!await r.ReadAsync(ct))
                    throw new InvalidOperationException("وحدة الصنف المطلوبة غير موجودة.");

                itemCode = r.GetString(0);
                itemName = r.GetString(1);
                currentPurPrice = r.GetDecimal(2);
                currentSalePrice1 = r.GetDecimal(3);
            }

            var salePrice1 = RoundToMoney(Math.Max(0m, request.SalePrice1));
            var salePrice2 = RoundToMoney(Math.Max(0m, request.SalePrice2));
            var salePrice3 = RoundToMoney(Math.Max(0m, request.SalePrice3));
            var salePrice4 = RoundToMoney(Math.Max(0m, request.SalePrice4));
            // A null PurPrice keeps the stored cost.
            var finalPurPrice = (request.PurPrice.HasValue && perms.CanViewCostPrice && perms.CanEditItems)
                ? RoundToMoney(Math.Max(0m, request.PurPrice.Value))
                : currentPurPrice;

            // The cap is checked here without first testing whether prices changed. An unchanged
            // SalePrice1 gives 0% and passes.
            if (user.RoleId != 1 && !perms.CanEditItems && perms.MaxPriceChangePct < 100m)
            {
                if (currentSalePrice1 > 0m)
                {
                    var requestedPctChange = Math.Abs(salePrice1 - currentSalePrice1) * 100m / currentSalePrice1;
                    if (requestedPctChange > perms.MaxPriceChangePct + 0.001m)
                    {
                        throw new InvalidOperationException(
                            $"نسبة تعديل سعر البيع ({requestedPctChange:0.##}%) تتجاوز السقف المسموح لدورك ({perms.MaxPriceChangePct:0.##}%).");
                    }
                }
            }

            // All four sale prices are overwritten, so the client must send the current value for
            // any price it means to leave as it is.
            await using (var findCmd = new MySqlCommand(@"
UPDATE itemsunit
SET SalePrice1 = @s1,
    SalePrice2 = @s2,
    SalePrice3 = @s3,
    SalePrice4 = @s4,
    PurPrice = @pur
WHERE ItemUnitID = @iuid", c, tx))
            {
                findCmd.Parameters.AddWithValue("@s1", salePrice1);
                findCmd.Parameters.AddWithValue("@s2", salePrice2);
                findCmd.Parameters.AddWithValue("@s3", salePrice3);
                findCmd.Parameters.AddWithValue("@s4", salePrice4);
                findCmd.Parameters.AddWithValue("@pur", finalPurPrice);
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await findCmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);

            // The log message records only the first two sale prices, though all four may have
            // changed.
            await LogSystemRecordAsync(user.Id, $"تعديل أسعار وحدة صنف [{itemName}]", $"المستخدم ({user.UserName}) حدّث أسعار الوحدة #{itemUnitId} للصنف ({itemCode} - {itemName}) إلى مفرد: {salePrice1:0.###} | جملة: {salePrice2:0.###}.", "MOBILE_ITEM_PRICE_UPDATE", "itemsunit", itemUnitId.ToString(CultureInfo.InvariantCulture), "Info", user.DeviceName, null, ct);

            return await ItemDetailsAsync(itemUnitId, ct, null, perms.CanViewCostPrice);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Deletes one unit, and the whole item too when that was its last unit. The delete is refused
    /// if any unit of the item has invoice lines, stock transactions or stock count lines.
    /// </summary>
    public async Task<DeleteStockItemResponse> DeleteStockItemAsync(
        SessionUser user,
        int itemUnitId,
        CancellationToken ct)
    {
        var perms = await GetEffectivePermissionsAsync(user, ct);
        if (!perms.CanDeleteItems)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية حذف الأصناف.");
        }

        await using var c = Connection();
        await c.OpenAsync(ct);
        var tx = await c.BeginTransactionAsync(ct);
        try
        {
            int itemId;
            string itemCode, itemName;

            // Locks the unit row and captures its item id, which both the reference count and the
            // final item delete depend on.
            await using (var findCmd = new MySqlCommand(@"
SELECT iu.ItemID, IFNULL(i.ItemCode, ''), IFNULL(i.ItemName, '')
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
WHERE iu.ItemUnitID = @iuid
LIMIT 1
FOR UPDATE", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await using var r = await findCmd.ExecuteReaderAsync(ct);
                if (!await r.ReadAsync(ct))
                    throw new InvalidOperationException("الصنف المطلوب حذفه غير موجود.");

                itemId = r.GetInt32(0);
                itemCode = r.GetString(1);
                itemName = r.GetString(2);
            }

            int refCount = 0;
            // The count covers every unit of the item, so history on a sibling unit also blocks
            // deleting this one. A null scalar is treated as zero.
            await using (var findCmd = new MySqlCommand(@"
SELECT
  (SELECT COUNT(*) FROM invoicedetails d INNER JOIN itemsunit u ON u.ItemUnitID = d.ItemUnitID WHERE u.ItemID = @iid)
  + (SELECT COUNT(*) FROM itemtransactions t INNER JOIN itemsunit u ON u.ItemUnitID = t.ItemUnitID WHERE u.ItemID = @iid)
  + (SELECT COUNT(*) FROM melrolia_stock_count_lines l INNER JOIN itemsunit u ON u.ItemUnitID = l.ItemUnitID WHERE u.ItemID = @iid)", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iid", itemId);
                var q = await findCmd.ExecuteScalarAsync(ct);
                refCount = Convert.ToInt32(q ?? 0);
            }

            // Any reference stops the method before a delete runs, and the message points the user
            // to deactivation instead.
            if (refCount > 0)
            {
                throw new InvalidOperationException($"لا يمكن حذف الصنف [{itemName}] لوجود فواتير أو حركات مخزنية مسجلة عليه في النظام ({refCount} حركة). يمكنك إيقاف تفعيله بدلاً من الحذف.");
            }

            // Extra barcodes and cost layers for this unit are removed before the unit row itself.
            await using (var findCmd = new MySqlCommand("DELETE FROM itemunit_barcodes WHERE ItemUnitID = @iuid", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await findCmd.ExecuteNonQueryAsync(ct);
            }

            await using (var findCmd = new MySqlCommand("DELETE FROM item_cost_layers WHERE ItemUnitID = @iuid", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await findCmd.ExecuteNonQueryAsync(ct);
            }

            await using (var findCmd = new MySqlCommand("DELETE FROM itemsunit WHERE ItemUnitID = @iuid", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iuid", itemUnitId);
                await findCmd.ExecuteNonQueryAsync(ct);
            }

            // The count runs inside the same transaction, so it already excludes the unit just
            // deleted.
            int remainingUnits = 0;
            await using (var findCmd = new MySqlCommand("SELECT COUNT(*) FROM itemsunit WHERE ItemID = @iid", c, tx))
            {
                findCmd.Parameters.AddWithValue("@iid", itemId);
                var q = await findCmd.ExecuteScalarAsync(ct);
                remainingUnits = Convert.ToInt32(q ?? 0);
            }

            // The parent item is deleted only when no unit remains; otherwise it stays with its
            // other units.
            if (remainingUnits == 0)
            {
                await using (var findCmd = new MySqlCommand("DELETE FROM items WHERE ItemID = @iid", c, tx))
                {
                    findCmd.Parameters.AddWithValue("@iid", itemId);
                    await findCmd.ExecuteNonQueryAsync(ct);
                }
            }

            await tx.CommitAsync(ct);

            // The deletion is logged at Warning level after commit, keyed by item id.
            await LogSystemRecordAsync(user.Id, $"حذف صنف [{itemName}]", $"قام المستخدم ({user.UserName}) بحذف الصنف ({itemCode} - {itemName}) عبر تطبيق الموبايل.", "MOBILE_ITEM_DELETE", "items", itemId.ToString(CultureInfo.InvariantCulture), "Warning", user.DeviceName, null, ct);

            // This path always reports true; failures throw instead of returning false.
            return new DeleteStockItemResponse(itemId, itemUnitId, itemCode, itemName, true);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }
}
