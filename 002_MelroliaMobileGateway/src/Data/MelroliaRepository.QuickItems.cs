/*
 * Saves a batch of quick-entry items sent from the mobile gateway, all inside one MySQL
 * transaction. Each row either updates the item and unit found by its barcode, or inserts a new
 * item with a single default unit. A row with an opening quantity also gets a stock transaction, a
 * cost layer and a balanced journal entry. The permission check and the default category and unit
 * lookups run first, then rows are handled in request order, and the commit happens only after
 * every row has succeeded. A system log record follows the commit, and the method returns insert
 * and update counts plus one saved entry per row.
 */
using System.Data;
using System.Text.Json;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// An exception thrown inside the loop leaves the transaction uncommitted, so one bad row
    /// discards the whole batch. Later rows see earlier rows' writes because they share the
    /// transaction.
    /// </summary>
    public async Task<QuickItemsBatchResultDto> SaveQuickItemsAsync(SessionUser user, SaveQuickItemsBatchRequest request, CancellationToken ct)
    {
        // A null or empty list is rejected before the database is touched.
        if (request.Items == null || request.Items.Count == 0)
            throw new InvalidOperationException("لا توجد أصناف للحفظ في القائمة.");

        // Permissions are checked before any connection is opened.
        var perms = await GetEffectivePermissionsAsync(user, ct).ConfigureAwait(false);
        if (!perms.CanQuickAddItems)
            throw new UnauthorizedAccessException("ليست لديك صلاحية إضافة أو تعديل الأصناف.");

        await using var cn = Connection();
        await cn.OpenAsync(ct).ConfigureAwait(false);
        await using var tx = await cn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Defaults to ID 1 when the categories table is empty. Otherwise the lowest CategoryID
        // becomes the default for rows without a positive CategoryId.
        int defaultCatId = 1;
        await using (var catCmd = new MySqlCommand("SELECT CategoryID FROM itemcategories ORDER BY CategoryID LIMIT 1", cn, tx))
        {
            var o = await catCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (o != null && o != DBNull.Value)
                defaultCatId = Convert.ToInt32(o);
        }

        int packagingCatId = 0;
        // Uses the same fallback as the category: the lowest UnitID, or 1 when the table is empty.
        int defaultUnitId = 1;
        await using (var unitCmd = new MySqlCommand("SELECT UnitID FROM units ORDER BY UnitID LIMIT 1", cn, tx))
        {
            var o2 = await unitCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (o2 != null && o2 != DBNull.Value)
                defaultUnitId = Convert.ToInt32(o2);
        }

        int inserted = 0;
        int updated = 0;
        var saved = new List<QuickItemSavedDto>();

        foreach (var row in request.Items)
        {
            // A null name becomes empty and fails the next check, which aborts the whole batch.
            var name = (row.ItemName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("اسم الصنف مطلوب لكل سطر في الإدخال السريع.");

            var isPackaging = row.IsPackagingMaterial;
            // Packaging wins over service, so a row flagged as both is treated only as packaging.
            var isService = !isPackaging && row.IsService;
            // A whitespace-only barcode counts as absent, so the row skips the lookup, is inserted
            // as new and gets a generated barcode.
            var barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();

            // Packaging rows always go to the category returned by EnsurePackagingCategoryAsync
            // and ignore row.CategoryId.
            var catId = isPackaging
                ? await EnsurePackagingCategoryAsync(cn, tx, ct).ConfigureAwait(false)
                : (row.CategoryId is > 0 ? row.CategoryId.Value : defaultCatId);
            var unitId = row.UnitId is > 0 ? row.UnitId.Value : defaultUnitId;
            // A zero, negative or null ID falls back to the defaults; the store falls back to a
            // fixed 1.
            var storeId = row.StoreId is > 0 ? row.StoreId.Value : 1;

            // Negative prices are clamped to zero before rounding. Services carry no purchase cost
            // and packaging carries no sale prices.
            var purPrice = isService ? 0m : RoundToMoney(Math.Max(0m, row.PurPrice));
            var salePrice1 = isPackaging ? 0m : RoundToMoney(Math.Max(0m, row.SalePrice1));
            var salePrice2 = isPackaging ? 0m : RoundToMoney(Math.Max(0m, row.SalePrice2));
            var salePrice3 = isPackaging ? 0m : RoundToMoney(Math.Max(0m, row.SalePrice3));
            var salePrice4 = isPackaging ? 0m : RoundToMoney(Math.Max(0m, row.SalePrice4));
            // Quantities keep four decimals and round midpoints away from zero, so 2.34565 becomes
            // 2.3457. Services never get an opening quantity.
            var openingQty = isService ? 0m : Math.Round(Math.Max(0m, row.OpeningQty), 4, MidpointRounding.AwayFromZero);
            // invoiceQty is not written to any table; it is only echoed back in the saved entry.
            var invoiceQty = Math.Round(Math.Max(0m, row.InvoiceQty), 4, MidpointRounding.AwayFromZero);

            // Resolve existing item by barcode
            int existingItemId = 0, existingItemUnitId = 0;
            string existingCode = "";

            if (!string.IsNullOrWhiteSpace(barcode))
            {
                // FOR UPDATE locks the matching unit and item rows for the rest of the
                // transaction. Because the lookup shares the transaction, a barcode repeated later
                // in the batch finds the row inserted for its first occurrence and is counted as
                // an update.
                await using var findByBcCmd = new MySqlCommand(@"
SELECT iu.ItemUnitID, iu.ItemID, IFNULL(i.ItemCode, '')
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
WHERE iu.Barcode = @bc
LIMIT 1
FOR UPDATE", cn, tx);
                findByBcCmd.Parameters.AddWithValue("@bc", barcode);
                await using var rdr = await findByBcCmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await rdr.ReadAsync(ct).ConfigureAwait(false))
                {
                    existingItemUnitId = rdr.GetInt32(0);
                    existingItemId = rdr.GetInt32(1);
                    existingCode = rdr.GetString(2);
                }
            }

            // A match is recognised by a positive ItemUnitID read from the table.
            var isExisting = existingItemUnitId > 0;
            // The update leaves ItemCode and Barcode unchanged and reactivates the item. The
            // returned code is the stored one, or empty when it was NULL.
            if (isExisting)
            {
                // Update existing row instead of inserting a duplicate.
                await using (var updItem = new MySqlCommand(@"
UPDATE items
SET ItemName = @name,
    CategoryID = @catId,
    ItemType = @itype,
    IsActive = 1
WHERE ItemID = @id", cn, tx))
                {
                    updItem.Parameters.AddWithValue("@name", name);
                    updItem.Parameters.AddWithValue("@catId", catId);
                    // ItemType 2 marks a service; 0 covers goods and packaging.
                    updItem.Parameters.AddWithValue("@itype", isService ? 2 : 0);
                    updItem.Parameters.AddWithValue("@id", existingItemId);
                    await updItem.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await using (var updUnit = new MySqlCommand(@"
UPDATE itemsunit
SET UnitID = @uid,
    PurPrice = @pur,
    SalePrice1 = @s1,
    SalePrice2 = @s2,
    SalePrice3 = @s3,
    SalePrice4 = @s4,
    Notes = @notes
WHERE ItemUnitID = @iuid", cn, tx))
                {
                    updUnit.Parameters.AddWithValue("@uid", unitId);
                    updUnit.Parameters.AddWithValue("@pur", purPrice);
                    updUnit.Parameters.AddWithValue("@s1", salePrice1);
                    updUnit.Parameters.AddWithValue("@s2", salePrice2);
                    updUnit.Parameters.AddWithValue("@s3", salePrice3);
                    updUnit.Parameters.AddWithValue("@s4", salePrice4);
                    // Non-packaging rows clear any earlier Notes to NULL.
                    updUnit.Parameters.AddWithValue("@notes", isPackaging ? "[تغليف] مادة تعبئة وتغليف مرافقة للبيع" : (object)DBNull.Value);
                    updUnit.Parameters.AddWithValue("@iuid", existingItemUnitId);
                    await updUnit.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                updated++;
            }
            else
            {
                long nextItemId;
                // nextItemId only feeds the generated code and barcode; the stored ItemID comes
                // from LAST_INSERT_ID below.
                await using (var maxCmd = new MySqlCommand("SELECT COALESCE(MAX(ItemID), 0) + 1 FROM items FOR UPDATE", cn, tx))
                {
                    var scalar = await maxCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    nextItemId = Convert.ToInt32(scalar ?? 1);
                }

                // With nextItemId 42 and no code supplied, the code is "ITM-00042". With no
                // barcode either, the barcode is "200000000042", the prefix 200 plus nine padded
                // digits.
                var itemCode = string.IsNullOrWhiteSpace(row.ItemCode)
                    ? $"ITM-{nextItemId:D5}"
                    : row.ItemCode.Trim();
                existingCode = itemCode;

                if (string.IsNullOrWhiteSpace(barcode))
                    barcode = $"200{nextItemId:D9}";

                await using var insItem = new MySqlCommand(@"
INSERT INTO items
(ItemCode, ItemName, CategoryID, ItemType, IsActive)
VALUES
(@code, @name, @catId, @itype, 1);
SELECT LAST_INSERT_ID();", cn, tx);
                insItem.Parameters.AddWithValue("@code", itemCode);
                insItem.Parameters.AddWithValue("@name", name);
                insItem.Parameters.AddWithValue("@catId", catId);
                insItem.Parameters.AddWithValue("@itype", isService ? 2 : 0);
                var itemScalar = await insItem.ExecuteScalarAsync(ct).ConfigureAwait(false);
                existingItemId = Convert.ToInt32(itemScalar);

                // The value is milliseconds times 100 plus a number from 10 to 98, so 1000 ms and
                // 57 gives 100057.
                var unitRef = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 100 + Random.Shared.Next(10, 99);
                await using var insUnit = new MySqlCommand(@"
INSERT INTO itemsunit
(ItemUnitRef, ItemID, UnitID, UnitFactory, PurPrice, SalePrice1, SalePrice2, SalePrice3, SalePrice4, Barcode, IsDefault, Notes)
VALUES
(@uref, @iid, @uid, 1, @pur, @s1, @s2, @s3, @s4, @bc, 1, @notes);
SELECT LAST_INSERT_ID();", cn, tx);
                insUnit.Parameters.AddWithValue("@uref", unitRef);
                insUnit.Parameters.AddWithValue("@iid", existingItemId);
                insUnit.Parameters.AddWithValue("@uid", unitId);
                insUnit.Parameters.AddWithValue("@pur", purPrice);
                insUnit.Parameters.AddWithValue("@s1", salePrice1);
                insUnit.Parameters.AddWithValue("@s2", salePrice2);
                insUnit.Parameters.AddWithValue("@s3", salePrice3);
                insUnit.Parameters.AddWithValue("@s4", salePrice4);
                // barcode is non-null at this point, either as supplied or as generated above.
                insUnit.Parameters.AddWithValue("@bc", barcode ?? (object)DBNull.Value);
                insUnit.Parameters.AddWithValue("@notes", isPackaging ? "[تغليف] مادة تعبئة وتغليف مرافقة للبيع" : (object)DBNull.Value);
                var unitScalar = await insUnit.ExecuteScalarAsync(ct).ConfigureAwait(false);
                existingItemUnitId = Convert.ToInt32(unitScalar);
                inserted++;
            }

            // Initial opening stock layer
            if (openingQty > 0m && !isService)
            {
                // The cost must be positive so the stock layer and the journal carry value.
                // Throwing here rolls back the entire batch.
                if (purPrice <= 0m)
                    throw new InvalidOperationException($"لتسجيل رصيد افتتاحي للصنف [{name}] يجب إدخال سعر الكلفة (الشراء) أكبر من الصفر.");

                // The fiscal year is chosen by DateTime.Now on the application server, while the
                // SQL rows use NOW() from the database server.
                var fiscal = await EnsureOpenFiscalYearForDateAsync(cn, tx, DateTime.Now, ct).ConfigureAwait(false);
                var baseCurrencyId = fiscal.BaseCurrencyId;
                // For example, 3 units at 2.50 gives 7.50, which serves as both the foreign and
                // the base total with exchange rate 1.
                var openingTotal = RoundToMoney(openingQty * purPrice);

                await using var stIn = new MySqlCommand(@"
INSERT INTO itemtransactions
(ItemUnitID, StoreID, Quantity, Cost, CurrencyID, ExchangeRate, CostFC, TotalCostFC, TotalCostBC,
 TransType, LineKind, AffectsStock, AffectsCost, OperationalOnly, OpType, RefType, RefID, TransDate, Notes, UserID)
VALUES
(@iuid, @sid, @qty, @cost, @curr, 1, @cost, @tcost, @tcost,
 1, 0, b'1', b'1', b'0', 1, 1, @iid, NOW(), @notes, @uid)", cn, tx);
                stIn.Parameters.AddWithValue("@iuid", existingItemUnitId);
                stIn.Parameters.AddWithValue("@sid", storeId);
                stIn.Parameters.AddWithValue("@qty", openingQty);
                stIn.Parameters.AddWithValue("@cost", purPrice);
                stIn.Parameters.AddWithValue("@curr", baseCurrencyId);
                stIn.Parameters.AddWithValue("@tcost", openingTotal);
                stIn.Parameters.AddWithValue("@iid", existingItemId);
                stIn.Parameters.AddWithValue("@notes", "رصيد افتتاحي سريع [" + name + "]");
                stIn.Parameters.AddWithValue("@uid", user.Id);
                await stIn.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // The cost layer starts with RemainingQty equal to OriginalQty and uses the item
                // ID as its source document.
                await using var costLayerCmd = new MySqlCommand(@"
INSERT INTO item_cost_layers
(ItemUnitID, StoreID, LayerDate, OriginalQty, RemainingQty, UnitCost, SourceDocType, SourceDocID, CreatedAt)
VALUES
(@iuid, @sid, NOW(), @qty, @qty, @cost, 'QuickItemOpening', @iid, NOW())", cn, tx);
                costLayerCmd.Parameters.AddWithValue("@iuid", existingItemUnitId);
                costLayerCmd.Parameters.AddWithValue("@sid", storeId);
                costLayerCmd.Parameters.AddWithValue("@qty", openingQty);
                costLayerCmd.Parameters.AddWithValue("@cost", purPrice);
                costLayerCmd.Parameters.AddWithValue("@iid", existingItemId);
                await costLayerCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // Each call passes two posting-rule keys. The first call supplies the debit
                // account and the second supplies the credit account.
                var invAccountId = await ResolvePostingRuleAccountAsync(cn, tx, "STR_INVENTORY", "INV_INVENTORY_GOODS", ct).ConfigureAwait(false);
                var offsetAccountId = await ResolvePostingRuleAccountAsync(cn, tx, "STR_ADJUSTMENT_GAIN", "STR_DIFF_CHARGE_INCOME", ct).ConfigureAwait(false);

                // Both lines carry the same openingTotal, one as a debit and one as a credit, so
                // the entry balances. The item code serves as the paper number, and 72 is passed
                // through unchanged.
                await PostJournalEntryAsync(
                    c: cn,
                    tx: tx,
                    regHeadType: 72,
                    prefix: "QOP",
                    entryDate: DateTime.Now,
                    fiscalYearId: fiscal.FiscalYearId,
                    baseCurrencyId: baseCurrencyId,
                    userId: user.Id,
                    sourceDocType: "QUICK_ITEM_OPENING",
                    sourceDocId: existingItemId,
                    noPaper: existingCode,
                    headerNotes: "رصيد افتتاحي إدخال سريع [" + name + "]",
                    lines: new[]
                    {
                        (invAccountId, openingTotal, 0m, "إثبات رصيد افتتاحي [" + name + "]"),
                        (offsetAccountId, 0m, openingTotal, "مقابل رصيد افتتاحي سريع [" + name + "]")
                    },
                    ct: ct, costCenterId: 0).ConfigureAwait(false);
            }

            // Built for both branches; isExisting tells the caller whether this row was an update
            // or an insert.
            saved.Add(new QuickItemSavedDto(
                existingItemId,
                existingItemUnitId,
                existingCode,
                name,
                barcode,
                purPrice,
                salePrice1,
                openingQty,
                isExisting,
                isPackaging,
                isService,
                invoiceQty));
        }

        // Reached only after every row has succeeded.
        await tx.CommitAsync(ct).ConfigureAwait(false);

        // Runs after the commit, so a failure here throws to the caller even though the batch is
        // already stored. The record ID is the first saved item's ID, formatted in invariant
        // culture.
        await LogSystemRecordAsync(
            user.Id,
            "إدخال أصناف سريع من الموبايل",
            $"تم حفظ دفعة أصناف سريعة (جديد: {inserted}، محدّث: {updated}) عبر تطبيق الموبايل.",
            "MOBILE_QUICK_ITEMS",
            "items",
            saved.FirstOrDefault()?.ItemId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Info",
            user.DeviceName,
            null,
            ct).ConfigureAwait(false);

        return new QuickItemsBatchResultDto(inserted, updated, saved);
    }
}
