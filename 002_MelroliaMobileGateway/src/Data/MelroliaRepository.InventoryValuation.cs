/*
 * Picks the next free sub-account code under a parent account and builds an inventory valuation
 * report from stock rows. The code lookup runs inside the caller's connection and transaction. It
 * locks the existing child codes, finds the highest numeric suffix, then probes upward until a
 * candidate neither exists nor prefixes any existing code. The report tallies in-stock, low and
 * out-of-stock items, sums cost and sale value, and hides purchase prices when cost viewing is not
 * allowed.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BCrypt.Net;
using MySqlConnector;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Runtime.CompilerServices;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    private static async Task<string> GetNextSubAccountCodeAsync(MySqlConnection c, MySqlTransaction tx, int parentId, string parentCode, CancellationToken ct)
    {
        var usedCodes = new List<string>();
        // FOR UPDATE locks the matching child rows for the transaction, so concurrent callers in
        // their own transactions wait rather than read the same maximum.
        await using (var reserve = new MySqlCommand(@"
SELECT IFNULL(AccountCode, '')
FROM accounts
WHERE ParentAccountID = @pid AND AccountCode LIKE @pref
FOR UPDATE", c, tx))
        {
            reserve.Parameters.AddWithValue("@pid", parentId);
            reserve.Parameters.AddWithValue("@pref", parentCode + "%");
            await using var reader = await reserve.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var code = reader.GetString(0).Trim();
                // Keeps only real descendants: rows equal to the parent code, or matched by LIKE
                // but not an ordinal prefix match, are dropped.
                if (code.Length > parentCode.Length && code.StartsWith(parentCode, StringComparison.Ordinal))
                    usedCodes.Add(code);
            }
        }

        // Parents with these prefixes get four-digit suffixes and all others get two. Existing
        // longer numeric tails widen this below.
        var treatAsInventoryParent = parentCode == "13214" || parentCode == "23214" ||
                                     parentCode.StartsWith("1321", StringComparison.Ordinal) ||
                                     parentCode.StartsWith("2321", StringComparison.Ordinal);
        const int digitsForInventoryParent = 4;

        var digits = treatAsInventoryParent ? digitsForInventoryParent : 2;
        long maxSeq = 0;
        foreach (var code in usedCodes)
        {
            // Example: parent "11" with children "1101" and "1107" gives tails "01" and "07", so
            // maxSeq is 7 and the first candidate is "1108".
            var tail = code[parentCode.Length..];
            if (!tail.All(char.IsDigit)) continue;
            if (!long.TryParse(tail, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)) continue;
            if (tail.Length > digits) digits = tail.Length;
            if (n > maxSeq) maxSeq = n;
        }

        var nextSeqStart = maxSeq + 1;
        // Tries up to 1000 consecutive numbers. LIKE candidate + "_%" also rejects a candidate
        // that is a strict prefix of a deeper existing code.
        for (var offset = 0; offset < 1000; offset++)
        {
            var suffix = (nextSeqStart + offset).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0');
            var candidate = parentCode + suffix;
            await using var check = new MySqlCommand(@"
SELECT COUNT(*) FROM accounts
WHERE AccountCode = @c
   OR AccountCode LIKE @cPref", c, tx);
            check.Parameters.AddWithValue("@c", candidate);
            check.Parameters.AddWithValue("@cPref", candidate + "_%");
            if (Convert.ToInt64(await check.ExecuteScalarAsync(ct) ?? 0L) == 0)
                return candidate;
        }

        throw new InvalidOperationException("تعذر توليد رقم حساب فرعي جديد فريد.");
    }

    public async Task<Models.InventoryValuationReportResponse> GetInventoryValuationReportAsync(string? search, int? storeId, CancellationToken ct, bool onlyShortages, bool canViewCost)
    {
        // All counts and totals cover only the rows this call returns (page 1, size 300).
        var stock = await StockAsync(search, storeId, 1, 300, null, ct, true, null, null);
        var items = stock.Items;

        int totalItems = items.Count;
        int inStockCount = 0;
        int lowStockCount = 0;
        int outOfStockCount = 0;
        decimal costValue = 0m;
        decimal saleValue = 0m;
        var selected = new List<Models.StockItem>();

        foreach (var item in items)
        {
            bool isOut = item.Quantity <= 0m;
            // Without a positive reorder level the threshold is 5. For example, quantity 3 with
            // reorder level 0 counts as low.
            bool isLow = !isOut && item.Quantity <= (item.ReorderLevel > 0m ? item.ReorderLevel : 5m);
            if (isOut)
            {
                outOfStockCount++;
            }
            else
            {
                inStockCount++;
                if (isLow) lowStockCount++;
                // Only items with positive quantity add to the value sums, so negative stock never
                // lowers the totals.
                costValue += item.Quantity * item.PurchasePrice;
                saleValue += item.Quantity * item.SalePrice;
            }

            if (!onlyShortages || isOut || isLow)
            {
                // Without cost permission, each returned item carries a zero purchase price rather
                // than the real one.
                selected.Add(canViewCost ? item : item with { PurchasePrice = 0m });
            }
        }

        // Shortage lists show the scarcest items first. Otherwise items are sorted by descending
        // sale value, with ties broken by name.
        var ordered = onlyShortages
            ? selected.OrderBy(x => x.Quantity).ThenBy(x => x.Name).ToList()
            : selected.OrderByDescending(x => x.Quantity * x.SalePrice).ThenBy(x => x.Name).ToList();

        decimal? totalCost = canViewCost ? RoundToMoney(costValue) : null;
        decimal totalSale = RoundToMoney(saleValue);
        // Margin subtracts the unrounded cost sum from the already rounded sale total before
        // rounding again.
        decimal? expectedMargin = canViewCost ? RoundToMoney(totalSale - costValue) : null;

        return new Models.InventoryValuationReportResponse(
            totalItems,
            inStockCount,
            lowStockCount,
            outOfStockCount,
            totalCost,
            totalSale,
            expectedMargin,
            ordered);
    }
}
