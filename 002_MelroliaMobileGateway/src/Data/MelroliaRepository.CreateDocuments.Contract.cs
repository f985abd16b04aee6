using System.Security.Cryptography;
using Melrolia.MobileGateway.Models;
using MySqlConnector;
namespace Melrolia.MobileGateway.Data;
public sealed partial class MelroliaRepository
{
    /// <summary>
    /// This method creates sales, purchase and purchase-return invoices, chosen by InvoiceType. A
    /// request that repeats a ClientOperationKey returns the existing invoice with isReplay set
    /// instead of inserting a new one.
    /// </summary>
    public async Task<SalesInvoiceDetailDto> CreateSalesInvoiceAsync(SessionUser user, CreateSalesInvoiceRequest request, CancellationToken ct)
    {
        if (request.Lines.Count == 0)
        {
            throw new InvalidOperationException("لا يمكن إنشاء فاتورة بدون أصناف.");
        }

        foreach (var line in request.Lines)
        {
            // Quantity must be positive. A price of zero is accepted.
            if (string.IsNullOrWhiteSpace(line.ItemCode) || line.Quantity <= 0 || line.UnitPrice < 0)
            {
                throw new InvalidOperationException("يرجى التحقق من بيانات الأصناف مرة أخرى.");
            }
        }

        // The key is stored and looked up trimmed, so "abc " and "abc" count as the same
        // operation. The 64-character limit applies after trimming.
        if (string.IsNullOrWhiteSpace(request.ClientOperationKey) || request.ClientOperationKey.Trim().Length > 64)
        {
            throw new InvalidOperationException("مفتاح العملية مطلوب (حتى 64 حرفاً).");
        }

        await using var c = Connection();
        await c.OpenAsync(ct);

        // This fast replay check runs outside the transaction. A concurrent request with the same
        // key can still pass it, and that case is handled by the 1062 (duplicate key) catches
        // further down.
        await using (var pre = new MySqlCommand(
                         "SELECT InvoiceID FROM invoices WHERE ClientOperationKey = @k LIMIT 1", c))
        {
            pre.Parameters.AddWithValue("@k", request.ClientOperationKey.Trim());
            var existing = await pre.ExecuteScalarAsync(ct);
            if (existing != null && existing != DBNull.Value)
            {
                return await GetInvoiceDetailAsync(Convert.ToInt32(existing), ct, isReplay: true)
                    ?? throw new InvalidOperationException("فاتورة مكررة لكن تعذر تحميل التفاصيل.");
            }
        }

        int customerAccountId;
        string customerAccountName;
        // A purchase return needs a supplier: an account of type SUPPLIERS or with a code starting
        // with 212.
        if (request.InvoiceType == InvoicingPolicy.InvoiceTypePurchaseReturn)
        {
            if (request.AccountId is not > 0)
            {
                throw new InvalidOperationException("فاتورة مرتجع المشتريات تتطلب اختيار المورد.");
            }
            const string sqlSupplier = """

SELECT AccountID, AccountName
FROM accounts
WHERE AccountID = @acc AND (IFNULL(AccountType,'') = 'SUPPLIERS' OR AccountCode LIKE '212%')
LIMIT 1
""";
            await using var sCmd = new MySqlCommand(sqlSupplier, c);
            sCmd.Parameters.AddWithValue("@acc", request.AccountId.Value);
            await using var sr = await sCmd.ExecuteReaderAsync(ct);
            if (!await sr.ReadAsync(ct))
            {
                throw new InvalidOperationException("الحساب المختار ليس مورداً صالحاً.");
            }
            customerAccountId = sr.GetInt32(0);
            customerAccountName = sr.GetString(1);
        }
        else
        {
            // This branch also handles purchase invoices. An explicit account must be of type
            // CUSTOMERS or have code 1005. With no account, the account with code 1005 is used,
            // and a missing 1005 account is an error.
            if (request.AccountId is > 0)
            {
                const string sqlCustomer = """

SELECT AccountID, AccountName
FROM accounts
WHERE AccountID = @acc AND (IFNULL(AccountType,'') = 'CUSTOMERS' OR AccountCode = '1005')
LIMIT 1
""";
                await using var cCmd = new MySqlCommand(sqlCustomer, c);
                cCmd.Parameters.AddWithValue("@acc", request.AccountId.Value);
                await using var cr = await cCmd.ExecuteReaderAsync(ct);
                if (!await cr.ReadAsync(ct))
                {
                    throw new InvalidOperationException("الحساب المختار ليس زبوناً صالحاً.");
                }
                customerAccountId = cr.GetInt32(0);
                customerAccountName = cr.GetString(1);
            }
            else
            {
                const string sqlCash = """

SELECT AccountID, AccountName
FROM accounts
WHERE AccountCode = '1005'
LIMIT 1
""";
                await using var cCmd = new MySqlCommand(sqlCash, c);
                await using var cr = await cCmd.ExecuteReaderAsync(ct);
                if (!await cr.ReadAsync(ct))
                {
                    throw new InvalidOperationException("تعذر العثور على حساب الزبون النقدي (1005).");
                }
                customerAccountId = cr.GetInt32(0);
                customerAccountName = cr.GetString(1);
            }
        }

        // Cost is taken from itemscostprice for the exact unit and falls back to the item's
        // BasePrice1. Deleted units are never matched.
        const string lookupByBarcode = """

SELECT iu.ItemID, iu.ItemUnitID, IFNULL(i.ItemCode, ''), IFNULL(i.ItemName, ''), IFNULL(cp.CostPrice, i.BasePrice1), IFNULL(u.UnitName, '')
FROM itemsunit iu
JOIN items i ON i.ItemID = iu.ItemID
JOIN units u ON u.UnitID = iu.UnitID
LEFT JOIN itemscostprice cp ON cp.ItemID = iu.ItemID AND cp.ItemUnitID = iu.ItemUnitID
WHERE iu.Barcode = @value AND iu.IsDeleted = 0
LIMIT 1
""";
        // An item code can have several units. The lowest ItemUnitID is the one chosen.
        const string lookupByCode = """

SELECT iu.ItemID, iu.ItemUnitID, IFNULL(i.ItemCode, ''), IFNULL(i.ItemName, ''), IFNULL(cp.CostPrice, i.BasePrice1), IFNULL(u.UnitName, '')
FROM itemsunit iu
JOIN items i ON i.ItemID = iu.ItemID
JOIN units u ON u.UnitID = iu.UnitID
LEFT JOIN itemscostprice cp ON cp.ItemID = iu.ItemID AND cp.ItemUnitID = iu.ItemUnitID
WHERE i.ItemCode = @value AND iu.IsDeleted = 0
ORDER BY iu.ItemUnitID ASC
LIMIT 1
""";

        // Every line is resolved before the transaction opens, so an unknown item fails before
        // anything is written.
        var resolvedLines = new List<(int ItemId, int ItemUnitId, string ItemCode, string ItemName, string UnitName, decimal Qty, decimal Price, decimal Discount, decimal Cost, bool IsGift, bool IsPackagingMaterial, string? Barcode)>();
        var packagingStockSql = new List<(int ItemUnitId, decimal Qty, decimal UnitPrice)>();
        foreach (var line in request.Lines)
        {
            string? barcodeNorm = null;
            var sql = lookupByBarcode;
            if (!string.IsNullOrWhiteSpace(line.Barcode))
            {
                barcodeNorm = line.Barcode.Trim();
                // A padded fixed-weight EAN that parses as a label and resolves is added directly
                // and skips the normal lookup. Such lines never enter packagingStockSql.
                if (PurchaseBarcodeReassignment.NormalizeFixedWeightPaddedEanBarcode(barcodeNorm) is { } padded)
                {
                    barcodeNorm = padded;
                    if (PurchaseBarcodeReassignment.TryParseFixedWeightLabelEan(padded, out var fwRow) &&
                        await TryResolveFixedWeightLabelLineAsync(c, fwRow, ct) is { } fwLine)
                    {
                        resolvedLines.Add(fwLine);
                        continue;
                    }
                }
            }
            // With no usable barcode, the lookup switches to ItemCode. When both are given, the
            // barcode always wins.
            if (string.IsNullOrWhiteSpace(barcodeNorm))
            {
                barcodeNorm = line.Barcode?.Trim();
            }

            var lookupValue = string.IsNullOrWhiteSpace(barcodeNorm) ? line.ItemCode.Trim() : barcodeNorm!;
            if (string.IsNullOrWhiteSpace(barcodeNorm))
            {
                sql = lookupByCode;
            }

            await using var lookupCmd = new MySqlCommand(sql, c);
            lookupCmd.Parameters.AddWithValue("@value", lookupValue);
            await using var lr = await lookupCmd.ExecuteReaderAsync(ct);
            if (!await lr.ReadAsync(ct))
            {
                throw new InvalidOperationException($"الصنف غير موجود في النظام: {lookupValue}");
            }

            // Quantity, price and discount come from the request, but cost always comes from the
            // database.
            var resolved = (
                ItemId: lr.GetInt32(0),
                ItemUnitId: lr.GetInt32(1),
                ItemCode: lr.GetString(2),
                ItemName: lr.GetString(3),
                UnitName: lr.GetString(5),
                Qty: line.Quantity,
                Price: line.UnitPrice,
                Discount: line.LineDiscount,
                Cost: lr.GetDecimal(4),
                IsGift: line.IsGift,
                IsPackagingMaterial: line.IsPackagingMaterial,
                Barcode: barcodeNorm ?? line.Barcode?.Trim());
            if (line.IsPackagingMaterial)
            {
                packagingStockSql.Add((resolved.ItemUnitId, resolved.Qty, resolved.Price));
            }
            resolvedLines.Add(resolved);
        }

        await using var tx = await c.BeginTransactionAsync(ct);
        try
        {
            // The header total is the sum of quantity times price before line discounts, rounded
            // to 2 places with banker's rounding. For example, 3 × 1.335 = 4.005 becomes 4.00.
            // Discounts exist only on detail rows, and the header TotalDiscount is inserted as 0.
            var total = Math.Round(resolvedLines.Sum(x => x.Qty * x.Price), 2);
            var invoiceDate = InvoicingPolicy.NormalizeInvoiceDocumentTimestamp(request.InvoiceDate);
            int invoiceId;
            string invoiceCode;

            // Purchase returns accept pay types 0 and 1 only. Other invoice types also accept the
            // deferred-shared type.
            var pt = request.InvoicePayType;
            if (request.InvoiceType == InvoicingPolicy.InvoiceTypePurchaseReturn)
            {
                if (pt is not (0 or 1))
                {
                    throw new InvalidOperationException("نوع فاتورة مرتجع المشتريات غير مدعوم.");
                }
            }
            else
            {
                if (pt is not (0 or 1 or InvoicingPolicy.InvoicePayTypeDeferredShared))
                {
                    throw new InvalidOperationException("نوع دفع فاتورة المبيعات غير مدعوم.");
                }
            }

            var paidAmount = InvoicingPolicy.ResolvePaidAmountForSave(request.InvoiceType, pt, total, request.PaidAmount, 0m);
            var remining = InvoicingPolicy.ComputeRemaining(paidAmount, total);
            var cashBoxResolved = InvoicingPolicy.ResolveCashBoxIdForSave(request.InvoiceType, pt, total, request.CashBoxId, remining);
            var paymentAccountId = cashBoxResolved ?? customerAccountId;

            const string sqlInvoice = """

INSERT INTO invoices
(InvoicePayType, AccID, SalesMan, TotalAmount, Auther, InvoiceDate, TotalDiscount, TaxAmount, AccName, InvoiceType, InvoicePosted, Notes, ClientOperationKey, PaidAmount, Rimining, GarrntyCardID, Phone, CashBoxID)
VALUES
(@payType, @acc, @soldby, @total, @auther, @invoiceDate, 0, 0, @accName, @invType, 0, @notes, @ccOp, @paid, @rimining, 0, @phone, @cashBoxId)
""";
            await using (var ih = new MySqlCommand(sqlInvoice, c, tx))
            {
                ih.Parameters.AddWithValue("@payType", pt);
                ih.Parameters.AddWithValue("@acc", customerAccountId);
                ih.Parameters.AddWithValue("@soldby", user.UserName);
                ih.Parameters.AddWithValue("@total", total);
                ih.Parameters.AddWithValue("@auther", user.Id);
                ih.Parameters.AddWithValue("@invoiceDate", invoiceDate);
                ih.Parameters.AddWithValue("@accName", customerAccountName);
                ih.Parameters.AddWithValue("@invType", request.InvoiceType);
                ih.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
                ih.Parameters.AddWithValue("@ccOp", request.ClientOperationKey.Trim());
                ih.Parameters.AddWithValue("@paid", paidAmount);
                ih.Parameters.AddWithValue("@rimining", remining);
                ih.Parameters.AddWithValue("@phone",
                    string.IsNullOrWhiteSpace(request.AccountPhone) ? DBNull.Value : request.AccountPhone.Trim());
                ih.Parameters.AddWithValue("@cashBoxId",
                    (object?)cashBoxResolved ?? DBNull.Value);
                try
                {
                    await ih.ExecuteNonQueryAsync(ct);
                }
                catch (MySqlException ex) when (ex.Number == 1062)
                {
                    await tx.RollbackAsync(ct);
                    return await GetInvoiceDetailAsync(
                               await SelectInvoiceIdByClientOpKeyAsync(c, request.ClientOperationKey.Trim(), ct), ct, isReplay: true)
                           ?? throw new InvalidOperationException("فاتورة مكررة.");
                }

                // LAST_INSERT_ID is per connection, so it returns this insert's id even with other
                // writers active.
                await using var idCmd = new MySqlCommand("SELECT LAST_INSERT_ID();", c, tx);
                var scalar = await idCmd.ExecuteScalarAsync(ct);
                invoiceId = Convert.ToInt32(Convert.ToInt64(scalar));
            }

            // The code uses the current UTC time, not the invoice date, followed by the new id, in
            // the form "S-yyyyMMddHHmmss-<id>". It can only be built once the id is known.
            // Purchases get the same "S-" prefix.
            invoiceCode = $"S-{DateTime.UtcNow:yyyyMMddHHmmss}-{invoiceId}";
            await using (var updCode = new MySqlCommand("UPDATE invoices SET InvoiceCode=@code WHERE InvoiceID=@id;", c, tx))
            {
                updCode.Parameters.AddWithValue("@code", invoiceCode);
                updCode.Parameters.AddWithValue("@id", invoiceId);
                await updCode.ExecuteNonQueryAsync(ct);
            }

            // Line numbers start at 1 in request order. The detail read sorts by them.
            var lineNo = 1;
            foreach (var row in resolvedLines)
            {
                // The stored Discount is the money amount worked out by InvoicingPolicy, not the
                // value sent in the request.
                var discountAmount = InvoicingPolicy.ComputeInvoiceLineDiscountMoneyAmount(row.Qty, row.Price, row.Discount);
                var lineTotal = InvoicingPolicy.ComputeInvoiceLineNetTotal(row.Qty, row.Price, discountAmount);
                const string sqlDetail = """

INSERT INTO invoicedetails
(InvoiceID, ItemUnitID, Quantity, UnitPrice, Total, LineNo, StoreID, Cost, TotalCost, Discount, BuyUnitPrice, DisplayItemCode, DisplayItemName, DisplayBarcode, IsGift)
VALUES
(@invId, @unitId, @qty, @price, @total, @lineNo, 1, @cost, @totalCost, @disc, @buyP, @dispCode, @dispName, @dispBc, @isGift)
""";
                await using var dc = new MySqlCommand(sqlDetail, c, tx);
                dc.Parameters.AddWithValue("@invId", invoiceId);
                dc.Parameters.AddWithValue("@unitId", row.ItemUnitId);
                dc.Parameters.AddWithValue("@qty", row.Qty);
                dc.Parameters.AddWithValue("@price", row.Price);
                dc.Parameters.AddWithValue("@total", lineTotal);
                dc.Parameters.AddWithValue("@lineNo", lineNo);
                dc.Parameters.AddWithValue("@cost", row.Cost);
                dc.Parameters.AddWithValue("@totalCost", RoundToMoney(row.Qty * row.Cost));
                dc.Parameters.AddWithValue("@disc", discountAmount);
                dc.Parameters.AddWithValue("@buyP", row.Cost);
                // The display snapshot is what GetInvoiceDetailAsync shows first, ahead of the
                // current item master values.
                dc.Parameters.AddWithValue("@dispCode", string.IsNullOrWhiteSpace(row.ItemCode) ? DBNull.Value : row.ItemCode);
                dc.Parameters.AddWithValue("@dispName", string.IsNullOrWhiteSpace(row.ItemName) ? DBNull.Value : row.ItemName);
                dc.Parameters.AddWithValue("@dispBc",
                    string.IsNullOrWhiteSpace(row.Barcode) ? DBNull.Value : row.Barcode!.Trim());
                dc.Parameters.AddWithValue("@isGift", row.IsGift ? (sbyte)1 : (sbyte)0);
                await dc.ExecuteNonQueryAsync(ct);

                lineNo += 1;
            }

            // The return is checked against its source invoice after the lines are inserted and
            // inside the transaction, so a failure rolls back everything.
            if (request.InvoiceType == InvoicingPolicy.InvoiceTypePurchaseReturn)
            {
                await PurchaseInvoiceAmountGuard.ValidatePurchaseReturnAgainstSourceAsync(
                    tx,
                    request.ParentInvoiceId,
                    customerAccountId,
                    resolvedLines.Select(x => (x.ItemUnitId, x.Qty)),
                    ct);
            }
            else if (request.InvoiceType == InvoicingPolicy.InvoiceTypePurchase)
            {
                // Only an explicit true commits stock movements, so null counts as false.
                var inCommit = request.CommitStockMovements == true;
                // When movements are committed, a user whose name equals this value, compared
                // case-insensitively, is refused. A blank user name is allowed.
                var canStockIn =
                    string.IsNullOrWhiteSpace(user.UserName) || !string.Equals(user.UserName, "نائب", StringComparison.OrdinalIgnoreCase);
                if (inCommit && !canStockIn)
                {
                    throw new InvalidOperationException("لا تملك صلاحية تثبيت شراء إلى المخزن.");
                }

                for (var i = 0; i < resolvedLines.Count; i++)
                {
                    var row = resolvedLines[i];
                    var normBc = string.IsNullOrWhiteSpace(row.Barcode)
                        ? null
                        : (PurchaseBarcodeReassignment.NormalizeFixedWeightPaddedEanBarcode(row.Barcode.Trim()) ??
                           row.Barcode.Trim());
                    // request.Barcodes is matched to lines by index. resolvedLines keeps request
                    // order because fixed-weight and looked-up lines are appended in the same
                    // loop. Lines beyond the end of Barcodes get no reassign quantity and keep the
                    // line price as the selling price.
                    var rq = request.Barcodes is not null && i < request.Barcodes.Count
                        ? PurchaseBarcodeReassignment.NormalizeBarcodeReassignQuantity(request.Barcodes[i].ReassignQuantity)
                        : null;
                    decimal? suggestedWeight = normBc is not null &&
                                               PurchaseBarcodeReassignment.TryParseFixedWeightLabelEan(normBc!, out var fw0)
                        ? fw0.WeightKg
                        : null;
                    var sell = request.Barcodes is not null && i < request.Barcodes.Count
                        ? RoundToMoney(request.Barcodes[i].NewSellPrice)
                        : row.Price;
                    // The barcode is validated against the item only when per-line barcode
                    // settings were sent for this index.
                    if (normBc is not null && request.Barcodes is not null && i < request.Barcodes.Count)
                    {
                        var chk = await ValidateBarcodeForInputAsync(normBc, row.ItemId, tx, ct);
                        if (!chk.Ok)
                        {
                            throw new InvalidOperationException(chk.Error ?? "باركود غير صالح");
                        }
                    }

                    // The final predicate can be true only when stock movements are not committed
                    // and the barcode is made of fixed-weight digits.
                    await UnifiedPurchaseFormMovementService.InsertPurchaseInLineAsync(
                        c,
                        tx,
                        invoiceId,
                        row.ItemId,
                        row.ItemUnitId,
                        row.Qty,
                        row.Price,
                        normBc,
                        user.UserName,
                        ct,
                        rq,
                        suggestedWeight,
                        sell,
                        full => !inCommit && PurchaseBarcodeReassignment.IsFixedWeightBarcodeDigits(full));
                }
            }
            else
            {
                // Only lines flagged as packaging material, collected during resolution, are
                // checked for stock.
                await EnsurePackagingStockAvailableAsync(c, tx, packagingStockSql, ct);
            }

            var entrySrc = request.InvoiceType == InvoicingPolicy.InvoiceTypePurchaseReturn
                ? "purchase_invoice_return"
                : request.InvoiceType == InvoicingPolicy.InvoiceTypePurchase
                    ? "purchase_invoice"
                    : "sales_invoice";
            // HeadDate takes request.InvoiceDate as sent, while the invoice row stores the
            // normalised timestamp from InvoicingPolicy.
            var regHeadId = await PostJournalEntryAsync(
                tx,
                c,
                new JournalPostArgs(
                    HeadCode: invoiceCode,
                    HeadDate: request.InvoiceDate,
                    TypeId: 7,
                    RefValue: invoiceCode,
                    Descr: request.InvoiceType == InvoicingPolicy.InvoiceTypePurchaseReturn
                        ? "مرتجع مشتريات — " + customerAccountName
                        : "فاتورة مبيعات — " + customerAccountName,
                    TableSrc: request.InvoiceType == InvoicingPolicy.InvoiceTypePurchaseReturn
                        ? "invoices:purchase-return"
                        : request.InvoiceType == InvoicingPolicy.InvoiceTypePurchase
                            ? "invoices:purchase"
                            : "invoices:sales",
                    EntrySource: entrySrc,
                    CreatedBy: user.Id,
                    CashBoxId: cashBoxResolved,
                    Total: total,
                    Paid: paidAmount,
                    Remining: remining,
                    CustomerAccountId: customerAccountId,
                    AccountName: customerAccountName,
                    Notes: request.Notes,
                    OperationType: request.InvoiceType == InvoicingPolicy.InvoiceTypePurchaseReturn ? 1 : 0,
                    PayType: pt),
                ct);

            // GetInvoiceDetailAsync finds the journal through regs_h.RegHeadRef = InvoiceRef.
            // Without this link the invoice reads back with no journal lines.
            await using (var linkRef = new MySqlCommand(
                             "UPDATE invoices SET InvoiceRef=@code WHERE InvoiceID=@id;", c, tx))
            {
                linkRef.Parameters.AddWithValue("@code", invoiceCode);
                linkRef.Parameters.AddWithValue("@id", invoiceId);
                await linkRef.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);

            // The detail is reread after the commit, so it reflects exactly what was stored.
            return await GetInvoiceDetailAsync(invoiceId, ct)
                ?? throw new InvalidOperationException("تم إنشاء الفاتورة لكن تعذر جلب تفاصيلها.");
        }
        catch (MySqlException ex) when (ex.Number == 1062 &&
            !string.IsNullOrWhiteSpace(request.ClientOperationKey))
        {
            // Disposing the transaction without a commit rolls it back, so the lookup below sees
            // only committed rows.
            await tx.DisposeAsync();
            var repeatedTry = await GetInvoiceDetailAsync(
                await SelectInvoiceIdByClientOpKeyAsync(c, request.ClientOperationKey.Trim(), ct), ct, isReplay: true);
            if (repeatedTry is not null)
            {
                return repeatedTry;
            }

            throw;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Purchases reuse the sales path with InvoiceType forced. Fixed-weight packaging item codes
    /// are rejected first, and each distinct code is listed once in the message.
    /// </summary>
    public async Task<SalesInvoiceDetailDto> CreatePurchaseInvoiceAsync(SessionUser user, CreateSalesInvoiceRequest request, CancellationToken ct)
    {
        var fixedWeightPackaging = request.Lines
            .Select(x => x.ItemCode?.Trim() ?? "")
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Where(PurchaseBarcodeReassignment.IsFixedWeightPackagingItemCode)
            .ToArray();
        if (fixedWeightPackaging.Length > 0)
        {
            throw new InvalidOperationException(
                "الصنف «لحم وزن متغير» هو مجموعة أصناف (منتج + تغليف) وليس صنف شراء مستقل. "
                + "اختر منتجاً نوعه «لحم» من فواتير الشراء، المرجع: " + string.Join("، ", fixedWeightPackaging.Distinct()));
        }

        var invoiceRequest = request with { InvoiceType = InvoicingPolicy.InvoiceTypePurchase };
        return await CreateSalesInvoiceAsync(user, invoiceRequest, ct);
    }

    /// <summary>
    /// The header query groups by SbAccID and keeps one group with LIMIT 1. For a voucher with
    /// lines to several accounts, AccountId, AccountName and TotalAmount therefore describe one
    /// account's group only. The full set of lines comes from the second query.
    /// </summary>
    public async Task<VoucherDetailDto?> GetVoucherDetailAsync(int voucherId, CancellationToken ct)
    {
        await using var c = Connection();
        await c.OpenAsync(ct);

        const string headerSql = """

SELECT sh.ShID,
       IFNULL(sh.ShCode, CAST(sh.ShID AS CHAR)) AS ShCode,
       sh.ShType,
       sh.ShDate,
       IFNULL(sh.ShNotes, ''),
       IFNULL(sh.ShNotes, '') AS Description,
       IFNULL(sh.ShNoPaper, '') AS VoucherNo,
       sh.ShCashBoxID,
       IFNULL(cb.AccountName, '') AS CashBoxName,
       sb.SbAccID AS PrimaryAccountId,
       IFNULL(acc.AccountName, '') AS PrimaryAccountName,
       IFNULL(sh.CreatedBy, u.FullName) AS EmployeeName,
       sh.ShCostCenterID AS CostCenterId,
       cc.CostCenterCode,
       cc.CostCenterName,
       IFNULL(SUM(sb.SbAmount), 0) AS TotalAmount,
       sh.EntrySource,
       acc.AccountCode,
       sh.RegHeadRef,
       (SELECT h.RegHeadID FROM regs_h h WHERE h.RegHeadRef = sh.RegHeadRef ORDER BY h.RegHeadID DESC LIMIT 1) AS RegHeadID
FROM sanad_h sh
LEFT JOIN sanad_b sb ON sb.ShID = sh.ShID
LEFT JOIN accounts cb ON cb.AccountID = sh.ShCashBoxID
LEFT JOIN accounts acc ON acc.AccountID = sb.SbAccID
LEFT JOIN users u ON u.UserID = sh.UserID
LEFT JOIN cost_centers cc ON cc.CostCenterID = sh.ShCostCenterID
WHERE sh.ShID = @id
GROUP BY sh.ShID, sh.ShCode, sh.ShType, sh.ShDate, sh.ShNotes, sh.ShCashBoxID, cb.AccountName, sb.SbAccID, acc.AccountName, u.FullName, sh.ShCostCenterID, cc.CostCenterCode, cc.CostCenterName, sh.EntrySource, acc.AccountCode, sh.RegHeadRef
LIMIT 1
""";

        // LineNo is a 1-based position in SbID order, not a stored column.
        const string linesSql = """

SELECT ROW_NUMBER() OVER (ORDER BY b.SbID) AS LineNo,
       IFNULL(a.AccountID, 0),
       IFNULL(a.AccountCode, ''),
       IFNULL(a.AccountName, ''),
       IFNULL(b.SbAmount, 0),
       IFNULL(b.SbNotes, '')
FROM sanad_b b
LEFT JOIN accounts a ON a.AccountID = b.SbAccID
WHERE b.ShID = @id
ORDER BY b.SbID
""";

        VoucherDetailDto? detail = null;
        await using (var hCmd = new MySqlCommand(headerSql, c))
        {
            hCmd.Parameters.AddWithValue("@id", voucherId);
            await using var r = await hCmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                var shType = r.GetInt32(2);
                var primaryAccName = r.GetString(10);
                var entrySource = r.IsDBNull(16) ? null : r.GetString(16);
                var accountCode = r.IsDBNull(17) ? null : r.GetString(17);
                var cat = MatchVoucherCategory(entrySource, accountCode!, primaryAccName);
                detail = new VoucherDetailDto
                {
                    VoucherId = r.GetInt32(0),
                    VoucherCode = r.GetString(1),
                    VoucherType = shType,
                    VoucherTypeLabel = ResolveVoucherTypeLabel(shType, entrySource),
                    VoucherDate = r.GetDateTime(3),
                    Notes = r.IsDBNull(4) ? null : r.GetString(4),
                    Description = r.IsDBNull(5) ? null : r.GetString(5),
                    VoucherNo = r.IsDBNull(6) ? null : r.GetString(6),
                    CashBoxId = r.GetInt32(7),
                    CashBoxName = r.GetString(8),
                    AccountId = r.GetInt32(9),
                    AccountName = primaryAccName,
                    CreatedBy = r.IsDBNull(11) ? null : r.GetString(11),
                    CostCenterId = r.IsDBNull(12) ? null : r.GetInt32(12),
                    CostCenterCode = r.IsDBNull(13) ? null : r.GetString(13),
                    CostCenterName = r.IsDBNull(14) ? null : r.GetString(14),
                    TotalAmount = r.GetDecimal(15),
                    CategoryCode = cat.Code,
                    CategoryName = cat.Name,
                    EntrySource = entrySource,
                    RegHeadRef = r.IsDBNull(18) ? null : r.GetString(18),
                    RegHeadId = r.IsDBNull(19) ? null : r.GetInt32(19),
                    Lines = [],
                };
            }
        }

        if (detail is null)
        {
            return null;
        }

        var lines = new List<VoucherLineDto>();
        await using (var lCmd = new MySqlCommand(linesSql, c))
        {
            lCmd.Parameters.AddWithValue("@id", voucherId);
            await using var lr = await lCmd.ExecuteReaderAsync(ct);
            while (await lr.ReadAsync(ct))
            {
                lines.Add(new VoucherLineDto(
                    LineNo: lr.GetInt32(0),
                    AccountId: lr.GetInt32(1),
                    AccountCode: lr.GetString(2),
                    AccountName: lr.GetString(3),
                    Amount: lr.GetDecimal(4),
                    Notes: lr.IsDBNull(5) ? null : lr.GetString(5)));
            }
        }

        var journalLines = new List<JournalEntryLineDto>();
        if (detail.RegHeadId.HasValue)
        {
            const string sqlJ = """
SELECT b.RegAccID, IFNULL(a.AccountCode, ''), IFNULL(a.AccountName, ''), IFNULL(b.RegM, 0), IFNULL(b.RegD, 0), IFNULL(b.RegNotes, '')
FROM regs_b b
LEFT JOIN accounts a ON a.AccountID = b.RegAccID
WHERE b.RegHeadID = @rhid
ORDER BY b.RegNo, b.RegID
""";
            await using var jCmd = new MySqlCommand(sqlJ, c);
            jCmd.Parameters.AddWithValue("@rhid", detail.RegHeadId.Value);
            await using var jr = await jCmd.ExecuteReaderAsync(ct);
            while (await jr.ReadAsync(ct))
            {
                journalLines.Add(new JournalEntryLineDto(
                    AccountId: jr.GetInt32(0),
                    AccountCode: jr.GetString(1),
                    AccountName: jr.GetString(2),
                    Debit: jr.GetDecimal(3),
                    Credit: jr.GetDecimal(4),
                    Notes: jr.GetString(5)));
            }
        }

        detail.Lines = lines;
        detail.JournalLines = journalLines;
        return detail;
    }

    public async Task<VoucherDetailDto> CreateVoucherAsync(SessionUser user, CreateVoucherRequest request, CancellationToken ct)
    {
        if (request.VoucherType is not (1 or 2))
        {
            throw new InvalidOperationException("نوع السند غير مدعوم.");
        }

        // With an empty Lines list, All is true, so TotalAmount itself must be positive.
        if (request.TotalAmount <= 0 && request.Lines.All(x => x.Amount <= 0))
        {
            throw new InvalidOperationException("المبلغ الإجمالي يجب أن يكون أكبر من صفر.");
        }

        await using var c = Connection();
        await c.OpenAsync(ct);

        // The idempotency key is derived from request.Notes with the "VcrMobile:v1:" prefix. A
        // replay is recognised by the same voucher type, the same CreatedBy user name, and ShNotes
        // containing that key.
        var documentOperationKey = DocumentOperationKeyNormalizer
            .NormalizePayloadKey(request.Notes, "VcrMobile:v1:");

        // The SQL text holds two backslashes because the raw string keeps them. Under MySQL's
        // default string escaping they become a single backslash as the LIKE escape character.
        await using (var dopResolve = new MySqlCommand(
                         """

SELECT sh.ShID
FROM sanad_h sh
WHERE sh.ShType = @vtype
  AND sh.CreatedBy = @cb
  AND IFNULL(sh.ShNotes,'') LIKE @needle ESCAPE '\\'
ORDER BY sh.ShID DESC
LIMIT 1
""",
                         c))
        {
            dopResolve.Parameters.AddWithValue("@vtype", request.VoucherType);
            dopResolve.Parameters.AddWithValue("@cb", user.UserName);
            dopResolve.Parameters.AddWithValue("@needle", DocumentOperationKeyNormalizer.NotesLikeNeedle(documentOperationKey));
            var existing = await dopResolve.ExecuteScalarAsync(ct);
            if (existing is not null && existing != DBNull.Value)
            {
                return await GetVoucherDetailAsync(Convert.ToInt32(existing), ct)
                       ?? throw new InvalidOperationException("سند مكرر لكن تعذر جلب تفاصيله.");
            }
        }

        // The cash box is resolved before any write. Without one, nothing is inserted.
        var cashBox = await ResolveSanadCashBoxAsync(c, request.CashBoxId, ct);
        if (cashBox is null)
        {
            throw new InvalidOperationException(
                "لا يوجد صندوق متاح لربط السند. حدد صندوقاً مفتوحاً أو عيّن صندوقاً افتراضياً لجلسة المستخدم المدير.");
        }
        var (cashBoxId, cashBoxName) = cashBox.Value;

        int primaryAccId;
        string primaryAccName;
        string primaryPhone;
        // An explicitly chosen account must not be a cash box. With none chosen, the first
        // non-main, non-cash-box account by code becomes the primary account.
        if (request.AccountId > 0)
        {
            const string vSql = """

SELECT AccountID, AccountName, IFNULL(Phone, '')
FROM accounts
WHERE AccountID = @acc AND IFNULL(AccountType,'') NOT IN ('CASHBOX','CASHBOXES')
LIMIT 1
""";
            await using var vCmd = new MySqlCommand(vSql, c);
            vCmd.Parameters.AddWithValue("@acc", request.AccountId);
            await using var vr = await vCmd.ExecuteReaderAsync(ct);
            if (!await vr.ReadAsync(ct))
            {
                throw new InvalidOperationException("الحساب المحدد غير موجود.");
            }
            primaryAccId = vr.GetInt32(0);
            primaryAccName = vr.GetString(1);
            primaryPhone = vr.GetString(2);
        }
        else
        {
            const string dSql = """

SELECT AccountID, AccountName, IFNULL(Phone, '')
FROM accounts
WHERE IFNULL(IsMainAccount, b'0') = b'0'
  AND IFNULL(AccountType,'') NOT IN ('CASHBOX','CASHBOXES')
ORDER BY AccountCode, AccountID
LIMIT 1
""";
            await using var dCmd = new MySqlCommand(dSql, c);
            await using var dr = await dCmd.ExecuteReaderAsync(ct);
            if (!await dr.ReadAsync(ct))
            {
                throw new InvalidOperationException("لا يوجد حساب فرعي متاح لربط السند.");
            }
            primaryAccId = dr.GetInt32(0);
            primaryAccName = dr.GetString(1);
            primaryPhone = dr.GetString(2);
        }

        // When Lines is not empty, the total is always the rounded sum of every line amount,
        // including lines dropped later for a bad account or amount, and request.TotalAmount is
        // ignored. Math.Round uses banker's rounding, so 10.005 + 5 gives 15.00.
        var total = request.TotalAmount;
        if (total <= 0)
        {
            total = request.Lines.Sum(x => x.Amount);
        }
        if (request.Lines.Count > 0)
        {
            total = Math.Round(request.Lines.Sum(x => x.Amount), 2);
        }

        var lines = new List<(int AccId, string AccName, decimal Amount)>();
        if (request.Lines.Count > 0)
        {
            const string lookupSql = """

SELECT AccountID, AccountName
FROM accounts
WHERE AccountID = @acc
LIMIT 1
""";
            // Lines with a non-positive account or amount, or an account that does not exist, are
            // dropped silently. An error is raised only when none remain.
            foreach (var line in request.Lines)
            {
                if (line.AccountId <= 0 || line.Amount <= 0)
                {
                    continue;
                }
                await using var lc = new MySqlCommand(lookupSql, c);
                lc.Parameters.AddWithValue("@acc", line.AccountId);
                await using var lr = await lc.ExecuteReaderAsync(ct);
                if (!await lr.ReadAsync(ct))
                {
                    continue;
                }
                var accountId = lr.GetInt32(0);
                var accountName = lr.GetString(1);
                lines.Add((accountId, accountName, line.Amount));
            }
            if (lines.Count == 0)
            {
                throw new InvalidOperationException("لا توجد سطور صالحة داخل السند.");
            }
        }
        else
        {
            // Without lines, the voucher gets a single line to the primary account for the whole
            // total.
            lines.Add((primaryAccId, primaryAccName, total));
        }

        await using var tx = await c.BeginTransactionAsync(ct);
        try
        {
            // ShCode is first written with the timestamp only, then rewritten with "-<id>" once
            // the id is known. The two clock reads can differ.
            const string invSql = """

INSERT INTO sanad_h
(ShCode, ShCashBoxID, ShEmpID, ShCashManId, ShDate, ShType, ShNotes, ShNoPaper, UserID, CurrencyID, CurrencyRate, CreatedBy, ShPosted, ShPosted_ToReg)
VALUES
(@code, @cashBox, 0, 0, @invoiceDate, @vtype, @notes, @noPaper, @user, 1, 1, @createdBy, 0, 0)
""";
            int shId;
            string shCode;
            await using (var ic = new MySqlCommand(invSql, c, tx))
            {
                // The key is written at the start of ShNotes, followed by a newline, only when
                // Notes has text. With blank notes the header note is NULL.
                object normNotes = string.IsNullOrWhiteSpace(request.Notes)
                    ? DBNull.Value
                    : documentOperationKey + "\n" + request.Notes!.Trim();
                ic.Parameters.AddWithValue("@code", $"V-{DateTime.UtcNow:yyyyMMddHHmmss}");
                ic.Parameters.AddWithValue("@cashBox", cashBoxId);
                ic.Parameters.AddWithValue("@invoiceDate", request.VoucherDate);
                ic.Parameters.AddWithValue("@vtype", request.VoucherType);
                ic.Parameters.AddWithValue("@notes", normNotes);
                ic.Parameters.AddWithValue("@noPaper",
                    string.IsNullOrWhiteSpace(request.VoucherNo) ? DBNull.Value : request.VoucherNo.Trim());
                ic.Parameters.AddWithValue("@user", user.Id);
                ic.Parameters.AddWithValue("@createdBy", user.UserName);
                await ic.ExecuteNonQueryAsync(ct);
            }
            await using (var idCmd = new MySqlCommand("SELECT LAST_INSERT_ID();", c, tx))
            {
                var sScalar = await idCmd.ExecuteScalarAsync(ct);
                shId = Convert.ToInt32(Convert.ToInt64(sScalar));
            }
            shCode = $"V-{DateTime.UtcNow:yyyyMMddHHmmss}-{shId}";
            await using (var updCode = new MySqlCommand("UPDATE sanad_h SET ShCode=@code WHERE ShID=@id;", c, tx))
            {
                updCode.Parameters.AddWithValue("@code", shCode);
                updCode.Parameters.AddWithValue("@id", shId);
                await updCode.ExecuteNonQueryAsync(ct);
            }

            foreach (var (accId, accName, amount) in lines)
            {
                const string dtSql = """

INSERT INTO sanad_b
(ShID, SbAccID, SbAccName, SbAccMkhs, SbAmount, SbNotes, SbKdID, SbCurrencyID, SbCheckID)
VALUES
(@shid, @acc, @accName, '', @amount, @notes, 0, 1, 0)
""";
                await using var dc = new MySqlCommand(dtSql, c, tx);
                dc.Parameters.AddWithValue("@shid", shId);
                dc.Parameters.AddWithValue("@acc", accId);
                dc.Parameters.AddWithValue("@accName", accName);
                dc.Parameters.AddWithValue("@amount", amount);
                // Every line's SbNotes always starts with the key, whether or not Notes is blank.
                dc.Parameters.AddWithValue("@notes",
                    string.IsNullOrWhiteSpace(request.Notes)
                        ? documentOperationKey
                        : documentOperationKey + "\n" + request.Notes!.Trim());
                await dc.ExecuteNonQueryAsync(ct);
            }

            // The journal amount is the sum of the lines actually inserted. It can be smaller than
            // the total above when request lines were skipped.
            var postedTotal = lines.Sum(x => x.Amount);
            var cashAccount = cashBoxId;

            var srcKind = (request.EntrySource ?? "").Trim();
            var vType = request.VoucherType;
            // A voucher posts as an expense when its source is FrmExpenseEntry, or when it is a
            // payment whose primary account code starts with "3". It posts as revenue when its
            // source is FrmRevenueEntry, or when it is a receipt with a code starting with "4".
            // Expense is tested first.
            var expenseCode = primaryAccId > 0
                ? await GetAccountCodeInternalAsync(tx, c, primaryAccId, ct)
                : null;
            var useExpenseJE = string.Equals(srcKind, "FrmExpenseEntry", StringComparison.OrdinalIgnoreCase) ||
                (vType == 1 && !string.IsNullOrWhiteSpace(expenseCode)
                    && expenseCode!.StartsWith("3", StringComparison.Ordinal));
            var useRevenueJE = string.Equals(srcKind, "FrmRevenueEntry", StringComparison.OrdinalIgnoreCase) ||
                (vType == 2 && !string.IsNullOrWhiteSpace(expenseCode)
                    && expenseCode!.StartsWith("4", StringComparison.Ordinal));

            var entrySrc = useExpenseJE ? "FrmExpenseEntry"
                : useRevenueJE ? "FrmRevenueEntry"
                : "FrmSanadEntry";

            // The callback moves postedTotal onto the cash box side. For a payment (type 1) it adds to
            // D1 and sets Acc2 to the cash box; otherwise it adds to U1 and sets Acc1. An expense
            // entry then puts the primary account into Acc1, and a revenue entry puts it into
            // Acc2.
            var regHeadId = await PostJournalEntryAsync(
                tx,
                c,
                new JournalPostArgs(
                    HeadCode: shCode,
                    HeadDate: request.VoucherDate,
                    TypeId: 3,
                    RefValue: shCode,
                    Descr: (vType == 1 ? "سند دفع — " : "سند قبض — ") + primaryAccName,
                    TableSrc: useExpenseJE ? "sanad_h:expense" : useRevenueJE ? "sanad_h:revenue" : "sanad_h",
                    EntrySource: entrySrc,
                    CreatedBy: user.Id,
                    CashBoxId: cashBoxId,
                    Total: postedTotal,
                    Paid: 0,
                    Remining: 0,
                    CustomerAccountId: primaryAccId,
                    AccountName: primaryAccName,
                    Notes: request.Notes,
                    OperationType: 0,
                    PayType: 0),
                ct,
                (U1, D1, Acc1, Acc2, AccName1) =>
                {
                    if (vType == 1)
                    {
                        D1 += postedTotal;
                        Acc2 = cashAccount;
                    }
                    else
                    {
                        U1 += postedTotal;
                        Acc1 = cashAccount;
                    }

                    if (useExpenseJE)
                    {
                        if (primaryAccId > 0)
                        {
                            Acc1 = primaryAccId;
                        }

                        if (!string.IsNullOrWhiteSpace(primaryAccName))
                        {
                            AccName1 = primaryAccName!;
                        }
                    }
                    else if (useRevenueJE)
                    {
                        if (primaryAccId > 0)
                        {
                            Acc2 = primaryAccId;
                        }

                        if (!string.IsNullOrWhiteSpace(primaryAccName))
                        {
                            AccName1 = primaryAccName!;
                        }
                    }

                    return (U1, D1, Acc1, Acc2, AccName1);
                });

            // GetVoucherDetailAsync finds the journal through this RegHeadRef. It must equal the
            // HeadCode and RefValue posted above.
            await using (var linkRef = new MySqlCommand(
                             "UPDATE sanad_h SET RegHeadRef=@code WHERE ShID=@id;", c, tx))
            {
                linkRef.Parameters.AddWithValue("@code", shCode);
                linkRef.Parameters.AddWithValue("@id", shId);
                await linkRef.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);

            return await GetVoucherDetailAsync(shId, ct)
                ?? throw new InvalidOperationException("تم إنشاء السند لكن تعذر جلب تفاصيله.");
        }
        catch (MySqlException ex) when (ex.Number == 1062 && DocumentOperationKeyNormalizer.TryRead(request.Notes, "VcrMobile:v1:") is { } idem)
        {
            // Disposing the uncommitted transaction rolls it back before the lookup runs on the
            // same connection.
            await tx.DisposeAsync();
            const string reloadByNotes =
                """

SELECT sh.ShID
FROM sanad_h sh
WHERE sh.ShType = @vtype
  AND sh.CreatedBy = @cb
  AND IFNULL(sh.ShNotes,'') LIKE @needle ESCAPE '\\'
ORDER BY sh.ShID DESC
LIMIT 1
""";
            await using var recover = new MySqlCommand(reloadByNotes, c);
            recover.Parameters.AddWithValue("@vtype", request.VoucherType);
            recover.Parameters.AddWithValue("@cb", user.UserName);
            recover.Parameters.AddWithValue("@needle", DocumentOperationKeyNormalizer.NotesLikeNeedle(idem));
            var idOnly = await recover.ExecuteScalarAsync(ct);
            if (idOnly is not null && idOnly != DBNull.Value)
            {
                return await GetVoucherDetailAsync(Convert.ToInt32(idOnly), ct)
                       ?? throw new InvalidOperationException("سند مكرر لكن تعذر جلب تفاصيله.");
            }
            throw;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
