/*
 * Edits an existing sales or purchase invoice in place inside one MySQL transaction, using the
 * invoice id and the user's session. It locks the invoice row and checks the user's permissions
 * and backdating limit. It then removes the invoice's earlier effects: it restores consumed FIFO
 * layers for a sale or deletes created layers for a purchase, and deletes the stock movements,
 * detail rows and journal entry. New lines are validated and priced into PreparedInvoiceLine
 * records, and their totals drive the header update, the re-inserted details, movements and cost
 * layers, and a rebuilt journal entry passed to PostJournalEntryAsync. The undo runs before the
 * new lines are read and inserted, and nothing is committed until the journal is posted; after
 * that the edit is logged and the invoice is read again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using BCrypt.Net;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    /// <summary>
    /// Returns the reloaded invoice after a successful edit. Each rejected input throws
    /// InvalidOperationException or UnauthorizedAccessException. Because the commit happens only at
    /// the end, a throw at any step leaves the stored invoice as it was.
    /// </summary>
    public async Task<SalesInvoiceDetailDto?> EditSalesInvoiceAsync(int invoiceId, UpdateInvoiceRequest request, SessionUser user, CancellationToken ct)
    {
        // Rejects a null or empty line list before any connection is opened, so an edit cannot
        // leave an invoice with no detail rows.
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new InvalidOperationException("يجب أن تحتوي الفاتورة على صنف واحد على الأقل.");
        }
        // Permissions are read once and reused below for the type, credit, backdate, price,
        // discount, stock, cash box and cost center checks.
        var perms = await GetEffectivePermissionsAsync(user, ct);

        await using var conn = Connection();
        await conn.OpenAsync(ct);

        // Every delete, update and insert below shares this transaction. Disposing it without
        // CommitAsync rolls the work back, so an exception anywhere before the commit undoes the
        // partial edit.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // 1. قراءة وحجز الفاتورة الأصلية - نوع الفاتورة، والمرجع، والكود (الرقم التسلسلي للفاتورة)
        int invoiceType;
        long invRef;
        string invCode;

        // FOR UPDATE holds a row lock on the invoice until commit or rollback. Two edits of the
        // same invoice therefore run one after the other instead of interleaving their deletes and
        // inserts.
        const string selInv = """
            SELECT InvoiceType, InvoiceRef, InvoiceCode
            FROM invoices
            WHERE InvoiceID = @id
            LIMIT 1
            FOR UPDATE
            """;
        await using (var cmd = new MySqlCommand(selInv, conn, tx))
        {
            cmd.Parameters.AddWithValue("@id", invoiceId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("الفاتورة المطلوبة غير موجودة.");
            }
            // InvoiceRef later keys the deletion of the old journal entry and the new posting.
            // InvoiceCode labels the movement notes, the entry notes and the log.
            invoiceType = r.GetInt32(0);
            invRef = r.GetInt64(1);
            invCode = r.GetString(2);
        }

        // The permission checks run before the type check. Type 1 needs CanEditSalesInvoice and
        // type 0 needs CanEditPurchaseInvoice. Any other type passes both permission checks and is
        // rejected by the next test.
        if (invoiceType == 1 && !perms.CanEditSalesInvoice)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل فاتورة مبيعات.");
        }
        if (invoiceType == 0 && !perms.CanEditPurchaseInvoice)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية تعديل فاتورة مشتريات.");
        }
        if (invoiceType != 0 && invoiceType != 1)
        {
            throw new InvalidOperationException("يمكن تعديل فواتير المبيعات والمشتريات فقط من تطبيق الموبايل.");
        }
        // Any pay type other than 0 counts as credit here, so a credit sale also needs
        // CanSellCredit. Purchases have no matching check.
        if (invoiceType == 1 && request.InvoicePayType != 0 && !perms.CanSellCredit)
        {
            throw new UnauthorizedAccessException("ليست لديك صلاحية البيع الآجل.");
        }

        // A missing date means now. Only past dates are limited: with BackdateMaxDays 2, a date
        // three days before today gives 3 > 2 and throws, while a future date gives a negative
        // count and passes.
        var invDate = request.InvoiceDate ?? DateTime.Now;
        if ((DateTime.Now.Date - invDate.Date).TotalDays > perms.BackdateMaxDays)
        {
            throw new InvalidOperationException($"تاريخ الفاتورة يتجاوز الحد المسموح للرجوع بالتاريخ ({perms.BackdateMaxDays} يوم).");
        }

        // The returned context is resolved for the invoice date, not for today. Its FiscalYearId
        // goes to the header and the journal, and its BaseCurrencyId goes to details, movements
        // and the journal.
        var fyCtx = await EnsureOpenFiscalYearForDateAsync(conn, tx, invDate, ct);
        // A missing or non-positive header store falls back to store 1, and lines without their
        // own store use this value.
        int storeId = request.StoreId > 0 ? request.StoreId : 1;

        await EnsureStoreNotFrozenByOtherUserAsync(conn, tx, storeId, user.Id, false, ct);

        // =================================================================================
        // المرحلة الأولى: الإرجاع الآمن للمخزون والتكاليف (Stock & Cost Undo)
        // =================================================================================
        if (invoiceType == 1) // فاتورة مبيعات
        {
            // 1. إعادة الكميات المنصرفة إلى طبقات تكلفة الأصناف الأصلية (FIFO Undo) مع قفل الصفوف
            var allocations = new List<(long LayerId, decimal Qty)>();
            // The sales undo reads and locks every consumption row recorded for this invoice. The
            // list is filled and the reader closed before the updates run, because the connection
            // cannot run another command while a reader is open.
            const string selConsumptions = """
                SELECT LayerID, Qty
                FROM item_cost_consumptions
                WHERE SourceDocType = 'SalesInvoice' AND SourceDocID = @invId
                FOR UPDATE
                """;
            await using (var cmd = new MySqlCommand(selConsumptions, conn, tx))
            {
                cmd.Parameters.AddWithValue("@invId", invoiceId);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    allocations.Add((r.GetInt64(0), r.GetDecimal(1)));
                }
            }

            // Each consumed quantity is added back to the RemainingQty of its layer. A layer drawn
            // on by two consumption rows is restored twice, once per row.
            foreach (var alloc in allocations)
            {
                const string updLayer = """
                    UPDATE item_cost_layers
                    SET RemainingQty = RemainingQty + @qty
                    WHERE LayerID = @lid
                    """;
                await using var cmd = new MySqlCommand(updLayer, conn, tx);
                cmd.Parameters.AddWithValue("@qty", alloc.Qty);
                cmd.Parameters.AddWithValue("@lid", alloc.LayerId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // 2. حذف سجلات استهلاك الطبقات
            const string delConsumptions = """
                DELETE FROM item_cost_consumptions
                WHERE SourceDocType = 'SalesInvoice' AND SourceDocID = @invId
                """;
            // Consumption rows are deleted only after their quantities have been restored;
            // deleting them first would lose the amounts to give back.
            await using (var cmd = new MySqlCommand(delConsumptions, conn, tx))
            {
                cmd.Parameters.AddWithValue("@invId", invoiceId);
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }
        else if (invoiceType == 0) // فاتورة مشتريات
        {
            // 1. حذف طبقات التكلفة المنشأة من هذه الفاتورة
            const string delLayers = """
                DELETE FROM item_cost_layers
                WHERE SourceDocType = 'PurchaseInvoice' AND SourceDocID = @invId
                """;
            // The purchase undo removes the layers this invoice created, matched on the same
            // 'PurchaseInvoice' source type and id that the new layers receive further down.
            await using (var cmd = new MySqlCommand(delLayers, conn, tx))
            {
                cmd.Parameters.AddWithValue("@invId", invoiceId);
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }

        // 2. حذف حركات الأصناف المرتبطة بهذه الفاتورة من itemtransactions
        const string delTrans = "DELETE FROM itemtransactions WHERE InvoiceID = @invId";
        // Movements and details are removed for both invoice types before the new lines are
        // validated. As a result, the stock snapshot read for each new line is taken after the old
        // movements are gone within this transaction.
        await using (var cmd = new MySqlCommand(delTrans, conn, tx))
        {
            cmd.Parameters.AddWithValue("@invId", invoiceId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // 3. حذف تفاصيل الفاتورة الأصلية
        const string delDetails = "DELETE FROM invoicedetails WHERE InvoiceID = @invId";
        await using (var cmd = new MySqlCommand(delDetails, conn, tx))
        {
            cmd.Parameters.AddWithValue("@invId", invoiceId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // 4. حذف القيد المحاسبي القديم (السندات الأم والفرعية) باستخدام كل من المرجع والمعرف لتوقي فشل يتيم الربط
        const string delRegsB = """
            DELETE rb FROM regs_b rb
            INNER JOIN regs_h rh ON rh.RegHeadID = rb.RegHeadID
            WHERE rh.RegHeadRef = @ref OR (rh.SourceDocType = 'Invoice' AND rh.SourceDocID = @invId)
            """;
        // Body rows are found through a join with the heads, so they must be deleted before the
        // heads; deleting regs_h first would leave the bodies with nothing to match. Matching on
        // either InvoiceRef or the Invoice and invoiceId source pair also catches heads that carry
        // only one of the two links.
        await using (var cmd = new MySqlCommand(delRegsB, conn, tx))
        {
            cmd.Parameters.AddWithValue("@ref", invRef);
            cmd.Parameters.AddWithValue("@invId", invoiceId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        const string delRegsH = """
            DELETE FROM regs_h
            WHERE RegHeadRef = @ref OR (SourceDocType = 'Invoice' AND SourceDocID = @invId)
            """;
        await using (var cmd = new MySqlCommand(delRegsH, conn, tx))
        {
            cmd.Parameters.AddWithValue("@ref", invRef);
            cmd.Parameters.AddWithValue("@invId", invoiceId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // =================================================================================
        // المرحلة الثانية: إعادة بناء الفاتورة الرئيسية وحساباتها (Header Update)
        // =================================================================================

        // التأكد من أن حساب العميل/المورد صالح
        int customerAccId;
        // The pattern "is not > 0" is true for null, zero and negative values, so a credit invoice
        // needs a positive account id.
        if (request.InvoicePayType != 0 && request.CustomerAccountId is not > 0)
        {
            throw new InvalidOperationException(invoiceType == 1 ? "يجب تحديد حساب الزبون في فاتورة البيع الآجل." : "يجب تحديد حساب المورد في فاتورة الشراء الآجل.");
        }
        // A positive account must pass EnsureLeafAccountExistsAsync, which is given a customer or
        // supplier label. With no account, the value comes from ResolveCashAccountByNumberAsync,
        // which asks for the supplier variant on purchases.
        if (request.CustomerAccountId.GetValueOrDefault() > 0)
        {
            customerAccId = request.CustomerAccountId.GetValueOrDefault();
            await EnsureLeafAccountExistsAsync(conn, tx, customerAccId, invoiceType == 1 ? "حساب الزبون" : "حساب المورد", ct);
        }
        else
        {
            (customerAccId, _) = await ResolveCashAccountByNumberAsync(conn, tx, isSupplier: invoiceType == 0, ct);
        }

        // The cash box receives cash sales and paid amounts in the journal. The cost center is
        // written to the header and passed to the posting.
        int cashBoxId = await ResolveEffectiveCashBoxAsync(conn, tx, user, perms, request.CashBoxAccountId, ct);
        int centerId = await ResolveEffectiveCostCenterIdAsync(conn, tx, user, perms, request.CostCenterId, ct);

        // 5.1 تحليل وحساب الأسطر الجديدة
        var preparedLines = new List<PreparedInvoiceLine>();
        decimal totalSales = 0m;
        decimal totalCost = 0m;
        decimal giftCost = 0m;
        int nextLineNo = 1;
        // Holds running quantities per item unit and store under the key "ItemUnitId:StoreId".
        // Several sale lines for the same item in the same store are therefore checked against one
        // shared balance.
        var requestedQtyByItemStore = new Dictionary<string, decimal>();

        foreach (var line in request.Lines)
        {
            // These checks run for both sales and purchases. Quantity must be positive, while
            // price and discount may be zero.
            if (line.Quantity <= 0)
            {
                throw new InvalidOperationException("كمية السطر يجب أن تكون أكبر من الصفر.");
            }
            if (line.UnitPrice < 0)
            {
                throw new InvalidOperationException("سعر الوحدة لا يمكن أن يكون سالباً.");
            }
            if (line.Discount < 0)
            {
                throw new InvalidOperationException("خصم السطر لا يمكن أن يكون سالباً.");
            }

            // A line store that differs from the header store gets its own frozen-store check; the
            // header store was checked already.
            int lineStoreId = line.StoreId is > 0 ? line.StoreId.Value : storeId;
            if (lineStoreId != storeId)
            {
                await EnsureStoreNotFrozenByOtherUserAsync(conn, tx, lineStoreId, user.Id, false, ct);
            }
            // The snapshot's names, codes, barcode, service and packaging flags, default price,
            // stock and unit cost feed both the checks and the prepared line.
            var snap = await ReadItemStockAndCostAsync(conn, tx, line.ItemUnitId, lineStoreId, true, ct);

            // Only sales turn gifts and packaging material into expense lines, and packaging is
            // detected from either the request flag or the item. Such lines get a price and
            // discount of zero, so their lineTotal is zero and their cost goes to giftCost instead
            // of totalCost.
            bool giftAsExpense = invoiceType == 1 && (line.IsGift || line.IsPackagingMaterial || snap.IsPackagingMaterial);
            decimal effectivePrice = giftAsExpense ? 0m : line.UnitPrice;
            // Example: quantity 3 at 12.50 gives a gross of 37.50, and a discount of 40 would
            // exceed it and throw.
            decimal lineGross = RoundToMoney(line.Quantity * effectivePrice);
            decimal lineDisc = giftAsExpense ? 0m : RoundToMoney(line.Discount);
            if (lineDisc > lineGross)
            {
                throw new InvalidOperationException($"خصم السطر للصنف [{snap.ItemName}] يتجاوز إجمالي السطر.");
            }

            if (invoiceType == 1)
            {
                // The price rule applies only when the item has a positive default price and the
                // price differs from it by more than 0.001. Example: default 10 and price 11 give
                // 10%, which passes a MaxPriceChangePct of 10 through the 0.001 tolerance. A price
                // of 11.01 gives 10.1% and throws.
                if (!giftAsExpense && snap.DefaultSalePrice > 0 && Math.Abs(effectivePrice - snap.DefaultSalePrice) > 0.001m)
                {
                    if (!perms.CanChangePrice)
                    {
                        throw new InvalidOperationException($"ليست لديك صلاحية تغيير سعر البيع للصنف [{snap.ItemName}].");
                    }
                    decimal priceChangePct = Math.Abs(effectivePrice - snap.DefaultSalePrice) * 100m / snap.DefaultSalePrice;
                    if (priceChangePct > perms.MaxPriceChangePct + 0.001m)
                    {
                        throw new InvalidOperationException($"تغيير سعر الصنف [{snap.ItemName}] بنسبة ({priceChangePct:0.##}%) يتجاوز السقف المسموح ({perms.MaxPriceChangePct:0.##}%).");
                    }
                }

                // Example: a gross of 200 with a discount of 30 gives 15%, which throws when
                // MaxDiscountPctLine is 10. Purchase lines skip all of these sales limits.
                if (lineDisc > 0)
                {
                    if (!perms.CanDiscount)
                    {
                        throw new InvalidOperationException("ليست لديك صلاحية منح خصم.");
                    }
                    decimal linePct = lineGross > 0 ? (lineDisc * 100m / lineGross) : 0m;
                    if (linePct > perms.MaxDiscountPctLine + 0.001m)
                    {
                        throw new InvalidOperationException($"نسبة خصم السطر للصنف [{snap.ItemName}] ({linePct:0.##}%) تتجاوز السقف المسموح ({perms.MaxDiscountPctLine:0.##}%).");
                    }
                }

                var itemStoreKey = $"{line.ItemUnitId}:{lineStoreId}";
                requestedQtyByItemStore.TryGetValue(itemStoreKey, out var alreadyRequestedQty);
                // Example: SystemQty 10 and two lines of 6 for the same item and store. The first
                // line sees 10 and passes; the second sees 4, which is below 6, and throws unless
                // CanSellNegativeStock. Services are neither checked nor counted.
                var availableQty = snap.SystemQty - alreadyRequestedQty;
                if (!snap.IsService && availableQty < line.Quantity && !perms.CanSellNegativeStock)
                {
                    throw new InvalidOperationException($"الرصيد المتاح للصنف [{snap.ItemName}] في المخزن ({availableQty:0.###}) غير كافٍ للكمية المطلوبة ({line.Quantity:0.###}).");
                }
                if (!snap.IsService)
                {
                    requestedQtyByItemStore[itemStoreKey] = alreadyRequestedQty + line.Quantity;
                }

                // A non-service sale item needs a positive book cost, because that cost becomes
                // the line's Cost and TotalCost and feeds cost of goods sold.
                if (!snap.IsService && snap.UnitCost <= 0)
                {
                    throw new InvalidOperationException($"تعذر حفظ الفاتورة: الصنف [{snap.ItemName}] لا توجد له كلفة دفترية.");
                }
            }

            decimal lineTotal = RoundToMoney(lineGross - lineDisc);
            // Sales carry the item's unit cost. Purchases derive the unit cost from the discounted
            // line total, rounded to 7 places away from zero; for example, 3 units totalling 10.00
            // give 3.3333333.
            decimal unitCostForLine = invoiceType == 1
                ? (snap.IsService ? 0m : snap.UnitCost)
                : (line.Quantity > 0 ? Math.Round(lineTotal / line.Quantity, 7, MidpointRounding.AwayFromZero) : effectivePrice);
            // For a sale, 4 units at a cost of 2.125 give 8.50 after RoundToMoney. For a purchase,
            // the total cost equals the line total.
            decimal lineTotalCost = invoiceType == 1
                ? (snap.IsService ? 0m : RoundToMoney(line.Quantity * snap.UnitCost))
                : lineTotal;

            // totalSales sums the discounted line totals before the header discount and tax, and
            // it is stored as the header TotalAmount.
            totalSales = RoundToMoney(totalSales + lineTotal);
            if (giftAsExpense) giftCost = RoundToMoney(giftCost + lineTotalCost);
            else totalCost = RoundToMoney(totalCost + lineTotalCost);

            // LineNo is renumbered from 1 in request order. The stored quantity is rounded to 4
            // places, while the checks above used the unrounded quantity.
            preparedLines.Add(new PreparedInvoiceLine(
                nextLineNo++,
                line.ItemUnitId,
                lineStoreId,
                snap.ItemCode,
                snap.ItemName,
                snap.Barcode,
                snap.IsService,
                Math.Round(line.Quantity, 4, MidpointRounding.AwayFromZero),
                RoundToMoney(effectivePrice),
                lineDisc,
                lineTotal,
                unitCostForLine,
                lineTotalCost,
                giftAsExpense));
        }

        // A negative header discount or tax becomes zero. For both invoice types the header
        // discount cannot exceed totalSales, and for sales it also needs CanDiscount and must stay
        // within MaxDiscountPctInvoice.
        decimal headerDiscount = RoundToMoney(Math.Max(0m, request.HeaderDiscount));
        if (headerDiscount > totalSales)
        {
            throw new InvalidOperationException("خصم الفاتورة الكلي لا يمكن أن يتجاوز إجمالي الفاتورة.");
        }

        if (invoiceType == 1 && headerDiscount > 0)
        {
            if (!perms.CanDiscount)
            {
                throw new InvalidOperationException("ليست لديك صلاحية منح خصم على الفاتورة.");
            }
            decimal pct = totalSales > 0 ? (headerDiscount * 100m / totalSales) : 0m;
            if (pct > perms.MaxDiscountPctInvoice + 0.001m)
            {
                throw new InvalidOperationException($"نسبة خصم الفاتورة ({pct:0.##}%) تتجاوز السقف المسموح لدورك ({perms.MaxDiscountPctInvoice:0.##}%).");
            }
        }

        decimal taxAmount = RoundToMoney(Math.Max(0m, request.TaxAmount));
        // Example: totalSales 1000, a discount of 50 and tax of 75 give a net of 1025.
        decimal net = RoundToMoney(totalSales - headerDiscount + taxAmount);

        decimal paidAmount, remining;
        // A cash invoice is always fully paid. On credit, the paid amount is clamped to the range
        // 0 to net: paying 400 of 1025 leaves 625, paying 2000 is cut to 1025 and leaves 0, and a
        // negative amount becomes 0.
        if (request.InvoicePayType == 0) // نقدي
        {
            paidAmount = net;
            remining = 0m;
        }
        else // آجل
        {
            paidAmount = RoundToMoney(Math.Clamp(request.PaidAmount, 0m, net));
            remining = RoundToMoney(net - paidAmount);
        }

        // A blank name gets a default cash customer or cash supplier label, and any other name is
        // trimmed.
        string customerName = string.IsNullOrWhiteSpace(request.CustomerName)
            ? (invoiceType == 1 ? "زبون نقدي" : "مورد نقدي")
            : request.CustomerName.Trim();

        // Each FC column receives the same value as its base column. DocVersion rises by one per
        // edit and counts a missing version as 1, so the first edit of such a row stores 2.
        const string updHeader = """
            UPDATE invoices
            SET InvoicePayType = @payType,
                InvoiceDate = @dt,
                AccID = @accId,
                AccName = @accName,
                Phone = @phone,
                Address = @addr,
                CashBoxID = @cashBoxId,
                CenterID = @centerId,
                TotalAmount = @tot, TotalAmountFC = @tot,
                TotalDiscount = @disc, TotalDiscountFC = @disc,
                TaxAmount = @tax, TaxAmountFC = @tax,
                PaidAmount = @paid, PaidAmountFC = @paid,
                Rimining = @rem, RiminingFC = @rem,
                Notes = @notes,
                FiscalYearID = @fy,
                DocVersion = IFNULL(DocVersion, 1) + 1
            WHERE InvoiceID = @invId
            """;
        await using (var cmd = new MySqlCommand(updHeader, conn, tx))
        {
            cmd.Parameters.AddWithValue("@payType", request.InvoicePayType);
            cmd.Parameters.AddWithValue("@dt", invDate);
            cmd.Parameters.AddWithValue("@accId", customerAccId);
            cmd.Parameters.AddWithValue("@accName", customerName);
            cmd.Parameters.AddWithValue("@phone", request.CustomerPhone ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@addr", request.CustomerAddress ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@cashBoxId", cashBoxId);
            cmd.Parameters.AddWithValue("@centerId", centerId);
            cmd.Parameters.AddWithValue("@tot", totalSales);
            cmd.Parameters.AddWithValue("@disc", headerDiscount);
            cmd.Parameters.AddWithValue("@tax", taxAmount);
            cmd.Parameters.AddWithValue("@paid", paidAmount);
            cmd.Parameters.AddWithValue("@rem", remining);
            cmd.Parameters.AddWithValue("@notes", request.Notes ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@fy", fyCtx.FiscalYearId);
            cmd.Parameters.AddWithValue("@invId", invoiceId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // 5.2 إدراج التفاصيل وحركات المخزون الجديدة وطبقات تكلفة FIFO
        foreach (var pl in preparedLines)
        {
            // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection, so
            // ExecuteScalarAsync returns the new detail id. Price, discount, total and cost fill
            // their FC and BC twins with one value at an exchange rate of 1.
            const string insDetail = """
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
                SELECT LAST_INSERT_ID();
                """;
            await using (var cmd = new MySqlCommand(insDetail, conn, tx))
            {
                cmd.Parameters.AddWithValue("@invId", invoiceId);
                cmd.Parameters.AddWithValue("@iuid", pl.ItemUnitId);
                cmd.Parameters.AddWithValue("@qty", pl.Quantity);
                cmd.Parameters.AddWithValue("@price", pl.UnitPrice);
                cmd.Parameters.AddWithValue("@disc", pl.Discount);
                cmd.Parameters.AddWithValue("@tot", pl.Total);
                cmd.Parameters.AddWithValue("@cost", pl.UnitCost);
                cmd.Parameters.AddWithValue("@isGift", pl.IsGift ? 1 : 0);
                cmd.Parameters.AddWithValue("@tcost", pl.TotalCost);
                cmd.Parameters.AddWithValue("@sid", pl.StoreId);
                cmd.Parameters.AddWithValue("@curr", fyCtx.BaseCurrencyId);
                cmd.Parameters.AddWithValue("@lno", pl.LineNo);
                cmd.Parameters.AddWithValue("@lkind", pl.IsService ? 1 : 0);
                cmd.Parameters.AddWithValue("@iname", pl.ItemName);
                cmd.Parameters.AddWithValue("@icode", pl.ItemCode);
                cmd.Parameters.AddWithValue("@bc", pl.Barcode ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@dt", invDate);
                var result = await cmd.ExecuteScalarAsync(ct);
                // The detail id links this line's stock movement and is passed to
                // ConsumeCostLayersFifoAsync for sales.
                int invoiceDetailId = Convert.ToInt32(result);

                // Service lines keep their detail row but create no stock movement and no cost
                // layer, and they are not passed to ConsumeCostLayersFifoAsync.
                if (!pl.IsService)
                {
                    const string insTrx = """
                        INSERT INTO itemtransactions
                        (ItemUnitID, StoreID, Quantity, Cost, CurrencyID, ExchangeRate, CostFC, TotalCostFC, TotalCostBC,
                         TransType, LineKind, AffectsStock, AffectsCost, OperationalOnly,
                         InvoiceID, InvoiceDetailID, OpType, RefType, RefID, TransDate, Notes, UserID)
                        VALUES
                        (@iuid, @sid, @qty, @cost, @curr, 1, @cost, @tcost, @tcost,
                         @ttype, 0, b'1', b'1', b'0',
                         @invId, @detId, @optype, @ref, @invId, @dt, @notes, @uid)
                        """;
                    await using (var movementCmd = new MySqlCommand(insTrx, conn, tx))
                    {
                        movementCmd.Parameters.AddWithValue("@iuid", pl.ItemUnitId);
                        movementCmd.Parameters.AddWithValue("@sid", pl.StoreId);
                        movementCmd.Parameters.AddWithValue("@qty", pl.Quantity);
                        movementCmd.Parameters.AddWithValue("@cost", pl.UnitCost);
                        movementCmd.Parameters.AddWithValue("@curr", fyCtx.BaseCurrencyId);
                        movementCmd.Parameters.AddWithValue("@tcost", pl.TotalCost);
                        // The transaction type, operation type and note text are chosen by invoice
                        // type. RefType carries the InvoiceRef and RefID carries the invoice id.
                        movementCmd.Parameters.AddWithValue("@ttype", invoiceType == 1 ? 0 : 1);
                        movementCmd.Parameters.AddWithValue("@optype", invoiceType == 1 ? 3 : 2);
                        movementCmd.Parameters.AddWithValue("@invId", invoiceId);
                        movementCmd.Parameters.AddWithValue("@detId", invoiceDetailId);
                        movementCmd.Parameters.AddWithValue("@ref", invRef);
                        movementCmd.Parameters.AddWithValue("@dt", invDate);
                        movementCmd.Parameters.AddWithValue("@notes", invoiceType == 1 ? "تعديل فاتورة مبيعات [" + invCode + "]" : "تعديل فاتورة مشتريات [" + invCode + "]");
                        movementCmd.Parameters.AddWithValue("@uid", user.Id);
                        await movementCmd.ExecuteNonQueryAsync(ct);
                    }

                    // A sale passes the line quantity, invoice id and detail id to
                    // ConsumeCostLayersFifoAsync. A purchase opens a new layer whose whole
                    // quantity is still remaining, at the line's unit cost.
                    if (invoiceType == 1)
                    {
                        await ConsumeCostLayersFifoAsync(conn, tx, pl.ItemUnitId, pl.StoreId, pl.Quantity, invoiceId, invoiceDetailId, ct);
                    }
                    else
                    {
                        const string insLayer = """
                            INSERT INTO item_cost_layers
                            (ItemUnitID, StoreID, LayerDate, OriginalQty, RemainingQty, UnitCost, SourceDocType, SourceDocID, CreatedAt)
                            VALUES
                            (@iuid, @sid, @dt, @qty, @qty, @cost, 'PurchaseInvoice', @invId, NOW())
                            """;
                        await using (var layerCmd = new MySqlCommand(insLayer, conn, tx))
                        {
                            layerCmd.Parameters.AddWithValue("@iuid", pl.ItemUnitId);
                            layerCmd.Parameters.AddWithValue("@sid", pl.StoreId);
                            layerCmd.Parameters.AddWithValue("@dt", invDate);
                            layerCmd.Parameters.AddWithValue("@qty", pl.Quantity);
                            layerCmd.Parameters.AddWithValue("@cost", pl.UnitCost);
                            layerCmd.Parameters.AddWithValue("@invId", invoiceId);
                            await layerCmd.ExecuteNonQueryAsync(ct);
                        }
                    }
                }
            }
        }

        // =================================================================================
        // المرحلة الثالثة: إعادة بناء القيد المحاسبي المتوازن عبر المحرك الموحد
        // =================================================================================
        var entries = new List<(int AccountId, decimal Debit, decimal Credit, string Notes)>();

        // Each posting-rule lookup passes two rule keys. The inventory account found here is
        // shared by both invoice types.
        int invInvAccId = await ResolvePostingRuleAccountAsync(conn, tx, "INV_INVENTORY_GOODS", "STR_INVENTORY", ct);

        if (invoiceType == 1) // تعديل فاتورة مبيعات
        {
            int salesRevAccId = await ResolvePostingRuleAccountAsync(conn, tx, "INV_SALES_REVENUE_GOODS", "INV_SALES_REVENUE", ct);
            int discountAllowedAccId = await ResolvePostingRuleAccountAsync(conn, tx, "INV_ALLOWED_DISCOUNT", "INV_SALES_RETURN", ct);
            int taxPayableAccId = await ResolvePostingRuleAccountAsync(conn, tx, "INV_SALES_TAX_PAYABLE", "INV_SALES_REVENUE", ct);
            int cogsGoodsAccId = await ResolvePostingRuleAccountAsync(conn, tx, "INV_COGS_GOODS", "INV_COGS", ct);
            // The gift expense account is resolved only when giftCost is positive; otherwise the
            // cost-of-goods account is reused, and no gift lines are added.
            int giftExpenseAccId = giftCost > 0 ? await ResolvePostingRuleAccountAsync(conn, tx, "INV_GIFT_EXPENSE", "INV_COGS_GOODS", ct) : cogsGoodsAccId;

            // Cash sale example with totalSales 1000, a discount of 50 and tax of 75: cash is
            // debited 1025 and discount 50, while tax is credited 75 and revenue 1000 below,
            // giving 1075 on each side.
            if (request.InvoicePayType == 0) // نقدي
            {
                if (net > 0)
                {
                    entries.Add((cashBoxId, net, 0, "بيع نقدي (صافي) : [" + invCode + "]"));
                }
                if (headerDiscount > 0)
                {
                    entries.Add((discountAllowedAccId, headerDiscount, 0, "خصم بيع نقدي : [" + invCode + "]"));
                }
                if (taxAmount > 0)
                {
                    entries.Add((taxPayableAccId, 0, taxAmount, "ضريبة مبيعات مستحقة : [" + invCode + "]"));
                }
            }
            else // آجل
            {
                // In a credit sale the customer is debited the gross plus tax, which is 1075 in
                // the example. The customer is then credited back for the amount paid into the
                // cash box and for the header discount, leaving 625 after a payment of 400.
                decimal deferredTotal = RoundToMoney(totalSales + taxAmount);
                if (deferredTotal > 0)
                {
                    entries.Add((customerAccId, deferredTotal, 0, "بيع آجل : [" + invCode + "]"));
                }
                if (taxAmount > 0)
                {
                    entries.Add((taxPayableAccId, 0, taxAmount, "ضريبة مبيعات مستحقة : [" + invCode + "]"));
                }
                if (paidAmount > 0)
                {
                    entries.Add((cashBoxId, paidAmount, 0, "تحصيل على فاتورة بيع آجلة : [" + invCode + "]"));
                    entries.Add((customerAccId, 0, paidAmount, "تحصيل على فاتورة بيع آجلة : [" + invCode + "]"));
                }
                if (headerDiscount > 0)
                {
                    entries.Add((discountAllowedAccId, headerDiscount, 0, "خصم بيع آجل (مسموح) : [" + invCode + "]"));
                    entries.Add((customerAccId, 0, headerDiscount, "خصم بيع آجل (مسموح) : [" + invCode + "]"));
                }
            }

            // Revenue is credited with totalSales, before the header discount, for both pay types;
            // the discount is posted as a separate debit.
            if (totalSales > 0)
            {
                entries.Add((salesRevAccId, 0, totalSales, "إيراد مبيعات : [" + invCode + "]"));
            }
            // The cost of goods and the gift cost each take the same amount out of inventory, and
            // an invoice of only services adds neither pair.
            if (totalCost > 0)
            {
                entries.Add((cogsGoodsAccId, totalCost, 0, "تكلفة البضاعة المباعة : [" + invCode + "]"));
                entries.Add((invInvAccId, 0, totalCost, "صرف مخزون بضاعة مباعة : [" + invCode + "]"));
            }
            if (giftCost > 0)
            {
                entries.Add((giftExpenseAccId, giftCost, 0, "كلفة مواد التعبئة والتغليف والهدايا المنصرفة : [" + invCode + "]"));
                entries.Add((invInvAccId, 0, giftCost, "صرف مخزون مواد تعبئة وتغليف وهدايا : [" + invCode + "]"));
            }
        }
        else // تعديل فاتورة مشتريات
        {
            int discountEarnedAccId = await ResolvePostingRuleAccountAsync(conn, tx, "INV_EARNED_DISCOUNT", "INV_PURCHASE_RETURN", ct);
            int taxReceivableAccId = await ResolvePostingRuleAccountAsync(conn, tx, "INV_PURCHASE_TAX_RECEIVABLE", "INV_INVENTORY_GOODS", ct);
            // In a purchase, the settling account is the cash box for cash and the supplier
            // account for credit.
            int debitPay = request.InvoicePayType == 0 ? cashBoxId : customerAccId;

            // Purchase example: inventory is debited 1000 and tax 75, and the settling account is
            // credited 1075. The discount of 50 is then debited back to that account and credited
            // as earned discount, and a credit payment of 400 debits the supplier and credits the
            // cash box.
            if (totalSales > 0)
            {
                entries.Add((invInvAccId, totalSales, 0, "مشتريات بضاعة للمخزن : [" + invCode + "]"));
            }
            if (taxAmount > 0)
            {
                entries.Add((taxReceivableAccId, taxAmount, 0, "ضريبة مشتريات : [" + invCode + "]"));
            }
            decimal credited = RoundToMoney(totalSales + taxAmount);
            if (credited > 0)
            {
                entries.Add((debitPay, 0, credited, request.InvoicePayType == 0 ? "شراء نقدي (إجمالي) : [" + invCode + "]" : "شراء آجل (إجمالي) : [" + invCode + "]"));
            }
            if (headerDiscount > 0)
            {
                entries.Add((debitPay, headerDiscount, 0, "خصم مكتسب على فاتورة شراء : [" + invCode + "]"));
                entries.Add((discountEarnedAccId, 0, headerDiscount, "خصم مكتسب على فاتورة شراء : [" + invCode + "]"));
            }

            if (request.InvoicePayType != 0 && paidAmount > 0)
            {
                entries.Add((customerAccId, paidAmount, 0, "دفعة على فاتورة شراء آجل : [" + invCode + "]"));
                entries.Add((cashBoxId, 0, paidAmount, "دفعة على فاتورة شراء آجل : [" + invCode + "]"));
            }
        }

        // The entry carries the same Invoice and invoiceId source pair that the old-entry deletion
        // matched, and it passes InvoiceRef as explicitRegHeadRef. It is posted inside the
        // transaction, so if it throws, nothing is committed.
        await PostJournalEntryAsync(
            c: conn,
            tx: tx,
            regHeadType: invoiceType == 1 ? 8 : 9,
            prefix: invoiceType == 1 ? "SA" : "PU",
            entryDate: invDate,
            fiscalYearId: fyCtx.FiscalYearId,
            baseCurrencyId: fyCtx.BaseCurrencyId,
            userId: user.Id,
            sourceDocType: "Invoice",
            sourceDocId: invoiceId,
            noPaper: invCode,
            headerNotes: string.IsNullOrWhiteSpace(request.Notes) ? (invoiceType == 1 ? "تعديل فاتورة مبيعات " + invCode : "تعديل فاتورة مشتريات " + invCode) : request.Notes,
            lines: entries,
            ct: ct,
            explicitRegHeadRef: invRef,
            costCenterId: centerId
        );

        // The commit comes only after every write, and the log and reload below run afterwards.
        await tx.CommitAsync(ct);

        // The log call is not given the connection or transaction and runs after the commit, so a
        // failure here happens with the edit already saved.
        await LogSystemRecordAsync(user.Id, $"تعديل فاتورة [{invCode}]", $"تم تعديل وإعادة ترحيل الفاتورة ({invCode}) بصافي ({net:0.###}) عبر تطبيق الموبايل.", "MOBILE_INVOICE_EDIT", "invoices", invoiceId.ToString(CultureInfo.InvariantCulture), "Info", user.DeviceName, ct: ct);

        // The invoice is read again after the commit, so the returned detail reflects what was
        // stored.
        return await GetInvoiceDetailAsync(invoiceId, ct);
    }
}
