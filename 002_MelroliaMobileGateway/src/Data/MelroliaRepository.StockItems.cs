/*
 * Reads item stock listings and per-item detail from a MySQL database for the mobile gateway.
 * StockAsync builds one paged query. It derives on-hand quantity by summing stock transactions,
 * where TransType 1 adds and 0 subtracts, and joins reorder levels, with optional store, category,
 * status, barcode and text filters. FindItemDetailsByBarcodeOrCodeAsync resolves a free-text query
 * to one ItemUnitID, trying exact matches before a substring fallback, and passes it to
 * ItemDetailsAsync. ItemDetailsAsync runs several queries on one open connection and assembles a
 * base row, store balances, sibling units, barcodes and recent movements. Cost figures become zero
 * whenever canViewCost is false.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Returns one page of item units with computed stock; a null storeId sums every store. Page
    /// values below 1 become 1, and pageSize is clamped to 10..500, so 3 becomes 10 and 1000
    /// becomes 500.
    /// </summary>
    public async Task<PagedResponse<StockItem>> StockAsync(
        string? search,
        int? storeId,
        int page,
        int pageSize,
        string? barcode = null,
        CancellationToken ct = default,
        bool canViewCost = true,
        int? categoryId = null,
        string? status = null)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 10, 500);

        await using var c = Connection();
        await c.OpenAsync(ct);

        // فلتر حالة المخزون
        var statusFilter = (status ?? "").Trim().ToLowerInvariant() switch
        {
            "available" => "AND ((CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي')) OR (IFNULL(q.Qty, 0) > 0 AND NOT (NOT (CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي')) AND IFNULL(q.Qty, 0) > 0 AND IFNULL(lv.ReorderQty, 0) > 0 AND IFNULL(q.Qty, 0) <= lv.ReorderQty)))",
            "low" => "AND (NOT (CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي')) AND IFNULL(q.Qty, 0) > 0 AND IFNULL(lv.ReorderQty, 0) > 0 AND IFNULL(q.Qty, 0) <= lv.ReorderQty)",
            "out" => "AND NOT (CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي')) AND IFNULL(q.Qty, 0) <= 0",
            "shortages" => "AND NOT (CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي')) AND (IFNULL(q.Qty, 0) <= 0 OR (NOT (CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي')) AND IFNULL(q.Qty, 0) > 0 AND IFNULL(lv.ReorderQty, 0) > 0 AND IFNULL(q.Qty, 0) <= lv.ReorderQty))",
            "service" => "AND (CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي'))",
            "packaging" => "AND (IFNULL(ic.CategoryName, '') LIKE '%تغليف%' OR IFNULL(iu.Notes, '') LIKE '%[تغليف]%')",
            _ => ""
        };

        // statusFilter is spliced into the WHERE clause, chosen from the trimmed, lowercased
        // status; null or unknown values add nothing. A unit counts as service when ItemType cast
        // to text is '2', 'Service' or the Arabic literal. "low" means non-service with ReorderQty
        // > 0 and 0 < Qty <= ReorderQty. "out" means non-service with Qty <= 0, and "shortages" is
        // out or low. "available" is service or positive stock that is not low. For example, with
        // Qty 3 and ReorderQty 5 the unit is low, while with Qty 6 it is available.
        await using var cmd = c.CreateCommand();
        // Quantity comes from the q subquery, limited by AffectsStockClause and the store. The
        // reorder level is the largest of ReorderQty and MinQty over the matching store rows. With
        // no store, the StoreID column reports 1 and StoreName a fixed label. Units of inactive
        // items are excluded, and a NULL IsActive counts as active. The barcode filter tries the
        // primary barcode, the item code or any active alternate barcode. Sorting by newest item,
        // then default unit, keeps paging stable.
        cmd.CommandText = $@"
SELECT iu.ItemUnitID,
       i.ItemID,
       IFNULL(i.ItemCode, ''),
       IFNULL(i.ItemName, ''),
       IFNULL(u.UnitName, 'قطعة'),
       iu.Barcode,
       COALESCE(@sid, 1) AS StoreID,
       COALESCE(st.StoreName, 'كل المخازن') AS StoreName,
       IFNULL(q.Qty, 0) AS Qty,
       IFNULL(iu.SalePrice1, 0) AS SalePrice1,
       IFNULL(iu.PurPrice, 0) AS PurPrice,
       IFNULL(iu.SalePrice2, 0) AS MinSalePrice,
       IFNULL(lv.ReorderQty, 0) AS ReorderQty,
       q.LastTransDate,
       IFNULL(iu.TrackExpiry, 0) AS TrackExpiry,
       IFNULL(iu.TracksSerial, 0) AS TracksSerial,
       CASE WHEN {"(CAST(IFNULL(i.ItemType, 0) AS CHAR) IN ('2', 'Service', 'خدمي'))"} THEN 1 ELSE 0 END AS IsService,
       IFNULL(iu.SalePrice2, 0) AS SalePrice2,
       IFNULL(iu.SalePrice3, 0) AS SalePrice3,
       IFNULL(iu.SalePrice4, 0) AS SalePrice4,
       IFNULL(ic.CategoryName, 'عام') AS CategoryName,
       IFNULL(i.CategoryID, 1) AS CategoryID,
       CASE WHEN IFNULL(ic.CategoryName, '') LIKE '%تغليف%' OR IFNULL(iu.Notes, '') LIKE '%[تغليف]%' THEN 1 ELSE 0 END AS IsPackagingMaterial
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
LEFT JOIN units u ON u.UnitID = iu.UnitID
LEFT JOIN itemcategories ic ON ic.CategoryID = i.CategoryID
LEFT JOIN stores st ON st.StoreID = @sid
LEFT JOIN (
    SELECT ItemUnitID,
           MAX(GREATEST(IFNULL(ReorderQty, 0), IFNULL(MinQty, 0))) AS ReorderQty
    FROM itemstore_levels
    WHERE (@sid IS NULL OR StoreID = @sid)
    GROUP BY ItemUnitID
) lv ON lv.ItemUnitID = iu.ItemUnitID
LEFT JOIN (
    SELECT ItemUnitID,
           SUM(CASE WHEN TransType = 1 THEN Quantity WHEN TransType = 0 THEN -Quantity ELSE 0 END) AS Qty,
           MAX(TransDate) AS LastTransDate
    FROM itemtransactions
    WHERE {AffectsStockClause}
      AND (@sid IS NULL OR StoreID = @sid)
    GROUP BY ItemUnitID
) q ON q.ItemUnitID = iu.ItemUnitID
WHERE CAST(IFNULL(i.IsActive, 1) AS UNSIGNED) = 1
  AND (@catId IS NULL OR i.CategoryID = @catId)
  {statusFilter}
  AND (@bc = '' OR iu.Barcode = @bc OR IFNULL(i.ItemCode, '') = @bc OR EXISTS (
        SELECT 1 FROM itemunit_barcodes b
        WHERE b.ItemUnitID = iu.ItemUnitID AND b.IsActive = 1 AND b.Barcode = @bc
      ))
  AND (@q = '' OR i.ItemName LIKE @like OR IFNULL(i.ItemCode, '') LIKE @like OR IFNULL(iu.Barcode, '') LIKE @like
       OR EXISTS (
        SELECT 1 FROM itemunit_barcodes b2
        WHERE b2.ItemUnitID = iu.ItemUnitID AND b2.IsActive = 1 AND b2.Barcode LIKE @like
      ))
ORDER BY i.ItemID DESC, iu.IsDefault DESC, iu.ItemUnitID ASC
LIMIT @take OFFSET @skip";

        // Blank search and barcode become '' so the @q = '' and @bc = '' branches switch those
        // filters off; a null storeId or categoryId binds as NULL and passes the IS NULL checks.
        var term = search?.Trim() ?? "";
        var barcodeTerm = barcode?.Trim() ?? "";
        cmd.Parameters.AddWithValue("@sid", storeId);
        cmd.Parameters.AddWithValue("@catId", categoryId);
        cmd.Parameters.AddWithValue("@bc", barcodeTerm);
        cmd.Parameters.AddWithValue("@q", term);
        cmd.Parameters.AddWithValue("@like", $"%{term}%");
        // One row beyond pageSize is requested so that another page can be detected without a
        // COUNT; for example, page 3 with pageSize 20 reads with OFFSET 40 and LIMIT 21.
        cmd.Parameters.AddWithValue("@take", pageSize + 1);
        cmd.Parameters.AddWithValue("@skip", (page - 1) * pageSize);

        var rows = new List<StockItem>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Arguments follow the SELECT column positions exactly, so reordering the SQL columns
            // means changing these indexes too. PurPrice at index 10 is zeroed without cost
            // permission, two flag arguments are fixed to false, and a NULL barcode or date stays
            // null.
            rows.Add(new StockItem(
                r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), r.GetInt32(6), r.GetString(7),
                r.GetDecimal(8), r.GetDecimal(9),
                canViewCost ? r.GetDecimal(10) : 0m,
                r.GetDecimal(11), r.GetDecimal(12),
                r.IsDBNull(13) ? null : r.GetDateTime(13),
                ToBool(r.GetValue(14)), ToBool(r.GetValue(15)), false, false,
                ToBool(r.GetValue(16)), r.GetDecimal(17), r.GetDecimal(18), r.GetDecimal(19),
                r.IsDBNull(20) ? "عام" : r.GetString(20),
                r.IsDBNull(21) ? 1 : r.GetInt32(21),
                ToBool(r.GetValue(22))));
        }

        // When the probe row arrived, it is dropped so that the page holds exactly pageSize rows
        // and hasMore is reported as true.
        var hasMore = rows.Count > pageSize;
        if (hasMore) rows.RemoveAt(rows.Count - 1);
        return new PagedResponse<StockItem>(rows, page, pageSize, hasMore);
    }

    /// <summary>
    /// Returns null for a blank query or when nothing matches, and otherwise the details of the
    /// single best-matching unit.
    /// </summary>
    public async Task<ItemDetailsResponse?> FindItemDetailsByBarcodeOrCodeAsync(string query, int? storeId, CancellationToken ct, bool canViewCost = true)
    {
        var q = (query ?? "").Trim();
        if (string.IsNullOrWhiteSpace(q)) return null;

        await using var c = Connection();
        await c.OpenAsync(ct);
        int? matchedItemUnitId = null;

        await using (var cmd = c.CreateCommand())
        {
            // Exact match on the primary barcode, an active alternate barcode or the item code.
            // The ranking prefers the primary barcode (0), then an alternate (1), then the code
            // (2), then the default unit, then the lowest ItemUnitID.
            cmd.CommandText = @"
SELECT iu.ItemUnitID
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
WHERE iu.Barcode = @q
   OR EXISTS (SELECT 1 FROM itemunit_barcodes b WHERE b.ItemUnitID = iu.ItemUnitID AND b.IsActive = 1 AND b.Barcode = @q)
   OR i.ItemCode = @q
ORDER BY
  CASE
    WHEN iu.Barcode = @q THEN 0
    WHEN EXISTS (SELECT 1 FROM itemunit_barcodes b WHERE b.ItemUnitID = iu.ItemUnitID AND b.IsActive = 1 AND b.Barcode = @q) THEN 1
    ELSE 2
  END,
  iu.IsDefault DESC,
  iu.ItemUnitID
LIMIT 1";
            cmd.Parameters.AddWithValue("@q", q);
            var scalar = await cmd.ExecuteScalarAsync(ct);
            // A null or DBNull scalar means no row matched, and matchedItemUnitId stays unset so
            // that the fallback runs.
            if (scalar != null && scalar != DBNull.Value)
                matchedItemUnitId = Convert.ToInt32(scalar);
        }

        // The fallback runs only after the exact lookup fails, matching the query as a substring
        // of the barcode, code or name. The default unit wins, then the lowest id.
        if (!matchedItemUnitId.HasValue)
        {
            await using var cmd = c.CreateCommand();
            cmd.CommandText = @"
SELECT iu.ItemUnitID
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
WHERE iu.Barcode LIKE @like
   OR i.ItemCode LIKE @like
   OR i.ItemName LIKE @like
ORDER BY iu.IsDefault DESC, iu.ItemUnitID
LIMIT 1";
            cmd.Parameters.AddWithValue("@like", $"%{q}%");
            var scalar = await cmd.ExecuteScalarAsync(ct);
            if (scalar != null && scalar != DBNull.Value)
                matchedItemUnitId = Convert.ToInt32(scalar);
        }

        if (!matchedItemUnitId.HasValue) return null;
        // storeId is passed on as the preferred store, which only orders store rows and does not
        // filter them out.
        return await ItemDetailsAsync(matchedItemUnitId.Value, ct, storeId, canViewCost);
    }

    /// <summary>
    /// Returns null if the unit has no row in view_items_detailed; otherwise all the other parts
    /// are gathered on this same connection.
    /// </summary>
    public async Task<ItemDetailsResponse?> ItemDetailsAsync(int itemUnitId, CancellationToken ct, int? preferredStoreId = null, bool canViewCost = true)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);

        StockItem? baseItem = null;

        await using (var cmd = c.CreateCommand())
        {
            // The view can yield several rows per unit, one per store. The ORDER BY puts the
            // preferred store's row first, or else the lowest StoreID, and LIMIT 1 keeps it.
            // Quantity is grouped by unit and store and joined on the same StoreID, so Qty matches
            // the chosen row's store.
            cmd.CommandText = @"
SELECT v.ItemUnitID, v.ItemID, IFNULL(v.ItemCode,''), v.ItemName, IFNULL(v.UnitName,''), v.Barcode,
       IFNULL(v.StoreID, 1), IFNULL(v.StoreName, 'المخزن الرئيسي'), IFNULL(q.Qty,0), IFNULL(v.SalePrice1,0), IFNULL(v.PurPrice,0),
       IFNULL(v.SalePrice2,0), IFNULL(v.ReorderQty,0), q.LastTransDate,
       IFNULL(iu.TrackExpiry,0), IFNULL(iu.TracksSerial,0), CASE WHEN CAST(i.ItemType AS CHAR) IN ('2', 'Service', 'خدمي') THEN 1 ELSE 0 END,
       IFNULL(iu.SalePrice2, IFNULL(v.SalePrice2, 0)), IFNULL(iu.SalePrice3, 0), IFNULL(iu.SalePrice4, 0),
       IFNULL(ic.CategoryName, 'عام'), IFNULL(i.CategoryID, 1),
       CASE WHEN IFNULL(ic.CategoryName, '') LIKE '%تغليف%' OR IFNULL(iu.Notes, '') LIKE '%[تغليف]%' THEN 1 ELSE 0 END AS IsPackagingMaterial
FROM view_items_detailed v
LEFT JOIN itemsunit iu ON iu.ItemUnitID = v.ItemUnitID
LEFT JOIN items i ON i.ItemID = v.ItemID
LEFT JOIN itemcategories ic ON ic.CategoryID = i.CategoryID
LEFT JOIN (
    SELECT ItemUnitID, StoreID,
           SUM(CASE WHEN TransType = 1 THEN Quantity WHEN TransType = 0 THEN -Quantity ELSE 0 END) AS Qty,
           MAX(TransDate) AS LastTransDate
    FROM itemtransactions
    WHERE AffectsStock = b'1' AND ItemUnitID = @iuid
    GROUP BY ItemUnitID, StoreID
) q ON q.ItemUnitID = v.ItemUnitID AND q.StoreID = v.StoreID
WHERE v.ItemUnitID = @iuid
ORDER BY CASE WHEN @psid IS NOT NULL AND v.StoreID = @psid THEN 0 ELSE 1 END, v.StoreID
LIMIT 1";
            cmd.Parameters.AddWithValue("@iuid", itemUnitId);
            cmd.Parameters.AddWithValue("@psid", preferredStoreId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                baseItem = new StockItem(
                    r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetString(4),
                    r.IsDBNull(5) ? null : r.GetString(5), r.GetInt32(6), r.GetString(7),
                    r.GetDecimal(8), r.GetDecimal(9),
                    canViewCost ? r.GetDecimal(10) : 0m,
                    r.GetDecimal(11), r.GetDecimal(12),
                    r.IsDBNull(13) ? null : r.GetDateTime(13),
                    ToBool(r.GetValue(14)), ToBool(r.GetValue(15)), false, false,
                    ToBool(r.GetValue(16)), r.GetDecimal(17), r.GetDecimal(18), r.GetDecimal(19),
                    r.IsDBNull(20) ? "عام" : r.GetString(20),
                    r.IsDBNull(21) ? 1 : r.GetInt32(21),
                    ToBool(r.GetValue(22)));
            }
        }

        // An unknown unit stops here, before the four remaining queries run.
        if (baseItem == null) return null;

        var storeBalances = new List<ItemStoreBalanceDto>();
        await using (var cmd = c.CreateCommand())
        {
            // Lists every store, including stores with no transactions for this unit, which the
            // LEFT JOIN and IFNULL report as 0. The default store comes first.
            cmd.CommandText = @"
SELECT s.StoreID, s.StoreName,
       IFNULL(SUM(CASE WHEN t.TransType = 1 THEN t.Quantity WHEN t.TransType = 0 THEN -t.Quantity ELSE 0 END), 0) AS Qty
FROM stores s
LEFT JOIN itemtransactions t ON t.StoreID = s.StoreID AND t.ItemUnitID = @iuid AND t.AffectsStock = b'1'
GROUP BY s.StoreID, s.StoreName
ORDER BY s.IsDefault DESC, s.StoreID";
            cmd.Parameters.AddWithValue("@iuid", itemUnitId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                storeBalances.Add(new ItemStoreBalanceDto(r.GetInt32(0), r.GetString(1), r.GetDecimal(2)));
        }

        var units = new List<ItemUnitPriceDto>();
        await using (var cmd = c.CreateCommand())
        {
            // Loads every unit of the same item, including the requested one, with its prices and
            // available quantity. That quantity is limited to the preferred store when one is
            // given and summed over all stores otherwise. The default unit comes first, then
            // smaller UnitFactory.
            cmd.CommandText = @"
SELECT iu.ItemUnitID,
       iu.UnitID,
       IFNULL(u.UnitName, 'وحدة'),
       IFNULL(iu.UnitFactory, 1),
       iu.Barcode,
       IFNULL(iu.SalePrice1, 0),
       IFNULL(iu.SalePrice2, 0),
       IFNULL(iu.SalePrice3, 0),
       IFNULL(iu.SalePrice4, 0),
       IFNULL(iu.PurPrice, 0),
       IFNULL(iu.IsDefault, 0),
       IFNULL((SELECT SUM(CASE WHEN t.TransType = 1 THEN t.Quantity WHEN t.TransType = 0 THEN -t.Quantity ELSE 0 END)
               FROM itemtransactions t
               WHERE t.ItemUnitID = iu.ItemUnitID AND t.AffectsStock = b'1'
                 AND (@psid IS NULL OR t.StoreID = @psid)), 0) AS AvailQty
FROM itemsunit iu
LEFT JOIN units u ON u.UnitID = iu.UnitID
WHERE iu.ItemID = @iid
ORDER BY iu.IsDefault DESC, iu.UnitFactory ASC, iu.ItemUnitID ASC";
            cmd.Parameters.AddWithValue("@iid", baseItem.ItemId);
            cmd.Parameters.AddWithValue("@psid", preferredStoreId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                units.Add(new ItemUnitPriceDto(
                    r.GetInt32(0),
                    r.GetInt32(1),
                    r.GetString(2),
                    r.GetDecimal(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.GetDecimal(5),
                    r.GetDecimal(6),
                    r.GetDecimal(7),
                    r.GetDecimal(8),
                    canViewCost ? r.GetDecimal(9) : 0m,
                    ToBool(r.GetValue(10)),
                    r.GetDecimal(11)));
            }
        }

        // Builds the barcode list in first-seen order: the base barcode, then each unit's barcode,
        // then active alternates. Blanks are skipped, and duplicates that differ only in letter
        // case are dropped.
        var barcodes = new List<string>();
        if (!string.IsNullOrWhiteSpace(baseItem.Barcode)) barcodes.Add(baseItem.Barcode);
        foreach (var u in units)
            if (!string.IsNullOrWhiteSpace(u.Barcode) && !barcodes.Contains(u.Barcode, StringComparer.OrdinalIgnoreCase))
                barcodes.Add(u.Barcode);

        await using (var cmd = c.CreateCommand())
        {
            // Alternate barcodes are read only for the requested unit, not for its sibling units.
            cmd.CommandText = "SELECT Barcode FROM itemunit_barcodes WHERE ItemUnitID = @iuid AND IsActive = 1";
            cmd.Parameters.AddWithValue("@iuid", itemUnitId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var b = r.GetString(0);
                if (!string.IsNullOrWhiteSpace(b) && !barcodes.Contains(b, StringComparer.OrdinalIgnoreCase))
                    barcodes.Add(b);
            }
        }

        var movements = new List<ItemMovementDto>();
        await using (var cmd = c.CreateCommand())
        {
            // Reads the ten latest stock-affecting transactions, newest first, with TransID
            // breaking ties within the same date.
            cmd.CommandText = @"
SELECT t.TransID, t.TransDate, t.StoreID, IFNULL(s.StoreName, ''), t.TransType, t.Quantity, IFNULL(t.Cost, 0), IFNULL(t.Notes, '')
FROM itemtransactions t
LEFT JOIN stores s ON s.StoreID = t.StoreID
WHERE t.ItemUnitID = @iuid AND t.AffectsStock = b'1'
ORDER BY t.TransDate DESC, t.TransID DESC
LIMIT 10";
            cmd.Parameters.AddWithValue("@iuid", itemUnitId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // TransType 1 maps to one Arabic direction label and every other value to the
                // other; the cost is zeroed without cost permission.
                movements.Add(new ItemMovementDto(
                    r.GetInt64(0), r.GetDateTime(1), r.GetInt32(2), r.GetString(3),
                    r.GetInt32(4) == 1 ? "وارد" : "صادر", r.GetDecimal(5),
                    canViewCost ? r.GetDecimal(6) : 0m, r.GetString(7)));
            }
        }

        // totalQty sums all store balances whatever the preferred store is, so it can differ from
        // baseItem's quantity. For example, balances of 5 and -2 give 3.
        var totalQty = storeBalances.Sum(x => x.Quantity);
        return new ItemDetailsResponse(baseItem, totalQty, barcodes, storeBalances, movements, units);
    }
}
