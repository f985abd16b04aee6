/*
 * Reads and checks the data behind the invoice and stock-count screens in MySQL. It cancels open
 * stock-count sessions, previews count differences, resolves the cash box and cost center for a
 * user, builds the invoice-entry lookup lists and pages invoice summaries. Public methods each
 * open their own connection through Connection(), while the private resolvers reuse the caller's
 * connection and transaction, so their reads see that transaction's state. The user defaults from
 * ReadUserDefaultsInternalAsync and the cash-account condition from BuildCashAccountsSqlCondition
 * are shared by the cash-box resolver and the lookup loader, so both filter cash accounts the same
 * way. Role id 1 skips the per-user restrictions.
 */
using System.Data;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Cancels the store's open count session, stamping the close time and closing user. The WHERE
    /// matches only when the caller started the session or has role 1; otherwise zero rows change
    /// and the method still returns without error.
    /// </summary>
    public async Task ReleaseStockCountSessionAsync(SessionUser user, int storeId, CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
        UPDATE melrolia_stock_count_sessions
        SET Status = 'ملغاة', ClosedAt = NOW(), ClosedBy = @uid
        WHERE StoreID = @sid AND Status = 'مفتوحة' AND (StartedBy = @uid OR @isAdmin = 1)
    """;
        cmd.Parameters.AddWithValue("@sid", storeId);
        cmd.Parameters.AddWithValue("@uid", user.Id);
        // Sent as 0 or 1 so the OR in the WHERE clause lets role-1 users cancel sessions started
        // by others.
        cmd.Parameters.AddWithValue("@isAdmin", user.RoleId == 1 ? 1 : 0);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Computes what a count would change without writing anything: for each line it reads system
    /// quantity and unit cost, values the difference and adds it to a plus or minus total. With
    /// canViewCost false, costs, line values and totals are zeroed, but quantities and differences
    /// are still returned.
    /// </summary>
    public async Task<StockCountPreviewResponse> PreviewStockCountAsync(
        int storeId, IReadOnlyList<StockCountLineInput> lines, CancellationToken ct,
        bool canViewCost = true)
    {
        if (lines is null || lines.Count == 0)
            throw new ArgumentException("أضف صنفاً واحداً على الأقل لمعاينة الجرد.");

        await using var c = Connection();
        await c.OpenAsync(ct);

        // Fallback label kept when the store row is missing or its name is NULL.
        var storeName = $"مخزن #{storeId}";
        await using (var sCmd = new MySqlCommand("SELECT StoreName FROM stores WHERE StoreID = @sid LIMIT 1", c))
        {
            sCmd.Parameters.AddWithValue("@sid", storeId);
            var v = await sCmd.ExecuteScalarAsync(ct);
            if (v is not null && v is not DBNull)
                storeName = Convert.ToString(v)!;
        }

        var resultLines = new List<StockCountPreviewLineDto>();
        var totalPlus = 0m;
        var totalMinus = 0m;
        var anyDrift = false;

        foreach (var line in lines)
        {
            // A null transaction and lockForUpdate false make this an unlocked snapshot, so the
            // values can change before the count is actually posted.
            var snap = await ReadItemStockAndCostAsync(c, null, line.ItemUnitId, storeId, lockForUpdate: false, ct);
            var counted = Math.Round(line.CountedQty, 4, MidpointRounding.AwayFromZero);
            // Both the counted quantity and the difference are rounded to 4 decimals away from
            // zero; e.g. counted 10.00005 becomes 10.0001, and with system 7.5 the difference is
            // 2.5001.
            var diff = Math.Round(counted - snap.SystemQty, 4, MidpointRounding.AwayFromZero);
            // The line value is always non-negative: e.g. diff -2 at cost 3.25 gives 6.50, which
            // goes into totalMinus; a zero diff adds to neither total.
            var lineVal = RoundToMoney(Math.Abs(diff) * snap.UnitCost);
            if (diff > 0)
                totalPlus += lineVal;
            else if (diff < 0)
                totalMinus += lineVal;

            // Flags lines whose system stock moved since the client read it, with a 0.0001
            // tolerance that matches the 4-decimal rounding; lines without an expected quantity
            // never drift.
            var drifted = line.ExpectedSystemQty.HasValue
                && Math.Abs(line.ExpectedSystemQty.Value - snap.SystemQty) > 0.0001m;
            if (drifted)
                anyDrift = true;

            resultLines.Add(new StockCountPreviewLineDto(
                line.ItemUnitId,
                snap.ItemId,
                snap.ItemCode,
                snap.ItemName,
                snap.UnitName,
                snap.Barcode,
                snap.SystemQty,
                counted,
                diff,
                canViewCost ? snap.UnitCost : 0m,
                canViewCost ? (diff >= 0 ? lineVal : -lineVal) : 0m,
                drifted,
                line.ExpectedSystemQty));
        }

        return new StockCountPreviewResponse(
            storeId,
            storeName,
            canViewCost ? totalPlus : 0m,
            canViewCost ? totalMinus : 0m,
            anyDrift,
            resultLines);
    }

    /// <summary>
    /// Lists cost centers by id and marks as default the row equal to a positive preferred id, or
    /// else the first row read. The steps after the query make sure the result is never empty and
    /// that some row is marked default.
    /// </summary>
    private static async Task<List<CostCenterLookupDto>> LoadCostCentersInternalAsync(
        MySqlConnection c, int? preferredDefaultId, CancellationToken ct)
    {
        var costCenters = new List<CostCenterLookupDto>();
        try
        {
            await using var ccCmd = new MySqlCommand("SELECT CenterID, IFNULL(CenterName, '') FROM costcenters ORDER BY CenterID", c);
            await using var r = await ccCmd.ExecuteReaderAsync(ct);
            var first = true;
            while (await r.ReadAsync(ct))
            {
                var id = r.GetInt32(0);
                var name = r.GetString(1).Trim();
                var isDefault = preferredDefaultId.HasValue && preferredDefaultId.Value > 0
                    ? id == preferredDefaultId.Value
                    : first;
                costCenters.Add(new CostCenterLookupDto(id, string.IsNullOrWhiteSpace(name) ? $"مركز كلفة #{id}" : name, isDefault));
                first = false;
            }
        }
        catch { /* Table costcenters missing in some limited installations */ }

        // An empty or unreadable table yields one placeholder center with id 1, the same id that
        // ResolveEffectiveCostCenterIdAsync falls back to.
        if (costCenters.Count == 0)
        {
            costCenters.Add(new CostCenterLookupDto(1, "مقر رئيسي", true));
        }
        else if (!costCenters.Any(x => x.IsDefault))
        {
            // When the preferred id matched no row, the first row is promoted; the with-expression
            // builds a new record rather than changing the existing one.
            costCenters[0] = costCenters[0] with { IsDefault = true };
        }
        return costCenters;
    }

    /// <summary>
    /// Picks the cash box in this order: a restricted user's own default; then the requested id;
    /// then the user default; then the first non-main cash account by code; then the literal 1180.
    /// Whichever is chosen, it must exist, must not be a main account and must meet the cash
    /// condition, or an exception is thrown.
    /// </summary>
    private static async Task<int> ResolveEffectiveCashBoxAsync(
        MySqlConnection c, MySqlTransaction tx, SessionUser user, EffectivePermissionsDto perms,
        int? requestedCashBoxId, CancellationToken ct)
    {
        var (defaultCashBoxId, _) = await ReadUserDefaultsInternalAsync(c, tx, user.Id, ct);
        var prefixes = await GetCashAccountPrefixesAsync(c, tx, ct);
        var cashSql = BuildCashAccountsSqlCondition(prefixes, "a");

        int cashBoxId;
        // The restriction applies only when the user lacks the permission, is not role 1 and has a
        // positive default; a restricted user with no default can still choose freely.
        if (!perms.CanChangeCashAccount && user.RoleId != 1 && defaultCashBoxId is > 0)
        {
            // Requesting nothing, or the same id as the default, is accepted; only a different
            // positive id throws.
            if (requestedCashBoxId is > 0 && requestedCashBoxId.Value != defaultCashBoxId.Value)
                throw new UnauthorizedAccessException("ليست لديك صلاحية تغيير حساب الصندوق المخصص لحسابك.");
            cashBoxId = defaultCashBoxId.Value;
        }
        else if (requestedCashBoxId is > 0)
        {
            cashBoxId = requestedCashBoxId.Value;
        }
        else if (defaultCashBoxId is > 0)
        {
            cashBoxId = defaultCashBoxId.Value;
        }
        else
        {
            await using var cbCmd = new MySqlCommand($@"
SELECT a.AccountID
FROM accounts a
WHERE IFNULL(a.IsMainAccount, b'0') = b'0'
  AND ({cashSql} OR a.ParentAccountID IN (937, 681))
ORDER BY a.AccountCode, a.AccountID
LIMIT 1", c, tx);
            var bVal = await cbCmd.ExecuteScalarAsync(ct);
            cashBoxId = bVal is not null && bVal != DBNull.Value ? Convert.ToInt32(bVal) : 1180;
        }

        // This check runs on every path, including a requested id and the literal fallback, so an
        // account that is missing, main or not cash-type fails here before it is used.
        await using var chkCbCmd = new MySqlCommand($@"
SELECT a.AccountName, IFNULL(a.IsMainAccount, b'0'),
       CASE WHEN ({cashSql} OR a.ParentAccountID IN (937, 681)) THEN 1 ELSE 0 END
FROM accounts a
WHERE a.AccountID = @id
LIMIT 1", c, tx);
        chkCbCmd.Parameters.AddWithValue("@id", cashBoxId);
        await using (var r = await chkCbCmd.ExecuteReaderAsync(ct))
        {
            if (!await r.ReadAsync(ct))
                throw new InvalidOperationException($"حساب الصندوق (#{cashBoxId}) غير موجود في الدليل المحاسبي.");
            var nm = r.GetString(0);
            // The flag is read through ToBool because IsMainAccount is compared as a bit value in
            // the SQL.
            if (ToBool(r.GetValue(1)))
                throw new InvalidOperationException("لا يمكن الترحيل على حساب الصندوق الرئيسي [" + nm + "] — اختر حساب صندوق فرعي.");
            if (Convert.ToInt32(r.GetValue(2)) != 1)
                throw new InvalidOperationException("الحساب المحدد [" + nm + "] ليس حساب صندوق أو مصرف نقدي معتمد في النظام.");
        }

        return cashBoxId;
    }

    /// <summary>
    /// Uses the same order of precedence as the cash-box resolver but does no database check, and
    /// falls back to id 1 when nothing else is set.
    /// </summary>
    private static async Task<int> ResolveEffectiveCostCenterIdAsync(
        MySqlConnection c, MySqlTransaction tx, SessionUser user, EffectivePermissionsDto perms,
        int? requestedCostCenterId, CancellationToken ct)
    {
        var (_, defaultCostCenterId) = await ReadUserDefaultsInternalAsync(c, tx, user.Id, ct);
        if (!perms.CanChangeCostCenter && user.RoleId != 1 && defaultCostCenterId is > 0)
        {
            if (requestedCostCenterId is > 0 && requestedCostCenterId.Value != defaultCostCenterId.Value)
                throw new UnauthorizedAccessException("ليست لديك صلاحية تغيير مركز الكلفة المخصص لحسابك.");
            return defaultCostCenterId.Value;
        }

        if (requestedCostCenterId is > 0)
            return requestedCostCenterId.Value;

        if (defaultCostCenterId is > 0)
            return defaultCostCenterId.Value;

        return 1;
    }

    /// <summary>
    /// Company data, permissions, stores and the account pages are loaded by their own methods
    /// before this method opens its connection; the rest is read over that one connection without a
    /// transaction.
    /// </summary>
    public async Task<InvoiceLookupsResponse> GetInvoiceLookupsAsync(SessionUser user, CancellationToken ct)
    {
        var company = await GetCompanySummaryAsync(ct);
        var perms   = await GetEffectivePermissionsAsync(user, ct);

        // تحميل البيانات الأولية (السنوات المالية، المخازن، الزبائن والموردين) مع معرفات الحسابات
        var stores = await StoresAsync(ct);
        // Only the first page of 1500 accounts is taken, so customers or suppliers beyond that are
        // left out of the lookup.
        var customersPage = await AccountsAsync(null, 1, 1500, true, ct, category: "customers");
        var suppliersPage = await AccountsAsync(null, 1, 1500, false, ct, category: "suppliers");

        await using var c = Connection();
        await c.OpenAsync(ct);

        var (defaultCashBoxId, defaultCostCenterId) = await ReadUserDefaultsInternalAsync(c, null, user.Id, ct);
        var cashPrefixes = await GetCashAccountPrefixesAsync(c, null, ct);
        var cashSql = BuildCashAccountsSqlCondition(cashPrefixes, "a");

        // 2. تحميل الصناديق والمصارف
        var cashBoxes = new List<CashBoxLookupDto>();
        // Uses the same filter as the cash-box resolver's validation (non-main and matching the
        // cash condition), so each listed box meets that check.
        await using (var cbCmd = new MySqlCommand($@"
SELECT a.AccountID, IFNULL(a.AccountCode, ''), IFNULL(a.AccountName, '')
FROM accounts a
WHERE IFNULL(a.IsMainAccount, b'0') = b'0'
  AND ({cashSql} OR a.ParentAccountID IN (937, 681))
ORDER BY a.AccountCode, a.AccountID", c))
        {
            await using var r = await cbCmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                cashBoxes.Add(new CashBoxLookupDto(r.GetInt32(0), r.GetString(1), r.GetString(2)));
        }

        // 3. تحميل مراكز الكلفة
        var costCenters = await LoadCostCentersInternalAsync(c, defaultCostCenterId, ct);

        // 4. تحميل طرق الدفع
        var paymentMethods = new List<PaymentMethodLookupDto>();
        // Inactive methods are left out; a NULL kind reads as 'Cash', a NULL drawer flag as 1, and
        // a NULL settlement account stays null.
        await using (var cbCmd = new MySqlCommand(@"
SELECT PaymentMethodID, MethodName, IFNULL(MethodKind,'Cash'), IFNULL(IsCashDrawer,1), SettlementAccountID
FROM pos_payment_methods
WHERE IFNULL(IsActive, 1) = 1
ORDER BY DisplayOrder, PaymentMethodID", c))
        {
            await using var r = await cbCmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                paymentMethods.Add(new PaymentMethodLookupDto(
                    r.GetInt32(0),
                    r.GetString(1),
                    r.GetString(2),
                    ToBool(r.GetValue(3)),
                    r.IsDBNull(4) ? null : r.GetInt32(4)));
        }

        var customers = customersPage.Items.Select(a => new CustomerLookupDto(a.Id, a.Code, a.Name, a.Phone, a.Address, a.Balance, a.CreditLimit, a.CategoryLabel, a.IsSystem)).ToList();
        // Suppliers are mapped to the same DTO type as customers.
        var suppliers = suppliersPage.Items.Select(a => new CustomerLookupDto(a.Id, a.Code, a.Name, a.Phone, a.Address, a.Balance, a.CreditLimit, a.CategoryLabel, a.IsSystem)).ToList();

        // DefaultCashCustomerId / DefaultCashSupplierId: الزبون/المورد الافتراضي كطرف كاش.
        int? defaultCashCustomerId = null;
        int? defaultCashSupplierId = null;
        // A failed lookup leaves the id null so the screen can still open; the supplier call below
        // follows the same rule.
        try { defaultCashCustomerId = (await ResolveCashAccountByNumberAsync(c, null!, isSupplier: false, ct)).cashAccountId; } catch { /* اعتماد افتراضي أفضل من منع فتح الشاشة بالكامل */ }
        try { defaultCashSupplierId = (await ResolveCashAccountByNumberAsync(c, null!, isSupplier: true, ct)).cashAccountId; } catch { }

        return new InvoiceLookupsResponse(
            ActiveFiscalYearId: company.ActiveFiscalYearId,
            ActiveFiscalYearName: company.ActiveFiscalYearName,
            BaseCurrencyId: company.BaseCurrencyId,
            BaseCurrencyName: company.CurrencyName,
            Customers: customers,
            Stores: stores,
            CashBoxes: cashBoxes,
            PaymentMethods: paymentMethods,
            Permissions: perms,
            Suppliers: suppliers,
            CostCenters: costCenters,
            DefaultCashBoxId: defaultCashBoxId,
            DefaultCostCenterId: defaultCostCenterId,
            DefaultCashCustomerId: defaultCashCustomerId,
            DefaultCashSupplierId: defaultCashSupplierId);
    }

    /// <summary>
    /// Returns invoices newest first. The page is at least 1 and the size is clamped to 10..100;
    /// one extra row is fetched to detect a next page, e.g. page 3 of size 20 skips 40 and takes
    /// 21.
    /// </summary>
    public async Task<PagedResponse<SalesInvoiceSummaryDto>> GetInvoicesAsync(
        string? search, int page, int pageSize, CancellationToken ct,
        int? invoiceType = null)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 10, 100);
        await using var c = Connection();
        await c.OpenAsync(ct);
        await using var cmd = c.CreateCommand();

        // Without a type filter both type 0 and type 1 are included; below, type 0 is labelled a
        // purchase and any other value a sale.
        var typeFilter = invoiceType.HasValue
            ? "i.InvoiceType = @invType"
            : "i.InvoiceType IN (0, 1)";

        // The party name falls back from the invoice to the account and then to a cash label;
        // RegHeadID is the newest header sharing the invoice ref, and StoreID is taken from any
        // detail row, or 1 when there is none.
        cmd.CommandText = $@"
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
       (SELECT h.RegHeadID FROM regs_h h WHERE h.RegHeadRef = i.InvoiceRef ORDER BY h.RegHeadID DESC LIMIT 1) AS RegHeadID,
       COALESCE(NULLIF(TRIM(i.Phone), ''), a.Phone) AS CustomerPhone,
       IFNULL(i.InvoiceType, 1) AS InvoiceType,
       COALESCE((SELECT d.StoreID FROM invoicedetails d WHERE d.InvoiceID = i.InvoiceID LIMIT 1), 1) AS StoreID,
       i.CashBoxID,
       i.Notes
FROM invoices i
LEFT JOIN accounts a ON a.AccountID = i.AccID
WHERE {typeFilter}
  AND (@q = '' OR i.InvoiceCode LIKE @like OR IFNULL(i.AccName, '') LIKE @like OR IFNULL(i.Notes, '') LIKE @like)
ORDER BY i.InvoiceID DESC
LIMIT @take OFFSET @skip";
        // An empty search makes @q equal '' so the text filter passes every row.
        var q = search?.Trim() ?? "";
        if (invoiceType.HasValue)
            cmd.Parameters.AddWithValue("@invType", invoiceType.Value);
        cmd.Parameters.AddWithValue("@q", q);
        cmd.Parameters.AddWithValue("@like", "%" + q + "%");
        cmd.Parameters.AddWithValue("@take", pageSize + 1);
        cmd.Parameters.AddWithValue("@skip", (page - 1) * pageSize);

        var items = new List<SalesInvoiceSummaryDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var total = r.GetDecimal(6);
            var discount = r.GetDecimal(7);
            var tax = r.GetDecimal(8);
            // Net is recomputed rather than read, floored at zero: e.g. total 100, discount 120,
            // tax 5 gives 0.
            var computedNet = RoundToMoney(Math.Max(0m, total - discount + tax));
            var payType = r.GetInt32(3);
            var payLabel = payType == 0 ? "نقدي" : "آجل";
            var invType = r.GetInt32(14);
            var typeLabel = invType == 0 ? "فاتورة مشتريات" : "فاتورة بيع";
            items.Add(new SalesInvoiceSummaryDto(
                r.GetInt32(0),
                r.GetString(1),
                r.GetDateTime(2),
                payType,
                payLabel,
                r.IsDBNull(4) ? null : r.GetInt32(4),
                r.GetString(5),
                total,
                discount,
                tax,
                computedNet,
                r.GetDecimal(9),
                r.GetDecimal(10),
                r.IsDBNull(11) ? null : r.GetString(11),
                r.IsDBNull(12) ? null : r.GetInt32(12),
                r.IsDBNull(13) ? null : r.GetString(13),
                invType,
                typeLabel,
                r.GetInt32(15),
                r.IsDBNull(16) ? null : r.GetInt32(16),
                r.IsDBNull(17) ? null : r.GetString(17)));
        }
        // The extra row only marks that another page exists, so it is removed before returning.
        var hasNext = items.Count > pageSize;
        if (hasNext) items.RemoveAt(items.Count - 1);
        return new PagedResponse<SalesInvoiceSummaryDto>(items, page, pageSize, hasNext);
    }
}
