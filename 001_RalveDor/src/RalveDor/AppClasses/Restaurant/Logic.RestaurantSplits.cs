/*
 * Splits a restaurant order's bill into shares and stores them in RestaurantOrderSplits, with
 * optional item rows in RestaurantOrderSplitItems. GetSplits reads an order's shares sorted by
 * index, then loads all their items in a second query and attaches them by SplitID. CreateSplits
 * loads the order and its lines and rejects orders that cannot be split. It then builds drafts for
 * the chosen mode, where the last share takes the rounding remainder. In one transaction it
 * replaces every existing share of the order and then returns a fresh GetSplits read. CancelSplits
 * deletes all shares when none is settled, and every public method first calls EnsureSchema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;


namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>مسودة حصة (في وضع الإنشاء قبل الحفظ)</summary>
    public sealed class RestaurantSplitDraft
    {
        public int? SeatNumber { get; set; }
        public decimal Amount { get; set; }
        public decimal ServiceChargeAmount { get; set; }
        public decimal TaxAmount { get; set; }
        /// <summary>
        /// Computed, never stored on the draft: Amount 30 + service 3 + tax 0 gives 33.
        /// CreateSplits writes this value into the TotalAmount column.
        /// </summary>
        public decimal TotalAmount => Amount + ServiceChargeAmount + TaxAmount;
        public RestaurantSplitMode Mode { get; set; } = RestaurantSplitMode.Equal;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// CreateSplits overwrites this in every mode with the 1-based position, so any index a
        /// caller sets on a custom draft is replaced.
        /// </summary>
        public int SplitIndex { get; set; } = 1;
        /// <summary>
        /// Equal drafts get no items and BySeats fills them from order lines. ByLines and Custom
        /// keep the caller's list, and each entry becomes one RestaurantOrderSplitItems row.
        /// </summary>
        public List<RestaurantSplitDraftItem> Items { get; set; } = new List<RestaurantSplitDraftItem>();
    }

    /// <summary>بند داخل حصة (للتقسيم حسب المقاعد أو سلايسات)</summary>
    public sealed class RestaurantSplitDraftItem
    {
        public long OrderItemID { get; set; }
        public int ItemUnitID { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public decimal Qty { get; set; } = 1;
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Rounded half away from zero to two places: Qty 3 × 1.255 = 3.765 becomes 3.77. ByLines
        /// share amounts are the sum of these rounded values.
        /// </summary>
        public decimal LineTotal => Math.Round(Qty * UnitPrice, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>حصة محفوظة بعد الإنشاء</summary>
    public sealed class RestaurantOrderSplitInfo
    {
        public long SplitID { get; set; }
        public long OrderID { get; set; }
        public int SplitIndex { get; set; }
        public RestaurantSplitMode SplitMode { get; set; }
        public int? SeatNumber { get; set; }
        public decimal Amount { get; set; }
        public decimal ServiceChargeAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public int? InvoiceID { get; set; }
        public string PaymentMethodKind { get; set; } = "نقدي";
        public int? PaymentMethodID { get; set; }
        public string Status { get; set; } = "Pending";
        public DateTime? SettledAt { get; set; }
        public int? SettledByUserID { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// Case-insensitive match on "Settled" only; "Pending" or any other status counts as
        /// unsettled. CreateSplits and CancelSplits refuse to touch an order if any share is
        /// settled.
        /// </summary>
        public bool IsSettled => string.Equals(Status, "Settled", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Stays an empty list when GetSplits finds no item rows for the share.
        /// </summary>
        public List<RestaurantSplitDraftItem> Items { get; set; } = new List<RestaurantSplitDraftItem>();
    }

    /// <summary>خدمة تقسيم فاتورة المطعم بين عدة أشخاص أو مقاعد</summary>
    public static class MelroliaRestaurantSplitService
    {
        /// <summary>
        /// Each call builds a new DatabaseAccess, so the reads and the transaction in this class do
        /// not share one instance.
        /// </summary>
        private static DatabaseAccess DB() => new DatabaseAccess();

        /// <summary>يقرأ الحصص المحفوظة لأمر معيّن.</summary>
        public static List<RestaurantOrderSplitInfo> GetSplits(long orderId)
        {
            MelroliaRestaurantTableService.EnsureSchema();
            DataTable dtSplits = new DataTable();
            DB().GetData(@"SELECT s.SplitID, s.OrderID, s.SplitIndex, s.SplitMode, s.SeatNumber, s.Amount,
                               s.ServiceChargeAmount, s.TaxAmount, s.TotalAmount, s.InvoiceID,
                               s.PaymentMethodKind, s.PaymentMethodID, s.Status, s.SettledAt,
                               s.SettledByUserID, s.CreatedAt, s.Notes
                        FROM RestaurantOrderSplits s
                        WHERE s.OrderID = @p_OrderID
                        ORDER BY s.SplitIndex;",
                new MySqlParameter[] { new MySqlParameter("@p_OrderID", orderId) }, dtSplits);

            List<RestaurantOrderSplitInfo> result = new List<RestaurantOrderSplitInfo>();
            // Returning early also keeps the item query from being built with an empty IN () list.
            if (dtSplits.Rows.Count == 0) return result;

            List<long> splitIds = new List<long>();
            foreach (DataRow dr in dtSplits.Rows)
            {
                long splitIdVal = Convert.ToInt64(dr["SplitID"]);
                splitIds.Add(splitIdVal);
                RestaurantSplitMode mode;
                // The mode is stored as its enum name (CreateSplits writes Mode.ToString()) and
                // parsed case-insensitively. Empty or unknown text falls back to Equal.
                if (!Enum.TryParse<RestaurantSplitMode>(Convert.ToString(dr["SplitMode"]) ?? "Equal", true, out mode))
                    mode = RestaurantSplitMode.Equal;

                result.Add(new RestaurantOrderSplitInfo
                {
                    SplitID = splitIdVal,
                    OrderID = Convert.ToInt64(dr["OrderID"]),
                    SplitIndex = Convert.ToInt32(dr["SplitIndex"]),
                    SplitMode = mode,
                    SeatNumber = dr["SeatNumber"] != DBNull.Value ? (int?)Convert.ToInt32(dr["SeatNumber"]) : null,
                    Amount = Convert.ToDecimal(dr["Amount"]),
                    ServiceChargeAmount = Convert.ToDecimal(dr["ServiceChargeAmount"]),
                    TaxAmount = Convert.ToDecimal(dr["TaxAmount"]),
                    TotalAmount = Convert.ToDecimal(dr["TotalAmount"]),
                    InvoiceID = dr["InvoiceID"] != DBNull.Value ? (int?)Convert.ToInt32(dr["InvoiceID"]) : null,
                    PaymentMethodKind = Convert.ToString(dr["PaymentMethodKind"]) ?? "نقدي",
                    PaymentMethodID = dr["PaymentMethodID"] != DBNull.Value ? (int?)Convert.ToInt32(dr["PaymentMethodID"]) : null,
                    Status = Convert.ToString(dr["Status"]) ?? "Pending",
                    SettledAt = dr["SettledAt"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(dr["SettledAt"]) : null,
                    SettledByUserID = dr["SettledByUserID"] != DBNull.Value ? (int?)Convert.ToInt32(dr["SettledByUserID"]) : null,
                    CreatedAt = Convert.ToDateTime(dr["CreatedAt"]),
                    Notes = Convert.ToString(dr["Notes"]) ?? string.Empty
                });
            }

            // تحميل بنود كل حصة
            DataTable dtItems = new DataTable();
            // The IN list is built from numeric SplitIDs read above. The inner join takes ItemName
            // from the order item and drops any split item without a matching order item row.
            DB().GetData(@"SELECT si.SplitID, si.OrderItemID, si.ItemUnitID, oi.ItemName, si.Qty, si.UnitPrice
                           FROM RestaurantOrderSplitItems si
                           INNER JOIN RestaurantOrderItems oi ON oi.OrderItemID = si.OrderItemID
                           WHERE si.SplitID IN (" + string.Join(",", splitIds) + @");", null, dtItems);

            // Groups item rows by SplitID in one pass so each share receives only its own list.
            Dictionary<long, List<RestaurantSplitDraftItem>> lookup = new Dictionary<long, List<RestaurantSplitDraftItem>>();
            foreach (DataRow dr in dtItems.Rows)
            {
                long splitId = Convert.ToInt64(dr["SplitID"]);
                if (!lookup.TryGetValue(splitId, out List<RestaurantSplitDraftItem> itemList))
                    lookup[splitId] = itemList = new List<RestaurantSplitDraftItem>();

                itemList.Add(new RestaurantSplitDraftItem
                {
                    OrderItemID = Convert.ToInt64(dr["OrderItemID"]),
                    ItemUnitID = Convert.ToInt32(dr["ItemUnitID"]),
                    ItemName = Convert.ToString(dr["ItemName"]) ?? string.Empty,
                    Qty = Convert.ToDecimal(dr["Qty"]),
                    UnitPrice = Convert.ToDecimal(dr["UnitPrice"])
                });
            }

            foreach (RestaurantOrderSplitInfo split in result)
            {
                // Shares with no item rows are skipped and keep their default empty list.
                if (lookup.TryGetValue(split.SplitID, out List<RestaurantSplitDraftItem> splitItems))
                    split.Items = splitItems;
            }

            return result;
        }

        /// <summary>ينشئ الحصص لأمر مطعم معيّن. في حالة Custom أو ByLines تمرّر المصدر من الخارج.</summary>
        public static List<RestaurantOrderSplitInfo> CreateSplits(long orderId, RestaurantSplitMode mode, int partsCount = 2, List<RestaurantSplitDraft> customSplits = null)
        {
            MelroliaRestaurantTableService.EnsureSchema();
            // The guards below run before any draft is built, so a rejected order leaves its
            // stored shares untouched.
            RestaurantOrderInfo order = MelroliaRestaurantOrderService.GetOrder(orderId);
            if (order.Status == RestaurantOrderStatus.Cancelled)
                throw new InvalidOperationException("لا يمكن تقسيم فاتورة مطعم ملغية.");
            // An order tied to a sales invoice may only be re-split if it is already flagged as
            // split; an order with InvoiceID 0 passes.
            if (order.InvoiceID > 0 && !order.IsSplit)
                throw new InvalidOperationException("هذا الأمر مرتبط بفاتورة مبيعات #" + order.InvoiceID + " ولا يمكن تقسيمه هنا.");

            // Blocked because the transaction below deletes every existing share of the order,
            // including any settled ones.
            if (GetSplits(orderId).Any(s => s.IsSettled))
                throw new InvalidOperationException("لا يمكن إنشاء تقسيمات جديدة بعد تسوية بعض الحصص — ألغِ الحصص أوّلًا.");

            List<RestaurantOrderLine> lines = MelroliaRestaurantOrderService.GetLines(orderId);
            if (lines.Count == 0)
                throw new InvalidOperationException("لا يمكن تقسيم أمر بدون بنود.");

            // Each mode distributes these two figures: NetTotal as share amounts (Equal, Custom),
            // and the service charge in every mode.
            decimal orderTotal = order.NetTotal;
            decimal orderService = order.EffectiveServiceCharge;
            List<RestaurantSplitDraft> drafts = new List<RestaurantSplitDraft>();

            // A mode value with no case leaves drafts empty, so the transaction only deletes the
            // old shares.
            switch (mode)
            {
                case RestaurantSplitMode.Equal:
                    if (partsCount < 2) throw new InvalidOperationException("عدد الأجزاء أقل من 2 غير منطقي.");
                    decimal sumAmount = 0;
                    decimal sumService = 0;
                    // The first n-1 parts get the rounded even share and the last takes the
                    // remainder. For a total of 100 in 3 parts the amounts are 33.33, 33.33 and 34
                    // − 0.66 = 33.34. A service charge of 10 splits the same way into 3.33, 3.33
                    // and 3.34.
                    for (int i = 1; i <= partsCount; i++)
                    {
                        decimal amount, service;
                        if (i < partsCount)
                        {
                            amount = Math.Round(orderTotal / partsCount, 2, MidpointRounding.AwayFromZero);
                            service = Math.Round(orderService / partsCount, 2, MidpointRounding.AwayFromZero);
                            sumAmount += amount;
                            sumService += service;
                        }
                        else
                        {
                            amount = orderTotal - sumAmount;
                            service = orderService - sumService;
                        }
                        drafts.Add(new RestaurantSplitDraft
                        {
                            SplitIndex = i,
                            Mode = RestaurantSplitMode.Equal,
                            Amount = amount,
                            ServiceChargeAmount = service,
                            TaxAmount = 0m,
                            Notes = "حصة " + i + " من " + partsCount
                        });
                    }
                    break;

                case RestaurantSplitMode.BySeats:
                    // Lines without a positive seat are grouped under seat 1, and groups are
                    // sorted by seat number. At least two distinct seats are required.
                    List<IGrouping<int, RestaurantOrderLine>> seatGroups = lines.GroupBy(l => l.SeatNumber > 0 ? l.SeatNumber : 1).OrderBy(g => g.Key).ToList();
                    if (seatGroups.Count < 2)
                        throw new InvalidOperationException("التقسيم حسب المقعد يحتاج إلى مقعدين على الأقل.");
                    decimal sumSeatAmount = 0;
                    decimal sumSeatService = 0;
                    int seatIdx = 0;
                    int maxSeatIdx = seatGroups.Count;
                    foreach (IGrouping<int, RestaurantOrderLine> group in seatGroups)
                    {
                        seatIdx++;
                        // A seat's amount is the sum of its lines' LineTotal, not a fraction of
                        // orderTotal.
                        decimal amount = group.Sum(l => l.LineTotal);
                        decimal service;
                        if (seatIdx < maxSeatIdx)
                        {
                            // Service is proportional to the seat's amount: with total 80, service
                            // 8 and a seat worth 30, the share is 8 × 30/80 = 3.00. If orderTotal
                            // is 0, earlier seats get 0 and the last seat takes the whole service
                            // charge.
                            service = orderTotal > 0 ? Math.Round(orderService * (amount / orderTotal), 2, MidpointRounding.AwayFromZero) : 0m;
                            sumSeatAmount += amount;
                            sumSeatService += service;
                        }
                        else
                        {
                            // The last seat takes what is left of the service charge, so the seat
                            // shares sum exactly to orderService.
                            service = orderService - sumSeatService;
                            sumSeatAmount += amount;
                        }
                        RestaurantSplitDraft draft = new RestaurantSplitDraft
                        {
                            SplitIndex = seatIdx,
                            Mode = RestaurantSplitMode.BySeats,
                            SeatNumber = group.Key,
                            Amount = amount,
                            ServiceChargeAmount = service,
                            TaxAmount = 0m,
                            Notes = "مقعد " + group.Key
                        };
                        // Copies each of the seat's order lines into the draft so the stored share
                        // records which items it covers.
                        foreach (RestaurantOrderLine line in group)
                        {
                            draft.Items.Add(new RestaurantSplitDraftItem
                            {
                                OrderItemID = line.OrderItemID,
                                ItemUnitID = line.ItemUnitID,
                                ItemName = line.ItemName,
                                Qty = line.Qty,
                                UnitPrice = line.UnitPrice
                            });
                        }
                        drafts.Add(draft);
                    }
                    break;

                case RestaurantSplitMode.ByLines:
                    // ByLines relies entirely on caller-built drafts whose Items list which lines
                    // each share pays for.
                    if (customSplits == null || customSplits.Count < 2)
                        throw new InvalidOperationException("التقسيم حسب الأصناف يحتاج إلى توزيع مخصّص بين حصّتين على الأقل.");
                    decimal sumLinesAmount = 0;
                    int idxLine = 0;
                    int maxLineIdx = customSplits.Count;
                    foreach (RestaurantSplitDraft draft in customSplits)
                    {
                        idxLine++;
                        // The caller's Amount is ignored; the amount is recomputed from the
                        // draft's item line totals.
                        decimal amount = draft.Items.Sum(i => i.LineTotal);
                        decimal service;
                        if (idxLine < maxLineIdx)
                        {
                            service = orderTotal > 0 ? Math.Round(orderService * (amount / orderTotal), 2, MidpointRounding.AwayFromZero) : 0m;
                            // This running total collects the service charge given so far; the
                            // last draft receives orderService minus it.
                            sumLinesAmount += service;
                        }
                        else
                        {
                            service = orderService - sumLinesAmount;
                        }
                        // The caller's draft objects are changed in place and then stored, so the
                        // caller sees the new index, mode and amounts.
                        draft.SplitIndex = idxLine;
                        draft.Mode = RestaurantSplitMode.ByLines;
                        draft.Amount = amount;
                        draft.ServiceChargeAmount = service;
                        draft.TaxAmount = 0m;
                        drafts.Add(draft);
                    }
                    break;

                case RestaurantSplitMode.Custom:
                    if (customSplits == null || customSplits.Count < 2)
                        throw new InvalidOperationException("الوضع المخصّص يحتاج إلى حصّتين على الأقل بمبالغ يدوية.");
                    decimal sumAmounts = customSplits.Sum(s => s.Amount);
                    // Amounts must match the order total within 0.05. With a total of 100, shares
                    // of 60 + 39.96 pass, while 60 + 39.90 (a gap of 0.10) throw.
                    if (Math.Abs(sumAmounts - orderTotal) > 0.05m)
                        throw new InvalidOperationException("مجموع مبالغ الحصص (" + sumAmounts.ToString("N2") + ") يجب أن يساوي إجمالي الفاتورة (" + orderTotal.ToString("N2") + ").");

                    decimal sumCustomService = customSplits.Sum(s => s.ServiceChargeAmount);
                    // The caller's service charges are kept only when the order has a service
                    // charge and they sum to it within 0.05. Otherwise they are replaced by a
                    // split proportional to each Amount, with the last share taking the remainder.
                    // When orderService is 0, every share ends with 0.
                    bool hasManualService = orderService > 0 && Math.Abs(sumCustomService - orderService) <= 0.05m;
                    decimal sumCustomPro = 0;
                    int idxCustom = 0;
                    int maxCustomIdx = customSplits.Count;
                    foreach (RestaurantSplitDraft draft in customSplits)
                    {
                        idxCustom++;
                        if (!hasManualService)
                        {
                            decimal service;
                            if (idxCustom < maxCustomIdx)
                            {
                                service = orderTotal > 0 ? Math.Round(orderService * (draft.Amount / orderTotal), 2, MidpointRounding.AwayFromZero) : 0m;
                                sumCustomPro += service;
                            }
                            else
                            {
                                service = orderService - sumCustomPro;
                            }
                            draft.ServiceChargeAmount = service;
                        }
                        draft.SplitIndex = idxCustom;
                        draft.Mode = RestaurantSplitMode.Custom;
                        // Tax is forced to 0 in every mode, so each share's total is amount plus
                        // service.
                        draft.TaxAmount = 0m;
                        drafts.Add(draft);
                    }
                    break;
            }

            DB().InTransaction((con, tx) =>
            {
                // Item rows are deleted first because this delete finds them through the order's
                // split rows; once those are gone, the subquery would match nothing.
                using (MySqlCommand delCmd = new MySqlCommand(@"DELETE FROM RestaurantOrderSplitItems WHERE SplitID IN (SELECT SplitID FROM RestaurantOrderSplits WHERE OrderID = @p_OrderID);", con, tx))
                {
                    delCmd.Parameters.AddWithValue("@p_OrderID", orderId);
                    delCmd.ExecuteNonQuery();
                }
                using (MySqlCommand delCmd = new MySqlCommand(@"DELETE FROM RestaurantOrderSplits WHERE OrderID = @p_OrderID;", con, tx))
                {
                    delCmd.Parameters.AddWithValue("@p_OrderID", orderId);
                    delCmd.ExecuteNonQuery();
                }

                // Both deletes and all inserts share one transaction, so a failure leaves the
                // previous shares in place.
                foreach (RestaurantSplitDraft draft in drafts)
                {
                    long newSplitId;
                    // The trailing SELECT LAST_INSERT_ID() returns the new SplitID, which becomes
                    // the foreign key for this share's item rows.
                    using (MySqlCommand cmd = new MySqlCommand(@"INSERT INTO RestaurantOrderSplits (OrderID, SplitIndex, SplitMode, SeatNumber, Amount,
                                                         ServiceChargeAmount, TaxAmount, TotalAmount, Status, Notes)
                                              VALUES (@p_OrderID, @p_SplitIndex, @p_SplitMode, @p_SeatNumber, @p_Amount,
                                                      @p_ServiceChargeAmount, @p_TaxAmount, @p_TotalAmount, 'Pending', @p_Notes);
                                              SELECT LAST_INSERT_ID();", con, tx))
                    {
                        cmd.Parameters.AddWithValue("@p_OrderID", orderId);
                        cmd.Parameters.AddWithValue("@p_SplitIndex", draft.SplitIndex);
                        // Stored as the enum name so GetSplits can parse it back.
                        cmd.Parameters.AddWithValue("@p_SplitMode", draft.Mode.ToString());
                        // Only BySeats sets a seat here; caller drafts may also carry one. A
                        // missing seat is written as NULL.
                        cmd.Parameters.AddWithValue("@p_SeatNumber", draft.SeatNumber.HasValue ? (object)draft.SeatNumber.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@p_Amount", draft.Amount);
                        cmd.Parameters.AddWithValue("@p_ServiceChargeAmount", draft.ServiceChargeAmount);
                        cmd.Parameters.AddWithValue("@p_TaxAmount", draft.TaxAmount);
                        cmd.Parameters.AddWithValue("@p_TotalAmount", draft.TotalAmount);
                        // Blank notes are stored as NULL and others are trimmed; Equal and BySeats
                        // always supply generated notes.
                        cmd.Parameters.AddWithValue("@p_Notes", string.IsNullOrWhiteSpace(draft.Notes) ? (object)DBNull.Value : draft.Notes.Trim());
                        newSplitId = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // A share without items gets only its header row.
                    if (draft.Items != null && draft.Items.Count > 0)
                    {
                        foreach (RestaurantSplitDraftItem item in draft.Items)
                        {
                            using (MySqlCommand cmd = new MySqlCommand(@"INSERT INTO RestaurantOrderSplitItems (SplitID, OrderItemID, ItemUnitID, Qty, UnitPrice, LineTotal)
                                                  VALUES (@p_SplitID, @p_OrderItemID, @p_ItemUnitID, @p_Qty, @p_UnitPrice, @p_LineTotal);", con, tx))
                            {
                                cmd.Parameters.AddWithValue("@p_SplitID", newSplitId);
                                cmd.Parameters.AddWithValue("@p_OrderItemID", item.OrderItemID);
                                cmd.Parameters.AddWithValue("@p_ItemUnitID", item.ItemUnitID);
                                cmd.Parameters.AddWithValue("@p_Qty", item.Qty);
                                cmd.Parameters.AddWithValue("@p_UnitPrice", item.UnitPrice);
                                // The rounded LineTotal is stored alongside Qty and UnitPrice.
                                cmd.Parameters.AddWithValue("@p_LineTotal", item.LineTotal);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            });

            // Re-reading returns the stored IDs, the Pending status and the item names filled by
            // the join.
            return GetSplits(orderId);
        }

        /// <summary>يلغي كل الحصص لأمر (فقط لو كلها Pending).</summary>
        public static void CancelSplits(long orderId)
        {
            MelroliaRestaurantTableService.EnsureSchema();
            List<RestaurantOrderSplitInfo> current = GetSplits(orderId);
            // With no shares there is nothing to delete and no transaction is opened.
            if (current.Count == 0) return;
            // Deletion is refused if even one share is settled, so shares are removed all together
            // or not at all.
            if (current.Any(s => s.IsSettled))
                throw new InvalidOperationException("لا يمكن حذف التقسيمات بعد تسوية بعض الحصص.");

            DB().InTransaction((con, tx) =>
            {
                // Removes every share row of the order in a single statement.
                using (MySqlCommand cmd = new MySqlCommand(@"DELETE FROM RestaurantOrderSplits WHERE OrderID = @p_OrderID;", con, tx))
                {
                    cmd.Parameters.AddWithValue("@p_OrderID", orderId);
                    cmd.ExecuteNonQuery();
                }
            });
        }
    }
}
