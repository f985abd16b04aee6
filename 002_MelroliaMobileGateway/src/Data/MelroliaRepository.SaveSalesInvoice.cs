/*
 * Validates and saves a sales invoice sent from the mobile app, then returns the stored invoice's
 * details. Permission, backdating and input checks run first. One MySQL transaction then carries
 * every step: a replay lookup by client operation key, fiscal-year and store-freeze checks, line
 * pricing and stock validation, the header insert, the detail rows, stock movements with FIFO cost
 * consumption, and a balanced journal entry. A request whose operation key is already stored
 * returns that invoice instead of creating a new one. The audit log is written only after the
 * commit.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Any exception before the final commit leaves the transaction uncommitted, so nothing from a
    /// rejected request is kept.
    /// </summary>
    public async Task<SalesInvoiceDetailDto?> SaveSalesInvoiceAsync(CreateSalesInvoiceRequest request, SessionUser user, CancellationToken ct)
    {
        // A null or empty line list is rejected before any database work starts.
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new InvalidOperationException("لا يمكن حفظ فاتورة مبيعات بدون أصناف.");
        }

        // A null key becomes an empty string, and a key of only whitespace is rejected. The
        // trimmed key is what gets stored and matched for replays.
        var clientKey = (request.ClientOperationKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(clientKey))
        {
            throw new InvalidOperationException("مفتاح العملية (ClientOperationKey) مطلوب لمنع تكرار الفاتورة.");
        }

        // ── 1) صلاحيات المستخدم ─────────────────────────────────────────────
        var perms = await GetEffectivePermissionsAsync(user, ct);
        // Permissions are resolved once here and reused for every later check: pay type,
        // backdating, price change, discounts and negative stock.
        if (!perms.CanCreateSalesInvoice)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية إنشاء فاتورة مبيعات.");
        }
        // Pay type 0 is checked against the cash-sale permission. Every other value is checked
        // against the credit-sale permission and takes the credit branches below.
        if (request.InvoicePayType == 0 && !perms.CanSellCash)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية البيع النقدي.");
        }
        if (request.InvoicePayType != 0 && !perms.CanSellCredit)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية البيع الآجل.");
        }

        // A missing date means now. Only calendar days are compared, so a future date gives a
        // negative gap and always passes. Example: with BackdateMaxDays 3, an invoice dated 5 days
        // ago gives 5 > 3 and is rejected.
        var invoiceDate = request.InvoiceDate ?? DateTime.Now;
        var today = DateTime.Now;
        if ((today.Date - invoiceDate.Date).TotalDays > perms.BackdateMaxDays)
        {
            throw new InvalidOperationException($"تاريخ الفاتورة يتجاوز الحد المسموح للرجوع بالتاريخ ({perms.BackdateMaxDays} يوم).");
        }

        // Everything from here to the commit uses this one connection and transaction. Disposing
        // the transaction uncommitted rolls the work back.
        await using var conn = Connection();
        await conn.OpenAsync(ct);

        await using var trans = await conn.BeginTransactionAsync(ct);
        // This fixed false value is passed to every store-freeze check in this method.
        const bool movementArchiveFreeze = false;

        // ── 2) منع التكرار عبر idempotency key ───────────────────────────
        await using (var dupCmd = new MySqlCommand(@"
SELECT InvoiceID
FROM invoices
WHERE ClientOperationKey = @opKey
LIMIT 1
FOR UPDATE", conn, trans))
        {
            // FOR UPDATE locks the matching invoice row for the rest of the transaction.
            dupCmd.Parameters.AddWithValue("@opKey", clientKey);
            var existing = await dupCmd.ExecuteScalarAsync(ct);
            // On a replay, the empty transaction is committed and the existing invoice is
            // returned. No validation beyond the checks above runs, and nothing is written.
            if (existing != null && existing != DBNull.Value)
            {
                var existingId = Convert.ToInt32(existing);
                await trans.CommitAsync(ct);
                return await GetInvoiceDetailAsync(existingId, ct, true, true);
            }
        }

        // ── 3) السنة المالية + التاريخ ──────────────────────────────────
        var fy = await EnsureOpenFiscalYearForDateAsync(conn, trans, invoiceDate, ct);

        // ── 4) تحقق المستودع / تجميد (نفس منطق المكتبي) ─────────────────
        var primaryStoreId = request.StoreId > 0 ? request.StoreId : 1;
        // A StoreId of zero or less falls back to store 1, and that store is the default for every
        // line without its own store.
        await EnsureStoreNotFrozenByOtherUserAsync(conn, trans, primaryStoreId, user.Id, movementArchiveFreeze, ct);

        // ── 5) الطرف: حساب الزبون المحدد، وإلا الزبون النقدي ─────────────
        if (request.InvoicePayType != 0
            && (request.CustomerAccountId is null || request.CustomerAccountId <= 0))
        {
            throw new InvalidOperationException("يجب تحديد حساب الزبون في فاتورة البيع الآجل.");
        }

        // A credit invoice is guaranteed a positive account by the check above. A cash invoice
        // without an account is booked to the resolved cash-customer account, whose name replaces
        // the default label when it is not blank.
        int partyAccId = request.CustomerAccountId.GetValueOrDefault();
        string partyName = "زبون نقدي – مبيعات نقدية";
        if (partyAccId <= 0)
        {
            var (cashAccId, cashAccName) = await ResolveCashAccountByNumberAsync(conn, trans, isSupplier: false, ct);
            partyAccId = cashAccId;
            if (!string.IsNullOrWhiteSpace(cashAccName))
            {
                partyName = cashAccName;
            }
        }
        else
        {
            // An explicitly chosen customer account must pass the leaf-account check, on both cash
            // and credit invoices.
            await EnsureLeafAccountExistsAsync(conn, trans, partyAccId, "حساب الزبون", ct);
        }

        // The cash box and cost center are resolved against the user and permissions. Both are
        // stored on the header, and the cost center is also passed to the journal entry.
        var cashBoxId = await ResolveEffectiveCashBoxAsync(conn, trans, user, perms, request.CashBoxAccountId, ct);
        var centerId = await ResolveEffectiveCostCenterIdAsync(conn, trans, user, perms, request.CostCenterId, ct);

        // ── 6) معالجة الأصناف ────────────────────────────────────────────
        var preparedLines = new List<PreparedInvoiceLine>();
        // These totals are running sums rounded to money after every addition. Gift and packaging
        // cost is kept apart from goods cost so it can post to its own account.
        decimal totalRevenueGoods = 0m;
        decimal totalCogsGoods = 0m;
        decimal totalCogsGiftsPackaging = 0m;
        int lineNoSeq = 1;
        // Keyed "itemUnitId:storeId". Several lines of the same unit in the same store draw on one
        // shared balance. Example: stock 10 with lines of 6 and 6 leaves 4 available for the
        // second line, which is rejected unless negative stock is allowed.
        var requestedQtyByItemStore = new Dictionary<string, decimal>();

        foreach (var rawLine in request.Lines)
        {
            if (rawLine.Quantity <= 0)
            {
                throw new InvalidOperationException("كمية السطر يجب أن تكون أكبر من الصفر.");
            }
            if (rawLine.UnitPrice < 0)
            {
                throw new InvalidOperationException("سعر الوحدة لا يمكن أن يكون سالباً.");
            }
            if (rawLine.Discount < 0)
            {
                throw new InvalidOperationException("خصم السطر لا يمكن أن يكون سالباً.");
            }

            // A line's own store is used only when it is positive. A store other than the primary
            // one gets its own freeze check.
            var lineStoreId = (rawLine.StoreId is > 0) ? rawLine.StoreId!.Value : primaryStoreId;
            if (lineStoreId != primaryStoreId)
            {
                await EnsureStoreNotFrozenByOtherUserAsync(conn, trans, lineStoreId, user.Id, movementArchiveFreeze, ct);
            }

            // The stock row is read with a lock, so the quantity and cost used below cannot change
            // before this transaction ends.
            var stock = await ReadItemStockAndCostAsync(conn, trans, rawLine.ItemUnitId, lineStoreId, lockForUpdate: true, ct);

            // A line counts as gift or packaging if the request marks it as a gift, marks it as
            // packaging, or the item is packaging. Such a line is priced at zero, skips the
            // price-change check and gets no discount, but its stock cost is still consumed.
            bool isPackagingMaterial = rawLine.IsGift || rawLine.IsPackagingMaterial || stock.IsPackagingMaterial;
            decimal effectivePrice = isPackagingMaterial ? 0m : rawLine.UnitPrice;

            // ── فحص صلاحية تغيير السعر عن سعر الصنف الافتراضي ──────────
            if (!isPackagingMaterial && stock.DefaultSalePrice > 0m
                && Math.Abs(effectivePrice - stock.DefaultSalePrice) > 0.001m)
            {
                if (!perms.CanChangePrice)
                {
                    throw new InvalidOperationException(
                        $"ليست لديك صلاحية تغيير سعر البيع للصنف [{stock.ItemName}].");
                }
                // The change is measured against the default price. Example: a default of 100 and
                // a price of 90 give 10%, which passes only if MaxPriceChangePct is at least about
                // 10.
                var pctChange = Math.Abs(effectivePrice - stock.DefaultSalePrice)
                                * 100m / stock.DefaultSalePrice;
                if (pctChange > perms.MaxPriceChangePct + 0.001m)
                {
                    throw new InvalidOperationException(
                        $"تغيير سعر الصنف [{stock.ItemName}] بنسبة ({pctChange:0.##}%) يتجاوز السقف المسموح لدورك ({perms.MaxPriceChangePct:0.##}%).");
                }
            }

            // The subtotal is quantity times price, rounded to money. The discount is an absolute
            // amount, not a percentage, and may not exceed the subtotal.
            decimal lineSubtotal = RoundToMoney(rawLine.Quantity * effectivePrice);
            decimal lineDiscount = isPackagingMaterial ? 0m : RoundToMoney(rawLine.Discount);
            if (lineDiscount > lineSubtotal)
            {
                throw new InvalidOperationException($"خصم السطر للصنف [{stock.ItemName}] يتجاوز إجمالي السطر.");
            }

            // ── فحص صلاحية منح خصم + سقف الخصم ──────────────────────────
            if (lineDiscount > 0m)
            {
                if (!perms.CanDiscount)
                {
                    throw new InvalidOperationException("ليست لديك صلاحية منح خصم.");
                }
                // Example: a discount of 15 on a subtotal of 200 is 7.5%, compared with
                // MaxDiscountPctLine plus a 0.001 tolerance.
                var pctLine = lineSubtotal > 0m ? (lineDiscount * 100m / lineSubtotal) : 0m;
                if (pctLine > perms.MaxDiscountPctLine + 0.001m)
                {
                    throw new InvalidOperationException(
                        $"نسبة خصم السطر للصنف [{stock.ItemName}] ({pctLine:0.##}%) تتجاوز السقف المسموح ({perms.MaxDiscountPctLine:0.##}%).");
                }
            }

            var itemStoreKey = $"{rawLine.ItemUnitId}:{lineStoreId}";
            requestedQtyByItemStore.TryGetValue(itemStoreKey, out var alreadyRequestedQty);
            // The available quantity is the system stock minus what earlier lines of this request
            // already took from the same item and store.
            var availableQty = stock.SystemQty - alreadyRequestedQty;
            // Service items skip the stock check and are never added to the running quantities.
            if (!stock.IsService && availableQty < rawLine.Quantity && !perms.CanSellNegativeStock)
            {
                throw new InvalidOperationException(
                    $"الرصيد المتاح للصنف [{stock.ItemName}] في المخزن ({availableQty:0.###}) غير كافٍ لبيع الكمية المطلوبة ({rawLine.Quantity:0.###}).");
            }
            if (!stock.IsService)
            {
                requestedQtyByItemStore[itemStoreKey] = alreadyRequestedQty + rawLine.Quantity;
            }

            // A non-service item must have a positive unit cost. Otherwise it would post with zero
            // cost of goods sold.
            if (!stock.IsService && stock.UnitCost <= 0m)
            {
                throw new InvalidOperationException(
                    $"تعذر حفظ الفاتورة: الصنف [{stock.ItemName}] لا توجد له كلفة دفترية. بيعه بكلفة صفر ينتج ربحاً وهمياً 100%.");
            }

            // Net total is subtotal minus discount, so it is never negative. Line cost uses the
            // unrounded request quantity times the stock unit cost, and is zero for services.
            decimal lineNetTotal = RoundToMoney(lineSubtotal - lineDiscount);
            decimal lineTotalCost = stock.IsService ? 0m : RoundToMoney(rawLine.Quantity * stock.UnitCost);

            // Revenue is the sum of line net totals. Gift and packaging lines add zero because
            // their price and discount are zero.
            totalRevenueGoods = RoundToMoney(totalRevenueGoods + lineNetTotal);

            if (isPackagingMaterial)
            {
                totalCogsGiftsPackaging = RoundToMoney(totalCogsGiftsPackaging + lineTotalCost);
            }
            else
            {
                totalCogsGoods = RoundToMoney(totalCogsGoods + lineTotalCost);
            }

            // Line numbers start at 1 in request order. The stored quantity is rounded to 4
            // decimals away from zero, and services store a zero unit cost.
            preparedLines.Add(new PreparedInvoiceLine(
                lineNoSeq++,
                rawLine.ItemUnitId,
                lineStoreId,
                stock.ItemCode,
                stock.ItemName,
                stock.Barcode,
                stock.IsService,
                Math.Round(rawLine.Quantity, 4, MidpointRounding.AwayFromZero),
                RoundToMoney(effectivePrice),
                lineDiscount,
                lineNetTotal,
                stock.IsService ? 0m : stock.UnitCost,
                lineTotalCost,
                isPackagingMaterial
            ));
        }

        // ── 7) حساب رأس الفاتورة: خصم الفاتورة + الضريبة ──────────────────
        decimal totalHeaderDiscount = RoundToMoney(Math.Max(0m, request.HeaderDiscount));
        // A negative header discount is treated as zero. The discount may not exceed the summed
        // line net totals, so the net amount below can never be negative.
        if (totalHeaderDiscount > totalRevenueGoods)
        {
            throw new InvalidOperationException("خصم الفاتورة الكلي لا يمكن أن يتجاوز إجمالي الفاتورة.");
        }
        if (totalHeaderDiscount > 0m)
        {
            if (!perms.CanDiscount)
            {
                throw new InvalidOperationException("ليست لديك صلاحية منح خصم على الفاتورة.");
            }
            // The invoice discount percentage is taken against revenue after line discounts and is
            // checked against its own invoice-level limit.
            var pctInv = totalRevenueGoods > 0m ? (totalHeaderDiscount * 100m / totalRevenueGoods) : 0m;
            if (pctInv > perms.MaxDiscountPctInvoice + 0.001m)
            {
                throw new InvalidOperationException(
                    $"نسبة خصم الفاتورة ({pctInv:0.##}%) تتجاوز السقف المسموح لدورك ({perms.MaxDiscountPctInvoice:0.##}%).");
            }
        }

        // A negative tax amount is treated as zero. Example: revenue 200, header discount 20 and
        // tax 15 give a net of 195.
        decimal totalTax = RoundToMoney(Math.Max(0m, request.TaxAmount));
        decimal totalNetAmount = RoundToMoney(totalRevenueGoods - totalHeaderDiscount + totalTax);

        decimal paidAmount;
        decimal remainingAmount;
        // A cash invoice is always fully paid. On credit, the requested payment is clamped into
        // the range from 0 to the net amount. Example: a net of 195 with PaidAmount 250 stores
        // paid 195 and remaining 0.
        if (request.InvoicePayType == 0)
        {
            paidAmount = totalNetAmount;
            remainingAmount = 0m;
        }
        else
        {
            paidAmount = RoundToMoney(Math.Clamp(request.PaidAmount, 0m, totalNetAmount));
            remainingAmount = RoundToMoney(totalNetAmount - paidAmount);
        }

        // ── 8) الترقيم (نفس نطاق المكتبي) ───────────────────────────────
        var (generatedCode, nextScopeSeq) = await ReserveNextSalesInvoiceCodeAsync(conn, trans, fy.FiscalYearId, invoiceDate, ct);
        // The reference is the current Unix milliseconds times 100, plus a random value from 10 to
        // 98. Example: 1000 ms and 42 give 100042. It is reused for the stock movements and the
        // journal header.
        var invoiceRef = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 100L + Random.Shared.Next(10, 99);
        // A non-blank customer name from the request wins. Otherwise the party label resolved
        // above is stored.
        var customerNameToSave = string.IsNullOrWhiteSpace(request.CustomerName) ? partyName : request.CustomerName.Trim();

        int newInvoiceId;
        // Currency and base currency are both the base currency at rate 1, so each amount is
        // written to its plain and FC columns alike. The header stores revenue after line
        // discounts as the total, with the header discount separate. The statement ends with
        // SELECT LAST_INSERT_ID() to return the new invoice id.
        await using (var cmd = new MySqlCommand(@"
INSERT INTO invoices
(InvoiceRef, InvoiceCode, InvoiceSeqNo, InvoiceNumberScope, InvoicePayType, InvoiceType, InvoiceDate,
 CurrencyID, CurrencyRate, BaseCurrencyID, RateDate, RateType,
 AccID, AccName, Phone, Address, CashBoxID, CenterID,
 TotalAmount, TotalAmountFC, TotalDiscount, TotalDiscountFC,
 Expenses, ExpensesFC, Additions, AdditionsFC, ExpensesBearerId,
 TaxAmount, TaxAmountFC, WithholdingTaxAmount, WithholdingTaxAmountFC,
 PaidAmount, PaidAmountFC, Rimining, RiminingFC,
 Notes, UserID, FiscalYearID, SaleMode, SyncGuid, DocVersion, ClientOperationKey, PricesIncludeTax, InstallmentInterestBC)
VALUES
(@ref, @code, @seq, 'GLOBAL', @payType, 1, @dt,
 @curr, 1, @curr, @dt, 'Document',
 @accId, @accName, @phone, @addr, @cashBoxId, @centerId,
 @tot, @tot, @disc, @disc,
 0, 0, 0, 0, 2,
 @tax, @tax, 0, 0,
 @paid, @paid, @rem, @rem,
 @notes, @uid, @fy, 0, @guid, 1, @opKey, 0, 0);
SELECT LAST_INSERT_ID();", conn, trans))
        {
            cmd.Parameters.AddWithValue("@ref", invoiceRef);
            cmd.Parameters.AddWithValue("@code", generatedCode);
            cmd.Parameters.AddWithValue("@seq", nextScopeSeq);
            cmd.Parameters.AddWithValue("@payType", request.InvoicePayType);
            cmd.Parameters.AddWithValue("@dt", invoiceDate);
            cmd.Parameters.AddWithValue("@curr", fy.BaseCurrencyId);
            cmd.Parameters.AddWithValue("@accId", partyAccId);
            cmd.Parameters.AddWithValue("@accName", customerNameToSave);
            cmd.Parameters.AddWithValue("@phone", (object?)request.CustomerPhone ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@addr", (object?)request.CustomerAddress ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cashBoxId", cashBoxId);
            cmd.Parameters.AddWithValue("@centerId", centerId);
            cmd.Parameters.AddWithValue("@tot", totalRevenueGoods);
            cmd.Parameters.AddWithValue("@disc", totalHeaderDiscount);
            cmd.Parameters.AddWithValue("@tax", totalTax);
            cmd.Parameters.AddWithValue("@paid", paidAmount);
            cmd.Parameters.AddWithValue("@rem", remainingAmount);
            cmd.Parameters.AddWithValue("@notes", (object?)request.Notes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@uid", user.Id);
            cmd.Parameters.AddWithValue("@fy", fy.FiscalYearId);
            // The sync GUID is derived from the same operation key that is stored for replay
            // detection.
            cmd.Parameters.AddWithValue("@guid", ResolveSyncGuidFromOperationKey(clientKey));
            cmd.Parameters.AddWithValue("@opKey", clientKey);

            var scalar = await cmd.ExecuteScalarAsync(ct);
            newInvoiceId = Convert.ToInt32(scalar);
        }

        // The new invoice row is stamped with the calling device id as its source station.
        await StampMobileSourceStationAsync(conn, trans, "invoices", "InvoiceID", newInvoiceId, user.DeviceId, ct);

        // ── 9) سطور الفاتورة + الحركات + التكفية (FIFO) ─────────────────────
        foreach (var line in preparedLines)
        {
            int invoiceDetailId;
            // Each detail row writes the same unit price, discount, total and cost values to the
            // plain, FC and BC columns. Its inserted id is needed by the stock movement and the
            // FIFO consumption that follow.
            await using (var detCmd = new MySqlCommand(@"
INSERT INTO invoicedetails
(InvoiceID, ItemUnitID, Quantity, UnitPrice, UnitPriceFC, UnitPriceBC,
 Discount, DiscountFC, DiscountBC, Total, TotalFC, TotalBC,
 Cost, CostFC, CostBC, IsGift, TotalCost, TotalCostFC, TotalCostBC,
 StoreID, CurrencyID, BaseCurrencyID, ExchangeRate, LineNo, LineKind,
 DisplayItemName, DisplayItemCode, DisplayBarcode, MovementDate)
VALUES
(@invId, @iuid, @qty, @price, @price, @price,
 @disc, @disc, @disc, @tot, @tot, @tot,
 @cost, @cost, @cost, @isGift, @tcost, @tcost, @tcost,
 @sid, @curr, @curr, 1, @lno, @lkind,
 @iname, @icode, @bc, @dt);
SELECT LAST_INSERT_ID();", conn, trans))
            {
                detCmd.Parameters.AddWithValue("@invId", newInvoiceId);
                detCmd.Parameters.AddWithValue("@iuid", line.ItemUnitId);
                detCmd.Parameters.AddWithValue("@qty", line.Quantity);
                detCmd.Parameters.AddWithValue("@price", line.UnitPrice);
                detCmd.Parameters.AddWithValue("@disc", line.Discount);
                detCmd.Parameters.AddWithValue("@tot", line.Total);
                detCmd.Parameters.AddWithValue("@cost", line.UnitCost);
                detCmd.Parameters.AddWithValue("@isGift", line.IsGift ? 1 : 0);
                detCmd.Parameters.AddWithValue("@tcost", line.TotalCost);
                detCmd.Parameters.AddWithValue("@sid", line.StoreId);
                detCmd.Parameters.AddWithValue("@curr", fy.BaseCurrencyId);
                detCmd.Parameters.AddWithValue("@lno", line.LineNo);
                // LineKind is 1 for a service line and 0 otherwise. Item name, code and barcode
                // are copied from the stock read as display values.
                detCmd.Parameters.AddWithValue("@lkind", line.IsService ? 1 : 0);
                detCmd.Parameters.AddWithValue("@iname", line.ItemName);
                detCmd.Parameters.AddWithValue("@icode", line.ItemCode);
                detCmd.Parameters.AddWithValue("@bc", (object?)line.Barcode ?? DBNull.Value);
                detCmd.Parameters.AddWithValue("@dt", invoiceDate);

                var detScalar = await detCmd.ExecuteScalarAsync(ct);
                invoiceDetailId = Convert.ToInt32(detScalar);
            }

            // Only non-service lines produce a stock movement and consume cost layers. Service
            // lines leave only a detail row.
            if (!line.IsService)
            {
                await using (var moveCmd = new MySqlCommand(@"
INSERT INTO itemtransactions
(ItemUnitID, StoreID, Quantity, Cost, CurrencyID, ExchangeRate, CostFC, TotalCostFC, TotalCostBC,
 TransType, LineKind, AffectsStock, AffectsCost, OperationalOnly,
 InvoiceID, InvoiceDetailID, OpType, RefType, RefID, TransDate, Notes, UserID)
VALUES
(@iuid, @sid, @qty, @cost, @curr, 1, @cost, @tcost, @tcost,
 0, 0, b'1', b'1', b'0',
 @invId, @detId, 3, @ref, @invId, @dt, @notes, @uid)", conn, trans))
                {
                    moveCmd.Parameters.AddWithValue("@iuid", line.ItemUnitId);
                    moveCmd.Parameters.AddWithValue("@sid", line.StoreId);
                    moveCmd.Parameters.AddWithValue("@qty", line.Quantity);
                    moveCmd.Parameters.AddWithValue("@cost", line.UnitCost);
                    moveCmd.Parameters.AddWithValue("@curr", fy.BaseCurrencyId);
                    moveCmd.Parameters.AddWithValue("@tcost", line.TotalCost);
                    moveCmd.Parameters.AddWithValue("@invId", newInvoiceId);
                    moveCmd.Parameters.AddWithValue("@detId", invoiceDetailId);
                    moveCmd.Parameters.AddWithValue("@ref", invoiceRef);
                    moveCmd.Parameters.AddWithValue("@dt", invoiceDate);
                    moveCmd.Parameters.AddWithValue("@notes", $"فاتورة مبيعات [{generatedCode}]");
                    moveCmd.Parameters.AddWithValue("@uid", user.Id);
                    await moveCmd.ExecuteNonQueryAsync(ct);
                }

                // FIFO consumption runs after the movement insert and is tied to this invoice and
                // detail id. It uses the quantity already rounded to 4 decimals.
                await ConsumeCostLayersFifoAsync(conn, trans, line.ItemUnitId, line.StoreId, line.Quantity, newInvoiceId, invoiceDetailId, ct);
            }
        }

        // ── 10) القيد المحاسبي المتوازن (نفس شكل المكتبي عند الترحيل) ────
        var acctRevenue = await ResolvePostingRuleAccountAsync(conn, trans, "INV_SALES_REVENUE_GOODS", "INV_SALES_REVENUE", ct);
        var acctDiscountAllowed = await ResolvePostingRuleAccountAsync(conn, trans, "INV_ALLOWED_DISCOUNT", "INV_SALES_RETURN", ct);
        var acctTaxSales = await ResolvePostingRuleAccountAsync(conn, trans, "INV_SALES_TAX_PAYABLE", "INV_SALES_REVENUE", ct);
        var acctCogsGoods = await ResolvePostingRuleAccountAsync(conn, trans, "INV_COGS_GOODS", "INV_COGS", ct);
        var acctCogsGifts = totalCogsGiftsPackaging > 0m
            ? await ResolvePostingRuleAccountAsync(conn, trans, "INV_GIFT_EXPENSE", "INV_COGS_GOODS", ct)
            : acctCogsGoods;
        var acctInventoryGoods = await ResolvePostingRuleAccountAsync(conn, trans, "INV_INVENTORY_GOODS", "STR_INVENTORY", ct);

        // Rows with a zero amount are never added, and every row is either a debit or a credit.
        var journalRows = new List<(int AccId, decimal Debit, decimal Credit, string Desc)>();

        // طرف الدفع: خصم الفاتورة والضريبة جزءان مستقلان من قيد البيع.
        if (request.InvoicePayType == 0)
        {
            // Cash rows and the shared rows below balance. Debits are net plus discount (revenue +
            // tax), and credits are tax plus revenue. Example: revenue 200, discount 20, tax 15
            // give debits 195 + 20 and credits 15 + 200, both 215.
            if (totalNetAmount > 0m)
            {
                journalRows.Add((cashBoxId, totalNetAmount, 0m, $"بيع نقدي (صافي) : [{generatedCode}]"));
            }
            if (totalHeaderDiscount > 0m)
            {
                journalRows.Add((acctDiscountAllowed, totalHeaderDiscount, 0m, $"خصم بيع نقدي : [{generatedCode}]"));
            }
            if (totalTax > 0m)
            {
                journalRows.Add((acctTaxSales, 0m, totalTax, $"ضريبة مبيعات مستحقة : [{generatedCode}]"));
            }
        }
        else
        {
            // The customer is charged the gross amount, revenue plus tax. The payment and the
            // header discount each post as a debit with a matching customer credit. Debits then
            // total revenue + tax + paid + discount, which equals the credits.
            decimal grossReceivable = RoundToMoney(totalRevenueGoods + totalTax);
            if (grossReceivable > 0m)
            {
                journalRows.Add((partyAccId, grossReceivable, 0m, $"بيع آجل : [{generatedCode}]"));
            }
            if (totalTax > 0m)
            {
                journalRows.Add((acctTaxSales, 0m, totalTax, $"ضريبة مبيعات مستحقة : [{generatedCode}]"));
            }
            if (paidAmount > 0m)
            {
                journalRows.Add((cashBoxId, paidAmount, 0m, $"تحصيل على فاتورة بيع آجلة : [{generatedCode}]"));
                journalRows.Add((partyAccId, 0m, paidAmount, $"تحصيل على فاتورة بيع آجلة : [{generatedCode}]"));
            }
            if (totalHeaderDiscount > 0m)
            {
                journalRows.Add((acctDiscountAllowed, totalHeaderDiscount, 0m, $"خصم بيع آجل (مسموح) : [{generatedCode}]"));
                journalRows.Add((partyAccId, 0m, totalHeaderDiscount, $"خصم بيع آجل (مسموح) : [{generatedCode}]"));
            }
        }

        // Revenue is credited at the total after line discounts. Each cost total posts as an
        // expense debit against an equal inventory credit, so these pairs never unbalance the
        // entry.
        if (totalRevenueGoods > 0m) journalRows.Add((acctRevenue, 0m, totalRevenueGoods, $"إيراد مبيعات : [{generatedCode}]"));
        if (totalCogsGoods > 0m)
        {
            journalRows.Add((acctCogsGoods, totalCogsGoods, 0m, $"تكلفة البضاعة المباعة : [{generatedCode}]"));
            journalRows.Add((acctInventoryGoods, 0m, totalCogsGoods, $"صرف مخزون بضاعة مباعة : [{generatedCode}]"));
        }
        if (totalCogsGiftsPackaging > 0m)
        {
            journalRows.Add((acctCogsGifts, totalCogsGiftsPackaging, 0m, $"كلفة مواد التعبئة والتغليف والهدايا المنصرفة : [{generatedCode}]"));
            journalRows.Add((acctInventoryGoods, 0m, totalCogsGiftsPackaging, $"صرف مخزون مواد تعبئة وتغليف وهدايا : [{generatedCode}]"));
        }

        // The entry takes the invoice date, fiscal year, generated code and reference. The invoice
        // notes become the header text when present, otherwise a default label with the code.
        await PostJournalEntryAsync(
            c: conn, tx: trans,
            regHeadType: 8,
            prefix: "SA",
            entryDate: invoiceDate,
            fiscalYearId: fy.FiscalYearId,
            baseCurrencyId: fy.BaseCurrencyId,
            userId: user.Id,
            sourceDocType: "Invoice",
            sourceDocId: newInvoiceId,
            noPaper: generatedCode,
            headerNotes: string.IsNullOrWhiteSpace(request.Notes) ? $"فاتورة مبيعات {generatedCode}" : request.Notes!,
            lines: journalRows,
            ct: ct,
            explicitRegHeadRef: invoiceRef,
            costCenterId: centerId);

        // The log is written after the commit, so a logging failure cannot undo the saved invoice.
        await trans.CommitAsync(ct);
        await LogSystemRecordAsync(
            user.Id,
            $"حفظ فاتورة مبيعات [{generatedCode}]",
            $"تم ترحيل فاتورة مبيعات ({generatedCode}) بصافي ({totalNetAmount:0.###}) عبر تطبيق الموبايل.",
            "MOBILE_INVOICE_POST",
            "invoices",
            newInvoiceId.ToString(CultureInfo.InvariantCulture),
            "Info",
            user.DeviceName,
            null,
            ct);

        // The invoice is re-read to build the response, the same way the replay path does.
        return await GetInvoiceDetailAsync(newInvoiceId, ct, false, true);
    }
}
