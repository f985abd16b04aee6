/*
 * Creates and cancels one sales invoice that bills a concrete order's selected dispatches, and
 * lists the dispatches that are still open for billing. Posting reads the order header, adds up
 * each dispatch's remaining net quantity, and builds a single invoice detail row priced per cubic
 * metre. It saves the invoice and writes the new invoice id onto every billed dispatch row, all
 * inside one database transaction. Cancelling clears that link, deletes the invoice and writes an
 * audit entry in its own transaction. Both operations check a permission first and return a
 * BillingResult rather than throwing, so failures arrive as a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Workshop
{
    using Invoice = global::RalveDor.Invoice;

    /// <summary>
    /// Consolidated concrete invoicing: one invoice for an order that consolidates
    /// the selected concrete shipments belonging to it.
    ///
    /// One invoice can contain multiple dispatch rows for the same concrete order.
    /// The dispatch <c>invoice_id</c> column acts as the zero-duplication guard:
    /// once a dispatch is invoiced, later postings reject it.
    /// </summary>
    public sealed class ConcreteConsolidatedBillingService
    {
        /// <summary>
        /// Outcome of a post or cancel. When Success is false, Message holds the reason; the other
        /// values may be only partly filled.
        /// </summary>
        public sealed class BillingResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int InvoiceId { get; set; }
            public string InvoiceCode { get; set; }
            public decimal TotalQtyM3 { get; set; }
            public decimal TotalAmount { get; set; }
            public int DispatchesCount { get; set; }
            /// <summary>
            /// This list is created with the object and can only be added to, so callers can
            /// enumerate it without a null check.
            /// </summary>
            public List<long> DispatchIds { get; } = new List<long>();
        }

        /// <summary>
        /// Permission record key that EnsurePermission looks up for both posting and cancelling.
        /// </summary>
        public const string PermissionForm = "FrmConcreteDispatches";
        public const string AuditActionConsolidatedBilling = "CONCRETE_CONSOLIDATED_BILLING";
        public const string AuditActionConsolidatedCancel = "CONCRETE_CONSOLIDATED_CANCEL";

        /// <summary>
        /// Only GetUnbilledDispatches uses this instance; posting and cancelling each create their
        /// own DatabaseAccess for their transaction.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Returns all concrete dispatches for an order that still need to be invoiced.
        /// </summary>
        public DataTable GetUnbilledDispatches(long orderId)
        {
            DataTable dt = new DataTable();
            // A non-positive id returns an empty table without querying, so callers can bind the
            // result directly.
            if (orderId <= 0)
            {
                return dt;
            }

            _db.GetData(
                ConcreteBillingSql.SelectUnbilledDispatches,
                new MySqlParameter[]
                {
                    new MySqlParameter("@order_id", MySqlDbType.Int64) { Value = orderId }
                },
                dt);

            return dt;
        }

        /// <summary>
        /// Post ONE invoice covering ALL selected concrete dispatches for the given order.
        /// Uses QTYSellbase=1 so that the invoice's total-qty (tqty) column equals the sum of
        /// selected dispatch quantities directly.
        /// Each dispatch row is linked back to this invoice via the invoice_id column.
        /// </summary>
        public BillingResult PostConsolidatedInvoice(long orderId, List<long> selectedDispatchIds, DateTime invoiceDate, int userId)
        {
            BillingResult res = new BillingResult();

            // The permission check runs before any input check, so a denied user gets the
            // permission message even when the order id is invalid.
            string permissionDenied = EnsurePermission(p => p.CanPost, "الترحيل");
            if (permissionDenied != null)
            {
                res.Message = permissionDenied;
                return res;
            }

            if (orderId <= 0)
            {
                res.Message = "رقم الطلب غير صحيح.";
                return res;
            }

            try
            {
                DatabaseAccess db = new DatabaseAccess();
                int[] postedAccountIds = null;
                // Every read, the invoice save, the dispatch update and the audit entry share this
                // connection and transaction. An exception thrown inside the delegate leaves it
                // before the result is marked successful.
                db.InTransaction(delegate (MySqlConnection conn, MySqlTransaction tx)
                {
                    int customerId = 0;
                    string currencyName = string.Empty;
                    int customCenterId = 0;
                    decimal quantityPerM3 = 0m;
                    string productName = string.Empty;
                    int configuredServiceProductId = 0;
                    string configuredService = string.Empty;

                    using (MySqlCommand cmd = new MySqlCommand(ConcreteBillingSql.SelectOrderHeader, conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@order_id", MySqlDbType.Int64) { Value = orderId });
                        using (MySqlDataReader r = cmd.ExecuteReader())
                        {
                            // A missing order header stops the posting before any invoice is
                            // built.
                            if (!r.Read())
                            {
                                throw MarkUserError(ConcreteBillingSql.ErrOrderNotFound);
                            }

                            customerId = Convert.ToInt32(r["con_id"], CultureInfo.InvariantCulture);
                            currencyName = Convert.ToString(r["con_currname"], CultureInfo.InvariantCulture);
                            customCenterId = Convert.ToInt32(r["con_customcenterid"], CultureInfo.InvariantCulture);
                            quantityPerM3 = Convert.ToDecimal(r["con_quantityperm3"], CultureInfo.InvariantCulture);
                            Convert.ToInt32(r["con_productid"], CultureInfo.InvariantCulture);
                            configuredService = Convert.ToString(r["con_productname"], CultureInfo.InvariantCulture);
                            configuredServiceProductId = Convert.ToInt32(r["con_serviceproductid"], CultureInfo.InvariantCulture);
                            productName = Convert.ToString(r["con_productname"], CultureInfo.InvariantCulture);
                        }
                    }

                    // These three checks reject an order with no customer, a non-positive
                    // per-cubic-metre rate or no service product, before any dispatch is read.
                    if (customerId <= 0)
                    {
                        throw MarkUserError(ConcreteBillingSql.ErrOrderMissingCustomer + productName + ConcreteBillingSql.ErrTrailCustomer);
                    }

                    if (quantityPerM3 <= 0m)
                    {
                        throw MarkUserError(ConcreteBillingSql.ErrOrderMissingQuantity + productName + ConcreteBillingSql.ErrTrailQuantity);
                    }

                    if (configuredServiceProductId <= 0)
                    {
                        throw MarkUserError(ConcreteBillingSql.ErrOrderMissingService + configuredService + ConcreteBillingSql.ErrTrailService);
                    }

                    // --- 1) Pre-aggregate: read all unbilled dispatches, compute total qty ---
                    List<Tuple<long, string, decimal>> items = new List<Tuple<long, string, decimal>>();

                    // The ids are longs, so joining them gives a plain comma-separated list of
                    // numbers. A null or empty selection adds no filter, so aggregation covers
                    // every dispatch the base query returns for the order.
                    string inClause = selectedDispatchIds != null && selectedDispatchIds.Count > 0
                        ? ConcreteBillingSql.DispatchFilterPrefix + string.Join(",", selectedDispatchIds) + ConcreteBillingSql.DispatchFilterSuffix
                        : string.Empty;

                    using (MySqlCommand cmd = new MySqlCommand(ConcreteBillingSql.SelectDispatchesForAggregation + inClause + ConcreteBillingSql.GroupDispatchesClause, conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@order_id", MySqlDbType.Int64) { Value = orderId });
                        using (MySqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                long dispId = Convert.ToInt64(r["orders_productionorderdispatch_id"], CultureInfo.InvariantCulture);
                                string dispNum = Convert.ToString(r["orders_productionorderdispatch_number"], CultureInfo.InvariantCulture);
                                // A dispatch that already carries an invoice id fails the whole
                                // posting instead of being skipped. This is what keeps one
                                // dispatch from being billed twice.
                                if (!r.IsDBNull(r.GetOrdinal("invoice_id")))
                                {
                                    throw MarkUserError(ConcreteBillingSql.ErrDispatchAlreadyInvoiced + dispNum + ConcreteBillingSql.ErrTrailDispatchInvoiced);
                                }

                                decimal dispQty = Convert.ToDecimal(r["orders_productionorderdispatch_netqty"], CultureInfo.InvariantCulture);
                                decimal reservedQty = Convert.ToDecimal(r["RdispatchPO"], CultureInfo.InvariantCulture);
                                // Remaining quantity is net minus reserved, floored at zero.
                                // Example: net 8.5 with 2 reserved gives 6.5; net 3 with 5
                                // reserved gives 0.
                                decimal availableQty = Math.Max(0m, dispQty - reservedQty);
                                // Dispatches with nothing remaining are left out of items, so they
                                // are neither billed nor marked as invoiced.
                                if (availableQty > 0m)
                                {
                                    items.Add(Tuple.Create(dispId, dispNum, availableQty));
                                }
                            }
                        }
                    }

                    // If all selected dispatches are fully reserved, or none match, nothing can be
                    // billed and the posting fails.
                    if (items.Count == 0)
                    {
                        throw MarkUserError(ConcreteBillingSql.ErrNoRemainingQuantity + productName + ConcreteBillingSql.ErrTrailNoRemaining);
                    }

                    decimal totalM3 = items.Sum(delegate (Tuple<long, string, decimal> x) { return x.Item3; });
                    // The header value quantityPerM3 is used here as the unit price. Example:
                    // 12.345 m3 at 45.5 gives 561.6975, which rounds away from zero to 561.698.
                    decimal totalAmount = Math.Round(totalM3 * quantityPerM3, 3, MidpointRounding.AwayFromZero);

                    // Only the date part is used to find or open the fiscal year. The invoice
                    // itself receives the original invoiceDate.
                    DateTime normalizedInvoiceDate = invoiceDate.Date;
                    int fiscalYearId = (new FiscalYear()).EnsureOpenYearForDate(normalizedInvoiceDate);
                    int storeId = ResolveDefaultSalesStoreId(conn, tx);
                    // Returns 0 when the service has no configured price discount; in that case
                    // the discount loop below is skipped.
                    decimal configuredServicePriceDiscount = ResolveServicePriceDiscount(conn, tx, configuredServiceProductId);

                    // --- 2) Build ONE Invoice with QTYSellbase=1 on each detail row ---
                    Invoice inv = new Invoice { xClsDb = db };
                    // This loads the empty detail schema, so the NewRow call below has the
                    // invoice's detail columns.
                    inv.Data_Get_NewInvoiceDetails();

                    // All dispatches collapse into this single detail row, which carries the
                    // summed quantity, the unit price and the rounded total.
                    DataRow row = inv.Dt_Details.NewRow();
                    row[Invoice.CN.OrderServiceID] = configuredServiceProductId;
                    row[Invoice.CN.Store_Inv_StoreID] = storeId;

                    // QTYSellbase=1 makes tqty = 1 * SUM(TQTY) = total dispatch qty.
                    row[Invoice.CN.Store_Inv_Det_QTYSellbase] = 1;

                    // CarTQTY holds the summed remaining cubic metres, and both net total columns
                    // hold the same rounded amount because no line discount is applied.
                    row[Invoice.CN.Store_Inv_Det_CarTQTY] = totalM3;
                    row[Invoice.CN.Store_Inv_Det_CarPrice] = quantityPerM3;
                    row[Invoice.CN.Store_Inv_Det_CarDiscount] = 0m;
                    row[Invoice.CN.Store_Inv_Det_CarNetTotal] = totalAmount;
                    row[Invoice.CN.Store_Inv_Det_NetTotal] = totalAmount;
                    row[Invoice.CN.Store_Inv_Det_IsFixed] = false;
                    row[Invoice.CN.OrderServiceName] = configuredService;

                    inv.Dt_Details.Rows.Add(row);

                    inv.FiscalYearID = fiscalYearId;
                    inv.InvoiceType = InvoiceTypePolicy.Sale;
                    inv.InvoicePayType = 1;
                    inv.InvoiceDate = invoiceDate;
                    inv.InvoiceCode = string.Empty;
                    inv.UsePosNumberingScope = false;
                    inv.AccID = customerId;
                    inv.AccName = currencyName;
                    inv.StoreID = storeId;
                    inv.UserID = userId;
                    // A center id of zero or less is stored as null rather than as zero.
                    inv.CenterID = customCenterId > 0 ? (int?)customCenterId : null;
                    // The dispatch numbers, in reading order, are written into the invoice notes
                    // so the invoice shows which shipments it covers.
                    string dispatchNumbers = string.Join("، ", items.Select(delegate (Tuple<long, string, decimal> x) { return x.Item2; }));
                    inv.Notes = string.Format(ConcreteBillingSql.NotesFormat, productName, items.Count, totalM3, dispatchNumbers);
                    inv.TotalDiscount = 0m;

                    // VAT is computed from the detail table as it stands now, before the
                    // price-discount columns below are set.
                    InvoiceVatService.VatComputation vatSnapshot = new InvoiceVatService().ComputeExpected(inv.Dt_Details, inv.InvoiceType, 0m, true, inv.InvoiceDate, false);
                    // A null or non-applicable VAT result counts as zero tax.
                    inv.TaxAmount = vatSnapshot != null && vatSnapshot.Applicable ? vatSnapshot.ExpectedTax : 0m;
                    inv.TotalAmount = totalAmount;
                    inv.PaidAmount = 0m;
                    // The outstanding amount is the total plus tax, because PaidAmount is zero.
                    // Example: 561.698 with 84.255 tax leaves 645.953.
                    inv.Rimining = totalAmount + inv.TaxAmount;

                    if (configuredServicePriceDiscount > 0m)
                    {
                        foreach (DataRow dRow in inv.Dt_Details.Rows)
                        {
                            // Deleted rows cannot be written, so they are skipped.
                            if (dRow.RowState == DataRowState.Deleted)
                            {
                                continue;
                            }

                            // Either or both discount column names may exist in the detail schema,
                            // and each one present receives the same value.
                            if (dRow.Table.Columns.Contains(Invoice.CN.PriceDiscount))
                            {
                                dRow[Invoice.CN.PriceDiscount] = configuredServicePriceDiscount;
                            }
                            if (dRow.Table.Columns.Contains(Invoice.CN.Store_Inv_Det_PriceDiscount))
                            {
                                dRow[Invoice.CN.Store_Inv_Det_PriceDiscount] = configuredServicePriceDiscount;
                            }
                        }
                    }

                    // The invoice is saved on the outer transaction, so the dispatch update that
                    // follows commits or fails together with it.
                    if (!inv.SaveInvoiceInTransaction(tx, false))
                    {
                        throw MarkUserError(ConcreteBillingSql.ErrInvoiceSaveFailed);
                    }

                    // The posted account ids are copied out so the notification can run after
                    // InTransaction returns, outside the transaction.
                    postedAccountIds = inv.PostedAccountIds == null ? null : inv.PostedAccountIds.ToArray();

                    // These are set before the dispatch update, so a failure after the save still
                    // leaves them on the returned result.
                    res.InvoiceId = inv.InvoiceID;
                    res.InvoiceCode = inv.InvoiceCode;

                    // --- 3) Mark ALL dispatch rows as invoiced with the same invoice_id ---
                    string dispIdList = string.Join(",", items.Select(delegate (Tuple<long, string, decimal> x) { return x.Item1; }));
                    using (MySqlCommand upd = new MySqlCommand(ConcreteBillingSql.UpdateDispatchesInvoiced + dispIdList + ConcreteBillingSql.ClosingParen, conn, tx))
                    {
                        upd.Parameters.Add(new MySqlParameter("@invoice_id", MySqlDbType.Int32) { Value = inv.InvoiceID });
                        int affected = upd.ExecuteNonQuery();
                        // The affected-row count must equal the number of billed dispatches.
                        // Example: 3 items but 2 rows updated raises an error, and the invoice is
                        // not reported as posted.
                        if (affected != items.Count)
                        {
                            throw MarkUserError(ConcreteBillingSql.ErrDispatchUpdateMismatch + affected + ConcreteBillingSql.ErrTrailUpdateMismatch + items.Count + ConcreteBillingSql.ErrTrailUpdateMissing);
                        }
                    }

                    AuditTrailService auditSvc = new AuditTrailService(conn, tx);
                    // The audit entry is keyed to the order id under FrmOrders and records the
                    // invoice code, the count, the cubic metres and the amount.
                    auditSvc.Log(
                        AuditActionConsolidatedBilling,
                        "FrmOrders",
                        orderId.ToString(CultureInfo.InvariantCulture),
                        string.Format(ConcreteBillingSql.AuditPostedNotes, inv.InvoiceCode, productName, items.Count, totalM3, totalAmount),
                        userId,
                        fiscalYearId,
                        (customCenterId > 0) ? (int?)customCenterId : null);

                    res.Success = true;
                    res.TotalQtyM3 = totalM3;
                    res.TotalAmount = totalAmount;
                    res.DispatchesCount = items.Count;
                    res.DispatchIds.AddRange(items.Select(delegate (Tuple<long, string, decimal> x) { return x.Item1; }));
                    res.Message = string.Format(ConcreteBillingSql.SuccessFormat, inv.InvoiceCode, items.Count, totalM3);
                });

                // This runs only after InTransaction has returned without an exception and the
                // save reported account ids.
                if (postedAccountIds != null && postedAccountIds.Length > 0)
                {
                    RalveDor.AppClasses.Accounts.Chart.ChartFamilyService.NotifyIfPostedOnHidden(postedAccountIds);
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = ProjectReports.ErrorReporter.ReportAccountingError(ex, ConcreteBillingSql.FailurePostDefault, ConcreteBillingSql.FailurePostWithDetailPrefix);
            }

            return res;
        }

        /// <summary>
        /// Cancel a consolidated concrete invoice: its dispatch rows are released back
        /// to unbilled, the invoice is deleted, and the operation is written to AuditTrail.
        /// </summary>
        public BillingResult CancelConsolidatedInvoice(int invoiceId, string reason, int userId)
        {
            BillingResult res = new BillingResult { InvoiceId = invoiceId };

            // Cancelling requires the unpost permission on the same form key that posting checks.
            string permissionDenied = EnsurePermission(p => p.CanUnpost, "إلغاء ترحيل");
            if (permissionDenied != null)
            {
                res.Message = permissionDenied;
                return res;
            }

            if (invoiceId <= 0)
            {
                res.Message = ConcreteBillingSql.ErrCancelInvalidInvoice;
                return res;
            }
            // A reason is required because its trimmed text goes into the audit entry. Whitespace
            // alone counts as missing.
            if (string.IsNullOrWhiteSpace(reason))
            {
                res.Message = ConcreteBillingSql.ErrCancelMissingReason;
                return res;
            }

            try
            {
                DatabaseAccess db = new DatabaseAccess();
                db.InTransaction(delegate (MySqlConnection conn, MySqlTransaction tx)
                {
                    List<long> releasedIds = new List<long>();
                    using (MySqlCommand cmd = new MySqlCommand(ConcreteBillingSql.SelectDispatchesByInvoice, conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@invoice_id", MySqlDbType.Int32) { Value = invoiceId });
                        using (MySqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Only the first column is read, as the id of a dispatch linked to
                                // this invoice.
                                releasedIds.Add(Convert.ToInt64(r[0], CultureInfo.InvariantCulture));
                            }
                        }
                    }

                    // An invoice with no linked dispatches is rejected with the same message as a
                    // non-positive id. Invoices not created by this service therefore cannot be
                    // cancelled here.
                    if (releasedIds.Count == 0)
                    {
                        throw MarkUserError(ConcreteBillingSql.ErrCancelInvalidInvoice);
                    }

                    // The affected-row count is not checked here; the ids collected above are what
                    // the result reports.
                    using (MySqlCommand cmd = new MySqlCommand(ConcreteBillingSql.ReleaseDispatchesInvoiced, conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@invoice_id", MySqlDbType.Int32) { Value = invoiceId });
                        cmd.ExecuteNonQuery();
                    }

                    Invoice rev = new Invoice { xClsDb = db };
                    // The dispatch link is cleared before the invoice is deleted, and both steps
                    // share this transaction.
                    rev.DeleteInvoicesInTransaction(new Invoice.InvoiceDeleteTarget[] { new Invoice.InvoiceDeleteTarget { InvoiceID = invoiceId } });

                    AuditTrailService auditSvc = new AuditTrailService(conn, tx);
                    // The cancel audit entry is keyed to the invoice id, not the order id, and
                    // passes no fiscal year or center.
                    auditSvc.Log(
                        AuditActionConsolidatedCancel,
                        "FrmOrders",
                        invoiceId.ToString(CultureInfo.InvariantCulture),
                        string.Format(ConcreteBillingSql.AuditCancelTemplate, invoiceId, releasedIds.Count, reason.Trim()),
                        userId,
                        null,
                        null);

                    res.Success = true;
                    res.DispatchesCount = releasedIds.Count;
                    res.DispatchIds.AddRange(releasedIds);
                    res.Message = string.Format(ConcreteBillingSql.CancelSuccessFormat, invoiceId, releasedIds.Count);
                });
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = ProjectReports.ErrorReporter.ReportAccountingError(ex, ConcreteBillingSql.FailureCancelDefault, ConcreteBillingSql.FailureCancelWithDetailPrefix);
            }

            return res;
        }

        // ------------------------------------------------------ config lookups
        private static int ResolveDefaultSalesStoreId(MySqlConnection conn, MySqlTransaction tx)
        {
            using (MySqlCommand cmd = new MySqlCommand(ConcreteBillingSql.SelectDefaultStoreMain, conn, tx))
            {
                object value = cmd.ExecuteScalar();
                // A null result means no row was returned and DBNull means a NULL column; either
                // one falls through to the next lookup.
                if (value != null && value != DBNull.Value)
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }

            using (MySqlCommand cmd = new MySqlCommand(ConcreteBillingSql.SelectFallbackStoreId, conn, tx))
            {
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }

            throw MarkUserError("لا يوجد مخزن نشط لإنشاء فاتورة دمج الخرسانة.");
        }

        /// <summary>
        /// A missing row or a NULL value yields zero, which the caller treats as no discount.
        /// </summary>
        private static decimal ResolveServicePriceDiscount(MySqlConnection conn, MySqlTransaction tx, int serviceProductId)
        {
            using (MySqlCommand cmd = new MySqlCommand(ConcreteBillingSql.SelectServicePriceDiscount, conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@service_id", MySqlDbType.Int32) { Value = serviceProductId });
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                }
            }

            return 0m;
        }

        // ------------------------------------------------------ shared helpers

        /// <summary>
        /// Returns null when the user has the permission; else a localized error.
        /// </summary>
        private static string EnsurePermission(System.Func<PermissionRecord, bool> flag, string actionLabel)
        {
            // A missing permission record is treated the same as a denied flag.
            PermissionRecord rec = PermissionService.For(PermissionForm);
            if (rec == null || !flag(rec))
            {
                // The returned text is the denial message itself; null means the action is
                // allowed.
                return ConcreteBillingSql.PermDeniedPrefix + actionLabel + ConcreteBillingSql.PermDeniedSuffix;
            }
            return null;
        }

        private static InvalidOperationException MarkUserError(string message)
        {
            // The exception is returned rather than thrown, so callers write throw
            // MarkUserError(...). The marked exception reaches ErrorReporter in the catch blocks.
            return MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(message));
        }
    }
}
