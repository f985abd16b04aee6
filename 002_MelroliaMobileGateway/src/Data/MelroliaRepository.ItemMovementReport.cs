/*
 * Builds an item card report for one item unit over a date range. It resolves the item through
 * ItemDetailsAsync, then runs four queries on one open connection: per-unit balances, per-store
 * balances, the opening balance before the range, and the ledger lines inside it. The selected
 * unit's factor comes from the unit query and is reused by the store, opening and ledger steps, so
 * that query must run first. Quantities are signed by TransType (1 adds, 0 subtracts), and the
 * ledger keeps a running balance that starts from the opening quantity. ResolveItemDocTypeLabel
 * turns each row's codes into a document label, and cost figures become 0 when canViewCost is
 * false.
 */
using System.Text;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>بطاقة مادة: رصيد أول المدة وحركات الوارد والصادر مع الرصيد الجاري وأرصدة الوحدات والمخازن.</summary>
    public async Task<ItemMovementReportResponse?> GetItemMovementReportAsync(
        int itemUnitId,
        int? storeId,
        DateOnly from,
        DateOnly to,
        bool includeAllUnits,
        bool canViewCost,
        CancellationToken ct)
    {
        // تفاصيل الصنف الأساسية
        var details = await ItemDetailsAsync(itemUnitId, ct, storeId, canViewCost);
        // A null from ItemDetailsAsync ends the report with null before any connection is opened
        // here, so callers never get a partial result.
        if (details == null) return null;

        var itemId = details.Item.ItemId;
        // Any storeId of zero or less becomes null, which every store filter below reads as all
        // stores; storeId 0 and storeId null therefore give the same report.
        var cleanStoreId = storeId is > 0 ? storeId.Value : (int?)null;
        var fromDt = from.ToDateTime(TimeOnly.MinValue);
        // The upper bound is midnight of the day after the to date, used with a strict less-than,
        // so every time on the to date is included; a range where from equals to still covers that
        // whole day.
        var toExclDt = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        await using var conn = Connection();
        await conn.OpenAsync(ct);

        // ── جلب وحدات الصنف مع الرصيد لكل وحدة ──
        var rawUnits = new List<(int UnitId, int UnitFactId, string UnitName, decimal Factor,
            string? Barcode, bool IsDefault, decimal DirectQty, (decimal SalePrice, decimal PurPrice) Prices)>();
        await using (var uCmd = conn.CreateCommand())
        {
            // For each unit of the item, sums stock-affecting transactions (in minus out),
            // optionally for one store; units with no transactions still appear through the LEFT
            // JOIN with 0. Rows come default unit first, then by ascending factor.
            uCmd.CommandText = """
                SELECT iu.ItemUnitID,
                       IFNULL(iu.UnitID, 1),
                       IFNULL(u.UnitName, 'قطعة'),
                       IFNULL(iu.UnitFactory, 1),
                       iu.Barcode,
                       IFNULL(iu.IsDefault, 0),
                       IFNULL(ub.DirectQty, 0),
                       IFNULL(iu.SalePrice1, 0),
                       IFNULL(iu.PurPrice, 0)
                FROM itemsunit iu
                LEFT JOIN units u ON u.UnitID = iu.UnitID
                LEFT JOIN (
                    SELECT t.ItemUnitID,
                           IFNULL(SUM(CASE WHEN t.TransType = 1 THEN t.Quantity WHEN t.TransType = 0 THEN -t.Quantity ELSE 0 END), 0) AS DirectQty
                    FROM itemtransactions t
                    INNER JOIN itemsunit iu2 ON iu2.ItemUnitID = t.ItemUnitID
                    WHERE iu2.ItemID = @iid AND t.AffectsStock = b'1'
                      AND (@sid IS NULL OR t.StoreID = @sid)
                    GROUP BY t.ItemUnitID
                ) ub ON ub.ItemUnitID = iu.ItemUnitID
                WHERE iu.ItemID = @iid
                ORDER BY iu.IsDefault DESC, iu.UnitFactory ASC, iu.ItemUnitID ASC
                """;
            uCmd.Parameters.AddWithValue("@iid", itemId);
            // DBNull is bound when no store is chosen so that the @sid IS NULL test in the SQL is
            // true and the store filter is lifted.
            uCmd.Parameters.AddWithValue("@sid", (object?)cleanStoreId ?? DBNull.Value);
            await using var ur = await uCmd.ExecuteReaderAsync(ct);
            while (await ur.ReadAsync(ct))
            {
                // A factor of zero or less is kept as 1 so later divisions by the factor cannot
                // divide by zero; the purchase price is replaced by 0 when cost is hidden.
                var factor = ur.GetDecimal(3);
                rawUnits.Add((
                    ur.GetInt32(0),
                    ur.GetInt32(1),
                    ur.GetString(2),
                    factor > 0m ? factor : 1m,
                    ur.IsDBNull(4) ? null : ur.GetString(4),
                    ToBool(ur.GetValue(5)),
                    ur.GetDecimal(6),
                    (ur.GetDecimal(7), canViewCost ? ur.GetDecimal(8) : 0m)));
            }
        }

        // Converts each unit's own balance to base units and adds them; e.g. 10 pieces at factor 1
        // plus 2 boxes at factor 12 gives 34.
        var totalBaseQty = rawUnits.Sum(u => u.DirectQty * u.Factor);
        var selectedFactor = 1m;
        var selectedUnitName = details.Item.Unit;

        // Looks up the requested item unit among the rows; if it is not found, the factor stays 1
        // and the unit name comes from the item details.
        foreach (var ch in rawUnits)
        {
            if (ch.UnitId == itemUnitId)
            {
                selectedFactor = ch.Factor > 0m ? ch.Factor : 1m;
                selectedUnitName = ch.UnitName;
                break;
            }
        }

        // DirectQty is only what moved in that unit, while the total is the whole base stock
        // expressed in that unit; with the 34 above, the box row shows 2 direct and 34 / 12 ≈ 2.83
        // in total.
        var unitBalances = rawUnits.Select(u => new ItemUnitBalanceSummaryDto(
            u.UnitId,
            u.UnitFactId,
            u.UnitName,
            u.Factor,
            string.IsNullOrWhiteSpace(u.Barcode) ? null : u.Barcode,
            u.IsDefault,
            u.DirectQty,
            totalBaseQty / u.Factor,
            u.Prices.SalePrice,
            u.Prices.PurPrice)).ToList();

        // ── رصيد المخازن ──
        var storeBalances = new List<ItemStoreBalanceSummaryDto>();
        var selectedStoreName = "كل المخازن";
        {
            await using var stCmd = conn.CreateCommand();
            // Unlike the other queries, this one ignores the store filter and returns every store,
            // including stores with no movements of the item (their sums come out 0). DirectQty
            // counts only the selected item unit; BaseQty counts all the item's units scaled to
            // base units.
            stCmd.CommandText = """
                SELECT s.StoreID,
                       IFNULL(s.StoreName, 'مخزن'),
                       IFNULL(s.IsDefault, 0),
                       IFNULL(SUM(CASE
                         WHEN t.ItemUnitID = @iuid AND t.TransType = 1 THEN t.Quantity
                         WHEN t.ItemUnitID = @iuid AND t.TransType = 0 THEN -t.Quantity
                         ELSE 0 END), 0) AS DirectQty,
                       IFNULL(SUM(CASE
                         WHEN t.TransType = 1 THEN t.Quantity * IFNULL(iu.UnitFactory, 1)
                         WHEN t.TransType = 0 THEN -t.Quantity * IFNULL(iu.UnitFactory, 1)
                         ELSE 0 END), 0) AS BaseQty
                FROM stores s
                LEFT JOIN itemtransactions t
                  ON t.StoreID = s.StoreID
                  AND t.AffectsStock = b'1'
                  AND t.ItemUnitID IN (SELECT ItemUnitID FROM itemsunit WHERE ItemID = @iid)
                LEFT JOIN itemsunit iu ON iu.ItemUnitID = t.ItemUnitID
                GROUP BY s.StoreID, s.StoreName, s.IsDefault
                ORDER BY s.IsDefault DESC, s.StoreID ASC
                """;
            stCmd.Parameters.AddWithValue("@iuid", itemUnitId);
            stCmd.Parameters.AddWithValue("@iid", itemId);
            await using var sr = await stCmd.ExecuteReaderAsync(ct);
            while (await sr.ReadAsync(ct))
            {
                var rowStoreId = sr.GetInt32(0);
                var sName = sr.GetString(1);
                // The chosen store's name is taken from this list; when no store was chosen, or
                // its id matches no row, the name keeps its default label.
                if (cleanStoreId.HasValue && rowStoreId == cleanStoreId.Value)
                    selectedStoreName = sName;

                var directQty = sr.GetDecimal(3);
                var baseQty = sr.GetDecimal(4);
                // Converts the base quantity into the selected unit; e.g. 34 base units with a
                // selected factor of 12 gives about 2.83.
                var storeTotal = baseQty / selectedFactor;

                storeBalances.Add(new ItemStoreBalanceSummaryDto(
                    rowStoreId, sName, ToBool(sr.GetValue(2)), directQty, storeTotal));
            }
        }

        // ── أول المدة ──
        var useMultiUnit = includeAllUnits && unitBalances.Count > 1;
        // Multi-unit mode needs both the request flag and more than one unit. In that mode,
        // transactions of all the item's units are read, and each quantity is scaled by its own
        // factor over the selected factor. Otherwise only the selected item unit's raw quantities
        // are read. Both SQL fragments are fixed strings chosen by a bool, and all values travel
        // as parameters.
        var unitScopeCond = useMultiUnit ? "iu.ItemID = @iid" : "t.ItemUnitID = @iuid";
        var openUnitExpr = useMultiUnit ? "(t.Quantity * IFNULL(iu.UnitFactory, 1) / @selFactor)" : "t.Quantity";

        decimal openingQty = 0m;
        decimal openingVal = 0m;

        await using (var opCmd = conn.CreateCommand())
        {
            // Sums everything before the first day of the range, using the same unit scope and
            // store filter as the ledger, so the running balance continues from this figure. Value
            // uses TotalCostBC when present, otherwise quantity times cost.
            opCmd.CommandText = $"""
                SELECT IFNULL(SUM(CASE WHEN t.TransType = 1 THEN {openUnitExpr} WHEN t.TransType = 0 THEN -{openUnitExpr} ELSE 0 END), 0),
                       IFNULL(SUM(CASE
                         WHEN t.TransType = 1 THEN IFNULL(t.TotalCostBC, t.Quantity * IFNULL(t.Cost, 0))
                         WHEN t.TransType = 0 THEN -IFNULL(t.TotalCostBC, t.Quantity * IFNULL(t.Cost, 0))
                         ELSE 0 END), 0)
                FROM itemtransactions t
                INNER JOIN itemsunit iu ON iu.ItemUnitID = t.ItemUnitID
                WHERE {unitScopeCond}
                  AND t.{AffectsStockClause}
                  AND (@sid IS NULL OR t.StoreID = @sid)
                  AND t.TransDate < @fromDt
                """;
            opCmd.Parameters.AddWithValue("@iid", itemId);
            opCmd.Parameters.AddWithValue("@iuid", itemUnitId);
            opCmd.Parameters.AddWithValue("@selFactor", selectedFactor);
            opCmd.Parameters.AddWithValue("@sid", (object?)cleanStoreId ?? DBNull.Value);
            opCmd.Parameters.AddWithValue("@fromDt", fromDt);
            await using var opr = await opCmd.ExecuteReaderAsync(ct);
            if (await opr.ReadAsync(ct))
            {
                openingQty = opr.GetDecimal(0);
                // Forcing the value to 0 when cost is hidden, together with the zeroed ledger
                // costs, makes every value total and the closing value 0.
                openingVal = canViewCost ? opr.GetDecimal(1) : 0m;
            }
        }

        // ── سطور دفتر الحركة مع الهوية المرجعية الكاملة ──
        var lines = new List<ItemMovementLedgerLineDto>();
        var runningQty = openingQty;
        var totalInQty = 0m;
        var totalOutQty = 0m;
        var totalInVal = 0m;
        var totalOutVal = 0m;

        await using (var lCmd = conn.CreateCommand())
        {
            // Rows are ordered by date, then TransID, so the running balance builds
            // chronologically with a stable order for ties. The invoice join uses t.InvoiceID when
            // it is set; otherwise it matches RefID to an invoice whose InvoiceRef equals RefType.
            // The stock-count join applies only for OpType 90–92 or RefType 90 and reads RefID as
            // the count id. At most 1500 rows are returned.
            lCmd.CommandText = $"""
                SELECT t.TransID,
                       t.TransDate,
                       IFNULL(t.StoreID, 1),
                       IFNULL(s.StoreName, 'مخزن'),
                       t.ItemUnitID,
                       IFNULL(u.UnitName, 'قطعة'),
                       IFNULL(iu.UnitFactory, 1),
                       IFNULL(t.TransType, 1),
                       IFNULL(t.OpType, 0),
                       IFNULL(t.RefType, 0),
                       IFNULL(t.RefID, 0),
                       IFNULL(t.InvoiceID, 0),
                       inv.InvoiceType,
                       IFNULL(inv.InvoiceCode, ''),
                       COALESCE(NULLIF(TRIM(inv.AccName), ''), acc.AccountName, ''),
                       IFNULL(t.Quantity, 0),
                       IFNULL(t.Cost, 0),
                       IFNULL(t.TotalCostBC, IFNULL(t.Quantity, 0) * IFNULL(t.Cost, 0)),
                       IFNULL(t.Notes, ''),
                       COALESCE(NULLIF(usr.FullName, ''), usr.UserName, ''),
                       IFNULL(sc.CountCode, ''),
                       inv.InvoiceID AS ResolvedInvID
                FROM itemtransactions t
                INNER JOIN itemsunit iu ON iu.ItemUnitID = t.ItemUnitID
                LEFT JOIN units u ON u.UnitID = iu.UnitID
                LEFT JOIN stores s ON s.StoreID = t.StoreID
                LEFT JOIN invoices inv ON (inv.InvoiceID = t.InvoiceID OR (t.InvoiceID IS NULL AND inv.InvoiceID = t.RefID AND inv.InvoiceRef = t.RefType))
                LEFT JOIN accounts acc ON acc.AccountID = inv.AccID
                LEFT JOIN users usr ON usr.UserID = t.UserID
                LEFT JOIN melrolia_stock_counts sc ON ((t.OpType IN (90, 91, 92) OR t.RefType = 90) AND sc.CountID = t.RefID)
                WHERE {unitScopeCond}
                  AND t.{AffectsStockClause}
                  AND (@sid IS NULL OR t.StoreID = @sid)
                  AND t.TransDate >= @fromDt
                  AND t.TransDate < @toExclDt
                ORDER BY t.TransDate ASC, t.TransID ASC
                LIMIT 1500
                """;
            lCmd.Parameters.AddWithValue("@iid", itemId);
            lCmd.Parameters.AddWithValue("@iuid", itemUnitId);
            lCmd.Parameters.AddWithValue("@sid", (object?)cleanStoreId ?? DBNull.Value);
            lCmd.Parameters.AddWithValue("@fromDt", fromDt);
            lCmd.Parameters.AddWithValue("@toExclDt", toExclDt);
            await using var lr = await lCmd.ExecuteReaderAsync(ct);
            while (await lr.ReadAsync(ct))
            {
                var transId = lr.GetInt64(0);
                var transDate = lr.GetDateTime(1);
                var sid = lr.GetInt32(2);
                var sName = lr.GetString(3);
                var rowUnitId = lr.GetInt32(4);
                var rowUnitName = lr.GetString(5);
                var rowFactor = lr.GetDecimal(6);
                // A non-positive factor is treated as 1, as in the unit query, so a zero factor
                // cannot zero the scaled quantity.
                if (rowFactor <= 0m) rowFactor = 1m;

                var transType = lr.GetInt32(7); // 0=out,1=in
                var opType = lr.GetInt32(8);
                var refType = lr.GetInt32(9);
                var refId = lr.GetInt64(10);
                var invoiceId = lr.GetInt32(11);
                var invoiceTypeRaw = lr.IsDBNull(12) ? (int?)null : lr.GetInt32(12);
                var invoiceCode = lr.GetString(13).Trim();
                var invoiceAccount = lr.GetString(14).Trim();
                var qtyRaw = lr.GetDecimal(15);
                var cost = canViewCost ? lr.GetDecimal(16) : 0m;
                var totalCost = canViewCost ? lr.GetDecimal(17) : 0m;
                var notes = lr.GetString(18).Trim();
                var userName = lr.GetString(19).Trim();
                var countCode = lr.GetString(20).Trim();
                var invIdResolved = lr.IsDBNull(21) ? 0 : lr.GetInt32(21);
                // The invoice id found by the join wins over the raw InvoiceID column, so
                // movements linked only through RefID and RefType still carry an invoice id.
                var effectiveInvId = invIdResolved > 0 ? invIdResolved : invoiceId;

                // الكمية المعروضة بالوحدة المختارة
                var displayQty = useMultiUnit ? qtyRaw * rowFactor / selectedFactor : qtyRaw;
                // In multi-unit mode displayQty is qtyRaw × rowFactor / selectedFactor: 2 boxes at
                // factor 12 shown in pieces (factor 1) gives 24, and 6 pieces shown in boxes gives
                // 0.5. A TransType other than 0 or 1 moves no quantity.
                var inQ = transType == 1 ? displayQty : 0m;
                var outQ = transType == 0 ? displayQty : 0m;
                runningQty += inQ - outQ;
                totalInQty += inQ;
                totalOutQty += outQ;
                // For the value totals, every row whose TransType is not 1 goes on the out side.
                if (transType == 1) totalInVal += totalCost;
                else totalOutVal += totalCost;

                // نوع المستند التشغيلي
                var docType = ResolveItemDocTypeLabel(transType, opType, refType, effectiveInvId, invoiceTypeRaw, "", countCode);

                // مرجع العرض
                string referenceNo;
                // The reference shown prefers the invoice code, then the stock-count code, then
                // RefID, and finally the transaction id.
                if (!string.IsNullOrEmpty(invoiceCode)) referenceNo = invoiceCode;
                else if (!string.IsNullOrEmpty(countCode)) referenceNo = countCode;
                else if (refId > 0) referenceNo = refId.ToString();
                else referenceNo = transId.ToString();

                lines.Add(new ItemMovementLedgerLineDto(
                    TransId: transId,
                    TransDate: transDate,
                    StoreId: sid,
                    StoreName: sName,
                    ItemUnitId: rowUnitId,
                    UnitName: rowUnitName,
                    UnitFactor: rowFactor,
                    TransType: transType,
                    OpType: opType,
                    DocTypeLabel: docType,
                    DocCode: referenceNo,
                    InvoiceId: effectiveInvId > 0 ? effectiveInvId : null,
                    PartyName: string.IsNullOrEmpty(invoiceAccount) ? null : invoiceAccount,
                    RawQuantity: qtyRaw,
                    InQuantity: inQ,
                    OutQuantity: outQ,
                    RunningBalance: runningQty,
                    UnitCost: cost,
                    TotalCost: totalCost,
                    Notes: string.IsNullOrEmpty(notes) ? null : notes,
                    UserName: string.IsNullOrEmpty(userName) ? null : userName));
            }
        }

        // Closing figures are the opening values plus the lines actually read, so with the
        // 1500-row cap they cover only the returned lines. In single-unit mode they concern the
        // selected item unit alone, not the item's total stock.
        var closingQty = openingQty + totalInQty - totalOutQty;
        var closingVal = openingVal + totalInVal - totalOutVal;

        // The item copy reports the chosen store (0 for all stores) and replaces its quantity with
        // the ledger's closing quantity in the selected unit.
        var scopedItem = details.Item with
        {
            StoreId = cleanStoreId ?? 0,
            Store = selectedStoreName,
            Quantity = closingQty,
        };

        // IncludeAllUnits simply echoes the request flag, because useMultiUnit can be true only
        // when includeAllUnits is. A single-unit item may therefore report true while the ledger
        // ran in single-unit mode.
        return new ItemMovementReportResponse(
            Item: scopedItem,
            SelectedItemUnitId: itemUnitId,
            SelectedUnitName: selectedUnitName,
            SelectedUnitFactor: selectedFactor,
            SelectedStoreId: cleanStoreId,
            SelectedStoreName: selectedStoreName,
            IncludeAllUnits: useMultiUnit || includeAllUnits,
            OpeningQuantity: openingQty,
            TotalInQuantity: totalInQty,
            TotalOutQuantity: totalOutQty,
            ClosingQuantity: closingQty,
            OpeningValue: openingVal,
            TotalInValue: totalInVal,
            TotalOutValue: totalOutVal,
            ClosingValue: closingVal,
            UnitBalances: unitBalances,
            StoreBalances: storeBalances,
            Lines: lines);
    }

    /// <summary>
    /// Picks a label by precedence: a known invoice type first, then a transfer code, then
    /// stock-count signs (count code, OpType 90–92 or RefType 90), then the OpType map.
    /// Direction-based fallbacks apply at the invoice stage and the final stage. The report passes
    /// an empty transferCode, so transfers are labelled through OpType codes 40 and 41.
    /// </summary>
    private static string ResolveItemDocTypeLabel(
        int transType,
        int opType,
        int refType,
        int invoiceId,
        int? invoiceType,
        string transferCode,
        string countCode)
    {
        // مستند فاتورة
        if (invoiceId > 0 && invoiceType.HasValue)
        {
            return invoiceType.Value switch
            {
                0 => "فاتورة مشتريات",
                1 => "فاتورة مبيعات",
                2 => "مردود مشتريات",
                3 => "مردود مبيعات",
                4 => "بضاعة أول المدة",
                5 => "إخراج مخزني",
                6 => "شراء مستهلك",
                7 => "فاتورة خدمات",
                _ => transType == 1 ? "فاتورة توريد" : "فاتورة صرف",
            };
        }

        // تحويل مخزني
        if (!string.IsNullOrWhiteSpace(transferCode))
            return transType == 1 ? "تحويل مخزني وارد" : "تحويل مخزني صادر";

        // تسوية جرد
        var isCount = !string.IsNullOrWhiteSpace(countCode) || opType is >= 90 and <= 92;
        // RefType 90 alone marks a count adjustment even without a count code or a count OpType;
        // the direction then picks increase or decrease.
        if (isCount || refType == 90)
            return transType == 1 ? "تسوية جرد (زيادة)" : "تسوية جرد (نقصان)";

        return opType switch
        {
            1 => "رصيد افتتاحي",
            99 => "بضاعة أول المدة",
            2 => "فاتورة مشتريات",
            21 => "مردود مشتريات",
            3 => "فاتورة مبيعات",
            31 => "مردود مبيعات",
            40 => "تحويل مخزني صادر",
            41 => "تحويل مخزني وارد",
            50 => "تسوية مخزنية (نقصان)",
            51 => "تسوية مخزنية (زيادة)",
            6 => "إتلاف مخزني",
            7 => "إخراج مخزني",
            60 => "تحويل وحدات (خروج)",
            61 => "تحويل وحدات (دخول)",
            80 => "صرف إنتاج",
            81 => "استلام إنتاج",
            _ => transType == 1 ? "حركة وارد مخزني" : "حركة صادر مخزني",
        };
    }
}
