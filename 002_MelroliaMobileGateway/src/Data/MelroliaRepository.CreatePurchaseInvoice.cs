/*
 * Records a purchase invoice and all of its stock and accounting effects inside one MySQL
 * transaction, then returns the saved invoice as read back from the database. A client operation
 * key makes the call idempotent: a repeated key returns the invoice already stored and writes
 * nothing new. Otherwise the flow runs in order: validate and price the lines, insert the header,
 * and add a detail row per line. Each non-service line also gets a stock movement, a cost layer
 * and a purchase-price update. A journal entry whose debits equal its credits is then posted. The
 * transaction is committed before the activity log entry is written.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Security.Claims;
using System.Collections.Concurrent;
using Melrolia.MobileGateway.Models;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using BCrypt.Net;

namespace Melrolia.MobileGateway.Data;

public sealed partial class MelroliaRepository
{
	/// <summary>
	/// Throws InvalidOperationException for bad input or business rules and
	/// UnauthorizedAccessException when the purchase permission is missing. Returns whatever
	/// GetInvoiceDetailAsync yields for the new or replayed invoice.
	/// </summary>
	public async Task<SalesInvoiceDetailDto?> CreatePurchaseInvoiceAsync(SessionUser user, CreateSalesInvoiceRequest request, CancellationToken ct)
	{
		// A null or empty line list is rejected before any permission or database work happens.
		if (request.Lines == null || request.Lines.Count == 0)
		{
			throw new InvalidOperationException("يجب إضافة صنف واحد على الأقل في فاتورة المشتريات.");
		}

		// A supplied key is trimmed, so " abc " and "abc" match the same invoice. Without a key, a
		// fresh GUID is used, so a retry without a key always creates a new invoice.
		var clientOperationKey = !string.IsNullOrWhiteSpace(request.ClientOperationKey)
			? request.ClientOperationKey.Trim()
			: Guid.NewGuid().ToString("N");

		var permissions = await GetEffectivePermissionsAsync(user, ct);
		if (!permissions.CanCreatePurchaseInvoice)
		{
			throw new UnauthorizedAccessException("ليست لديك صلاحية إصدار فاتورة مشتريات.");
		}

		// Only calendar days are compared. With today's date and an invoice dated 5 days back, 5 >
		// BackdateMaxDays of 3 throws. Future dates give a negative difference and pass this
		// check.
		var invoiceDate = request.InvoiceDate ?? DateTime.Now;
		var today = DateTime.Now;
		if ((today.Date - invoiceDate.Date).TotalDays > permissions.BackdateMaxDays)
		{
			throw new InvalidOperationException($"تاريخ الفاتورة يتجاوز الحد المسموح للرجوع بالتاريخ ({permissions.BackdateMaxDays} يوم).");
		}

		// Every write below shares this connection and transaction. Nothing is committed unless
		// the method reaches one of the two CommitAsync calls.
		await using var connection = Connection();
		await connection.OpenAsync(ct);
		await using var transaction = await connection.BeginTransactionAsync(ct);

		// FOR UPDATE locks any matching invoice row, so concurrent requests with the same key are
		// serialized on it.
		const string existingSql = """
SELECT InvoiceID
FROM invoices
WHERE ClientOperationKey = @opKey
LIMIT 1
FOR UPDATE
""";
		await using (var existingCmd = new MySqlCommand(existingSql, connection, transaction))
		{
			existingCmd.Parameters.AddWithValue("@opKey", clientOperationKey);
			var existing = await existingCmd.ExecuteScalarAsync(ct);
			// Replay path: committing here only releases the lock taken above, and the stored
			// invoice is returned unchanged.
			if (existing is not null && existing != DBNull.Value)
			{
				var existingInvoiceId = Convert.ToInt32(existing);
				await transaction.CommitAsync(ct);
				return await GetInvoiceDetailAsync(existingInvoiceId, ct, true, true);
			}
		}

		// The fiscal year supplies the FiscalYearId and BaseCurrencyId written into the header,
		// details, movements and journal.
		var fy = await EnsureOpenFiscalYearForDateAsync(connection, transaction, invoiceDate, ct);
		// A StoreId of zero or less falls back to store 1.
		var storeId = request.StoreId > 0 ? request.StoreId : 1;
		await EnsureStoreNotFrozenByOtherUserAsync(connection, transaction, storeId, user.Id, false, ct);
		// Pay type 0 is handled as a cash purchase everywhere in this method. Any other value is a
		// credit purchase and needs a positive supplier account id.
		if (request.InvoicePayType != 0 && (!request.CustomerAccountId.HasValue || request.CustomerAccountId.Value <= 0))
		{
			throw new InvalidOperationException("يجب تحديد حساب المورد في فاتورة الشراء الآجل.");
		}
		var customerAccId = request.CustomerAccountId ?? 0;
		var customerAccountName = "مورد نقدي – مشتريات نقدية";
		// A cash purchase without a supplier uses the default cash supplier account. The display
		// name stays the literal above unless the lookup returns a non-blank name.
		if (customerAccId <= 0)
		{
			var defaultCash = await ResolveCashAccountByNumberAsync(connection, transaction, isSupplier: true, ct);
			customerAccId = defaultCash.cashAccountId;
			if (!string.IsNullOrWhiteSpace(defaultCash.cashAccountName))
			{
				customerAccountName = defaultCash.cashAccountName!;
			}
		}
		else
		{
			await EnsureLeafAccountExistsAsync(connection, transaction, customerAccId, "حساب المورد", ct);
		}
		var cashBoxId = await ResolveEffectiveCashBoxAsync(connection, transaction, user, permissions, request.CashBoxAccountId, ct);
		var costCenterId = await ResolveEffectiveCostCenterIdAsync(connection, transaction, user, permissions, request.CostCenterId, ct);

		var preparedLines = new List<PreparedInvoiceLine>();
		var subTotal = 0m;
		var lineNo = 1;
		foreach (var line in request.Lines)
		{
			if (line.Quantity <= 0m)
			{
				throw new InvalidOperationException("كمية السطر يجب أن تكون أكبر من الصفر.");
			}

			if (line.UnitPrice < 0m)
			{
				throw new InvalidOperationException("سعر الشراء لا يمكن أن يكون سالباً.");
			}

			if (line.Discount < 0m)
			{
				throw new InvalidOperationException("خصم السطر لا يمكن أن يكون سالباً.");
			}

			// A line without a positive store id inherits the header store. The frozen check runs
			// again only for a different store, because the header store was already checked.
			var lineStoreId = line.StoreId.HasValue && line.StoreId.Value > 0 ? line.StoreId.Value : storeId;
			if (lineStoreId != storeId)
			{
				await EnsureStoreNotFrozenByOtherUserAsync(connection, transaction, lineStoreId, user.Id, false, ct);
			}

			// The row read here is locked and supplies the item code, name, barcode and service
			// flag that are stored on the line.
			var snapshot = await ReadItemStockAndCostAsync(connection, transaction, line.ItemUnitId, lineStoreId, lockForUpdate: true, ct);
			// Example: quantity 3 at 10.50 gives gross 31.50. A discount of 1.50 leaves a line
			// total of 30.00 and a net unit of 10.0000000, rounded to 7 places.
			var gross = RoundToMoney(line.Quantity * line.UnitPrice);
			var lineDiscount = RoundToMoney(line.Discount);
			if (lineDiscount > gross)
			{
				throw new InvalidOperationException($"خصم السطر للصنف [{snapshot.ItemName}] يتجاوز إجمالي السطر.");
			}

			var lineTotal = RoundToMoney(gross - lineDiscount);
			var netUnit = line.Quantity > 0m ? Math.Round(lineTotal / line.Quantity, 7, MidpointRounding.AwayFromZero) : line.UnitPrice;
			subTotal = RoundToMoney(subTotal + lineTotal);
			// lineTotal is passed twice, once as the line total and once in a later cost position.
			// The quantity is rounded to 4 places.
			preparedLines.Add(new PreparedInvoiceLine(
				lineNo++,
				line.ItemUnitId,
				lineStoreId,
				snapshot.ItemCode,
				snapshot.ItemName,
				snapshot.Barcode,
				snapshot.IsService,
				Math.Round(line.Quantity, 4, MidpointRounding.AwayFromZero),
				RoundToMoney(line.UnitPrice),
				lineDiscount,
				lineTotal,
				netUnit,
				lineTotal,
				false));
		}

		// Negative header discount or tax is treated as zero. Example: subtotal 100, discount 10
		// and tax 15 give a net payable of 105.
		var headerDiscount = RoundToMoney(Math.Max(0m, request.HeaderDiscount));
		if (headerDiscount > subTotal)
		{
			throw new InvalidOperationException("خصم الفاتورة الكلي لا يمكن أن يتجاوز إجمالي الفاتورة.");
		}
		var taxAmount = RoundToMoney(Math.Max(0m, request.TaxAmount));
		var netPayable = RoundToMoney(subTotal - headerDiscount + taxAmount);
		// A cash invoice is fully paid with nothing remaining. A credit invoice clamps the paid
		// amount into 0..netPayable, so paying 200 on 105 records 105, and paying 40 leaves 65.
		var paidAmount = request.InvoicePayType == 0
			? netPayable
			: RoundToMoney(Math.Clamp(request.PaidAmount, 0m, netPayable));
		var remaining = request.InvoicePayType == 0 ? 0m : RoundToMoney(netPayable - paidAmount);

		// The visible code comes from the "PUR" series, allocated within the invoice's fiscal
		// year.
		var (invoiceCode, invoiceSeqNo) = await AllocateInvoiceNumberAsync(
			connection, transaction, "PUR", 0, invoiceDate, fy.FiscalYearId, ct);
		var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// Epoch milliseconds times 100 plus a two-digit random value from 10 to 98. The same
		// reference is written to the header, to each stock movement's RefType, and to the journal
		// as explicitRegHeadRef.
		var invoiceRef = ms * 100L + Random.Shared.Next(10, 99);
		var accountName = string.IsNullOrWhiteSpace(request.CustomerName) ? customerAccountName : request.CustomerName.Trim();

		// Only the base currency is used at rate 1, so every FC column repeats the base amount.
		// TotalAmount holds the subtotal before the header discount; the discount and tax are
		// stored separately.
		const string invoiceSql = """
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
(@ref, @code, @seq, 'GLOBAL', @payType, 0, @dt,
 @curr, 1, @curr, @dt, 'Document',
 @accId, @accName, @phone, @addr, @cashBoxId, @centerId,
 @tot, @tot, @disc, @disc,
 0, 0, 0, 0, 2,
 @tax, @tax, 0, 0,
 @paid, @paid, @rem, @rem,
 @notes, @uid, @fy, 0, @guid, 1, @opKey, 0, 0);
SELECT LAST_INSERT_ID();
""";
		int invoiceId;
		await using (var command = new MySqlCommand(invoiceSql, connection, transaction))
		{
			command.Parameters.AddWithValue("@ref", invoiceRef);
			command.Parameters.AddWithValue("@code", invoiceCode);
			command.Parameters.AddWithValue("@seq", invoiceSeqNo);
			command.Parameters.AddWithValue("@payType", request.InvoicePayType);
			command.Parameters.AddWithValue("@dt", invoiceDate);
			command.Parameters.AddWithValue("@curr", fy.BaseCurrencyId);
			command.Parameters.AddWithValue("@accId", customerAccId);
			command.Parameters.AddWithValue("@accName", accountName);
			command.Parameters.AddWithValue("@phone", request.CustomerPhone ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@addr", request.CustomerAddress ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@cashBoxId", cashBoxId);
			command.Parameters.AddWithValue("@centerId", costCenterId);
			command.Parameters.AddWithValue("@tot", subTotal);
			command.Parameters.AddWithValue("@disc", headerDiscount);
			command.Parameters.AddWithValue("@tax", taxAmount);
			command.Parameters.AddWithValue("@paid", paidAmount);
			command.Parameters.AddWithValue("@rem", remaining);
			command.Parameters.AddWithValue("@notes", request.Notes ?? (object)DBNull.Value);
			command.Parameters.AddWithValue("@uid", user.Id);
			command.Parameters.AddWithValue("@fy", fy.FiscalYearId);
			command.Parameters.AddWithValue("@guid", ResolveSyncGuidFromOperationKey(clientOperationKey));
			command.Parameters.AddWithValue("@opKey", clientOperationKey);
			invoiceId = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
		}
		// Runs after the insert because it needs the new InvoiceID.
		await StampMobileSourceStationAsync(connection, transaction, "invoices", "InvoiceID", invoiceId, user.DeviceId, ct);

		// Each prepared line gets a detail row. Only non-service lines go on to add stock
		// movement, cost layer and price update rows.
		foreach (var line in preparedLines)
		{
			const string detailSql = """
INSERT INTO invoicedetails
(InvoiceID, ItemUnitID, Quantity, UnitPrice, UnitPriceFC, UnitPriceBC,
 Discount, DiscountFC, DiscountBC, Total, TotalFC, TotalBC,
 Cost, CostFC, CostBC, IsGift, TotalCost, TotalCostFC, TotalCostBC,
 StoreID, CurrencyID, BaseCurrencyID, ExchangeRate, LineNo, LineKind,
 DisplayItemName, DisplayItemCode, DisplayBarcode, MovementDate)
VALUES
(@invId, @iuid, @qty, @price, @price, @price,
 @disc, @disc, @disc, @tot, @tot, @tot,
 @cost, @cost, @cost, 0, @tcost, @tcost, @tcost,
 @sid, @curr, @curr, 1, @lno, @lkind,
 @iname, @icode, @bc, @dt);
SELECT LAST_INSERT_ID();
""";
			int invoiceDetailId;
			await using (var detailCommand = new MySqlCommand(detailSql, connection, transaction))
			{
				detailCommand.Parameters.AddWithValue("@invId", invoiceId);
				detailCommand.Parameters.AddWithValue("@iuid", line.ItemUnitId);
				detailCommand.Parameters.AddWithValue("@qty", line.Quantity);
				detailCommand.Parameters.AddWithValue("@price", line.UnitPrice);
				detailCommand.Parameters.AddWithValue("@disc", line.Discount);
				detailCommand.Parameters.AddWithValue("@tot", line.Total);
				detailCommand.Parameters.AddWithValue("@cost", line.UnitCost);
				detailCommand.Parameters.AddWithValue("@tcost", line.TotalCost);
				detailCommand.Parameters.AddWithValue("@sid", line.StoreId);
				detailCommand.Parameters.AddWithValue("@curr", fy.BaseCurrencyId);
				detailCommand.Parameters.AddWithValue("@lno", line.LineNo);
				detailCommand.Parameters.AddWithValue("@lkind", line.IsService ? 1 : 0);
				detailCommand.Parameters.AddWithValue("@iname", line.ItemName);
				detailCommand.Parameters.AddWithValue("@icode", line.ItemCode);
				detailCommand.Parameters.AddWithValue("@bc", line.Barcode ?? (object)DBNull.Value);
				detailCommand.Parameters.AddWithValue("@dt", invoiceDate);
				invoiceDetailId = Convert.ToInt32(await detailCommand.ExecuteScalarAsync(ct));
			}

			if (!line.IsService)
			{
				// Inbound movement: AffectsStock and AffectsCost are set and OperationalOnly is
				// cleared. It links back to both the invoice and the detail row just inserted.
				const string movementSql = """
INSERT INTO itemtransactions
(ItemUnitID, StoreID, Quantity, Cost, CurrencyID, ExchangeRate, CostFC, TotalCostFC, TotalCostBC,
 TransType, LineKind, AffectsStock, AffectsCost, OperationalOnly,
 InvoiceID, InvoiceDetailID, OpType, RefType, RefID, TransDate, Notes, UserID)
VALUES
(@iuid, @sid, @qty, @cost, @curr, 1, @cost, @tcost, @tcost,
 1, 0, b'1', b'1', b'0',
 @invId, @detId, 2, @ref, @invId, @dt, @notes, @uid)
""";
				await using (var movementCommand = new MySqlCommand(movementSql, connection, transaction))
				{
					movementCommand.Parameters.AddWithValue("@iuid", line.ItemUnitId);
					movementCommand.Parameters.AddWithValue("@sid", line.StoreId);
					movementCommand.Parameters.AddWithValue("@qty", line.Quantity);
					movementCommand.Parameters.AddWithValue("@cost", line.UnitCost);
					movementCommand.Parameters.AddWithValue("@curr", fy.BaseCurrencyId);
					movementCommand.Parameters.AddWithValue("@tcost", line.TotalCost);
					movementCommand.Parameters.AddWithValue("@invId", invoiceId);
					movementCommand.Parameters.AddWithValue("@detId", invoiceDetailId);
					movementCommand.Parameters.AddWithValue("@ref", invoiceRef);
					movementCommand.Parameters.AddWithValue("@dt", invoiceDate);
					movementCommand.Parameters.AddWithValue("@notes", $"فاتورة مشتريات [{invoiceCode}]");
					movementCommand.Parameters.AddWithValue("@uid", user.Id);
					await movementCommand.ExecuteNonQueryAsync(ct);
				}

				// RemainingQty starts equal to OriginalQty. The layer records the full purchased
				// quantity at this line's unit cost.
				const string layerSql = """
INSERT INTO item_cost_layers
(ItemUnitID, StoreID, LayerDate, OriginalQty, RemainingQty, UnitCost, SourceDocType, SourceDocID, CreatedAt)
VALUES
(@iuid, @sid, @dt, @qty, @qty, @cost, 'PurchaseInvoice', @invId, NOW())
""";
				await using (var layerCommand = new MySqlCommand(layerSql, connection, transaction))
				{
					layerCommand.Parameters.AddWithValue("@iuid", line.ItemUnitId);
					layerCommand.Parameters.AddWithValue("@sid", line.StoreId);
					layerCommand.Parameters.AddWithValue("@dt", invoiceDate);
					layerCommand.Parameters.AddWithValue("@qty", line.Quantity);
					layerCommand.Parameters.AddWithValue("@cost", line.UnitCost);
					layerCommand.Parameters.AddWithValue("@invId", invoiceId);
					await layerCommand.ExecuteNonQueryAsync(ct);
				}

				// PurPrice is overwritten with the latest cost only when that cost is positive, so
				// free lines leave the stored purchase price as it was.
				if (line.UnitCost > 0m)
				{
					const string itemUnitCostSql = """
UPDATE itemsunit
SET PurPrice = @cost
WHERE ItemUnitID = @iuid
""";
					await using var itemUnitCommand = new MySqlCommand(itemUnitCostSql, connection, transaction);
					itemUnitCommand.Parameters.AddWithValue("@cost", RoundToMoney(line.UnitCost));
					itemUnitCommand.Parameters.AddWithValue("@iuid", line.ItemUnitId);
					await itemUnitCommand.ExecuteNonQueryAsync(ct);
				}
			}
		}

		// Each rule lookup names two posting-rule codes. The resolved accounts receive the
		// inventory debit, the earned-discount credit and the tax debit.
		var inventoryRuleAccId = await ResolvePostingRuleAccountAsync(connection, transaction, "INV_INVENTORY_GOODS", "STR_INVENTORY", ct);
		var discountRuleAccId = await ResolvePostingRuleAccountAsync(connection, transaction, "INV_EARNED_DISCOUNT", "INV_PURCHASE_RETURN", ct);
		var taxRuleAccId = await ResolvePostingRuleAccountAsync(connection, transaction, "INV_PURCHASE_TAX_RECEIVABLE", "INV_INVENTORY_GOODS", ct);
		// The gross amount is credited to the cash box for a cash purchase and to the supplier
		// account for a credit purchase.
		var cashOrSupplierSideAccId = request.InvoicePayType == 0 ? cashBoxId : customerAccId;
		var journalLines = new List<(int AccId, decimal Debit, decimal Credit, string Description)>();
		if (subTotal > 0m)
		{
			journalLines.Add((inventoryRuleAccId, subTotal, 0m, $"مشتريات بضاعة للمخزن : [{invoiceCode}]"));
		}
		if (taxAmount > 0m)
		{
			journalLines.Add((taxRuleAccId, taxAmount, 0m, $"ضريبة مشتريات : [{invoiceCode}]"));
		}
		// Crediting subTotal plus taxAmount mirrors the two debits above. Zero amounts add no
		// line, so an all-zero invoice posts an empty line list.
		var inventoryCredit = RoundToMoney(subTotal + taxAmount);
		if (inventoryCredit > 0m)
		{
			journalLines.Add((cashOrSupplierSideAccId, 0m, inventoryCredit, request.InvoicePayType == 0 ? $"شراء نقدي (إجمالي) : [{invoiceCode}]" : $"شراء آجل (إجمالي) : [{invoiceCode}]"));
		}
		// The discount is debited back to the same cash or supplier side. With the example, that
		// side nets 115 − 10 = 105, which equals netPayable.
		if (headerDiscount > 0m)
		{
			journalLines.Add((cashOrSupplierSideAccId, headerDiscount, 0m, $"خصم مكتسب على فاتورة شراء : [{invoiceCode}]"));
			journalLines.Add((discountRuleAccId, 0m, headerDiscount, $"خصم مكتسب على فاتورة شراء : [{invoiceCode}]"));
		}
		// A partial payment on a credit invoice moves money from the cash box to the supplier. The
		// supplier then nets 105 − 40 = 65, which matches the Rimining value stored on the header.
		if (request.InvoicePayType != 0 && paidAmount > 0m)
		{
			journalLines.Add((customerAccId, paidAmount, 0m, $"دفعة على فاتورة شراء آجل : [{invoiceCode}]"));
			journalLines.Add((cashBoxId, 0m, paidAmount, $"دفعة على فاتورة شراء آجل : [{invoiceCode}]"));
		}

		// Every debit added above has an equal credit, so the lines passed here balance. The entry
		// is tied to the invoice through its id, its code and the shared invoiceRef.
		await PostJournalEntryAsync(
			c: connection,
			tx: transaction,
			regHeadType: 9,
			prefix: "PU",
			entryDate: invoiceDate,
			fiscalYearId: fy.FiscalYearId,
			baseCurrencyId: fy.BaseCurrencyId,
			userId: user.Id,
			sourceDocType: "Invoice",
			sourceDocId: invoiceId,
			noPaper: invoiceCode,
			headerNotes: string.IsNullOrWhiteSpace(request.Notes) ? $"فاتورة مشتريات {invoiceCode}" : request.Notes!,
			lines: journalLines,
			ct: ct,
			explicitRegHeadRef: invoiceRef,
			costCenterId: costCenterId);

		await transaction.CommitAsync(ct);
		// The log call does not take this connection or transaction, so its write is not part of
		// the commit above.
		await LogSystemRecordAsync(user.Id, $"حفظ فاتورة مشتريات [{invoiceCode}]", $"تم ترحيل فاتورة مشتريات ({invoiceCode}) بصافي ({netPayable:0.###}) عبر تطبيق الموبايل.", "MOBILE_PURCHASE_INVOICE_POST", "invoices", invoiceId.ToString(CultureInfo.InvariantCulture), "Info", user.DeviceName, null, ct);
		// The saved invoice is read back after the commit, so the caller sees the values as
		// stored.
		return await GetInvoiceDetailAsync(invoiceId, ct, false, true);
	}
}
