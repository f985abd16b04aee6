/*
 * Reads sales/purchase invoice details and voucher data from MySQL and shapes them into DTOs for
 * the mobile gateway. GetInvoiceDetailAsync runs up to three queries in order on one connection:
 * the header, then the item lines, then the linked journal lines. It skips the later queries when
 * an earlier one finds nothing. GetVouchersAsync lists vouchers and labels each row through the
 * static helpers MatchVoucherCategory and ResolveVoucherTypeLabel. GetVoucherLookupsAsync gathers
 * permissions, user defaults, cost centers, category presets and account lists for voucher entry
 * screens.
 */
using System.Security.Cryptography;
using Melrolia.MobileGateway.Models;
using MySqlConnector;
namespace Melrolia.MobileGateway.Data;
public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Returns null when no invoice has the given id. isReplay is passed straight into the result
    /// and does not change any query. canViewCost only affects line costs on invoices whose
    /// InvoiceType is not 0.
    /// </summary>
    public async Task<SalesInvoiceDetailDto?> GetInvoiceDetailAsync(int invoiceId, CancellationToken ct, bool isReplay = false, bool canViewCost = true)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        // Each command and its reader sit in their own using block, so the reader is disposed
        // before the next command runs. MySqlConnector allows only one open reader per connection
        // at a time.
        SalesInvoiceSummaryDto? header = null;
        // The customer name falls back from the invoice's own name to the linked account's name,
        // then to a fixed label chosen by InvoiceType. RegHeadID is the highest-numbered regs_h
        // row whose RegHeadRef equals the invoice's InvoiceRef. StoreID is taken from any one
        // detail line and defaults to 1 when there are none. A trimmed empty invoice phone falls
        // back to the account phone.
        await using (var hCmd = new MySqlCommand("""

SELECT i.InvoiceID,
       IFNULL(i.InvoiceCode, ''),
       i.InvoiceDate,
       i.InvoicePayType,
       i.AccID,
       IFNULL(i.AccName, COALESCE(a.AccountName, CASE WHEN i.InvoiceType = 0 THEN 'مورد نقدي' ELSE 'زبون نقدي' END)),
       IFNULL(i.TotalAmount, 0),
       IFNULL(i.TotalDiscount, 0),
       IFNULL(i.TaxAmount, 0),
       IFNULL(i.PaidAmount, 0),
       IFNULL(i.Rimining, 0),
       i.ClientOperationKey,
       i.InvoiceRef,
       (SELECT h.RegHeadID FROM regs_h h WHERE h.RegHeadRef = i.InvoiceRef ORDER BY h.RegHeadID DESC LIMIT 1) AS RegHeadID,
       COALESCE(NULLIF(TRIM(i.Phone), ''), a.Phone) AS CustomerPhone,
       IFNULL(i.InvoiceType, 1) AS InvoiceType,
       COALESCE((SELECT d.StoreID FROM invoicedetails d WHERE d.InvoiceID = i.InvoiceID LIMIT 1), 1) AS StoreID,
       i.CashBoxID,
       i.Notes
FROM invoices i
LEFT JOIN accounts a ON a.AccountID = i.AccID
WHERE i.InvoiceID = @id
LIMIT 1
""", c))
        {
            hCmd.Parameters.AddWithValue("@id", invoiceId);
            await using var r = await hCmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                // Column ordinals follow the SELECT list, so adding or reordering columns in the
                // query means updating every index below.
                var total = r.GetDecimal(6);
                var discount = r.GetDecimal(7);
                var tax = r.GetDecimal(8);
                // NetAmount is recomputed from the header amounts rather than read from a column,
                // and it is clamped at zero. For example, total 100, discount 10 and tax 5 give
                // 95, while total 100 with discount 120 gives 0 before rounding.
                var amountDueCalc = RoundToMoney(Math.Max(0, total - discount + tax));
                var payRaw = r.GetInt32(3);
                var invType = r.GetInt32(15);
                header = new SalesInvoiceSummaryDto(
                    InvoiceId: r.GetInt32(0),
                    InvoiceCode: r.GetString(1),
                    InvoiceDate: r.GetDateTime(2),
                    InvoicePayType: payRaw,
                    PaymentTypeLabel: payRaw == 0 ? "نقدي" : "آجل",
                    CustomerAccountId: r.IsDBNull(4) ? null : r.GetInt32(4),
                    CustomerName: r.GetString(5),
                    TotalAmount: total,
                    TotalDiscount: discount,
                    TaxAmount: tax,
                    NetAmount: amountDueCalc,
                    PaidAmount: r.GetDecimal(9),
                    RemainingAmount: r.GetDecimal(10),
                    ClientOperationKey: r.IsDBNull(11) ? null : r.GetString(11),
                    RegHeadId: r.IsDBNull(13) ? null : r.GetInt32(13),
                    CustomerPhone: r.IsDBNull(14) ? null : r.GetString(14),
                    InvoiceType: invType,
                    InvoiceTypeLabel: invType == 0 ? "فاتورة مشتريات" : "فاتورة بيع",
                    StoreId: r.GetInt32(16),
                    CashBoxAccountId: r.IsDBNull(17) ? null : r.GetInt32(17),
                    Notes: r.IsDBNull(18) ? null : r.GetString(18));
            }
        }

        // A missing header stops here, so no line or journal queries run for an unknown id.
        if (header is null)
        {
            return null;
        }

        var lines = new List<SalesInvoiceLineDto>();
        // Display fields stored on the detail row win over the current item and barcode data, so
        // renamed items still show what was recorded. The packaging flag is set when the category
        // name contains the word, or when the item-unit notes contain it inside brackets. In MySQL
        // LIKE the brackets are literal characters.
        await using (var dCmd = new MySqlCommand("""

SELECT d.DetailID,
       IFNULL(d.LineNo, 1),
       d.ItemUnitID,
       IFNULL(d.DisplayItemCode, IFNULL(i.ItemCode, '')),
       IFNULL(d.DisplayItemName, IFNULL(i.ItemName, '')),
       IFNULL(u.UnitName, ''),
       IFNULL(d.DisplayBarcode, iu.Barcode),
       IFNULL(d.StoreID, 1),
       d.Quantity,
       d.UnitPrice,
       IFNULL(d.Discount, 0),
       d.Total,
       IFNULL(d.Cost, 0),
       IFNULL(d.TotalCost, 0),
       IFNULL(d.IsGift, 0),
       CASE WHEN IFNULL(ic.CategoryName, '') LIKE '%تغليف%' OR IFNULL(iu.Notes, '') LIKE '%[تغليف]%' THEN 1 ELSE 0 END AS IsPackagingMaterial
FROM invoicedetails d
LEFT JOIN itemsunit iu ON iu.ItemUnitID = d.ItemUnitID
LEFT JOIN items i ON i.ItemID = iu.ItemID
LEFT JOIN itemcategories ic ON ic.CategoryID = i.CategoryID
LEFT JOIN units u ON u.UnitID = iu.UnitID
WHERE d.InvoiceID = @id
ORDER BY d.LineNo, d.DetailID
""", c))
        {
            dCmd.Parameters.AddWithValue("@id", invoiceId);
            await using var r = await dCmd.ExecuteReaderAsync(ct);
            // Rows arrive ordered by LineNo and then DetailID, so lines that share a LineNo keep a
            // stable order.
            while (await r.ReadAsync(ct))
            {
                var giftRaw = r.GetValue(14);
                var installRaw = r.GetValue(15);
                // The packaging flag is read into isInstall and mapped to IsPackagingMaterial.
                var isGift = ToBool(giftRaw);
                var isInstall = ToBool(installRaw);
                lines.Add(new SalesInvoiceLineDto(
                    DetailId: r.GetInt32(0),
                    LineNo: r.GetInt32(1),
                    ItemUnitId: r.GetInt32(2),
                    ItemCode: r.GetString(3),
                    ItemName: r.GetString(4),
                    UnitName: r.GetString(5),
                    Barcode: r.IsDBNull(6) ? null : r.GetString(6),
                    StoreId: r.GetInt32(7),
                    Quantity: r.GetDecimal(8),
                    UnitPrice: r.GetDecimal(9),
                    Discount: r.GetDecimal(10),
                    Total: r.GetDecimal(11),
                    UnitCost: canViewCost || header.InvoiceType == 0 ? r.GetDecimal(12) : 0m,
                    TotalCost: canViewCost || header.InvoiceType == 0 ? r.GetDecimal(13) : 0m,
                    IsGift: isGift,
                    IsPackagingMaterial: isInstall));
            }
        }

        var journalLines = new List<JournalEntryLineDto>();
        // Journal lines are loaded only when the header subquery found a regs_h row. Otherwise the
        // list stays empty.
        if (header.RegHeadId.HasValue)
        {
            const string sqlJ = """
SELECT b.RegAccID, IFNULL(a.AccountCode, ''), IFNULL(a.AccountName, ''), IFNULL(b.RegM, 0), IFNULL(b.RegD, 0), IFNULL(b.RegNotes, '')
FROM regs_b b
LEFT JOIN accounts a ON a.AccountID = b.RegAccID
WHERE b.RegHeadID = @rhid
ORDER BY b.RegNo, b.RegID
""";
            await using var jCmd = new MySqlCommand(sqlJ, c);
            jCmd.Parameters.AddWithValue("@rhid", header.RegHeadId.Value);
            await using var jr = await jCmd.ExecuteReaderAsync(ct);
            while (await jr.ReadAsync(ct))
            {
                // RegM is mapped to Debit and RegD to Credit, in RegNo then RegID order.
                journalLines.Add(new JournalEntryLineDto(
                    AccountId: jr.GetInt32(0),
                    AccountCode: jr.GetString(1),
                    AccountName: jr.GetString(2),
                    Debit: jr.GetDecimal(3),
                    Credit: jr.GetDecimal(4),
                    Notes: jr.GetString(5)));
            }
        }

        return new SalesInvoiceDetailDto(header, lines, journalLines, isReplay);
    }

    /// <summary>
    /// Returns a preset key and name, or (null, null) when nothing matches. A null account code is
    /// treated as empty. The expense branch runs first, so an FrmExpenseEntry source always ends
    /// there, even when the code starts with "4". Example: a null source with code "4101" skips the
    /// expense branch, checks RevenuePresets, and returns (null, null) if no preset lists "4101".
    /// </summary>
    private static (string? Code, string? Name) MatchVoucherCategory(
        string? entrySource,
        string accountCode,
        string accountName)
    {
        var code = (accountCode ?? "").Trim();
        if (string.Equals(entrySource, "FrmExpenseEntry", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith("3", StringComparison.Ordinal))
        {
            foreach (var pr in ExpensePresets)
            {
                if (pr.Codes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
                {
                    return (pr.Code, pr.Name);
                }
            }

            // Only an explicit expense entry source falls back to "other" with the account name,
            // or a default label when the name is blank. A code that merely starts with "3" falls
            // through to the revenue check instead.
            if (string.Equals(entrySource, "FrmExpenseEntry", StringComparison.OrdinalIgnoreCase))
            {
                return ("other", string.IsNullOrWhiteSpace(accountName) ? "مصروف" : accountName);
            }
        }

        if (string.Equals(entrySource, "FrmRevenueEntry", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith("4", StringComparison.Ordinal))
        {
            foreach (var pr in RevenuePresets)
            {
                if (pr.Codes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
                {
                    return (pr.Code, pr.Name);
                }
            }

            if (string.Equals(entrySource, "FrmRevenueEntry", StringComparison.OrdinalIgnoreCase))
            {
                return ("other", string.IsNullOrWhiteSpace(accountName) ? "إيراد" : accountName);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// The entry source outranks the stored type. Without one, ShType 2 gets the receipt label and
    /// every other value, including 1, gets the payment label.
    /// </summary>
    private static string ResolveVoucherTypeLabel(int shType, string? entrySource)
    {
        if (string.Equals(entrySource, "FrmExpenseEntry", StringComparison.OrdinalIgnoreCase))
        {
            return "سند صرف مصروف";
        }
        if (string.Equals(entrySource, "FrmRevenueEntry", StringComparison.OrdinalIgnoreCase))
        {
            return "سند قبض إيراد";
        }
        return shType == 2 ? "سند قبض" : "سند دفع";
    }

    public async Task<VoucherLookupsResponse> GetVoucherLookupsAsync(SessionUser user, CancellationToken ct = default)
    {
        // Permissions are resolved before this method opens its own connection. The defaults and
        // cost centers are then read on that connection with no transaction.
        var perms = await GetEffectivePermissionsAsync(user, ct);
        await using var c = Connection();
        await c.OpenAsync(ct);
        var (defPid, defCc) =
            await ReadUserDefaultsInternalAsync(c, tx: null, user.Id, ct);
        var costCenters = await LoadCostCentersInternalAsync(c, defCc, ct);
        // The lookup is case-insensitive, and the first account seen for a code is kept. Because
        // rows come ordered by AccountCode and then AccountID, the lowest AccountID wins among
        // duplicate codes. Accounts with blank codes stay out of the dictionary but still go into
        // the full list.
        var subAccountsByCode = new Dictionary<string, (int Id, string Code, string Name)>(StringComparer.OrdinalIgnoreCase);
        var subAccountsList = new List<(int Id, string Code, string Name, string Type)>();
        await using (var cmd = new MySqlCommand("""

SELECT AccountID, IFNULL(AccountCode,''), IFNULL(AccountName,''), IFNULL(AccountType,'')
FROM accounts
WHERE IFNULL(IsMainAccount, b'0') = b'0'
ORDER BY AccountCode, AccountID
""", c))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var id = r.GetInt32(0);
                var code = r.GetString(1).Trim();
                var name = r.GetString(2).Trim();
                var type = r.GetString(3).Trim();
                if (!string.IsNullOrWhiteSpace(code) && !subAccountsByCode.ContainsKey(code))
                {
                    subAccountsByCode[code] = (id, code, name);
                }
                subAccountsList.Add((id, code, name, type));
            }
        }
        // Each preset is built against the sub-account data with the code prefix for its side, "3"
        // for expenses and "4" for revenues.
        var expenseCats = ExpensePresets.Select(pr => BuildVoucherCategoryPreset(subAccountsByCode, subAccountsList, pr, "3")).ToList();
        var revenueCats = RevenuePresets.Select(pr => BuildVoucherCategoryPreset(subAccountsByCode, subAccountsList, pr, "4")).ToList();

        // Each AccountsAsync call reads only page 1, so these lists hold at most 1000, 1000, 200
        // and 3500 entries.
        var expAccPage = await AccountsAsync(null, 1, 1000, false, ct, category: "expenses");
        var revAccPage = await AccountsAsync(null, 1, 1000, false, ct, category: "revenues");
        var cbPage = await AccountsAsync(null, 1, 200, false, ct, category: "cashboxes");
        var subPage = await AccountsAsync(null, 1, 3500, false, ct, category: "sub");
        var cashBoxes = cbPage.Items.Select(x => new CashBoxLookupDto(x.Id, x.Code, x.Name)).ToList();

        return new VoucherLookupsResponse(
            ExpenseCategories: expenseCats,
            RevenueCategories: revenueCats,
            ExpenseAccounts: expAccPage.Items,
            RevenueAccounts: revAccPage.Items,
            CashBoxes: cashBoxes,
            AllSubAccounts: subPage.Items,
            CostCenters: costCenters,
            Permissions: perms,
            DefaultCashBoxId: defPid,
            DefaultCostCenterId: defCc);
    }

    public async Task<IReadOnlyList<VoucherSummaryDto>> GetVouchersAsync(int? voucherType, int limit, CancellationToken ct, string? entrySource = null)
    {
        // The row count is kept between 1 and 200. For example, 0 becomes 1 and 500 becomes 200.
        limit = Math.Clamp(limit, 1, 200);
        await using var c = Connection();
        await c.OpenAsync(ct);
        var conditions = new List<string>();
        // With no type given, the list is limited to ShType 1 and 2.
        if (voucherType.HasValue)
        {
            conditions.Add("sh.ShType = @vtype");
        }
        else
        {
            conditions.Add("sh.ShType IN (1, 2)");
        }
        // A blank or whitespace entrySource adds no filter at all. The filter compares against the
        // trimmed value, with a NULL EntrySource treated as an empty string.
        if (!string.IsNullOrWhiteSpace(entrySource))
        {
            conditions.Add("COALESCE(sh.EntrySource, '') = @esrc");
        }
        var where = "WHERE " + string.Join(" AND ", conditions);
        // Only the fixed condition strings are spliced into the SQL, and every caller value is
        // bound as a parameter. Grouping includes sb.SbAccID, so a voucher whose lines post to
        // several accounts yields one row per account, each carrying that account's summed amount.
        // LIMIT counts these grouped rows, not distinct vouchers.
        await using var cmd = new MySqlCommand($"""

SELECT sh.ShID,
       IFNULL(sh.ShCode, CAST(sh.ShID AS CHAR)) AS ShCode,
       sh.ShType,
       sh.ShDate,
       IFNULL(sh.ShCashBoxID, 0),
       IFNULL(cb.AccountName, '') AS CashBoxName,
       IFNULL(sb.SbAccID, 0) AS AccountID,
       IFNULL(acc.AccountName, '') AS AccountName,
       acc.Phone AS AccountPhone,
       IFNULL(SUM(sb.SbAmount), 0) AS TotalAmount,
       sh.ShNotes,
       sh.ShNoPaper,
       u.FullName,
       sh.EntrySource,
       acc.AccountCode
FROM sanad_h sh
LEFT JOIN sanad_b sb ON sb.ShID = sh.ShID
LEFT JOIN accounts cb ON cb.AccountID = sh.ShCashBoxID
LEFT JOIN accounts acc ON acc.AccountID = sb.SbAccID
LEFT JOIN users u ON u.UserID = sh.UserID
{where}
GROUP BY sh.ShID, sh.ShCode, sh.ShType, sh.ShDate, sh.ShCashBoxID, cb.AccountName, sb.SbAccID, acc.AccountName, acc.Phone, sh.ShNotes, sh.ShNoPaper, u.FullName, sh.EntrySource, acc.AccountCode
ORDER BY sh.ShDate DESC, sh.ShID DESC
LIMIT @lim
""", c);
        if (voucherType.HasValue)
        {
            cmd.Parameters.AddWithValue("@vtype", voucherType.Value);
        }
        if (!string.IsNullOrWhiteSpace(entrySource))
        {
            cmd.Parameters.AddWithValue("@esrc", entrySource.Trim());
        }
        cmd.Parameters.AddWithValue("@lim", limit);
        var result = new List<VoucherSummaryDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var shType = r.GetInt32(2);
            var accName = r.GetString(7);
            var src = r.IsDBNull(13) ? null : r.GetString(13);
            var acCode = r.IsDBNull(14) ? null : r.GetString(14);
            // A null account code passed here is handled inside MatchVoucherCategory, which treats
            // it as an empty string.
            var cat = MatchVoucherCategory(src, acCode!, accName);
            result.Add(new VoucherSummaryDto(
                VoucherId: r.GetInt32(0),
                VoucherCode: r.GetString(1),
                VoucherType: shType,
                VoucherTypeLabel: ResolveVoucherTypeLabel(shType, src),
                VoucherDate: r.GetDateTime(3),
                CashBoxAccountId: r.GetInt32(4),
                CashBoxName: r.GetString(5),
                AccountId: r.GetInt32(6),
                AccountName: accName,
                AccountPhone: r.IsDBNull(8) ? null : r.GetString(8),
                Amount: r.GetDecimal(9),
                Notes: r.IsDBNull(10) ? null : r.GetString(10),
                PaperNo: r.IsDBNull(11) ? null : r.GetString(11),
                CreatedByUserName: r.IsDBNull(12) ? null : r.GetString(12),
                EntrySource: src,
                CategoryKey: cat.Code,
                CategoryName: cat.Name,
                AccountCode: acCode));
        }
        return result;
    }

}
