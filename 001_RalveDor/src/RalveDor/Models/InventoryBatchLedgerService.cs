/*
 * Keeps per-batch expiry quantities next to the main stock movement without touching the stock
 * book or item quantities. Each public entry point first checks that the item tracks expiry
 * (ReceiveOpeningBatch skips that check) and that a live transaction exists. Then it either
 * allocates an outflow across batches in FEFO order or resolves a batch row to receive into. Every
 * quantity change goes through ApplyToBatchRow, which inserts a row into inventory_batch_movements
 * tagged with the parent document's refType/refId. ReverseByRef uses those tags to undo the effect
 * on qty_remaining and batches.qty_on_hand. All commands run on the caller's transaction, so
 * committing or rolling back is left to the caller.
 */
using System;
using System.Collections.Generic;
using App;
using RalveDor.AppForms.Invoice;
using MySql.Data.MySqlClient;

namespace RalveDor.Models
{
    /// <summary>
    /// شريحة من دفعة معينة مرتبطة بحركة خصم (بيع/هالك/مرتجع مشتريات). تُكلِّف بنفس تكلفة الدفعة الأصلية
    /// ولا تَقرأ avg_cost — هذا هو المقصود: بيع دفعة بسعر قديم لا يَجر معه العرض الجديد.
    /// </summary>
    public sealed class InventoryBatchSlice
    {
        public int BatchID { get; set; }
        public string BatchNo { get; set; } = string.Empty;
        public DateTime? ProductionDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public int ExpiryAlertDays { get; set; } = 30;
    }

    /// <summary>
    /// <para><b>طبقة دفعات الصلاحية</b> — امتداد اختياري لحركة المخزون.</para>
    /// <para><b>مبدأ صارم:</b> هذه الطبقة لا تكتب قيداً في كتاب الحركة، ولا تُغيّر كمية المخزون:
    /// العملية الأم (فاتورة/مرتجع/تسوية/…) هي التي تتولى ذلك. الطبقة فقط تُسجّل حركات الدفعات
    /// وتُحدّث جدول <c>batches</c>.</para>
    /// <para><b>الصرف:</b> لأصناف الصلاحية يكون التوزيع FEFO، ويُمنع الصرف إذا لم تكفِ الدفعات الصالحة.</para>
    /// </summary>
    public static class InventoryBatchLedgerService
    {
        /// <summary>هل الصنف يتتبّع دفعات الصلاحية؟ يُحدده سلوك الصنف في الفاتورة (`InvoiceItemBehaviorResolverService`).</summary>
        public static bool TracksExpiry(int itemUnitId, MySqlTransaction transaction)
        {
            // Non-positive ids return false without consulting the resolver.
            if (itemUnitId <= 0) return false;
            var resolver = new InvoiceItemBehaviorResolverService();
            var behavior = resolver.Resolve(itemUnitId);
            // A null behavior counts as not tracking expiry.
            return behavior != null && behavior.TracksExpiry;
        }

        /// <summary>
        /// يخصم <paramref name="quantity"/> من أرصدة الدفعات الصالحة (FEFO: الأقصر صلاحية أولاً ثم التاريخ ثم المعرف) عند صرف بضاعة من المخزون (فاتورة مبيعات/هالك/…).
        /// يرمي استثناءً برسالة عربية واضحة إذا لم تكفِ الدفعات الصالحة.
        /// </summary>
        public static List<InventoryBatchSlice> ConsumeForOutflow(MySqlTransaction transaction, int itemUnitId, int storeId, decimal quantity, DateTime effectiveDate, long refType, int refId, string? notes, string documentLabel)
        {
            var slices = new List<InventoryBatchSlice>();
            // Zero or negative quantities and non-tracking items return an empty list before the
            // transaction is checked, so callers can call this unconditionally, even with no
            // transaction for such items.
            if (quantity <= 0m || !TracksExpiry(itemUnitId, transaction)) return slices;
            EnsureTransaction(transaction);

            var allocator = new InvoiceBatchFefoAllocationService();
            var fefo = allocator.AllocateSaleByFefo(itemUnitId, storeId, quantity, effectiveDate, 0m, transaction);
            // A missing allocation result is handled like an insufficient one. The message then
            // falls back to a generic reason and reports 0 available, and nothing has been written
            // yet.
            if (fefo == null || !fefo.IsSufficient)
            {
                string blocking = fefo == null || string.IsNullOrWhiteSpace(fefo.BlockingMessage)
                    ? "تعذر التحقق من الدفعات."
                    : fefo.BlockingMessage!;
                throw new InvalidOperationException(
                    (documentLabel ?? "الصرف") + " غير ممكن: الصنف " + itemUnitId + " يتطلب دفعات صالحة كافية في المخزن المحدد." + Environment.NewLine +
                    blocking + Environment.NewLine +
                    "الكمية المطلوبة: " + quantity.ToString("0.############") + " — المتاح من دفعات صالحة: " + (fefo == null ? "0" : fefo.ValidAvailableQty.ToString("0.############")) + "." + Environment.NewLine +
                    "قم بتسجيل استلام دفعة جديدة أو تعديل كمية الصرف.");
            }

            // Each allocation becomes one outflow movement and one slice at that batch's own cost.
            // For example, a request of 10 split as 6 from batch A at 2.5 and 4 from batch B at 3
            // produces two movements and two slices, costing 6×2.5 + 4×3 = 27.
            foreach (var alloc in fefo.Allocations)
            {
                if (alloc == null || alloc.Quantity <= 0m) continue;
                // Uses the allocation's own unit id when it has one, otherwise the requested unit.
                ApplyToBatchRow(transaction, alloc.BatchID, alloc.ItemUnitID > 0 ? alloc.ItemUnitID : itemUnitId, storeId, 0, alloc.Quantity, alloc.UnitCost, refType, refId, effectiveDate, notes);
                slices.Add(new InventoryBatchSlice
                {
                    BatchID = alloc.BatchID,
                    BatchNo = alloc.BatchNo ?? string.Empty,
                    ProductionDate = alloc.ProductionDate,
                    ExpiryDate = alloc.ExpiryDate,
                    Quantity = alloc.Quantity,
                    UnitCost = alloc.UnitCost,
                    ExpiryAlertDays = alloc.ExpiryAlertDays > 0 ? alloc.ExpiryAlertDays : 30
                });
            }

            // The slices carry batch number, dates and cost, so a later ReceiveSlices call can put
            // the quantity back. That call resolves the batch by number or expiry date, not by
            // BatchID.
            return slices;
        }

        /// <summary>
        /// يستقبل شرائح مسبقة النفس (مثل خصم المرتجع من بيعة معينة) في دفعتها الأصلية إن حُدّدت، وإلا ينشئ
        /// دفعة جديدة مقابلة لكل شريحة بنفس رقم الدفعة/التواريخ/التكلفة.
        /// </summary>
        public static void ReceiveSlices(MySqlTransaction transaction, int itemUnitId, int storeId, IEnumerable<InventoryBatchSlice>? slices, DateTime effectiveDate, long refType, int refId, string? notes)
        {
            // A null sequence or a non-tracking item makes this a no-op.
            if (slices == null || !TracksExpiry(itemUnitId, transaction)) return;
            EnsureTransaction(transaction);
            foreach (var slice in slices)
            {
                if (slice == null || slice.Quantity <= 0m) continue;
                // Resolving an existing batch also overwrites its unit_cost with the slice cost.
                int batchId = GetOrCreateBatchId(transaction, itemUnitId, storeId, slice.BatchNo, slice.ProductionDate, slice.ExpiryDate, slice.UnitCost, slice.ExpiryAlertDays, refType, refId);
                ApplyToBatchRow(transaction, batchId, itemUnitId, storeId, 1, slice.Quantity, slice.UnitCost, refType, refId, effectiveDate, notes);
            }
        }

        /// <summary>
        /// ينشئ (أو يُعيد استخدام إن وُجد رقم دفعة مطابق) دفعة جديدة ويُسجّل دخولاً بكميتها — يُستخدم للشراء والتسوية الإيجابية وإدخال الرصيد الافتتاحي.
        /// </summary>
        public static void ReceiveNewBatch(MySqlTransaction transaction, int itemUnitId, int storeId, decimal quantity, decimal unitCost, string? batchNo, DateTime? productionDate, DateTime? expiryDate, DateTime effectiveDate, long refType, int refId, string? notes, string documentLabel)
        {
            if (quantity <= 0m || !TracksExpiry(itemUnitId, transaction)) return;
            EnsureTransaction(transaction);

            // Only reached for expiry-tracking items with positive quantity. At least one
            // identifier is required, because GetOrCreateBatchId matches on one of the two.
            if (string.IsNullOrWhiteSpace(batchNo) && expiryDate == null)
            {
                throw new InvalidOperationException(
                    (documentLabel ?? "الصرف") + " يتطلب رقم دفعة أو تاريخ صلاحية للصنف " + itemUnitId + "." + Environment.NewLine +
                    "بدون أحدهما يتعذر تتبع الدفعة الصالحة للبيع — هذا شرط تشغيلي للأصناف ذات الصلاحية." + Environment.NewLine +
                    "أدخل رقم/عملية تشغيل الدفعة أو تاريخ الصلاحية في أعمدة هذا السطر ثم أعد الترحيل.");
            }

            // New batches from this path always get a 30-day expiry alert.
            int batchId = GetOrCreateBatchId(transaction, itemUnitId, storeId, batchNo, productionDate, expiryDate, unitCost, 30, refType, refId);
            ApplyToBatchRow(transaction, batchId, itemUnitId, storeId, 1, quantity, unitCost, refType, refId, effectiveDate, notes);
        }

        /// <summary>دفعة افتتاحية — معالجة مقصودة لا تفترض صلاحية في طبقة الاستلام؛ تقبل دفعة جديدة عند فتح الكتاب لصنف tracks_expiry.</summary>
        public static void ReceiveOpeningBatch(MySqlTransaction transaction, int itemUnitId, int storeId, decimal quantity, decimal unitCost, string? batchNo, DateTime? productionDate, DateTime? expiryDate, DateTime effectiveDate, long refType, int refId, string? notes, string documentLabel)
        {
            // No TracksExpiry check here, so any positive quantity creates or reuses a batch and
            // records an inflow, whatever the item's behavior.
            if (quantity <= 0m) return;
            EnsureTransaction(transaction);

            if (string.IsNullOrWhiteSpace(batchNo) && expiryDate == null)
            {
                throw new InvalidOperationException(
                    (documentLabel ?? "الصرف") + " يتطلب رقم دفعة أو تاريخ صلاحية للصنف." + Environment.NewLine +
                    "بدون أحدهما يتعذر تتبع الدفعة الصالحة للبيع — هذا شرط تشغيلي للأصناف ذات الصلاحية." + Environment.NewLine +
                    "أدخل رقم/عملية تشغيل الدفعة أو تاريخ الصلاحية في أعمدة هذا السطر ثم أعد الترحيل.");
            }

            int batchId = GetOrCreateBatchId(transaction, itemUnitId, storeId, batchNo, productionDate, expiryDate, unitCost, 30, refType, refId);
            ApplyToBatchRow(transaction, batchId, itemUnitId, storeId, 1, quantity, unitCost, refType, refId, effectiveDate, notes);
        }

        /// <summary>تسوية فائض — تُضاف الكمية إلى أول دفعة فعالة للصنف في المخزن بكلفة السطر.</summary>
        public static void ReceiveSurplus(MySqlTransaction transaction, int itemUnitId, int storeId, decimal quantity, decimal unitCost, DateTime effectiveDate, long refType, int refId, string? notes, string documentLabel)
        {
            if (quantity <= 0m || !TracksExpiry(itemUnitId, transaction)) return;
            EnsureTransaction(transaction);
            // Reuses the first active batch rather than creating one, so the surplus is recorded
            // at the line's unit cost without changing that batch's stored unit_cost.
            int batchId = FindFirstActiveBatch(transaction, itemUnitId, storeId);
            // Throws when the item has no active batch in the store. Because this runs inside the
            // caller's transaction, the caller decides what to roll back.
            if (batchId <= 0)
            {
                throw new InvalidOperationException(
                    (documentLabel ?? "الصرف") + " يتطلب رقم دفعة أو تاريخ صلاحية للصنف " + itemUnitId + "." + Environment.NewLine +
                    "تعذر إنشاء دفعة فائض تلقائية (لا groups)." + Environment.NewLine +
                    "تأكد من وجود مجموعة فعّالة ثم أعد المحاولة أو أدخل الكمية في دفعة نشطة.");
            }
            ApplyToBatchRow(transaction, batchId, itemUnitId, storeId, 1, quantity, unitCost, refType, refId, effectiveDate, notes);
        }


        /// <summary>
        /// عكس أثر حركات الدفعات المرتبطة بحركة أم (بيع/شراء/هالك/تسوية/إدخال/إخراج/تحويل/إشعارات) قبل الحذف:
        /// يُعيد كمية `qty_remaining` لما كانت عليه قبل العملية، ويُحدّث جدول `batches` القديم بالمقابل.
        /// بلا استدعاء هذه الطبقة قبل حذف الحركة الأم فستبقى أرصدة الدفعات (وجدول batches) متضخمة بعد الحذف.
        /// </summary>
        public static void ReverseByRef(MySqlTransaction transaction, long refType, int refId)
        {
            // Only refId is guarded; refType is used as given.
            if (refId <= 0) return;
            EnsureTransaction(transaction);
            // For each movement of the reference, inflow quantity is taken back out of the linked
            // cost row and outflow quantity is put back. For example, an outflow of 4 adds 4 to
            // qty_remaining, and an inflow of 10 removes 10. The movement rows themselves are left
            // in place.
            Execute(transaction,
                "UPDATE inventory_batch_costs bc INNER JOIN inventory_batch_movements m ON m.id = bc.batch_movement_id " +
                "SET bc.qty_remaining = bc.qty_remaining - (CASE WHEN m.direction = 1 THEN m.qty ELSE 0 END) + (CASE WHEN m.direction = 0 THEN m.qty ELSE 0 END) " +
                "WHERE m.ref_type = @rt AND m.ref_id = @ri",
                new MySqlParameter("@rt", refType), new MySqlParameter("@ri", refId));
            // Totals inflow and outflow per batch for the reference before adjusting qty_on_hand,
            // so several movements on one batch are applied in a single step. For example, qin 10
            // and qout 3 lower qty_on_hand by 7.
            Execute(transaction,
                "UPDATE batches b INNER JOIN (SELECT m.batch_id, COALESCE(SUM(CASE WHEN m.direction = 1 THEN m.qty ELSE 0 END),0) AS qin, COALESCE(SUM(CASE WHEN m.direction = 0 THEN m.qty ELSE 0 END),0) AS qout " +
                "FROM inventory_batch_movements m WHERE m.ref_type = @rt AND m.ref_id = @ri GROUP BY m.batch_id) t ON t.batch_id = b.batch_id " +
                "SET b.qty_on_hand = b.qty_on_hand - t.qin + t.qout;",
                new MySqlParameter("@rt", refType), new MySqlParameter("@ri", refId));
        }

        private static void EnsureTransaction(MySqlTransaction? transaction)
        {
            // Every command is built on transaction.Connection, so both the transaction and its
            // connection must be present.
            if (transaction == null || transaction.Connection == null) throw new InvalidOperationException("عملية تحديث الدفعات تتطلب اتصالاً مفتوحاً مع معاملة.");
        }

        private static int GetOrCreateBatchId(MySqlTransaction transaction, int itemUnitId, int storeId, string? batchNo, DateTime? productionDate, DateTime? expiryDate, decimal unitCost, int expiryAlertDays, long refType, int refId)
        {
            // Surrounding spaces are trimmed before matching, and a blank number switches the
            // lookup to expiry date.
            string normalized = (batchNo ?? string.Empty).Trim();
            // Without a number, batches match by expiry date, with nulls mapped to '9999-12-31' so
            // two undated batches count as the same. With a number, they match by batch_no. In
            // both cases the highest batch_id wins within the unit and store.
            object? existing = string.IsNullOrEmpty(normalized)
                ? ExecuteScalar(transaction,
                    "SELECT MAX(b.batch_id) FROM batches b WHERE b.itemunit_idfk = @unit AND b.store_idfk = @store AND COALESCE(b.expiry_date,'9999-12-31') = COALESCE(@expiryDate,'9999-12-31');",
                    new MySqlParameter("@unit", itemUnitId), new MySqlParameter("@store", storeId), ToParam("@expiryDate", expiryDate))
                : ExecuteScalar(transaction,
                    "SELECT MAX(b.batch_id) FROM batches b WHERE b.itemunit_idfk = @unit AND b.store_idfk = @store AND b.batch_no = @batchNo;",
                    new MySqlParameter("@unit", itemUnitId), new MySqlParameter("@store", storeId), new MySqlParameter("@batchNo", normalized));
            // For an existing batch, IFNULL keeps stored dates when the new ones are null,
            // unit_cost is always replaced, and quantities are left alone.
            if (existing != null && existing != DBNull.Value)
            {
                int existingId = Convert.ToInt32(existing);
                // تحديث بيانات الدفعة القائمة إن تأخرت تفاصيلها (التكاليف/الصلاحية) دون المساس بالكميات.
                Execute(transaction,
                    "UPDATE batches SET production_date = IFNULL(@prodDate, production_date), expiry_date = IFNULL(@expiryDate, expiry_date), unit_cost = @cost WHERE batch_id = @id;",
                    ToParam("@prodDate", productionDate), ToParam("@expiryDate", expiryDate), new MySqlParameter("@cost", unitCost), new MySqlParameter("@id", existingId));
                return existingId;
            }

            // New rows start with zero received and on-hand quantity and status 1, and record the
            // originating reference. Non-positive alert days fall back to 30.
            Execute(transaction,
                "INSERT INTO batches (itemunit_idfk, store_idfk, batch_no, production_date, expiry_date, qty_received, qty_on_hand, unit_cost, status_idfk, expiry_alert_days, origin_ref_type, origin_ref_id) " +
                "VALUES (@unit, @store, @batchNo, @prodDate, @expiryDate, 0, 0, @cost, 1, @alertDays, @refType, @refId);",
                new MySqlParameter("@unit", itemUnitId), new MySqlParameter("@store", storeId), string.IsNullOrEmpty(normalized) ? ToParam("@batchNo") : ToParam("@batchNo", normalized), ToParam("@prodDate", productionDate), ToParam("@expiryDate", expiryDate), new MySqlParameter("@cost", unitCost), new MySqlParameter("@refType", refType), new MySqlParameter("@refId", refId), new MySqlParameter("@alertDays", expiryAlertDays > 0 ? expiryAlertDays : 30));
            // LAST_INSERT_ID is scoped to this connection, so it returns the id from the insert
            // just above.
            object? created = ExecuteScalar(transaction, "SELECT LAST_INSERT_ID();");
            int newId = created == null || created == DBNull.Value ? 0 : Convert.ToInt32(created);
            if (newId <= 0) throw new InvalidOperationException("تعذر إنشاء سجل دفعة جديدة للصنف " + itemUnitId + " في المخزن " + storeId + ": قد لا يكون للدفعة معرف صالح.");
            return newId;
        }

        /// <summary>أول دفعة فعالة في المستودع للصنف، أو 0 إذا لم توجد دفعة فعالة.</summary>
        private static int FindFirstActiveBatch(MySqlTransaction transaction, int itemUnitId, int storeId)
        {
            // Only status 1 batches count. The order puts dated batches before undated ones
            // (expiry_date IS NULL sorts false first), then earliest expiry, then production date,
            // then id.
            object? existing = ExecuteScalar(transaction,
                "SELECT b.batch_id FROM batches b WHERE b.itemunit_idfk = @unit AND b.store_idfk = @store AND b.status_idfk = 1 ORDER BY b.expiry_date IS NULL, b.expiry_date, b.production_date, b.batch_id LIMIT 1;",
                new MySqlParameter("@unit", itemUnitId), new MySqlParameter("@store", storeId));
            if (existing != null && existing != DBNull.Value) return Convert.ToInt32(existing);
            return 0;
        }

        /// <summary>
        /// يسجّل حركة دفعة واحدة: `direction` = 1 دخول {استلام/تسوية موجبة/افتتاحي} أو 0 خروج {بيع/هالك}.
        /// يُسجّل `inventory_batch_movements`، وعند الخروج يتحقق من ألا يصبح رصيد الدفعة سالباً.
        /// </summary>
        private static void ApplyToBatchRow(MySqlTransaction transaction, int batchId, int itemUnitId, int storeId, int direction, decimal quantity, decimal unitCost, long refType, int refId, DateTime effectiveDate, string? notes)
        {
            // Non-positive ids or quantities write nothing.
            if (batchId <= 0 || quantity <= 0m) return;

            // Records the current user, a cost center only when one is set above zero, and trimmed
            // notes, or null when the notes are blank.
            Execute(transaction,
                "INSERT INTO inventory_batch_movements (batch_id, itemunit_idfk, store_idfk, direction, qty, unit_cost, ref_type, ref_id, eff_date, notes, created_by, cost_center_idfk) " +
                "VALUES (@batchId, @unit, @store, @dir, @qty, @cost, @refType, @refId, @effDate, @notes, @user, @cc);",
                new MySqlParameter("@batchId", batchId), new MySqlParameter("@unit", itemUnitId), new MySqlParameter("@store", storeId),
                new MySqlParameter("@dir", direction), new MySqlParameter("@qty", quantity), new MySqlParameter("@cost", unitCost),
                new MySqlParameter("@refType", refType), new MySqlParameter("@refId", refId), new MySqlParameter("@effDate", effectiveDate),
                string.IsNullOrWhiteSpace(notes) ? ToParam("@notes") : new MySqlParameter("@notes", notes!.Trim()),
                new MySqlParameter("@user", AppSettings2.Default.CurrentUserID),
                AppSettings2.Default.CurrentCostCenterID > 0 ? new MySqlParameter("@cc", AppSettings2.Default.CurrentCostCenterID) : ToParam("@cc"));

            // For outflows, the remaining quantity is read from the cost row keyed by the movement
            // just inserted. A missing row reads as 0 and passes. Only a balance below -0.0000001
            // throws, which leaves the insert to the caller's rollback.
            if (direction == 0)
            {
                object? onHand = ExecuteScalar(transaction, "SELECT qty_remaining FROM inventory_batch_costs WHERE batch_movement_id = LAST_INSERT_ID()");
                decimal remaining = onHand == null || onHand == DBNull.Value ? 0m : Convert.ToDecimal(onHand);
                if (remaining < -0.0000001m) throw new InvalidOperationException("تجاوز رصيد الدفعة " + batchId + ": الرصيد الحالي " + remaining.ToString("0.############") + ". توقّف بلا أثر.");
            }
        }

        /// <summary>
        /// Null maps to DBNull so optional values are stored as SQL NULL.
        /// </summary>
        private static MySqlParameter ToParam(string name, object? value) => new MySqlParameter(name, value ?? (object)DBNull.Value);
        private static MySqlParameter ToParam(string name) => new MySqlParameter(name, DBNull.Value);
        /// <summary>
        /// Strips the time part, so only the calendar date reaches date columns.
        /// </summary>
        private static MySqlParameter ToParam(string name, DateTime? value) => new MySqlParameter(name, value.HasValue ? (object)value.Value.Date : DBNull.Value);

        private static void Execute(MySqlTransaction transaction, string sql, params MySqlParameter[] pars)
        {
            // Bound to the caller's transaction, so every statement in this class commits or rolls
            // back together with the parent document.
            using var cmd = new MySqlCommand(sql, transaction.Connection, transaction);
            if (pars.Length > 0) cmd.Parameters.AddRange(pars);
            cmd.ExecuteNonQuery();
        }
        private static object? ExecuteScalar(MySqlTransaction transaction, string sql, params MySqlParameter[] pars)
        {
            using var cmd = new MySqlCommand(sql, transaction.Connection, transaction);
            if (pars.Length > 0) cmd.Parameters.AddRange(pars);
            return cmd.ExecuteScalar();
        }
    }
}
