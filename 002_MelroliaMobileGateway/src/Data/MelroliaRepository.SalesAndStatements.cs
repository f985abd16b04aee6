/*
 * Builds three read-only reports straight from MySQL for the mobile gateway: a per-user sales
 * report over a date range, an account statement with opening and running balances, and the list
 * of stores with a frozen flag. Each public method opens its own connection and runs its queries
 * one after another on it, disposing each reader before the next command starts, because one
 * connection cannot hold two open readers. Date ranges are half-open: from midnight of `from` up
 * to midnight after `to`, so both end days are fully included. Cost and profit figures in the
 * sales report are returned only when the caller may view cost.
 */
using System.Collections.Concurrent;
using System.Data;
using MySqlConnector;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<UserSalesReportResponse> UserSalesReportAsync(int? userId, DateOnly from, DateOnly to, bool canViewCost, CancellationToken ct)
    {
        // An equal `from` and `to` is allowed and yields a one-day window; only a reversed range
        // is rejected.
        if (to < from)
            throw new ArgumentException("تاريخ النهاية يسبق تاريخ البداية.");

        await using var c = Connection();
        await c.OpenAsync(ct);

        // All active users, with a null IsActive counted as active, are returned so the client can
        // offer a user picker alongside the report.
        var users = new List<UserLookupDto>();
        await using (var uCmd = new MySqlCommand(@"
SELECT UserID, UserName, IFNULL(FullName, UserName)
FROM users
WHERE IFNULL(IsActive, 1) = 1
ORDER BY UserID", c))
        await using (var ur = await uCmd.ExecuteReaderAsync(ct))
        while (await ur.ReadAsync(ct))
            users.Add(new UserLookupDto(ur.GetInt32(0), ur.GetString(1), ur.GetString(2)));

        // A null, zero or negative id selects no user and the report is labelled for all users; an
        // id not among active users also leaves selectedUser null.
        var selectedUser = userId.HasValue && userId.Value > 0 ? users.FirstOrDefault(u => u.Id == userId.Value) : null;
        var selectedUserName = selectedUser is null ? "جميع المستخدمين" : selectedUser.FullName;
        var fromStart = from.ToDateTime(TimeOnly.MinValue);
        // Exclusive upper bound: for from == to the window is [from 00:00, from+1 day 00:00),
        // which every invoice query compares with `<`.
        var toEndExclusive = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var invoices = new List<SalesInvoiceSummaryDto>();
        decimal totalSales = 0, cashSales = 0, creditSales = 0;
        int cashCount = 0, creditCount = 0;
        decimal totalDiscount = 0;
        int discountedCount = 0;

        // Sales invoices only (InvoiceType = 1), newest first; `@uid = 0` disables the user
        // filter. The sub-select picks the highest RegHeadID whose reference matches the invoice,
        // or null when none exists.
        await using (var uCmd = new MySqlCommand(@"
SELECT i.InvoiceID,
       IFNULL(i.InvoiceCode, ''),
       i.InvoiceDate,
       i.InvoicePayType,
       i.AccID,
       IFNULL(i.AccName, COALESCE(a.AccountName, 'زبون نقدي')),
       IFNULL(i.TotalAmount, 0),
       IFNULL(i.TotalDiscount, 0),
       IFNULL(i.TaxAmount, 0),
       IFNULL(i.PaidAmount, 0),
       IFNULL(i.Rimining, 0),
       i.ClientOperationKey,
       (SELECT h.RegHeadID FROM regs_h h WHERE h.RegHeadRef = i.InvoiceRef ORDER BY h.RegHeadID DESC LIMIT 1) AS RegHeadID,
       COALESCE(NULLIF(TRIM(i.Phone), ''), a.Phone) AS CustomerPhone
FROM invoices i
LEFT JOIN accounts a ON a.AccountID = i.AccID
WHERE i.InvoiceType = 1
  AND i.InvoiceDate >= @from
  AND i.InvoiceDate < @to
  AND (@uid = 0 OR i.UserID = @uid)
ORDER BY i.InvoiceID DESC", c))
        {
        uCmd.Parameters.AddWithValue("@from", fromStart);
        uCmd.Parameters.AddWithValue("@to", toEndExclusive);
        uCmd.Parameters.AddWithValue("@uid", userId ?? 0);
        await using var ur = await uCmd.ExecuteReaderAsync(ct);
        while (await ur.ReadAsync(ct))
        {
            var origTotal = ur.GetDecimal(6);
            var globalDiscount = ur.GetDecimal(7);
            var tax = ur.GetDecimal(8);
            // Net is clamped at zero, so a discount larger than total plus tax cannot go negative:
            // total 100, discount 120, tax 5 gives -15, reported as 0.
            var net = Math.Max(0, origTotal - globalDiscount + tax);
            net = RoundToMoney(net);
            var payType = ur.GetInt32(3);
            totalSales = RoundToMoney(totalSales + net);
            // Pay type 0 counts as cash; every other value, not just one specific code, is counted
            // as credit.
            if (payType == 0)
            {
                cashSales = RoundToMoney(cashSales + net);
                cashCount++;
            }
            else
            {
                creditSales = RoundToMoney(creditSales + net);
                creditCount++;
            }
            // discountedCount counts only invoices with a header discount, while totalDiscount
            // later also absorbs line-level discounts from the next query.
            if (globalDiscount > 0)
            {
                totalDiscount = RoundToMoney(totalDiscount + globalDiscount);
                discountedCount++;
            }
            invoices.Add(new SalesInvoiceSummaryDto(
                ur.GetInt32(0),
                ur.GetString(1),
                ur.GetDateTime(2),
                payType,
                payType == 0 ? "نقدي" : "آجل",
                ur.IsDBNull(4) ? null : ur.GetInt32(4),
                ur.GetString(5),
                origTotal,
                globalDiscount,
                tax,
                net,
                ur.GetDecimal(9),
                ur.GetDecimal(10),
                ur.IsDBNull(11) ? null : ur.GetString(11),
                ur.IsDBNull(12) ? null : ur.GetInt32(12),
                ur.IsDBNull(13) ? null : ur.GetString(13),
                1,
                "فاتورة بيع",
                1,
                null,
                null));
        }
        }

        var distinctItems = 0;
        decimal totalQtySold = 0, totalCost = 0;
        // An aggregate with no GROUP BY returns exactly one row even when nothing matches, and the
        // IFNULLs turn empty sums into 0.
        await using (var uCmd = new MySqlCommand(@"
SELECT COUNT(DISTINCT d.ItemUnitID),
       IFNULL(SUM(d.Quantity), 0),
       IFNULL(SUM(d.TotalCost), 0),
       IFNULL(SUM(IFNULL(d.Discount, 0)), 0)
FROM invoicedetails d
INNER JOIN invoices i ON i.InvoiceID = d.InvoiceID
WHERE i.InvoiceType = 1
  AND i.InvoiceDate >= @from
  AND i.InvoiceDate < @to
  AND (@uid = 0 OR i.UserID = @uid)", c))
        {
        uCmd.Parameters.AddWithValue("@from", fromStart);
        uCmd.Parameters.AddWithValue("@to", toEndExclusive);
        uCmd.Parameters.AddWithValue("@uid", userId ?? 0);
        await using var ur = await uCmd.ExecuteReaderAsync(ct);
        if (await ur.ReadAsync(ct))
        {
            distinctItems = Convert.ToInt32(ur.GetValue(0));
            totalQtySold = ur.GetDecimal(1);
            totalCost = RoundToMoney(ur.GetDecimal(2));
            var lineDiscount = RoundToMoney(ur.GetDecimal(3));
            // Line discounts are added onto the header discounts already summed from the invoice
            // loop, so this query must run after it.
            totalDiscount = RoundToMoney(totalDiscount + lineDiscount);
        }
        }

        var topItems = new List<TopSoldItemDto>();
        // Top 20 item units by sales amount, ties broken by quantity. The display name prefers a
        // non-blank per-line name over the item name and is part of the GROUP BY, so one unit sold
        // under two names yields two rows.
        await using (var uCmd = new MySqlCommand(@"
SELECT d.ItemUnitID,
       IFNULL(i.ItemCode, ''),
       IFNULL(NULLIF(TRIM(d.DisplayItemName), ''), IFNULL(i.ItemName, 'صنف')),
       IFNULL(u.UnitName, 'قطعة'),
       IFNULL(SUM(d.Quantity), 0) AS QtySold,
       IFNULL(SUM(d.Total), 0) AS SalesAmt,
       IFNULL(SUM(d.TotalCost), 0) AS CostAmt
FROM invoicedetails d
INNER JOIN invoices inv ON inv.InvoiceID = d.InvoiceID
LEFT JOIN itemsunit iu ON iu.ItemUnitID = d.ItemUnitID
LEFT JOIN items i ON i.ItemID = iu.ItemID
LEFT JOIN units u ON u.UnitID = iu.UnitID
WHERE inv.InvoiceType = 1
  AND inv.InvoiceDate >= @from
  AND inv.InvoiceDate < @to
  AND (@uid = 0 OR inv.UserID = @uid)
GROUP BY d.ItemUnitID, i.ItemCode, IFNULL(NULLIF(TRIM(d.DisplayItemName), ''), IFNULL(i.ItemName, 'صنف')), u.UnitName
ORDER BY SalesAmt DESC, QtySold DESC
LIMIT 20", c))
        {
        uCmd.Parameters.AddWithValue("@from", fromStart);
        uCmd.Parameters.AddWithValue("@to", toEndExclusive);
        uCmd.Parameters.AddWithValue("@uid", userId ?? 0);
        await using var ur = await uCmd.ExecuteReaderAsync(ct);
        while (await ur.ReadAsync(ct))
        {
            var salesAmt = RoundToMoney(ur.GetDecimal(5));
            var costAmt = RoundToMoney(ur.GetDecimal(6));
            topItems.Add(new TopSoldItemDto(
                ur.GetInt32(0),
                ur.GetString(1),
                ur.GetString(2),
                ur.GetString(3),
                ur.GetDecimal(4),
                salesAmt,
                canViewCost ? costAmt : null,
                canViewCost ? RoundToMoney(salesAmt - costAmt) : null));
        }
        }

        // Profit is total net sales minus total line cost; both are withheld when canViewCost is
        // false.
        return new UserSalesReportResponse(
            users,
            selectedUser?.Id,
            selectedUserName,
            from,
            to,
            totalSales,
            cashSales,
            creditSales,
            invoices.Count,
            cashCount,
            creditCount,
            distinctItems,
            totalQtySold,
            canViewCost ? totalCost : null,
            canViewCost ? RoundToMoney(totalSales - totalCost) : null,
            totalDiscount,
            discountedCount,
            invoices,
            topItems);
    }

    /// <summary>
    /// Strips empty bracket and colon markers from ledger notes and turns "::" separators into " -
    /// ". Example: "[] :: Payment::Cash" loses "[] ::", becomes " Payment - Cash", then trims to
    /// "Payment - Cash". The combined patterns must be replaced before the bare "[]" and "::";
    /// otherwise "[]::" would leave "::" and end up as a stray " - ". Null or whitespace input
    /// returns an empty string.
    /// </summary>
    public static string CleanStatementNotes(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        var txt = raw;
        txt = txt
            .Replace("[] ::", "")
            .Replace("[]::", "")
            .Replace(":: []", "")
            .Replace("::[]", "")
            .Replace("[::]", "")
            .Replace("[]", "")
            .Replace("::", " - ");

        // تنظيف البقايا من أطراف النص
        var result = txt.Trim();
        // Repeatedly peels leading colons, dashes and spaces: ":: note" first becomes " -  note"
        // and ends as "note".
        while (result.StartsWith(':') || result.StartsWith('-') || result.StartsWith(' '))
            result = result.Substring(1).Trim();
        while (result.EndsWith(':') || result.EndsWith('-') || result.EndsWith(' '))
            result = result.Substring(0, result.Length - 1).Trim();

        return result;
    }

    /// <summary>
    /// Returns null when the account does not exist; otherwise an opening line, one line per
    /// matching entry in date order, and totals. The account's Balance is filled with the closing
    /// running balance.
    /// </summary>
    public async Task<AccountStatementResponse?> StatementAsync(int accountId, DateOnly from, DateOnly to, string? search = null, CancellationToken ct = default)
    {
        if (to < from)
            throw new ArgumentException("تاريخ النهاية يسبق تاريخ البداية.");

        await using var c = Connection();
        await c.OpenAsync(ct);

        AccountSummary? account;
        await using (var ac = c.CreateCommand())
        {
            ac.CommandText = @"
SELECT AccountID, AccountCode, AccountName, Phone, AccountType, Address, IFNULL(CreditLimit, 0), IFNULL(IsMainAccount, b'0'), ParentAccountID, AccountCatID
FROM accounts
WHERE AccountID = @id
LIMIT 1";
            ac.Parameters.AddWithValue("@id", accountId);
            await using var ar = await ac.ExecuteReaderAsync(ct);
            if (!await ar.ReadAsync(ct))
                account = null;
            else
            {
                var glCode = ar.GetString(1);
                var accountType = ar.GetString(4);
                // The last AccountSummary argument is the code length, floored at 1 so an empty
                // code still gives 1. Balance is a 0 placeholder replaced at the end with `with`.
                var isMainAccount = ToBool(ar.GetValue(7));
                int? parentAccountId = ar.IsDBNull(8) ? null : ar.GetInt32(8);
                int? accountCategoryId = ar.IsDBNull(9) ? null : ar.GetInt32(9);
                account = new AccountSummary(
                    ar.GetInt32(0),
                    glCode,
                    ar.GetString(2),
                    ar.IsDBNull(3) ? null : ar.GetString(3),
                    accountType,
                    0m,
                    ar.IsDBNull(5) ? null : ar.GetString(5),
                    ar.GetDecimal(6),
                    ClassifyAccountCategoryLabel(glCode, accountCategoryId, parentAccountId, accountType, isMainAccount),
                    isMainAccount,
                    parentAccountId,
                    Math.Max(1, glCode.Length));
            }
        }
        if (account is null) return null;

        var start = from.ToDateTime(TimeOnly.MinValue);
        var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        decimal opening;
        await using (var ac = c.CreateCommand())
        {
            // Opening balance takes RegM as debit and RegD as credit. It covers entries before the
            // start date plus opening-type entries dated inside the range. The detail query
            // excludes exactly those opening-type entries, so no entry is counted twice. Both
            // queries use the same status list, so opening and detail lines agree on which headers
            // count.
            ac.CommandText = @"
SELECT IFNULL(SUM(RegM - RegD), 0)
FROM vw_accountsregs
WHERE AccountID = @id
  AND TRIM(IFNULL(RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')
  AND RegHeadCreated < @end
  AND (RegHeadCreated < @start OR IFNULL(RegType, '') = 'Opening' OR IFNULL(RegHeadType, 0) IN (1, 20, 75, 76))";
            ac.Parameters.AddWithValue("@id", accountId);
            ac.Parameters.AddWithValue("@start", start);
            ac.Parameters.AddWithValue("@end", end);
            var o = await ac.ExecuteScalarAsync(ct);
            opening = Convert.ToDecimal(o);
        }

        var lines = new List<StatementLine>();
        decimal running = opening;
        decimal totalDebit = 0, totalCredit = 0;

        // A null or blank search becomes "", and `@q = ''` in the SQL then disables the LIKE
        // filters.
        var q = search?.Trim() ?? "";

        await using (var ac = c.CreateCommand())
        {
            ac.CommandText = @"
SELECT RegHeadCreated,
       RegHeadID,
       RegHeadCode,
       RegType,
       IFNULL(RegNotes, ''),
       IFNULL(RegM, 0),
       IFNULL(RegD, 0),
       IFNULL(RegNoPaper, ''),
       IFNULL(CostCenterName, '')
FROM vw_accountsregs
WHERE AccountID = @id
  AND TRIM(IFNULL(RegHeadStatus, '')) IN ('', 'عادي', 'دائمي', 'مرحل', 'مقفل')
  AND RegHeadCreated >= @start
  AND RegHeadCreated < @end
  AND NOT (IFNULL(RegType, '') = 'Opening' OR IFNULL(RegHeadType, 0) IN (1, 20, 75, 76))
  AND (@q = '' OR IFNULL(RegNotes, '') LIKE @like OR IFNULL(RegHeadCode, '') LIKE @like OR IFNULL(RegNoPaper, '') LIKE @like)
ORDER BY RegHeadCreated, RegHeadID, RegNo";
            ac.Parameters.AddWithValue("@id", accountId);
            ac.Parameters.AddWithValue("@start", start);
            ac.Parameters.AddWithValue("@end", end);
            ac.Parameters.AddWithValue("@q", q);
            ac.Parameters.AddWithValue("@like", $"%{q}%");

            await using var ar = await ac.ExecuteReaderAsync(ct);

            // The opening line splits the signed opening into one side: -150 shows debit 0, credit
            // 150 and balance -150.
            lines.Add(new StatementLine(
                null,
                null,
                null,
                "رصيد أول المدة",
                $"رصيد مرحّل في {from:yyyy/MM/dd}",
                opening > 0 ? opening : 0,
                opening < 0 ? -opening : 0,
                opening,
                "opening"));

            while (await ar.ReadAsync(ct))
            {
                var debit = ar.GetDecimal(5);
                var credit = ar.GetDecimal(6);
                // Running balance is opening plus debits minus credits row by row. When a search
                // term filters rows, only matching rows move it, so the closing balance then
                // covers the filtered entries only.
                running += debit - credit;
                totalDebit += debit;
                totalCredit += credit;
                var rawNotes = ar.GetString(4);
                var displayNotes = CleanStatementNotes(rawNotes);
                lines.Add(new StatementLine(
                    ar.GetDateTime(0),
                    ar.GetInt32(1),
                    ar.IsDBNull(2) ? null : ar.GetString(2),
                    ar.IsDBNull(3) ? "حركة" : ar.GetString(3),
                    displayNotes,
                    debit,
                    credit,
                    running,
                    "transaction",
                    ar.IsDBNull(7) || string.IsNullOrWhiteSpace(ar.GetString(7)) ? null : ar.GetString(7),
                    ar.IsDBNull(8) || string.IsNullOrWhiteSpace(ar.GetString(8)) ? null : ar.GetString(8)));
            }
        }

        return new AccountStatementResponse(account with { Balance = running }, from, to, opening, totalDebit, totalCredit, running, lines);
    }

    public async Task<IReadOnlyList<StoreSummary>> StoresAsync(CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        // The default store is listed first, then the rest by name. A store counts as frozen while
        // a count session with the open status literal has an ExpiresAt later than the database
        // server's current time.
        cmd.CommandText = @"
SELECT s.StoreID,
       s.StoreName,
       IFNULL(s.IsDefault, 0),
       EXISTS(SELECT 1 FROM melrolia_stock_count_sessions sc WHERE sc.StoreID = s.StoreID AND sc.Status = 'مفتوحة' AND sc.ExpiresAt > NOW()) AS IsFrozen
FROM stores s
ORDER BY s.IsDefault DESC, s.StoreName";
        var rows = new List<StoreSummary>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new StoreSummary(r.GetInt32(0), r.GetString(1), ToBool(r.GetValue(2)), ToBool(r.GetValue(3))));
        return rows;
    }
}
