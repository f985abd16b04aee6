/*
 * Creates a sales or sales-return invoice inside one read-committed transaction. It checks company
 * and branch access, resolves or registers the customer, and prepares each request line with its
 * unit factor, base unit and serial number. It then inserts the header, derives the invoice code,
 * and writes each line with cost, VAT and profit figures while adjusting item stock counters.
 * Finally it posts a pair of account movements and a partner debt or payment movement, then
 * commits. Any exception inside the transaction block rolls back and rethrows, and the invoice is
 * always dated with the current time.
 */
using System.Data;
using System.Security.Cryptography;
using Melrolia.MobileGateway.Models;
using MySqlConnector;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
    public async Task<SalesInvoiceDetailDto> CreateSalesInvoiceAsync(
        CreateSalesInvoiceRequest request,
        SessionUser user,
        CancellationToken ct)
    {
        // Permissions are read before any connection opens, so a company or branch outside them
        // throws before a transaction exists and nothing needs rolling back.
        var perms = await GetEffectivePermissionsAsync(user, ct);
        EnsureCompanyAccess(perms, request.CompanyId);
        EnsureBranchAccess(perms, request.BranchId);

        // Later code compares this value with "SALE" and "SALE_RET". A return flips the stock sign
        // and sets InvType 1. Any value other than these two gets lines and stock changes but no
        // account movements.
        var invoiceType = NormalizeSalesInvoiceType(request.InvoiceType);
        // The request's own date is not read here. The current time is used for the fiscal year
        // lookup, the code placeholders, the serial and every movement date.
        var invoiceDate = DateTime.Now;
        await using var conn = await OpenConnectionAsync(ct);
        await using var transaction = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // Everything from the fiscal year lookup to the partner movements shares this transaction,
        // so a failure at any step leaves no partial invoice, lines or stock changes.
        try
        {
            var fiscalYear = await GetFiscalYearContextForDateAsync(conn, transaction, request.CompanyId, invoiceDate, ct);
            var fiscalYearId = fiscalYear.Id;
            var numbering = await GetSalesInvoiceNumberingCodeAsync(conn, transaction, invoiceType, fiscalYearId, ct);
            var customerId = request.CustomerId;
            var customerName = (request.CustomerName ?? "").Trim();
            var customerMobile = (request.CustomerMobile ?? "").Trim();
            // An empty or whitespace customer type defaults to "Individual".
            var customerType = string.IsNullOrWhiteSpace(request.CustomerType) ? "Individual" : request.CustomerType.Trim();

            // A customer is looked up or created only when no CustomerId is given. A supplied id
            // is used as it stands.
            if (customerId is null)
            {
                var customerInput = new MobileCustomerInput
                {
                    Name = customerName,
                    Mobile = customerMobile,
                    CustomerType = customerType,
                    ContactPerson = (request.CustomerContactPerson ?? "").Trim()
                };
                // The customer input is validated before any partner lookup or write takes place.
                ValidateMobileCustomerInput(customerInput, true);
                // The lookup by mobile runs only when a mobile is present. With an empty mobile a
                // new partner row is always inserted.
                if (!string.IsNullOrWhiteSpace(customerMobile))
                    customerId = await FindCustomerByMobileAsync(conn, transaction, customerMobile, ct);
                if (customerId is null)
                {
                    await using var customerCmd = new MySqlCommand(
                        "INSERT INTO Partners (Name, Mobile, CustomerType, ContactPerson) VALUES (@name, @mobile, @type, @contact);",
                        conn,
                        transaction);
                    customerCmd.Parameters.AddWithValue("@name", customerName);
                    customerCmd.Parameters.AddWithValue("@mobile", customerMobile);
                    customerCmd.Parameters.AddWithValue("@type", customerType);
                    customerCmd.Parameters.AddWithValue("@contact", DbNull(customerInput.ContactPerson));
                    await customerCmd.ExecuteNonQueryAsync(ct);
                    customerId = (int)customerCmd.LastInsertedId;
                }
                else
                {
                    // When a partner matches by mobile, its name, type and contact person are
                    // overwritten with this request's values. The mobile itself is left unchanged.
                    await using var customerUpdateCmd = new MySqlCommand(
                        "UPDATE Partners SET Name=@name, CustomerType=@type, ContactPerson=@contact WHERE Id=@id;",
                        conn,
                        transaction);
                    customerUpdateCmd.Parameters.AddWithValue("@name", customerName);
                    customerUpdateCmd.Parameters.AddWithValue("@type", customerType);
                    customerUpdateCmd.Parameters.AddWithValue("@contact", DbNull(customerInput.ContactPerson));
                    customerUpdateCmd.Parameters.AddWithValue("@id", customerId.Value);
                    await customerUpdateCmd.ExecuteNonQueryAsync(ct);
                }
            }

            var preparedLines = new List<PreparedInvoiceLine>();
            decimal totalWeight = 0;
            decimal totalQuantity = 0;
            decimal totalNetAmount = 0;
            int lineNo = 1;
            foreach (var line in request.Lines)
            {
                var itemId = line.ItemId;
                // A non-positive factor becomes 1. A non-positive base quantity falls back to the
                // entered quantity, so Quantity 2 with BaseQuantity 0 records base quantity 2.
                var unitFactor = line.UnitFactor <= 0 ? 1m : line.UnitFactor;
                var baseQuantity = line.BaseQuantity > 0 ? line.BaseQuantity : line.Quantity;
                var weight = line.Weight;
                // The discount percent is clamped to 0..100, so 120 becomes 100 and -5 becomes 0.
                var discountPct = Math.Clamp(line.DiscountPct, 0m, 100m);
                var unitId = Math.Max(1, line.UnitId);
                // A positive base unit on the line is kept as given. Otherwise the item's base
                // unit is read from the database inside the transaction.
                var baseUnitId = line.BaseUnitId > 0 ? line.BaseUnitId : await GetItemBaseUnitIdAsync(conn, transaction, itemId, ct);
                var cost = line.Cost;
                var sales = line.UnitPrice;
                // Each line gets its own serial number, with a tag built from the line number such
                // as "SLSCOL1".
                var serialNumber = await GetSalesInvoiceLineSerialNumberAsync(
                    conn,
                    transaction,
                    itemId,
                    unitId,
                    baseUnitId,
                    unitFactor,
                    line.Quantity,
                    invoiceDate,
                    $"SLSCOL{lineNo}",
                    ct);

                preparedLines.Add(new PreparedInvoiceLine(
                    itemId,
                    line.ItemCode,
                    line.ItemName,
                    unitId,
                    line.UnitText,
                    unitFactor,
                    baseUnitId,
                    line.Quantity,
                    baseQuantity,
                    weight,
                    line.QtyType,
                    cost,
                    sales,
                    discountPct,
                    line.VatRate,
                    line.ProfitRate,
                    lineNo,
                    serialNumber));

                totalWeight += weight;
                totalQuantity += line.Quantity;
                // The net amount excludes VAT and is left unrounded. Price 10, quantity 3 and
                // discount 20% add 30 × 0.8 = 24.
                totalNetAmount += (line.UnitPrice * line.Quantity) * (1 - (discountPct / 100m));
                lineNo++;
            }

            var paymentAmount = request.PaymentAmount;
            var paymentMethodId = 1;

            // A payment of zero or less counts as paid in full. With net 24, payment 0 gives paid
            // 24 and remaining 0, payment 10 leaves 14, and a payment above 24 leaves a negative
            // remainder.
            var paidAmount = paymentAmount > 0 ? paymentAmount : totalNetAmount;
            var remainingAmount = totalNetAmount - paidAmount;

            // The header is inserted before the code is built because the code format may embed
            // the new id. The remaining amount is passed in two argument positions.
            var invoiceId = await InsertSalesInvoiceHeaderAsync(
                conn,
                transaction,
                request,
                invoiceType,
                invoiceDate,
                customerId,
                customerName,
                customerMobile,
                totalWeight,
                totalQuantity,
                totalNetAmount,
                paidAmount,
                remainingAmount,
                fiscalYearId,
                paymentMethodId,
                paymentAmount,
                remainingAmount,
                ct);

            // The serial is allocated per user and per DailySerialKey for the invoice date.
            var invoiceSerial = await AllocateUserSerialAsync(conn, transaction, user, numbering.DailySerialKey, invoiceDate, ct);
            // Without a format the code is FAT- plus the id padded to six digits, so id 42 gives
            // FAT-000042. Otherwise each placeholder is replaced, with the month padded to two
            // digits, so month 3 becomes "03".
            var invoiceCode = string.IsNullOrWhiteSpace(numbering.InvoiceCodeFormat)
                ? $"FAT-{invoiceId:D6}"
                : numbering.InvoiceCodeFormat
                    .Replace("{Id}", invoiceId.ToString())
                    .Replace("{Year}", invoiceDate.Year.ToString())
                    .Replace("{Month}", invoiceDate.Month.ToString("D2"))
                    .Replace("{Serial}", invoiceSerial.ToString());

            await SetInvoiceInternalRefAsync(conn, transaction, invoiceId, invoiceCode, ct);
            const int taxInvoiceNumber = 0;

            // This second pass reads the same request lines in the same order. Because lineNo
            // starts at 1 and rises by one per line, calculatedLines[LineNo - 1] later pairs each
            // prepared line with its input.
            var calculatedLines = new List<SalesInvoiceLineInput>();
            foreach (var line in request.Lines)
            {
                var item = new SalesInvoiceLineInput();
                item.ItemId = line.ItemId;
                item.ItemCode = line.ItemCode;
                item.ItemName = line.ItemName;
                item.UnitId = line.UnitId;
                item.UnitText = line.UnitText;
                item.UnitFactor = line.UnitFactor <= 0 ? 1 : line.UnitFactor;
                item.Quantity = line.Quantity;
                item.Weight = line.Weight;
                item.QtyType = line.QtyType;
                item.Cost = line.Cost;
                item.UnitPrice = line.UnitPrice;
                item.DiscountPct = Math.Clamp(line.DiscountPct, 0m, 100m);
                item.VatRate = line.VatRate;

                calculatedLines.Add(item);
            }

            // Of the computed totals, only Subtotal is written back, into SumNetSales.
            var salesTotals = CalculateSalesInvoiceTotals(calculatedLines);

            await using var subtotalCmd = new MySqlCommand(@"
UPDATE SalesInvoiceHeader
SET SumNetSales = @subtotal
WHERE Id = @id;", conn, transaction);
            subtotalCmd.Parameters.AddWithValue("@id", invoiceId);
            subtotalCmd.Parameters.AddWithValue("@subtotal", salesTotals.Subtotal);
            await subtotalCmd.ExecuteNonQueryAsync(ct);

            foreach (var prepared in preparedLines)
            {

                // Stock Shortages Check
                var shortage = await GetStockShortageAsync(conn, transaction, prepared.ItemId, prepared.BaseQuantity, ct);
                
                await using var lineCmd = new MySqlCommand(@"
INSERT INTO SalesInvoiceLine
    (MasterId, LineNo, ItemId, ItemCode, ItemName, UnitId, UnitText, UnitFactor, BaseQuantity, BaseUnitId,
     Quantity, Weight, QtyType, Cost, Sales, DiscountPct, VatRate, ProfitRate, SerialNumber,
     LineValue, GrossValue, VatValue, NetSales, LineTotal, DisQ, Subt, Vat, Profit, VatStatus, InvType)
VALUES
    (@masterId, @lineNo, @itemId, @itemCode, @itemName, @unitId, @unitText, @unitFactor, @baseQty, @baseUnitId,
     @qty, @weight, @qtyType, @cost, @sales, @discountPct, @vatRate, @profitRate, @serialNumber,
     @lineValue, @grossValue, @vatValue, @netSales, @lineTotal, @disQ, @subt, @vat, @profit, @vatStatus, @invType);", conn, transaction);

                // Ensure prepared.BaseUnitId > 0 before binding.
                var safeBaseUnitId = prepared.BaseUnitId;
                // A base unit that is still not positive is resolved again from the item before
                // binding.
                if (safeBaseUnitId <= 0)
                {
                    safeBaseUnitId = await GetItemBaseUnitIdAsync(conn, transaction, prepared.ItemId, ct);
                }

                // Check unit conversion.
                var factorTransaction = prepared.UnitId != safeBaseUnitId
                    ? await GetItemUnitFactorAsync(conn, transaction, prepared.ItemId, prepared.UnitId, ct)
                    : 1m;

                var singleBaseQty = factorTransaction > 0 ? prepared.Quantity * factorTransaction : prepared.Quantity;

                var itemPriceData = await GetCurrentItemPriceDataAsync(conn, transaction, prepared, ct);
                var stockCostSnapshot = await GetItemStockCostSnapshotAsync(conn, transaction, prepared.ItemId, shortage, ct);
                // The cost from the stock snapshot is preferred when it is positive, with the
                // item's RealCost as the fallback. Either value is per base unit and is multiplied
                // by the factor to give the cost per sold unit.
                var costPerBaseUnit = stockCostSnapshot.CostPerBaseUnit > 0
                    ? stockCostSnapshot.CostPerBaseUnit
                    : itemPriceData.RealCost;
                var transactionCost = factorTransaction > 0 ? costPerBaseUnit * factorTransaction : costPerBaseUnit;
                var priceSales = itemPriceData.UnitPrice + itemPriceData.UnitSalesExtraCost;
                // This is the margin on the list price. A price of 10 (unit price plus extra cost)
                // and a cost of 8 give 20. A zero price yields 0 instead of dividing by zero.
                var grossProfit = priceSales > 0 ? (priceSales - transactionCost) / priceSales * 100m : 0m;

                // (D) مبلغ الخصم: ناتج جميع النسب من الخصم المفوتر
                var discountAmount = (prepared.Quantity * prepared.Sales) * (prepared.DiscountPct / 100m);

                // (I) الفرق مع سعر البيع: سعر الوحدة المفوتر ناقص ولو سعر البيع
                var diffWithTax = (prepared.Sales - priceSales) * prepared.Quantity;

                // (N) الربح الفعلي (Actual Profit)
                var actualProfit = diffWithTax;

                lineCmd.Parameters.AddWithValue("@masterId", invoiceId);
                lineCmd.Parameters.AddWithValue("@lineNo", prepared.LineNo);
                lineCmd.Parameters.AddWithValue("@itemId", prepared.ItemId);
                lineCmd.Parameters.AddWithValue("@itemCode", prepared.ItemCode);
                lineCmd.Parameters.AddWithValue("@itemName", DbNull(prepared.ItemName));
                lineCmd.Parameters.AddWithValue("@unitId", prepared.UnitId);
                lineCmd.Parameters.AddWithValue("@unitText", DbNull(prepared.UnitText));
                lineCmd.Parameters.AddWithValue("@unitFactor", prepared.UnitFactor);
                lineCmd.Parameters.AddWithValue("@baseQty", prepared.BaseQuantity);
                lineCmd.Parameters.AddWithValue("@baseUnitId", safeBaseUnitId);
                lineCmd.Parameters.AddWithValue("@qty", prepared.Quantity);
                lineCmd.Parameters.AddWithValue("@weight", prepared.Weight);
                lineCmd.Parameters.AddWithValue("@qtyType", DbNull(prepared.QtyType));
                lineCmd.Parameters.AddWithValue("@cost", Math.Round(transactionCost, 6)); // (B) تكلفة التحليل 
                // The stored sales price is scaled by the same factor used for the cost.
                lineCmd.Parameters.AddWithValue("@sales", Math.Round(prepared.Sales * factorTransaction, 6));
                lineCmd.Parameters.AddWithValue("@discountPct", prepared.DiscountPct);
                lineCmd.Parameters.AddWithValue("@vatRate", prepared.VatRate);
                lineCmd.Parameters.AddWithValue("@profitRate", Math.Round(grossProfit, 2));
                lineCmd.Parameters.AddWithValue("@serialNumber", prepared.SerialNumber);
                lineCmd.Parameters.AddWithValue("@lineValue", Math.Round(prepared.Quantity * prepared.Sales, 2));
                lineCmd.Parameters.AddWithValue("@grossValue", 0m);
                // VAT is taken on the discounted line. Quantity 3 at 10 with 20% discount and 15%
                // VAT gives 3 × 8 × 0.15 = 3.6, and the line total becomes 30 - 6 + 3.6 = 27.6.
                lineCmd.Parameters.AddWithValue("@vatValue", Math.Round((prepared.Quantity * (prepared.Sales - (prepared.Sales * prepared.DiscountPct / 100m))) * prepared.VatRate / 100m, 2));
                lineCmd.Parameters.AddWithValue("@netSales", Math.Round(prepared.Quantity * prepared.Sales, 2));
                lineCmd.Parameters.AddWithValue("@lineTotal", Math.Round((prepared.Sales * prepared.Quantity) - discountAmount + ((prepared.Quantity * (prepared.Sales - (prepared.Sales * prepared.DiscountPct / 100m))) * prepared.VatRate / 100m), 2));
                lineCmd.Parameters.AddWithValue("@disQ", Math.Round(discountAmount, 2));
                lineCmd.Parameters.AddWithValue("@subt", Math.Round(prepared.Cost, 2));
                lineCmd.Parameters.AddWithValue("@vat", 0m);
                lineCmd.Parameters.AddWithValue("@profit", Math.Round(actualProfit, 2)); // (N) الربح الفعلي
                lineCmd.Parameters.AddWithValue("@vatStatus", 5); // Tax-excluded = 5
                lineCmd.Parameters.AddWithValue("@invType", invoiceType == "SALE_RET" ? 1 : 0);
                await lineCmd.ExecuteNonQueryAsync(ct);

                // The derived values are recalculated both before and after the qualities insert.
                // The qualities call relies on the LineNo - 1 pairing with calculatedLines.
                await RecalculateInvoiceLineDerivedValuesAsync(conn, transaction, invoiceId, prepared.LineNo, ct);
                await InsertSalesInvoiceLineQualitiesAsync(conn, transaction, invoiceId, prepared.LineNo, calculatedLines[prepared.LineNo - 1], ct);
                await RecalculateInvoiceLineDerivedValuesAsync(conn, transaction, invoiceId, prepared.LineNo, ct);

                await using (var updateCmd = new MySqlCommand(@"
UPDATE Items
SET 
    Quantity = Quantity - @qty,
    SaleAmount = SaleAmount + @qty,
    NetSale = NetSale + @qty,
    LastChangingDate = NOW(),
    LastChangingTime = DATE_FORMAT(NOW(), '%H:%i:%s'),
    ChangingUserNo = @userNo,
    LastSalesDate = CURDATE()
WHERE Id = @id;", conn, transaction))
                {
                    // Stock counters move by the base quantity. A return passes a negative value,
                    // so Quantity rises while SaleAmount and NetSale fall. Every other type lowers
                    // Quantity.
                    updateCmd.Parameters.AddWithValue("@qty", invoiceType == "SALE_RET" ? -singleBaseQty : singleBaseQty);
                    updateCmd.Parameters.AddWithValue("@userNo", user.Id);
                    updateCmd.Parameters.AddWithValue("@id", prepared.ItemId);
                    await updateCmd.ExecuteNonQueryAsync(ct);
                }
            }

            if (invoiceType == "SALE")
            {
                // Accounting write for SALE: CustomerDebt + Sales.
                var debtAccountId = await GetMandatorySettingAccountIdAsync(conn, transaction, "CustomerDebt", ct);
                // A missing account setting throws, and the catch then rolls back the whole
                // invoice. The sale debits CustomerDebt and credits Sales with the same VAT-free
                // net amount, as entries 1 and 2.
                if (!debtAccountId.HasValue) throw new InvalidOperationException("حساب CustomerDebt غير مضبوط في Settings");
                var salesAccountId = await GetMandatorySettingAccountIdAsync(conn, transaction, "Sales", ct);
                if (!salesAccountId.HasValue) throw new InvalidOperationException("حساب Sales غير مضبوط في Settings");

                await AddAccountMovementAsync(conn, transaction, debtAccountId.Value,
                    DateOnly.FromDateTime(invoiceDate), "SIV", invoiceId, 1, 0,
                    totalNetAmount, 0m, $"فاتورة مبيعات {invoiceCode}", customerName, user.Id, 0, invoiceCode, taxInvoiceNumber.ToString(), ct);
                await AddAccountMovementAsync(conn, transaction, salesAccountId.Value,
                    DateOnly.FromDateTime(invoiceDate), "SIV", invoiceId, 2, 0,
                    0m, totalNetAmount, $"فاتورة مبيعات {invoiceCode}", customerName, user.Id, 0, invoiceCode, taxInvoiceNumber.ToString(), ct);
            }
            else if (invoiceType == "SALE_RET")
            {
                // SALE_RET accounting: SalesReturn + CustomerDebt.
                var salesReturnAccountId = await GetMandatorySettingAccountIdAsync(conn, transaction, "SalesReturn", ct);
                // A return mirrors the sale posting: it debits SalesReturn and credits
                // CustomerDebt with the net amount.
                if (!salesReturnAccountId.HasValue) throw new InvalidOperationException("حساب SalesReturn غير مضبوط في Settings");
                var debtAccountId = await GetMandatorySettingAccountIdAsync(conn, transaction, "CustomerDebt", ct);
                if (!debtAccountId.HasValue) throw new InvalidOperationException("حساب CustomerDebt غير مضبوط في Settings");

                await AddAccountMovementAsync(conn, transaction, salesReturnAccountId.Value,
                    DateOnly.FromDateTime(invoiceDate), "SIV", invoiceId, 1, 0,
                    totalNetAmount, 0m, $"ارتجاع مبيعات {invoiceCode}", customerName, user.Id, 0, invoiceCode, taxInvoiceNumber.ToString(), ct);
                await AddAccountMovementAsync(conn, transaction, debtAccountId.Value,
                    DateOnly.FromDateTime(invoiceDate), "SIV", invoiceId, 2, 0,
                    0m, totalNetAmount, $"ارتجاع مبيعات {invoiceCode}", customerName, user.Id, 0, invoiceCode, taxInvoiceNumber.ToString(), ct);
            }

            // PaymentType "2" or either of these type names records the full net amount as partner
            // debt. Otherwise a positive paid amount is recorded as a payment. customerId has a
            // value here because it was either supplied or set in the block above.
            if (request.PaymentType == "2" || request.PaymentTypeName == "AD" || request.PaymentTypeName == "زمم")
            {
                await AddPartnerDebtMovementAsync(conn, transaction,
                    customerId!.Value, customerName, DateOnly.FromDateTime(invoiceDate), "SIV", invoiceId, invoiceCode, invoiceType,
                    totalNetAmount, $"سند إثبات ديون {invoiceCode}", user.Id, ct);
            }
            else if (paidAmount > 0)
            {
                await AddPartnerPaymentMovementAsync(conn, transaction,
                    customerId!.Value, customerName, DateOnly.FromDateTime(invoiceDate), "SIV", invoiceId, invoiceCode, invoiceType,
                    paidAmount, $"سند إثبات دفعة مبيعات {invoiceCode}", user.Id, ct);
            }

            // The commit happens before the read-back, so the returned detail reflects the
            // committed rows.
            await transaction.CommitAsync(ct);
            
            var invoiceDto = await GetSalesInvoiceDetailAsync(invoiceId, perms, ct);
            return invoiceDto!;
        }
        catch
        {
            // The original exception is rethrown after the rollback, so callers see the failing
            // step's error.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }
    private sealed record FiscalYearContext(int Id, string FinYearDes, DateTime Start, DateTime End);
    /// <summary>
    /// The positional order here must match the constructor call in the first line loop, since
    /// every field is passed by position.
    /// </summary>
    private sealed record PreparedInvoiceLine(
        int ItemId,
        string ItemCode,
        string? ItemName,
        int UnitId,
        string? UnitText,
        decimal UnitFactor,
        int BaseUnitId,
        decimal Quantity,
        decimal BaseQuantity,
        decimal Weight,
        string? QtyType,
        decimal Cost,
        decimal Sales,
        decimal DiscountPct,
        decimal VatRate,
        decimal ProfitRate,
        int LineNo,
        int SerialNumber);
}
