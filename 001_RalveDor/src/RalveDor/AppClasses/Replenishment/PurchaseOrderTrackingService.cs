/*
 * Reads and updates purchase-order tracking rows in MySQL through DatabaseAccess: on-order
 * quantities per item unit, order lists, edits to tracking details, and fulfilment records that
 * link order lines to receipt lines. In the read queries, the outstanding quantity of a tracking
 * row is its ordered_qty minus the received_qty summed from purchase_order_arrival_queue, floored
 * at zero. LinkPurchaseInvoice pairs the lines of two invoices by ItemUnitID and passes each pair
 * to RecordFulfillment. RecordFulfillment inserts a fulfilment row and then calls
 * SyncOrderStatusAfterReceipt inside one InTransaction call. GetOnOrder is the only method that
 * catches exceptions; the other methods let them propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Central access for <c>purchase_order_tracking</c> and arrivals.
    /// </summary>
    public sealed class PurchaseOrderTrackingService
    {
        private readonly DatabaseAccess _db;
        /// <summary>
        /// Static, so all instances share one flag: GetOnOrder logs only the first failure in a run
        /// of failures and clears the flag after the next successful read.
        /// </summary>
        private static bool _onOrderReadFailed;

        public PurchaseOrderTrackingService(DatabaseAccess db = null)
        {
            // A null argument gives each service its own new DatabaseAccess.
            _db = db ?? new DatabaseAccess();
        }

        /// <summary>
        /// Returns one aggregate for the item unit over tracking rows that are still open: invoice
        /// status not 2, order status not 3 or 4, and ordered_qty above the queued received total.
        /// An id of zero or below returns the empty info without querying. For example, two open
        /// rows with 10 ordered/3 received and 5 ordered/0 received give OnOrderQty 12 and the
        /// earlier expected date. OpenOrders is 2 when the rows belong to different invoices and 1
        /// when they share one.
        /// </summary>
        public OnOrderInfo GetOnOrder(int itemUnitId)
        {
            OnOrderInfo info = new OnOrderInfo { ItemUnitID = itemUnitId };
            if (itemUnitId <= 0)
            {
                return info;
            }

            try
            {
                DataTable dt = new DataTable();
                _db.GetData(
                    @"SELECT COALESCE(SUM(GREATEST(
                            pot.ordered_qty
                            - COALESCE((SELECT SUM(q.received_qty)
                                FROM `purchase_order_arrival_queue` q
                                WHERE q.tracking_id = pot.`id`), 0), 0)), 0) AS OnOrder,
                             MIN(pot.`expected_arrival_date`) AS NextArrival,
                             COUNT(DISTINCT pot.`order_invoice_id`) AS OpenOrders
                      FROM `purchase_order_tracking` pot
                      INNER JOIN `purchase_invoice_details` pod ON pod.`id` = pot.`order_detail_id`
                      INNER JOIN `purchase_invoices` pi ON pi.`id` = pot.`order_invoice_id`
                      WHERE pod.`ItemUnitID` = @itemUnitId
                        AND pi.`InvoiceStatus` <> 2
                        AND pot.`order_status` NOT IN (3, 4)
                        AND pot.ordered_qty > (SELECT COALESCE(SUM(q2.received_qty), 0)
                            FROM `purchase_order_arrival_queue` q2
                            WHERE q2.tracking_id = pot.`id`)",
                    new MySqlParameter[]
                    {
                        new MySqlParameter("@itemUnitId", MySqlDbType.Int32) { Value = itemUnitId }
                    },
                    dt);

                // An aggregate query without GROUP BY yields one row even when nothing matches,
                // with the SUM coalesced to 0 and MIN null, so this check is only a guard.
                if (dt.Rows.Count == 0)
                {
                    return info;
                }

                DataRow row = dt.Rows[0];
                info.OnOrderQty = row["OnOrder"] == DBNull.Value ? 0m : Convert.ToDecimal(row["OnOrder"]);
                // MIN ignores nulls, so NextArrival is null only when no open row has an expected
                // date.
                info.NextArrivalDate = row["NextArrival"] != DBNull.Value
                    ? (DateTime?)Convert.ToDateTime(row["NextArrival"])
                    : null;
                info.OpenOrders = row["OpenOrders"] == DBNull.Value ? 0 : Convert.ToInt32(row["OpenOrders"]);
                // A successful read re-arms logging for the next failure.
                _onOrderReadFailed = false;
                return info;
            }
            catch (Exception ex)
            {
                // The error is not rethrown: the caller gets the info with whatever fields were
                // assigned before the failure, usually a zero quantity.
                if (!_onOrderReadFailed)
                {
                    _onOrderReadFailed = true;
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Database,
                        "PurchaseOrderTrackingService",
                        null,
                        "GetOnOrder",
                        "N/A",
                        null,
                        "SELECT",
                        itemUnitId.ToString(),
                        MelroliaErrorSeverity.Error);
                }
                return info;
            }
        }

        /// <summary>
        /// Lists one row per open tracking row across all items, using the same filters as
        /// GetOnOrder and the floored outstanding quantity. Rows come earliest expected arrival
        /// first; in MySQL, ascending order places null dates first.
        /// </summary>
        public DataTable GetAllOnOrder()
        {
            DataTable dt = new DataTable();
            _db.GetData(
                @"SELECT pot.`order_detail_id` AS OrderDetailID,
                         pot.`order_invoice_id` AS OrderInvoiceID,
                         pod.`ItemUnitID`,
                         GREATEST(pot.ordered_qty - COALESCE((SELECT SUM(q.received_qty)
                             FROM `purchase_order_arrival_queue` q
                             WHERE q.tracking_id = pot.`id`), 0), 0) AS OnOrderQty,
                         pot.`expected_arrival_date` AS ExpectedArrival,
                         pot.`order_status` AS OrderStatus
                  FROM `purchase_order_tracking` pot
                  INNER JOIN `purchase_invoice_details` pod ON pod.`id` = pot.`order_detail_id`
                  INNER JOIN `purchase_invoices` pi ON pi.`id` = pot.`order_invoice_id`
                  WHERE pi.`InvoiceStatus` <> 2
                    AND pot.`order_status` NOT IN (3, 4)
                    AND pot.ordered_qty > (SELECT COALESCE(SUM(q2.received_qty), 0)
                        FROM `purchase_order_arrival_queue` q2
                        WHERE q2.tracking_id = pot.`id`)
                  ORDER BY pot.`expected_arrival_date`",
                null,
                dt);
            return dt;
        }

        /// <summary>
        /// Overwrites every tracking column for all tracking rows of the invoice, so callers must
        /// pass current values for the fields they do not mean to change. When the invoice has no
        /// tracking rows, the UPDATE matches nothing and no row is inserted.
        /// </summary>
        public void SaveTracking(
            int invoiceId,
            int shipmentMode,
            int orderStatus,
            int? supplierAccId,
            DateTime? orderedAt,
            DateTime? expectedArrival,
            DateTime? shippedAt,
            DateTime? arrivedAt,
            string trackingRef,
            string containerNo,
            string notes,
            int userId)
        {
            // Only the invoice id is checked; the other arguments go in as given.
            if (invoiceId <= 0)
            {
                throw new ArgumentException("Invalid invoice for tracking.", nameof(invoiceId));
            }

            // Null or non-positive supplier and user ids become NULL, and null strings become NULL
            // while empty strings are stored as empty. updated_at comes from the database clock.
            _db.RunSql(
                @"UPDATE `purchase_order_tracking`
                  SET `shipment_mode` = @mode,
                      `order_status` = @status,
                      `supplier_acc_id` = @acc,
                      `ordered_at` = @ordAt,
                      `expected_arrival_date` = @exp,
                      `shipped_at` = @shAt,
                      `arrived_at` = @arrAt,
                      `tracking_ref` = @ref,
                      `container_no` = @cont,
                      `notes` = @notes,
                      `updated_at` = NOW(),
                      `updated_by` = @uid
                  WHERE `order_invoice_id` = @id",
                new[]
                {
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = invoiceId },
                    new MySqlParameter("@mode", MySqlDbType.Int32) { Value = shipmentMode },
                    new MySqlParameter("@status", MySqlDbType.Int32) { Value = orderStatus },
                    new MySqlParameter("@acc", MySqlDbType.Int32) { Value = supplierAccId.HasValue && supplierAccId.Value > 0 ? (object)supplierAccId.Value : DBNull.Value },
                    new MySqlParameter("@ordAt", MySqlDbType.DateTime) { Value = orderedAt ?? (object)DBNull.Value },
                    new MySqlParameter("@exp", MySqlDbType.Date) { Value = expectedArrival ?? (object)DBNull.Value },
                    new MySqlParameter("@shAt", MySqlDbType.DateTime) { Value = shippedAt ?? (object)DBNull.Value },
                    new MySqlParameter("@arrAt", MySqlDbType.DateTime) { Value = arrivedAt ?? (object)DBNull.Value },
                    new MySqlParameter("@ref", MySqlDbType.VarChar) { Value = trackingRef ?? (object)DBNull.Value },
                    new MySqlParameter("@cont", MySqlDbType.VarChar) { Value = containerNo ?? (object)DBNull.Value },
                    new MySqlParameter("@notes", MySqlDbType.VarChar) { Value = notes ?? (object)DBNull.Value },
                    new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value }
                });
        }

        /// <summary>
        /// Adds one fulfilment row for an order line against a receipt line, then recalculates the
        /// tracking status in the same InTransaction call, so the status update runs after the
        /// insert. The quantity is not validated, so zero or negative values are inserted as given.
        /// </summary>
        public void RecordFulfillment(
            int orderDetailId,
            int invoiceDetailId,
            decimal quantity,
            int userId,
            string notes = null)
        {
            if (orderDetailId <= 0 || invoiceDetailId <= 0)
            {
                throw new ArgumentException("Order and receipt line are required.");
            }

            _db.InTransaction(delegate ()
            {
                _db.RunSql(
                    @"INSERT INTO `purchase_order_fulfillment`
                      (`order_detail_id`, `receipt_invoice_detail_id`, `fulfilled_qty`, `notes`, `created_by`)
                      VALUES (@od, @rid, @q, @notes, @uid)",
                    new[]
                    {
                        new MySqlParameter("@od", MySqlDbType.Int32) { Value = orderDetailId },
                        new MySqlParameter("@rid", MySqlDbType.Int32) { Value = invoiceDetailId },
                        new MySqlParameter("@q", MySqlDbType.Decimal) { Value = quantity },
                        new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                        new MySqlParameter("@notes", MySqlDbType.VarChar) { Value = notes ?? (object)DBNull.Value }
                    });

                // The status is derived from the tracking row's stored received_qty column, not
                // from the fulfilment rows counted here.
                SyncOrderStatusAfterReceipt(orderDetailId);
            });
        }

        /// <summary>
        /// Sets order_status from received_qty against ordered_qty for the order line's tracking
        /// rows, skipping rows in status 6. With 10 ordered, 0 received keeps the status but raises
        /// 0 to 1, 4 received gives 4, and 10 or more gives 5. A NULL received_qty fails both
        /// comparisons and falls through to 4.
        /// </summary>
        public void SyncOrderStatusAfterReceipt(int orderDetailId)
        {
            // A non-positive id returns without touching the database.
            if (orderDetailId <= 0)
            {
                return;
            }

            _db.RunSql(
                @"UPDATE `purchase_order_tracking` pot
                  SET `order_status` = CASE
                      WHEN pot.`received_qty` <= 0 THEN GREATEST(pot.`order_status`, 1)
                      WHEN pot.`received_qty` >= pot.`ordered_qty` THEN 5
                      ELSE 4
                  END,
                  `updated_at` = NOW()
                  WHERE pot.`order_detail_id` = @odid
                    AND pot.`order_status` NOT IN (6)",
                new[]
                {
                    new MySqlParameter("@odid", MySqlDbType.Int32) { Value = orderDetailId }
                });
        }

        /// <summary>
        /// Lists one row per tracking row with its invoice, supplier and lookup descriptions. When
        /// openOnly is set, a fixed filter is appended that drops invoice status 2 and order
        /// statuses 3 to 6.
        /// </summary>
        public DataTable GetOrders(bool openOnly)
        {
            DataTable dt = new DataTable();
            string open = openOnly
                  ? @" AND pi.`InvoiceStatus` <> 2
                    AND pot.`order_status` NOT IN (3,4,5,6)"
                : string.Empty;
            // Details are joined on the invoice, not on the tracking row's order_detail_id, so
            // LineCount and OrderedQty cover the whole invoice and repeat for every tracking row
            // of that invoice. OutstandingQty is 0 for statuses 5 and 6 and otherwise the full
            // ordered sum, with no received quantity subtracted. A missing supplier or lookup key
            // gives a NULL name.
            _db.GetData(
                @"SELECT pot.`id` AS TrackingID, pot.`order_invoice_id` AS InvoiceID,
                         pi.`InvoiceDate`, a.`cName` AS SupplierName, pi.`InvoiceCode`,
                         sm.Descr AS ShipmentMode, st.Descr AS OrderStatus,
                         pot.`expected_arrival_date` AS ExpectedArrival,
                         pot.`tracking_ref` AS TrackingRef, pot.`container_no` AS ContainerNo,
                         COUNT(pod.`id`) AS LineCount,
                         COALESCE(SUM(pod.`Quantity`), 0) AS OrderedQty,
                         CASE WHEN pot.`order_status` IN (5,6) THEN 0
                              ELSE COALESCE(SUM(pod.`Quantity`), 0) END AS OutstandingQty
                  FROM `purchase_order_tracking` pot
                  INNER JOIN `purchase_invoices` pi ON pi.`id` = pot.`order_invoice_id`
                  LEFT JOIN `account` a ON a.`cID` = pot.`supplier_acc_id`
                  LEFT JOIN `purchase_invoice_details` pod ON pod.`InvoiceID` = pi.`id`
                  LEFT JOIN `lkp_tb` sm ON sm.`Lkey` = pot.`shipment_mode` AND sm.`Category` = 'SUPP_SHIP_MODE'
                  LEFT JOIN `lkp_tb` st ON st.`Lkey` = pot.`order_status` AND st.`Category` = 'SUPP_ORDER_STATUS'
                  WHERE 1=1" + open + @"
                  GROUP BY pot.`id`, pot.`order_invoice_id`, pi.`InvoiceDate`, a.`cName`, pi.`InvoiceCode`,
                           sm.Descr, st.Descr, pot.`expected_arrival_date`, pot.`tracking_ref`, pot.`container_no`
                  ORDER BY pi.`InvoiceDate` DESC, pi.`InvoiceCode` DESC",
                null,
                dt);
            return dt;
        }

        /// <summary>
        /// Pairs every line of the order invoice with each receipt line of the same ItemUnitID and
        /// records fulfilment for each order line's remaining balance. Bad input or no matching
        /// items returns a result with only Message set, before any write.
        /// </summary>
        public LinkResult LinkPurchaseInvoice(int orderInvoiceId, int purchaseInvoiceId, int userId)
        {
            LinkResult result = new LinkResult();
            if (orderInvoiceId <= 0 || purchaseInvoiceId <= 0)
            {
                result.Message = "Select both order and receipt invoices.";
                return result;
            }

            if (orderInvoiceId == purchaseInvoiceId)
            {
                result.Message = "Order and receipt cannot be the same invoice.";
                return result;
            }

            DataTable pairs = new DataTable();
            // This is an inner join, so order lines whose item is absent from the receipt produce
            // no rows and are counted as neither matched nor unmatched. Rows follow
            // InvoiceDetailsOrder with nulls placed last via Int32.MaxValue, then the ids, so
            // allocation happens in a fixed order.
            _db.GetData(
                @"SELECT od.id AS orderDetailId,
                         pd.id AS receiptDetailId,
                         od.Quantity AS orderedQty,
                         COALESCE((
                             SELECT SUM(pof.fulfilled_qty)
                             FROM purchase_order_fulfillment pof
                             WHERE pof.order_detail_id = od.id
                         ), 0) AS fulfilledQty
                  FROM purchase_invoice_details od
                  INNER JOIN purchase_invoice_details pd ON pd.ItemUnitID = od.ItemUnitID
                      AND pd.InvoiceID = @purchaseInv
                  WHERE od.InvoiceID = @orderInv
                  ORDER BY COALESCE(od.InvoiceDetailsOrder, 2147483647), od.id, pd.id",
                new[]
                {
                    new MySqlParameter("@orderInv", MySqlDbType.Int32) { Value = orderInvoiceId },
                    new MySqlParameter("@purchaseInv", MySqlDbType.Int32) { Value = purchaseInvoiceId }
                },
                pairs);

            if (pairs.Rows.Count == 0)
            {
                result.Message = "No matching items between the selected order and receipt.";
                return result;
            }

            // Each order line starts from its ordered quantity minus what is already fulfilled,
            // taken from its first pair row, and is then reduced as pairs are allocated.
            Dictionary<int, decimal> remaining = new Dictionary<int, decimal>();
            // A line that is already over-fulfilled starts negative; for example, 10 ordered and
            // 12 fulfilled gives -2, and the line is then counted as unmatched.
            foreach (DataRow row in pairs.Rows)
            {
                int odId = Convert.ToInt32(row["orderDetailId"]);
                if (!remaining.ContainsKey(odId))
                {
                    remaining[odId] = Convert.ToDecimal(row["orderedQty"]) - Convert.ToDecimal(row["fulfilledQty"]);
                }
            }

            // All the fulfilment inserts run inside one InTransaction call, and each
            // RecordFulfillment call opens its own InTransaction inside it.
            _db.InTransaction(delegate ()
            {
                foreach (DataRow row in pairs.Rows)
                {
                    int odId = Convert.ToInt32(row["orderDetailId"]);
                    int rdId = Convert.ToInt32(row["receiptDetailId"]);
                    // Each order line is capped at its ordered quantity: with 10 ordered and 4
                    // already fulfilled, add = 6. The receipt line's own quantity is not read; the
                    // amount comes only from the order line's balance.
                    decimal add = remaining[odId];
                    // The first pair of an order line takes its whole balance, so a later receipt
                    // line with the same item finds 0 and is counted as unmatched. For example,
                    // one order line with two matching receipt lines gives 1 matched and 1
                    // unmatched.
                    if (add <= 0)
                    {
                        result.UnmatchedLines++;
                        continue;
                    }

                    RecordFulfillment(odId, rdId, add, userId, "Linked from receipt invoice " + purchaseInvoiceId);
                    // This brings the balance to zero, so later pairs of this order line add
                    // nothing.
                    remaining[odId] -= add;
                    result.MatchedLines++;
                    result.MatchedQty += add;
                }
            });

            // MatchedQty is formatted with FormatSmart; when nothing matched, the message covers
            // both exhausted balances and over-fulfilled lines.
            result.Message = result.MatchedLines > 0
                ? "Linked " + result.MatchedLines + " line(s), qty " + MelroliaDecimalPrecision.FormatSmart(result.MatchedQty) + "."
                : "No lines were updated (already received or no remaining balance).";
            return result;
        }

        /// <summary>
        /// Returns the id of the newest invoice whose code equals the trimmed input, excluding
        /// statuses 4 and 5. A null, blank or unknown code returns 0, and when codes repeat the
        /// highest id wins.
        /// </summary>
        public int ResolvePurchaseInvoiceId(string invoiceCode)
        {
            string code = (invoiceCode ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                return 0;
            }

            DataTable dt = new DataTable();
            _db.GetData(
                @"SELECT id AS InvoiceID
                  FROM purchase_invoices
                  WHERE InvoiceCode = @code AND InvoiceStatus NOT IN (4,5)
                  ORDER BY id DESC LIMIT 1",
                new[]
                {
                    new MySqlParameter("@code", MySqlDbType.VarChar) { Value = code }
                },
                dt);
            if (dt.Rows.Count == 0 || dt.Rows[0]["InvoiceID"] == DBNull.Value)
            {
                return 0;
            }

            return Convert.ToInt32(dt.Rows[0]["InvoiceID"]);
        }

        /// <summary>
        /// Returns the invoice's lines that have a positive Quantity, in display order with nulls
        /// last. Fulfilled quantities are not subtracted, and the invoice id is not checked.
        /// </summary>
        public DataTable GetOpenOrderLines(int invoiceId)
        {
            DataTable dt = new DataTable();
            _db.GetData(
                @"SELECT `id` AS OrderDetailID, `ItemUnitID`, `Quantity`
                  FROM `purchase_invoice_details`
                  WHERE `InvoiceID` = @id AND `Quantity` > 0
                  ORDER BY COALESCE(`InvoiceDetailsOrder`, 2147483647), id",
                new[]
                {
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = invoiceId }
                },
                dt);
            return dt;
        }

        /// <summary>
        /// Holds the GetOnOrder result; the fields keep their defaults when the id is not positive.
        /// </summary>
        public sealed class OnOrderInfo
        {
            public int ItemUnitID;
            public decimal OnOrderQty;
            public DateTime? NextArrivalDate;
            public int OpenOrders;

            /// <summary>
            /// True only for a positive quantity, so a zero result shows no text.
            /// </summary>
            public bool HasIncoming
            {
                get { return OnOrderQty > 0; }
            }

            /// <summary>
            /// Builds the inline text from localized fragments: the quantity, then the next arrival
            /// date if known, then the open-order count when there is more than one. In the date
            /// format the slash is the .NET date-separator placeholder, so the current culture's
            /// separator is printed.
            /// </summary>
            public string DisplayText()
            {
                if (!HasIncoming)
                {
                    return string.Empty;
                }

                string text = RalveDor.Localization.MelroliaUiText.TrPurchaseInlineOnlyPlaced + MelroliaDecimalPrecision.FormatSmart(OnOrderQty);
                if (NextArrivalDate.HasValue)
                {
                    text += RalveDor.Localization.MelroliaUiText.TrPurchaseInlineHint + NextArrivalDate.Value.ToString("yyyy/MM/dd");
                }

                if (OpenOrders > 1)
                {
                    text += RalveDor.Localization.MelroliaUiText.TrPurchaseInlinePartialReceipts + OpenOrders + RalveDor.Localization.MelroliaUiText.TrPurchaseInlineArrivalsCount;
                }

                return text;
            }
        }

        /// <summary>
        /// Counters filled by LinkPurchaseInvoice; Message is set on every path that returns.
        /// </summary>
        public sealed class LinkResult
        {
            public int MatchedLines;
            public decimal MatchedQty;
            public int UnmatchedLines;
            public string Message = string.Empty;
        }
    }
}
