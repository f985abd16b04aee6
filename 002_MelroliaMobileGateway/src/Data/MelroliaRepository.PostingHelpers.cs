/*
 * Builds a period report of expenses and revenues from vouchers, and provides helpers that post
 * documents inside a caller's MySQL connection and transaction. The report loads vouchers, keeps
 * those within the date range, sorts each into expense, revenue, supply or payment totals, and
 * groups expenses and revenues by account with their share of the total. The helpers check that a
 * fiscal year is open for a document date, refuse a store frozen by an open stock-count session,
 * read an item unit's stock and unit cost, consume FIFO cost layers for a sales invoice line,
 * resolve posting-rule accounts, reject parent accounts and reserve sales invoice numbers. Every
 * helper runs its commands on the transaction it is given, so the share locks and FOR UPDATE locks
 * they take last until the caller commits or rolls back. Rule violations surface as
 * InvalidOperationException with a user-facing message.
 */
using System.Data;
using System.Data.Common;
using Melrolia.MobileGateway.Models;
namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Produces the report in one in-memory pass: expense and revenue vouchers add to their totals
    /// and to a per-account group, and every other voucher adds to supply or payment by its type.
    /// </summary>
    public async Task<ExpensesRevenuesReportResponse> GetExpensesRevenuesReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The date range is not passed to this call; range filtering happens in memory below, so
        // the report can only cover vouchers this call returns.
        var vouchers = await GetVouchersAsync(null, 400, ct);
        var fromDt = from.ToDateTime(TimeOnly.MinValue);
        // TimeOnly.MaxValue makes the upper bound cover the whole last day, so a voucher stamped
        // late in the evening on `to` still passes the filter.
        var toDt = to.ToDateTime(TimeOnly.MaxValue);
        var inRange = vouchers.Where(v => v.VoucherDate >= fromDt && v.VoucherDate <= toDt).ToList();
        decimal totalExpenses = 0m;
        var totalExpensesCount = 0;
        decimal totalRevenues = 0m;
        var totalRevenuesCount = 0;
        decimal totalPayment = 0m;
        var totalPaymentCount = 0;
        decimal totalSupply = 0m;
        var totalSupplyCount = 0;
        var expenseByAccount = new Dictionary<int, (string Code, string Name, int Count, decimal Amount)>();
        var revenueByAccount = new Dictionary<int, (string Code, string Name, int Count, decimal Amount)>();
        foreach (var v in inRange)
        {
            // EntrySource and AccountCode are trimmed and null-coalesced so that missing values
            // fall through to the code-prefix and type checks instead of throwing.
            var es = (v.EntrySource ?? "").Trim().ToUpperInvariant();
            var code = (v.AccountCode ?? "").Trim();
            // Classification uses either the entry source or the account code prefix. For example,
            // code "512" makes a type-1 voucher an expense, but the same code on a type-2 voucher
            // is not revenue and ends up in supply.
            var isExpense = es == "EXPENSE" || code.StartsWith("3", StringComparison.Ordinal) || code.StartsWith("5", StringComparison.Ordinal);
            var isRevenue = es == "REVENUE" || code.StartsWith("4", StringComparison.Ordinal);
            // The expense check runs first and ends with continue, so a voucher never counts in
            // two buckets.
            if (isExpense && v.VoucherType == 1)
            {
                totalExpenses += v.Amount;
                totalExpensesCount += 1;
                // Groups are keyed by AccountId. Code and name are overwritten from the latest
                // voucher, while the count and amount accumulate.
                if (expenseByAccount.TryGetValue(v.AccountId, out var cur))
                {
                    expenseByAccount[v.AccountId] = (v.AccountCode ?? "", v.AccountName, cur.Count + 1, cur.Amount + v.Amount);
                }
                else
                {
                    expenseByAccount[v.AccountId] = (v.AccountCode ?? "", v.AccountName, 1, v.Amount);
                }
                continue;
            }
            if (isRevenue && v.VoucherType == 2)
            {
                totalRevenues += v.Amount;
                totalRevenuesCount += 1;
                if (revenueByAccount.TryGetValue(v.AccountId, out var cur))
                {
                    revenueByAccount[v.AccountId] = (v.AccountCode ?? "", v.AccountName, cur.Count + 1, cur.Amount + v.Amount);
                }
                else
                {
                    revenueByAccount[v.AccountId] = (v.AccountCode ?? "", v.AccountName, 1, v.Amount);
                }
                continue;
            }
            // Anything not classified above is supply when its type is 2 and payment for any other
            // type, including type-1 vouchers that failed the expense test.
            if (v.VoucherType == 2)
            {
                totalSupply += v.Amount;
                totalSupplyCount += 1;
            }
            else
            {
                totalPayment += v.Amount;
                totalPaymentCount += 1;
            }
        }

        // Each share is computed from unrounded amounts and rounded to one decimal: 250 of a 1000
        // total gives 25.0. The guard returns 0 when the total is zero or negative, which avoids a
        // division by zero.
        var topExpenses = expenseByAccount
            .Select(kv => new CategoryBreakdownItemDto(
                kv.Key,
                kv.Value.Code,
                kv.Value.Name,
                kv.Value.Count,
                RoundToMoney(kv.Value.Amount),
                totalExpenses > 0m ? Math.Round(kv.Value.Amount * 100m / totalExpenses, 1) : 0m))
            .OrderByDescending(x => x.TotalAmount)
            .ToList();
        var topRevenues = revenueByAccount
            .Select(kv => new CategoryBreakdownItemDto(
                kv.Key,
                kv.Value.Code,
                kv.Value.Name,
                kv.Value.Count,
                RoundToMoney(kv.Value.Amount),
                totalRevenues > 0m ? Math.Round(kv.Value.Amount * 100m / totalRevenues, 1) : 0m))
            .OrderByDescending(x => x.TotalAmount)
            .ToList();
        // The net result is rounded once from the unrounded sums. For example, supply 1000 plus
        // revenues 200, minus payment 300 plus expenses 400, gives 500.
        var netPeriodResult = RoundToMoney((totalSupply + totalRevenues) - (totalPayment + totalExpenses));
        // The filtered voucher list is returned along with the totals.
        return new ExpensesRevenuesReportResponse(
            from,
            to,
            RoundToMoney(totalExpenses),
            totalExpensesCount,
            RoundToMoney(totalRevenues),
            totalRevenuesCount,
            RoundToMoney(totalSupply),
            totalSupplyCount,
            RoundToMoney(totalPayment),
            totalPaymentCount,
            netPeriodResult,
            topExpenses,
            topRevenues,
            inRange);
    }

    /// <summary>
    /// Resolves the fiscal year for a posting date under a share lock so that the year cannot be
    /// closed concurrently before the caller commits. A containing year is used when it is open.
    /// Otherwise the newest non-closed year is used, but only when the date falls inside its range.
    /// </summary>
    private static async Task<FiscalYearContext> EnsureOpenFiscalYearForDateAsync(
        MySqlConnector.MySqlConnection c, MySqlConnector.MySqlTransaction tx,
        DateTime date, CancellationToken ct)
    {
        // Find any fiscal year containing this date
        const string sqlAny = @"
SELECT FiscalYearID, IFNULL(Name,''), StartDate, EndDate, IFNULL(IsClosed, 0), IFNULL(BaseCurrencyID, 1)
FROM fiscal_years
WHERE @d >= DATE(StartDate) AND @d <= DATE(EndDate)
ORDER BY FiscalYearID DESC
LIMIT 1
LOCK IN SHARE MODE";
        // When years overlap, ORDER BY FiscalYearID DESC picks the newest one that contains the
        // date.
        await using var cmd = new MySqlConnector.MySqlCommand(sqlAny, c, tx);
        cmd.Parameters.AddWithValue("@d", date.Date);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
        {
            // Fallback: latest fiscal year that is not closed.
            await r.DisposeAsync();
            await using var fbCmd = new MySqlConnector.MySqlCommand(@"
SELECT FiscalYearID, IFNULL(Name,''), StartDate, EndDate, IFNULL(IsClosed, 0), IFNULL(BaseCurrencyID, 1)
FROM fiscal_years
WHERE IFNULL(IsClosed, 0) = 0
ORDER BY FiscalYearID DESC
LIMIT 1
LOCK IN SHARE MODE", c, tx);
            await using var fr = await fbCmd.ExecuteReaderAsync(ct);
            if (!await fr.ReadAsync(ct))
            {
                throw new InvalidOperationException("لا توجد سنة مالية مفتوحة في النظام.");
            }
            var openName = fr.GetString(1);
            var openStart = fr.GetDateTime(2).Date;
            var openEnd = fr.GetDateTime(3).Date;
            // Comparison uses date parts only, so a document time of day cannot push a boundary
            // date outside the range.
            if (date.Date < openStart || date.Date > openEnd)
            {
                throw new InvalidOperationException(
                    $"تاريخ المستند ({date:yyyy-MM-dd}) خارج مدى السنة المالية المفتوحة ({openName}: {openStart:yyyy-MM-dd} إلى {openEnd:yyyy-MM-dd}).");
            }
            return new FiscalYearContext(fr.GetInt32(0), openName, openStart, openEnd, fr.GetInt32(5));
        }
        var isClosed = ToBool(r.GetValue(4));
        var fyName = r.GetString(1);
        // A closed containing year is rejected outright; the fallback search is not tried in that
        // case.
        if (isClosed)
        {
            throw new InvalidOperationException($"السنة المالية ({fyName}) مغلقة ولا تقبل ترحيل مستندات جديدة.");
        }
        return new FiscalYearContext(r.GetInt32(0), fyName, r.GetDateTime(2).Date, r.GetDateTime(3).Date, r.GetInt32(5));
    }

    /// <summary>
    /// The lookup only considers open sessions whose ExpiresAt is still in the future, so expired
    /// sessions never freeze a store. The share lock keeps the session row stable until the caller
    /// finishes.
    /// </summary>
    private static async Task EnsureStoreNotFrozenByOtherUserAsync(
        MySqlConnector.MySqlConnection c, MySqlConnector.MySqlTransaction tx,
        int storeId, int currentUserId, bool allowSelfSession, CancellationToken ct)
    {
        // When allowSelfSession is false, any active session freezes the store.
        // When allowSelfSession is true, only other users' sessions freeze it.
        const string sql = @"
SELECT SessionID, StartedBy
FROM melrolia_stock_count_sessions
WHERE StoreID = @sid AND Status = 'مفتوحة' AND ExpiresAt > NOW()
LIMIT 1
LOCK IN SHARE MODE";
        await using var cmd = new MySqlConnector.MySqlCommand(sql, c, tx);
        cmd.Parameters.AddWithValue("@sid", storeId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct))
        {
            var startedBy = r.GetInt32(1);
            // Example: if user 7 holds the session and allowSelfSession is true, user 7 passes and
            // user 8 is rejected. With allowSelfSession false, both are rejected.
            if (!allowSelfSession || startedBy != currentUserId)
            {
                throw new InvalidOperationException($"المخزن رقم ({storeId}) مجمّد حالياً بسبب جلسة جرد مخزني مفتوحة. أغلِق جلسة الجرد أو اعتمدها أولاً.");
            }
        }
    }

    /// <summary>
    /// Returns a snapshot of an item unit in a store: metadata, the quantity on hand from
    /// transactions, and a unit cost taken from open cost layers, the purchase price or the last
    /// positive transaction cost, in that order.
    /// </summary>
    private static async Task<ItemStockCostSnapshot> ReadItemStockAndCostAsync(
        MySqlConnector.MySqlConnection c, MySqlConnector.MySqlTransaction tx,
        int itemUnitId, int storeId, bool lockForUpdate, CancellationToken ct)
    {
        // 1) Item metadata
        const string metaSql = @"
SELECT iu.ItemID, IFNULL(i.ItemCode,''), i.ItemName, IFNULL(u.UnitName,''), iu.Barcode,
       IFNULL(iu.PurPrice, 0), IFNULL(iu.SalePrice1, 0),
       CASE WHEN CAST(i.ItemType AS CHAR) IN ('2', 'Service', 'خدمي') THEN 1 ELSE 0 END,
       CASE WHEN IFNULL(ic.CategoryName, '') LIKE '%تغليف%' OR IFNULL(iu.Notes, '') LIKE '%[تغليف]%' THEN 1 ELSE 0 END
FROM itemsunit iu
INNER JOIN items i ON i.ItemID = iu.ItemID
LEFT JOIN itemcategories ic ON ic.CategoryID = i.CategoryID
LEFT JOIN units u ON u.UnitID = iu.UnitID
WHERE iu.ItemUnitID = @iuid
LIMIT 1";
        int itemId;
        string itemCode, itemName, unitName;
        string? barcode;
        decimal purPrice, salePrice1;
        bool isService, isPackagingMaterial;

        await using (var metaCmd = new MySqlConnector.MySqlCommand(metaSql, c, tx))
        {
            metaCmd.Parameters.AddWithValue("@iuid", itemUnitId);
            await using var mr = await metaCmd.ExecuteReaderAsync(ct);
            if (!await mr.ReadAsync(ct))
            {
                throw new InvalidOperationException($"وحدة الصنف رقم ({itemUnitId}) غير موجودة.");
            }
            itemId = mr.GetInt32(0);
            itemCode = mr.GetString(1);
            itemName = mr.GetString(2);
            unitName = mr.GetString(3);
            barcode = mr.IsDBNull(4) ? null : mr.GetString(4);
            purPrice = mr.GetDecimal(5);
            salePrice1 = mr.GetDecimal(6);
            isService = ToBool(mr.GetValue(7));
            isPackagingMaterial = ToBool(mr.GetValue(8));
        }

        // 2) Current stock in store
        decimal sysQty = 0m;
        // lockForUpdate applies only to the stock-sum and layer-average queries; the metadata and
        // last-cost reads never lock rows.
        var lockSuffix = lockForUpdate ? " FOR UPDATE" : "";
        // TransType 1 adds quantity, TransType 0 subtracts it, and other types are ignored; only
        // rows flagged AffectsStock count. For example, 10 in and 3 out gives 7.
        const string qtyBase = @"
SELECT IFNULL(SUM(CASE WHEN TransType = 1 THEN Quantity WHEN TransType = 0 THEN -Quantity ELSE 0 END), 0)
FROM itemtransactions
WHERE ItemUnitID = @iuid AND StoreID = @sid AND AffectsStock = b'1'";
        await using (var metaCmd = new MySqlConnector.MySqlCommand(qtyBase + lockSuffix, c, tx))
        {
            metaCmd.Parameters.AddWithValue("@iuid", itemUnitId);
            metaCmd.Parameters.AddWithValue("@sid", storeId);
            var v = await metaCmd.ExecuteScalarAsync(ct);
            sysQty = Convert.ToDecimal(v ?? 0m);
        }

        // 3) Weighted average cost from open cost layers, falling back to the purchase price.
        decimal unitCost = purPrice;
        // The cost is the weighted average of the remaining layers: 5 units at 2 and 5 at 4 give
        // 3. NULLIF returns NULL when nothing remains, so the purchase price is kept.
        const string layerSql = @"
SELECT SUM(RemainingQty * UnitCost) / NULLIF(SUM(RemainingQty), 0)
FROM item_cost_layers
WHERE ItemUnitID = @iuid AND StoreID = @sid AND RemainingQty > 0";
        await using (var metaCmd = new MySqlConnector.MySqlCommand(layerSql + lockSuffix, c, tx))
        {
            metaCmd.Parameters.AddWithValue("@iuid", itemUnitId);
            metaCmd.Parameters.AddWithValue("@sid", storeId);
            var v = await metaCmd.ExecuteScalarAsync(ct);
            if (v != null && v != DBNull.Value)
            {
                var avg = Convert.ToDecimal(v);
                if (avg > 0m)
                {
                    // The average is kept at 7 decimals, rounded away from zero, and not rounded
                    // to money.
                    unitCost = Math.Round(avg, 7, MidpointRounding.AwayFromZero);
                }
            }
        }

        // This is reached only when neither the layers nor the purchase price gave a positive
        // cost. The query has no StoreID filter, so the latest positive cost from any store is
        // used. If none exists, the cost stays at zero or below.
        if (unitCost <= 0m)
        {
            const string lastCostSql = @"
SELECT Cost FROM itemtransactions
WHERE ItemUnitID = @iuid AND Cost > 0
ORDER BY TransDate DESC, TransID DESC
LIMIT 1";
            await using var metaCmd = new MySqlConnector.MySqlCommand(lastCostSql, c, tx);
            metaCmd.Parameters.AddWithValue("@iuid", itemUnitId);
            var v = await metaCmd.ExecuteScalarAsync(ct);
            if (v != null && v != DBNull.Value)
            {
                unitCost = Convert.ToDecimal(v);
            }
        }

        return new ItemStockCostSnapshot(itemUnitId, itemId, itemCode, itemName, unitName, barcode, sysQty, unitCost, salePrice1, isService, isPackagingMaterial);
    }

    /// <summary>
    /// Consumes remaining layer quantity oldest first and records one consumption row per layer
    /// touched, linked to the sales invoice and its detail line.
    /// </summary>
    private static async Task ConsumeCostLayersFifoAsync(
        MySqlConnector.MySqlConnection c, MySqlConnector.MySqlTransaction tx,
        int itemUnitId, int storeId, decimal requiredQty, int invoiceId, int detailId, CancellationToken ct)
    {
        // FIFO: consume oldest layers first (RemainingQty > 0)
        const string layerSql = @"
SELECT LayerID, RemainingQty, UnitCost
FROM item_cost_layers
WHERE ItemUnitID = @iuid AND StoreID = @sid AND RemainingQty > 0
ORDER BY LayerDate, LayerID
FOR UPDATE";
        // All layers are read into memory first, because the reader must be closed before the
        // update and insert commands can run on the same connection. FOR UPDATE keeps these rows
        // locked until the transaction ends.
        var layers = new List<(long id, decimal rem, decimal cost)>();
        await using (var cmd = new MySqlConnector.MySqlCommand(layerSql, c, tx))
        {
            cmd.Parameters.AddWithValue("@iuid", itemUnitId);
            cmd.Parameters.AddWithValue("@sid", storeId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                layers.Add((r.GetInt64(0), r.GetDecimal(1), r.GetDecimal(2)));
            }
        }

        // The loop stops once the required quantity is met or the locked layers run out; no
        // exception is raised in either case.
        decimal remainingToConsume = requiredQty;
        foreach (var layer in layers)
        {
            if (remainingToConsume <= 0m)
            {
                break;
            }
            // Example: needing 8 from layers holding 5 and 10 takes 5 from the first layer and 3
            // from the second, leaving 7 in the second.
            var take = Math.Min(remainingToConsume, layer.rem);
            if (take <= 0m)
            {
                continue;
            }

            const string updateLayerSql = @"
UPDATE item_cost_layers
SET RemainingQty = RemainingQty - @take
WHERE LayerID = @lid";
            await using (var cmd = new MySqlConnector.MySqlCommand(updateLayerSql, c, tx))
            {
                cmd.Parameters.AddWithValue("@take", take);
                cmd.Parameters.AddWithValue("@lid", layer.id);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            const string insertSql = @"
INSERT INTO item_cost_consumptions
(LayerID, ItemUnitID, StoreID, Qty, UnitCost, TotalCost, SourceDocType, SourceDocID, InvoiceDetailID, ConsumedAt)
VALUES
(@lid, @iuid, @sid, @qty, @cost, @tcost, 'SalesInvoice', @invId, @detId, NOW())";
            await using (var cmd = new MySqlConnector.MySqlCommand(insertSql, c, tx))
            {
                cmd.Parameters.AddWithValue("@lid", layer.id);
                cmd.Parameters.AddWithValue("@iuid", itemUnitId);
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@qty", take);
                cmd.Parameters.AddWithValue("@cost", layer.cost);
                // Only the total cost is rounded to money; the quantity and the layer's unit cost
                // are stored as they are.
                cmd.Parameters.AddWithValue("@tcost", RoundToMoney(take * layer.cost));
                cmd.Parameters.AddWithValue("@invId", invoiceId);
                cmd.Parameters.AddWithValue("@detId", detailId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            remainingToConsume -= take;
        }
    }

    /// <summary>
    /// Returns the account for a rule: the override ID first, then the default ID, then the account
    /// matching the default code, treating zero IDs as unset. A null IsEnabled counts as enabled.
    /// </summary>
    private static async Task<int> ResolvePostingRuleAccountAsync(
        MySqlConnector.MySqlConnection c, MySqlConnector.MySqlTransaction tx,
        string primaryRuleKey, string fallbackRuleKey, CancellationToken ct)
    {
        const string sql = @"
SELECT COALESCE(NULLIF(r.OverrideAccountID, 0), NULLIF(r.DefaultAccountID, 0), a.AccountID)
FROM posting_account_rules r
LEFT JOIN accounts a ON a.AccountCode = r.DefaultAccountCode
WHERE r.RuleKey IN (@k1, @k2) AND IFNULL(r.IsEnabled, 1) = 1
ORDER BY CASE WHEN r.RuleKey = @k1 THEN 0 ELSE 1 END
LIMIT 1";
        await using var cmd = new MySqlConnector.MySqlCommand(sql, c, tx);
        cmd.Parameters.AddWithValue("@k1", primaryRuleKey);
        cmd.Parameters.AddWithValue("@k2", fallbackRuleKey);
        var v = await cmd.ExecuteScalarAsync(ct);
        // Because the ORDER BY picks an enabled primary row whenever one exists, a primary row
        // that resolves to no account ends here even if the fallback rule would resolve. The
        // message names the primary key.
        if (v == null || v == DBNull.Value || Convert.ToInt32(v) <= 0)
        {
            throw new InvalidOperationException($"قاعدة الترحيل المحاسبي ({primaryRuleKey}) غير مضبوطة في النظام.");
        }
        return Convert.ToInt32(v);
    }

    /// <summary>
    /// Checks that the account exists and is not a main account; a null IsMainAccount counts as not
    /// main. Label is only used in the not-found message.
    /// </summary>
    private static async Task EnsureLeafAccountExistsAsync(
        MySqlConnector.MySqlConnection c, MySqlConnector.MySqlTransaction tx,
        int accountId, string label, CancellationToken ct)
    {
        const string sql = @"
SELECT AccountName, IFNULL(IsMainAccount, b'0')
FROM accounts
WHERE AccountID = @id
LIMIT 1";
        await using var cmd = new MySqlConnector.MySqlCommand(sql, c, tx);
        cmd.Parameters.AddWithValue("@id", accountId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
        {
            throw new InvalidOperationException($"{label} (#{accountId}) غير موجود في الدليل المحاسبي.");
        }
        var name = r.GetString(0);
        var isMain = ToBool(r.GetValue(1));
        if (isMain)
        {
            throw new InvalidOperationException($"لا يمكن الترحيل على الحساب الرئيسي [{name}] — اختر حساباً فرعياً.");
        }
    }

    /// <summary>
    /// Delegates to AllocateInvoiceNumberAsync with the "SAL" prefix and the given fiscal year and
    /// date. It is an instance method because that allocator is called through the instance.
    /// </summary>
    private Task<(string InvoiceCode, long InvoiceSeqNo)> ReserveNextSalesInvoiceCodeAsync(
        MySqlConnector.MySqlConnection c, MySqlConnector.MySqlTransaction tx,
        int fiscalYearId, DateTime invoiceDate, CancellationToken ct)
    {
        return AllocateInvoiceNumberAsync(c, tx, "SAL", 1, invoiceDate, fiscalYearId, ct);
    }
}
