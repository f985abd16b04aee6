/*
 * Records workshop repair orders in MySQL, attaches part and labor lines to them, keeps each
 * order's stored totals in step with those lines, and turns a finished order into a posted journal
 * entry. The usual path is CreateRepairOrder, then AddPartLine and AddLaborLine, then MarkReady,
 * then SettleAndInvoiceRepairOrder. That last step recomputes totals, builds a Regs entry and sets
 * the status to Invoiced in one transaction. RecalculateTotals is the only method here that writes
 * the header's total columns, and UpdateRepairOrder, AddPartLine, AddLaborLine, MarkReady and the
 * settlement each call it. Part lines also write a negative stock movement, while labor lines
 * never touch stock.
 */
using System;
using System.Data;
using RalveDor.AppForms.Settings;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    // ============================================================
    //  WorkshopRepairOrderService
    //  إدارة ورشة الصيانة: أمر تصليح، آلات/قوالب، قطع، عمالة
    //  وفاتورة نهائية مدمجة للعميل + سداد صافي التكلفة
    // ============================================================
    public sealed class WorkshopRepairOrderService
    {
        /// <summary>
        /// Journal head type stamped on the settlement entry built in SettleAndInvoiceRepairOrder.
        /// It is public so other code can recognise entries that this service posts.
        /// </summary>
        public const int ProductionRegHeadType = 74;

        /// <summary>
        /// One data-access object per service instance, shared by every method. Multi-statement
        /// writes go through its InTransaction callback.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        // ────────────── 1. استقبال أمر تصليح ──────────────
        public RepairOrderResult CreateRepairOrder(
            int customerAccountId, string itemDescription,
            string serialNo, DateTime orderDate,
            bool isUnderWarranty, string warrantyPolicy = null,
            int storeId = 1, int assignedWorkerId = 0,
            string notes = null, int userId = 0)
        {
            // Success stays false until the transaction body finishes. A validation failure
            // therefore returns an unsuccessful result that carries only a message and a zero
            // RepairOrderID.
            var result = new RepairOrderResult();

            // A customer account id of zero or below is rejected before any database work. The
            // order header has no usable default for the customer.
            if (customerAccountId <= 0)
            {
                result.Message = "يـجب تحديد حساب العميل";
                return result;
            }
            // Null, empty or whitespace-only descriptions are refused here, which makes the later
            // Trim call safe from null.
            if (string.IsNullOrWhiteSpace(itemDescription))
            {
                result.Message = "يـجب إدخال وصف المعدة/القالب";
                return result;
            }

            try
            {
                // The code generation and the insert run inside one transaction, so the generated
                // code and the row are written together or not at all.
                _db.InTransaction((cn, tran) =>
                {
                    // The code comes from the order date's year and month, not from today. An
                    // order dated in an earlier month continues that month's numbering.
                    string orderCode = GenerateOrderCode(_db, orderDate);

                    // Optional text fields are stored as NULL when null. StoreID falls back to 1
                    // when zero or negative. The worker and user ids become NULL when zero or
                    // negative, so a missing assignment is NULL rather than 0.
                    _db.RunSql(@"INSERT INTO workshop_repair_orders
                        (OrderCode, CustomerAccountID, ItemDescription, SerialNo, OrderDate,
                         IsUnderWarranty, WarrantyPolicy, StoreID, AssignedWorkerID, Notes, CreatedByUserID)
                        VALUES
                        (@code, @custAcc, @item, @serial, @date,
                         @isWarranty, @policy, @store, @worker, @notes, @user)",
                        new MySqlParameter("@code", MySqlDbType.VarChar, 30) { Value = orderCode },
                        new MySqlParameter("@custAcc", MySqlDbType.Int32) { Value = customerAccountId },
                        new MySqlParameter("@item", MySqlDbType.VarChar, 500) { Value = itemDescription.Trim() },
                        new MySqlParameter("@serial", MySqlDbType.VarChar, 200) { Value = (object)serialNo ?? DBNull.Value },
                        new MySqlParameter("@date", MySqlDbType.Date) { Value = orderDate.Date },
                        new MySqlParameter("@isWarranty", MySqlDbType.Int32) { Value = isUnderWarranty ? 1 : 0 },
                        new MySqlParameter("@policy", MySqlDbType.VarChar, 500) { Value = (object)warrantyPolicy ?? DBNull.Value },
                        new MySqlParameter("@store", MySqlDbType.Int32) { Value = storeId > 0 ? storeId : 1 },
                        new MySqlParameter("@worker", MySqlDbType.Int32) { Value = assignedWorkerId > 0 ? (object)assignedWorkerId : DBNull.Value },
                        new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value },
                        new MySqlParameter("@user", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value }
                    );

                    // الحصول على الـ ID المولّد
                    var idObj = _db.ExecuteScalar("SELECT LAST_INSERT_ID()", null);
                    // LAST_INSERT_ID is read straight after the insert inside the same callback.
                    // That gives the auto-increment id of the row just written.
                    result.RepairOrderID = Convert.ToInt64(idObj);
                    result.OrderCode = orderCode;
                    result.Success = true;
                    result.Message = "تـم تسجيل أمر التصليح: " + orderCode;
                });

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the transaction wrapper, is logged through the
                // shared error handler. The text it returns becomes the result message, and
                // Success stays false.
                result.Message = MelroliaErrorHandling.LogFaultForResult(
                    ex, MelroliaErrorCategory.Business, "Repair Order – Create", MelroliaFaultMessages.SaveFailedTitle, "حدث خطأ أثناء التسجيل", MelroliaErrorSeverity.Error);
                return result;
            }
        }

        // ────────────── 1ب. تعديل رأس أمر تصليح محفوظ ──────────────
        /// <summary>
        /// Writes the header fields of an order that already exists, with the NULL rules of
        /// CreateRepairOrder; the caller has checked the customer and the description. The code
        /// and the lines stay; the totals are rebuilt because IsUnderWarranty feeds them.
        /// </summary>
        public RepairOrderResult UpdateRepairOrder(
            long repairOrderId, int customerAccountId, string itemDescription,
            string serialNo, DateTime orderDate,
            bool isUnderWarranty, string warrantyPolicy = null,
            int storeId = 1, int assignedWorkerId = 0,
            string notes = null)
        {
            // The result carries the id the caller passed even when the update fails, so the form
            // can keep its reference.
            var result = new RepairOrderResult { RepairOrderID = repairOrderId };

            // No validation runs here. A null itemDescription throws at Trim, and the catch below
            // turns that into an unsuccessful result.
            try
            {
                // OrderCode, Status and CreatedByUserID are left out of the SET list. Editing the
                // header therefore never renumbers the order or moves it through its workflow.
                _db.RunSql(@"UPDATE workshop_repair_orders SET
                    CustomerAccountID = @custAcc, ItemDescription = @item, SerialNo = @serial,
                    OrderDate = @date, IsUnderWarranty = @isWarranty, WarrantyPolicy = @policy,
                    StoreID = @store, AssignedWorkerID = @worker, Notes = @notes
                    WHERE RepairOrderID = @id",
                    new MySqlParameter("@custAcc", MySqlDbType.Int32) { Value = customerAccountId },
                    new MySqlParameter("@item", MySqlDbType.VarChar, 500) { Value = itemDescription.Trim() },
                    new MySqlParameter("@serial", MySqlDbType.VarChar, 200) { Value = (object)serialNo ?? DBNull.Value },
                    new MySqlParameter("@date", MySqlDbType.Date) { Value = orderDate.Date },
                    new MySqlParameter("@isWarranty", MySqlDbType.Int32) { Value = isUnderWarranty ? 1 : 0 },
                    new MySqlParameter("@policy", MySqlDbType.VarChar, 500) { Value = (object)warrantyPolicy ?? DBNull.Value },
                    new MySqlParameter("@store", MySqlDbType.Int32) { Value = storeId > 0 ? storeId : 1 },
                    new MySqlParameter("@worker", MySqlDbType.Int32) { Value = assignedWorkerId > 0 ? (object)assignedWorkerId : DBNull.Value },
                    new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value },
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId }
                );
                // This runs after the UPDATE, not inside a transaction with it. The warranty split
                // is then computed from the flag value just written.
                RecalculateTotals(repairOrderId);

                // The code is read back from the row because this method never receives it. The
                // success message then names the same code that CreateRepairOrder produced.
                result.OrderCode = Convert.ToString(_db.ExecuteScalar(
                    "SELECT OrderCode FROM workshop_repair_orders WHERE RepairOrderID = @id",
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId }));
                result.Success = true;
                result.Message = "تـم تسجيل أمر التصليح: " + result.OrderCode;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = MelroliaErrorHandling.LogFaultForResult(
                    ex, MelroliaErrorCategory.Business, "Repair Order – Update", MelroliaFaultMessages.SaveFailedTitle, "حدث خطأ أثناء التسجيل", MelroliaErrorSeverity.Error);
                return result;
            }
        }

        // ────────────── 2. إضافة قطعة تصليح ──────────────
        public bool AddPartLine(long repairOrderId, int itemUnitId,
            decimal qty, decimal salePrice, bool isWarrantyCovered,
            string notes, int userId, out string message)
        {
            // Returns true and a confirmation message on success. On any failure it returns false,
            // and the message holds either a fixed text or the exception's message.
            message = string.Empty;

            // Zero or negative order id, item unit or quantity is refused. A negative quantity
            // would otherwise turn the stock deduction below into an addition.
            if (repairOrderId <= 0 || itemUnitId <= 0 || qty <= 0)
            {
                message = "بـيانات غير مكتملة";
                return false;
            }

            try
            {
                // تحديد المخزن من أمر التصليح
                int storeId = 1; // افتراضي
                // The order's own StoreID decides which store's cost is resolved and which store
                // the stock leaves. If no StoreID is found, store 1 is used.
                object storeObj = _db.ExecuteScalar(
                    "SELECT StoreID FROM workshop_repair_orders WHERE RepairOrderID = @id",
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId });
                if (storeObj != null && storeObj != DBNull.Value)
                    storeId = Convert.ToInt32(storeObj);

                // تكلفة الوحدة: أولاً من حسابات التكلفة التقليدية
                decimal unitCost = 0m;
                // Any exception from the cost service falls through to the last recorded balance
                // cost for the unit. That fallback query does not filter by store.
                try
                {
                    unitCost = MelroliaTraditionalCostService.ResolveUnitCost(
                        itemUnitId, storeId, DateTime.Today);
                }
                catch
                {
                    // احتياطي إن تعثّر الحل التقليدي: آخر تكلفة مسجلة
                    object costObj = _db.ExecuteScalar(
                        "SELECT UnitCost FROM item_stock_balances WHERE ItemUnitID = @u ORDER BY BalanceID DESC LIMIT 1",
                        new MySqlParameter("@u", MySqlDbType.Int32) { Value = itemUnitId });
                    // When neither source yields a cost, unitCost stays 0 and the line is still
                    // saved with zero cost.
                    if (costObj != null && costObj != DBNull.Value)
                        unitCost = Convert.ToDecimal(costObj);
                }

                // Totals are rounded to three decimals, halves away from zero. For example, qty 3
                // at unit cost 1.2345 is 3.7035, which becomes TotalCost 3.704.
                decimal totalCost = Math.Round(qty * unitCost, 3, MidpointRounding.AwayFromZero);
                decimal totalSale = Math.Round(qty * salePrice, 3, MidpointRounding.AwayFromZero);

                // A caller-supplied user id wins. Otherwise the signed-in user is used, and if
                // nobody is signed in the user id is 1.
                int effectiveUserId = userId > 0 ? userId :
                    (Auth.CurrentUser != null ? Auth.CurrentUser.UserID : 1);

                // The part line and the stock movement are written in one transaction, so a part
                // is never recorded without its deduction, or the reverse.
                _db.InTransaction((cn, tran) =>
                {
                    // إدراج بند القطعة
                    _db.RunSql(@"INSERT INTO workshop_repair_parts
                        (RepairOrderID, ItemUnitID, Qty, UnitCost, TotalCost, SalePrice, TotalSale,
                         IsWarrantyCovered, StockTransactionID, Notes)
                        VALUES
                        (@roId, @itemUnit, @qty, @uCost, @tCost, @sPrice, @tSale,
                         @isWarranty, NULL, @notes)",
                        new MySqlParameter("@roId", MySqlDbType.Int64) { Value = repairOrderId },
                        new MySqlParameter("@itemUnit", MySqlDbType.Int32) { Value = itemUnitId },
                        new MySqlParameter("@qty", MySqlDbType.Decimal) { Value = qty },
                        new MySqlParameter("@uCost", MySqlDbType.Decimal) { Value = unitCost },
                        new MySqlParameter("@tCost", MySqlDbType.Decimal) { Value = totalCost },
                        new MySqlParameter("@sPrice", MySqlDbType.Decimal) { Value = salePrice },
                        new MySqlParameter("@tSale", MySqlDbType.Decimal) { Value = totalSale },
                        new MySqlParameter("@isWarranty", MySqlDbType.Int32) { Value = isWarrantyCovered ? 1 : 0 },
                        new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value }
                    );

                    // خصم المخزون مباشرة
                    _db.RunSql(@"INSERT INTO inventory_transactions
                        (ItemUnitID, StoreID, QtyChange, UnitCost, StockMovementType,
                         ReferenceID, ReferenceType, CreatedByUserID)
                        VALUES
                        (@iu, @store, -@qty, @cost, 0,
                         @ref, @refType, @user)",
                        new MySqlParameter("@iu", MySqlDbType.Int32) { Value = itemUnitId },
                        new MySqlParameter("@store", MySqlDbType.Int32) { Value = storeId },
                        new MySqlParameter("@qty", MySqlDbType.Decimal) { Value = qty },
                        new MySqlParameter("@cost", MySqlDbType.Decimal) { Value = unitCost },
                        new MySqlParameter("@ref", MySqlDbType.Int64) { Value = repairOrderId },
                        new MySqlParameter("@refType", MySqlDbType.VarChar, 50) { Value = string.Format("REPAIR_ORDER:{0}", repairOrderId) },
                        new MySqlParameter("@user", MySqlDbType.Int32) { Value = effectiveUserId }
                    );
                });

                // إعادة حساب الإجماليات
                RecalculateTotals(repairOrderId);

                // RecalculateTotals has already run by this point, so the header's TotalPartsCost
                // and TotalPartsSale include the new line.
                message = "تـمت إضافة القطعة وخصمها من المخزون";
                return true;
            }
            catch (Exception ex)
            {
                message = "فشل إضافة القطعة: " + ex.Message;
                return false;
            }
        }

        // ────────────── 3. إضافة عمالة شغل صيانة ──────────────
        public bool AddLaborLine(long repairOrderId, int workerId,
            string description, decimal hours, decimal customerCharge,
            bool isWarrantyCovered, string notes, int userId,
            decimal? explicitHourlyRate,
            out string message)
        {
            // Same contract as AddPartLine: true with a confirmation, or false with a message that
            // may include the exception text.
            message = string.Empty;

            // Worker id and hours must be positive. Zero-hour labor is refused, because it would
            // add neither cost nor charge.
            if (repairOrderId <= 0 || workerId <= 0 || hours <= 0)
            {
                message = "بـيانات غير مكتملة";
                return false;
            }

            try
            {
                // An explicit rate of zero or more overrides the worker's rate. A null or negative
                // explicit rate falls back to the worker's active hourly rate as of today.
                decimal hourlyRate = explicitHourlyRate.HasValue && explicitHourlyRate.Value >= 0m
                    ? explicitHourlyRate.Value
                    : new WorkshopWorkerRateService().GetActiveHourlyRate(workerId, DateTime.Today);
                // Both amounts are hours times a per-hour figure, so customerCharge is treated as
                // a rate, not a total. For example, 2.5 hours at rate 12 gives internal cost
                // 30.000, and at charge 40 gives 100.000.
                decimal internalCost = Math.Round(hours * hourlyRate, 3, MidpointRounding.AwayFromZero);
                decimal totalCharge = Math.Round(hours * customerCharge, 3, MidpointRounding.AwayFromZero);

                // Unlike parts, labor is a single insert with no stock movement, so no transaction
                // is opened. A null description is stored as a fixed default text instead of NULL.
                _db.RunSql(@"INSERT INTO workshop_repair_labor
                    (RepairOrderID, WorkerID, Description, Hours, HourlyRate, TotalInternalCost,
                     CustomerCharge, IsWarrantyCovered, Notes)
                    VALUES
                    (@roId, @worker, @desc, @hours, @rate, @cost,
                     @charge, @isWarranty, @notes)",
                    new MySqlParameter("@roId", MySqlDbType.Int64) { Value = repairOrderId },
                    new MySqlParameter("@worker", MySqlDbType.Int32) { Value = workerId },
                    new MySqlParameter("@desc", MySqlDbType.VarChar, 500) { Value = (object)description ?? "صيانة" },
                    new MySqlParameter("@hours", MySqlDbType.Decimal) { Value = hours },
                    new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = hourlyRate },
                    new MySqlParameter("@cost", MySqlDbType.Decimal) { Value = internalCost },
                    new MySqlParameter("@charge", MySqlDbType.Decimal) { Value = totalCharge },
                    new MySqlParameter("@isWarranty", MySqlDbType.Int32) { Value = isWarrantyCovered ? 1 : 0 },
                    new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value }
                );

                // The header is recalculated after the insert so TotalLaborHours and
                // TotalLaborCharge include this line.
                RecalculateTotals(repairOrderId);
                message = "تـمت إضافة شغل الصيانة";
                return true;
            }
            catch (Exception ex)
            {
                message = "فشل إضافة شغل الصيانة: " + ex.Message;
                return false;
            }
        }

        // ────────────── 4. حساب الإجماليات ──────────────
        public void RecalculateTotals(long repairOrderId)
        {
            // إجمالي القطع
            var tblParts = new DataTable();
            // COALESCE makes an order with no part lines produce zeros rather than NULLs, so the
            // conversions below never meet DBNull.
            _db.GetData(@"SELECT 
                COALESCE(SUM(TotalCost), 0) AS TotalPartsCost,
                COALESCE(SUM(TotalSale), 0) AS TotalPartsSale,
                COALESCE(SUM(CASE WHEN IsWarrantyCovered = 1 THEN TotalSale ELSE 0 END), 0) AS WarrantyPartsSale
                FROM workshop_repair_parts WHERE RepairOrderID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId } }, tblParts);

            decimal partsCost = 0m, partsSale = 0m, warrantyPartsSale = 0m;
            // An aggregate without GROUP BY returns one row, so this check only guards against an
            // empty result from the data layer.
            if (tblParts.Rows.Count > 0)
            {
                partsCost = Convert.ToDecimal(tblParts.Rows[0]["TotalPartsCost"]);
                partsSale = Convert.ToDecimal(tblParts.Rows[0]["TotalPartsSale"]);
                warrantyPartsSale = Convert.ToDecimal(tblParts.Rows[0]["WarrantyPartsSale"]);
            }

            // إجمالي العمالة
            var tblLabor = new DataTable();
            // Labor totals are summed the same way. CustomerCharge here already holds hours times
            // the per-hour charge stored by AddLaborLine.
            _db.GetData(@"SELECT 
                COALESCE(SUM(Hours), 0) AS TotalHours,
                COALESCE(SUM(CustomerCharge), 0) AS TotalCharge,
                COALESCE(SUM(CASE WHEN IsWarrantyCovered = 1 THEN CustomerCharge ELSE 0 END), 0) AS WarrantyCharge
                FROM workshop_repair_labor WHERE RepairOrderID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId } }, tblLabor);

            decimal totalHours = 0m, totalLaborCharge = 0m, warrantyLaborCharge = 0m;
            if (tblLabor.Rows.Count > 0)
            {
                totalHours = Convert.ToDecimal(tblLabor.Rows[0]["TotalHours"]);
                totalLaborCharge = Convert.ToDecimal(tblLabor.Rows[0]["TotalCharge"]);
                warrantyLaborCharge = Convert.ToDecimal(tblLabor.Rows[0]["WarrantyCharge"]);
            }

            // حساب الضمان
            object warrantyObj = _db.ExecuteScalar(
                "SELECT IsUnderWarranty FROM workshop_repair_orders WHERE RepairOrderID = @id",
                new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId });
            // A missing order reads as not under warranty. The totals are then still written by
            // the UPDATE below, which simply matches no row.
            bool isUnderWarranty = warrantyObj != null && Convert.ToInt32(warrantyObj) == 1;

            // TotalAmount is the customer-facing value, sale prices plus labor charges. Costs are
            // stored separately and never enter the customer's due amount.
            decimal totalAmount = partsSale + totalLaborCharge;
            decimal lineWarrantyAmount = warrantyPartsSale + warrantyLaborCharge;

            // البنود المعلّمة بالضمان أولاً، وإلا فالأمر كله إن كان تحت الضمان
            decimal warrantyCovered = lineWarrantyAmount > 0m ? lineWarrantyAmount : (isUnderWarranty ? totalAmount : 0m);
            // Clamped at zero so the due amount never goes negative, even if the covered amount
            // exceeds the total.
            decimal customerDue = Math.Max(0m, totalAmount - warrantyCovered);

            // Every total column is rewritten from the line tables on each call, so repeated calls
            // give the same values.
            _db.RunSql(@"UPDATE workshop_repair_orders SET
                TotalPartsCost = @pc, TotalPartsSale = @ps,
                TotalLaborHours = @th, TotalLaborCharge = @lc,
                TotalAmount = @ta, WarrantyCoveredAmount = @wa,
                CustomerDueAmount = @cd
                WHERE RepairOrderID = @rid",
                new MySqlParameter("@pc", MySqlDbType.Decimal) { Value = partsCost },
                new MySqlParameter("@ps", MySqlDbType.Decimal) { Value = partsSale },
                new MySqlParameter("@th", MySqlDbType.Decimal) { Value = totalHours },
                new MySqlParameter("@lc", MySqlDbType.Decimal) { Value = totalLaborCharge },
                new MySqlParameter("@ta", MySqlDbType.Decimal) { Value = totalAmount },
                new MySqlParameter("@wa", MySqlDbType.Decimal) { Value = warrantyCovered },
                new MySqlParameter("@cd", MySqlDbType.Decimal) { Value = customerDue },
                new MySqlParameter("@rid", MySqlDbType.Int64) { Value = repairOrderId }
            );
        }

        // ────────────── 5. جاهز للاستلام ──────────────
        public bool MarkReady(long repairOrderId, int userId, out string message)
        {
            // Totals are refreshed before the status changes, so a ready order shows current
            // amounts.
            message = string.Empty;
            try
            {
                RecalculateTotals(repairOrderId);
                // Only Received or InProgress orders move to Ready and get a FinishedDate. The row
                // count is not checked, so for any other status nothing changes but the method
                // still returns true with the ready message.
                _db.RunSql(@"UPDATE workshop_repair_orders SET
                    Status = 'Ready', FinishedDate = NOW()
                    WHERE RepairOrderID = @id AND Status IN ('Received','InProgress')",
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId });
                message = "الأمر جاهز للاستلام";
                return true;
            }
            catch (Exception ex)
            {
                message = "فشل تحديث الحالة: " + ex.Message;
                return false;
            }
        }

        // ────────────── 6. إصدار فاتورة نهائية للعميل ──────────────
        // تسوية محاسبية لأمر التصليح (قطع + شغل صيانة):
        //   - قطع: تُحمّل على حساب المخزون، والمغطاة بالضمان على حساب الضمان
        //   - عمالة تحت الضمان: تكلفة الشغل للحسابات الداخلية
        //   - العميل: صافي المستحق فقط
        public RepairOrderResult SettleAndInvoiceRepairOrder(long repairOrderId, int userId)
        {
            // Success is only set inside the transaction body. Every early return and every
            // exception leaves it false.
            var result = new RepairOrderResult { RepairOrderID = repairOrderId };

            try
            {
                // Totals are refreshed first, so CustomerDueAmount and the cost columns read below
                // match the current lines.
                RecalculateTotals(repairOrderId);

                var tbl = new DataTable();
                // The inner join means an order whose customer account no longer exists is
                // reported as not found.
                _db.GetData(@"SELECT ro.*, acc.AccountName AS CustomerName, acc.AccountID AS CustomerAccId
                    FROM workshop_repair_orders ro
                    INNER JOIN accounts acc ON acc.AccountID = ro.CustomerAccountID
                    WHERE ro.RepairOrderID = @id",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId } }, tbl);

                if (tbl.Rows.Count == 0)
                {
                    result.Message = "أمر التصليح غير موجود";
                    return result;
                }

                var row = tbl.Rows[0];
                // This first status check gives a plain message without logging. A second check
                // inside the transaction repeats it against the row as it stands when posting
                // starts.
                if (Convert.ToString(row["Status"]) == "Invoiced")
                {
                    result.Message = "الأمر مصدر فاتورته بالفعل";
                    return result;
                }

                string orderCode = Convert.ToString(row["OrderCode"]);
                int customerAccId = Convert.ToInt32(row["CustomerAccId"]);
                decimal partsCost = Convert.ToDecimal(row["TotalPartsCost"]);
                decimal partsSale = Convert.ToDecimal(row["TotalPartsSale"]);
                decimal laborHours = Convert.ToDecimal(row["TotalLaborHours"]);
                decimal laborCharge = Convert.ToDecimal(row["TotalLaborCharge"]);
                // CustomerDueAmount already has the warranty share removed by RecalculateTotals.
                // It is the only amount posted against the customer.
                decimal customerDue = Convert.ToDecimal(row["CustomerDueAmount"]);

                // تكلفة الشغل الداخلية تحت الضمان
                decimal warrantyLaborCost = Convert.ToDecimal(_db.ExecuteScalar(@"
                    SELECT COALESCE(SUM(TotalInternalCost), 0) FROM workshop_repair_labor
                    WHERE RepairOrderID = @id AND IsWarrantyCovered = @w",
                    new MySqlParameter("@w", MySqlDbType.Int32) { Value = 1 },
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId }) ?? 0m);

                // تكلفة القطع تحت الضمان
                decimal warrantyPartsCost = Convert.ToDecimal(_db.ExecuteScalar(@"
                    SELECT COALESCE(SUM(Qty * UnitCost), 0) FROM workshop_repair_parts
                    WHERE RepairOrderID = @id AND IsWarrantyCovered = @w",
                    new MySqlParameter("@w", MySqlDbType.Int32) { Value = 1 },
                    new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId }) ?? 0m);

                // القطع غير المغطاة بالضمان
                decimal nonWarrantyPartsCost = partsCost - warrantyPartsCost;
                // The clamp keeps the non-warranty line from going negative when the warranty sum
                // exceeds partsCost because of that rounding difference.
                if (nonWarrantyPartsCost < 0) nonWarrantyPartsCost = 0;

                // الحسابات الداخلية
                var settings = new PostingAccountSettingsService();
                // The revenue account is resolved once before the transaction and is used only for
                // the customer's due line.
                int serviceRevId = settings.ResolveAccount(
                    PostingAccountSettingsService.AccountKeyServiceRevenue, 0, "WS-SERVICE-REVENUE");

                // المستخدم الفعلي
                int effectiveUserId = userId > 0 ? userId :
                    (Auth.CurrentUser != null ? Auth.CurrentUser.UserID : 1);

                int regHeadId = 0;
                string regCode = string.Empty;

                // The journal and the Invoiced status are written in this one callback, so an
                // order is never marked Invoiced without its entry when an entry is needed.
                _db.InTransaction((cn, tran) =>
                {
                    object statusObj = _db.ExecuteScalar(
                        "SELECT Status FROM workshop_repair_orders WHERE RepairOrderID = @id",
                        new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId });
                    // A concurrent settlement that has already finished is caught here. Throwing
                    // rolls back and sends the case to the logged catch path.
                    if (statusObj != null && string.Equals(Convert.ToString(statusObj), "Invoiced", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("الأمر مصدر فاتورته بالفعل");

                    DateTime today = DateTime.Today;
                    // The entry is dated today, not the order date, and takes the fiscal year that
                    // EnsureOpenYearForDate returns for today.
                    int fiscYear = new FiscalYear().EnsureOpenYearForDate(today);

                    // ═══════════════════════════════════════════════
                    // تسوية محاسبية (قيد داخلي)
                    // ═══════════════════════════════════════════════
                    if (partsCost > 0 || warrantyLaborCost > 0 || customerDue > 0)
                    {
                        var regs = new Regs();
                        regs.RegHeadType = WorkshopRepairOrderService.ProductionRegHeadType;
                        regs.CreatedDate = today.Date;
                        regs.FiscalYearID = fiscYear;
                        regs.UserID = effectiveUserId;
                        regs.RegHeadRef = repairOrderId;
                        regs.RegHeadStatus = Dbkeys.STATUS_POSTED;
                        regs.RegHeadNotes = "تسوية أمر تصليح/قالب: " + orderCode;
                        // The details table has to be initialised before AddRegDetail adds rows to
                        // Dt_Details.
                        regs.InitializeDetailsTable();

                        int count = 1;

                        // تسوية تكلفة القطع
                        if (partsCost > 0)
                        {
                            int cartonsAccId = settings.ResolveAccount(
                                PostingAccountSettingsService.AccountKeyInventorySupplies, 0, "WS-INVENTORY-SUPPLIES");

                            // القطع المغطاة بالضمان → حساب الضمان
                            if (warrantyPartsCost > 0)
                            {
                                int warrantyAccId = settings.ResolveAccount(
                                    PostingAccountSettingsService.AccountKeySalesServiceRevenue, 0, "WS-WARRANTY");
                                WorkshopRepairOrderService.AddRegDetail(regs, warrantyAccId, warrantyPartsCost, 0,
                                    "ضمان قطع: " + orderCode, orderCode, count++);
                            }

                            // القطع غير المغطاة بالضمان → حساب قطع الغيار المصروفة
                            if (nonWarrantyPartsCost > 0)
                            {
                                int cuttedAccId = settings.ResolveAccount(
                                    PostingAccountSettingsService.AccountKeyCuttedSpareParts, 0, "WS-CUTTED-SPARE-PARTS");
                                WorkshopRepairOrderService.AddRegDetail(regs, cuttedAccId, nonWarrantyPartsCost, 0,
                                    "مجحن: " + orderCode, orderCode, count++);
                            }

                            // الطرف الدائن: حساب المخزون
                            WorkshopRepairOrderService.AddRegDetail(regs, cartonsAccId, 0, partsCost,
                                "تحميل كرتوكس: " + orderCode, orderCode, count++);
                        }

                        // تسوية تكلفة الشغل تحت الضمان
                        if (warrantyLaborCost > 0)
                        {
                            int warrantyAccId = settings.ResolveAccount(
                                PostingAccountSettingsService.AccountKeySalesServiceRevenue, 0, "WS-WARRANTY");
                            int technicianCostAccId = settings.ResolveAccount(
                                PostingAccountSettingsService.AccountKeyTechnicianSpareCost, 0, "WS-TECH-SPARE-COST");

                            WorkshopRepairOrderService.AddRegDetail(regs, warrantyAccId, warrantyLaborCost, 0,
                                "ضمان شغل: " + orderCode, orderCode, count++);
                            WorkshopRepairOrderService.AddRegDetail(regs, technicianCostAccId, 0, warrantyLaborCost,
                                "تكلفة قطع صيانة: " + orderCode, orderCode, count++);
                        }

                        // إيراد العميل (صافي المستحق)
                        if (customerDue > 0)
                        {
                            WorkshopRepairOrderService.AddRegDetail(regs, customerAccId, customerDue, 0,
                                "صيانة/قالب: " + orderCode, orderCode, count++);
                            WorkshopRepairOrderService.AddRegDetail(regs, serviceRevId, 0, customerDue,
                                "إيراد سداد: " + orderCode, orderCode, count++);
                        }

                        // The callback's connection and transaction are passed in, so the entry
                        // commits or rolls back together with the status update below.
                        regs.SaveManualRegInTransaction(false, cn, tran);
                        regHeadId = regs.RegHeadID;
                        regCode = regs.RegHeadCode;
                    }

                    // ═══════════════════════════════════════════════
                    // تحديث أمر التصليح
                    // ═══════════════════════════════════════════════
                    _db.RunSql(@"UPDATE workshop_repair_orders SET
                        Status = 'Invoiced',
                        RegHeadID = @regId
                        WHERE RepairOrderID = @id",
                        new MySqlParameter("@regId", MySqlDbType.Int32) { Value = regHeadId > 0 ? (object)regHeadId : DBNull.Value },
                        new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId });

                    result.Success = true;
                    result.RegHeadID = regHeadId;
                    result.OrderCode = orderCode;
                    // The message names the entry code when a journal was saved. Otherwise it only
                    // reports the order as completed.
                    result.Message = regHeadId > 0
                        ? "تم إصدار فاتورة/تسوية الأمر: " + orderCode + " كقيد رقم " + regCode
                        : "تم تسجيل أمر التصليح كمكتمل: " + orderCode;
                });

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from inside the transaction, including the repeated-status check, end
                // up here as a logged fault with Success false.
                result.Message = MelroliaErrorHandling.LogFaultForResult(
                    ex, MelroliaErrorCategory.Business, "Repair Order – Settle / Invoice", MelroliaFaultMessages.SaveFailedTitle, "حدث خطأ أثناء التسوية", MelroliaErrorSeverity.Error);
                return result;
            }
        }

        // ────────────── 7. جلب أمر تصليح ──────────────
        public RepairOrderDto GetRepairOrder(long repairOrderId)
        {
            // Returns null when no order matches the id, or when its customer account is missing
            // because of the inner join.
            var tbl = new DataTable();
            // The worker is left-joined, so an order with no assigned worker still loads, with a
            // null WorkerName.
            _db.GetData(@"SELECT ro.*, acc.AccountName AS CustomerName,
                w.WorkerName
                FROM workshop_repair_orders ro
                INNER JOIN accounts acc ON acc.AccountID = ro.CustomerAccountID
                LEFT JOIN workshop_workers w ON w.WorkerID = ro.AssignedWorkerID
                WHERE ro.RepairOrderID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId } }, tbl);

            if (tbl.Rows.Count == 0) return null;

            var r = tbl.Rows[0];
            // Nullable columns become null in the DTO. The total columns are converted directly,
            // so they rely on RecalculateTotals or column defaults having filled them.
            return new RepairOrderDto
            {
                RepairOrderID = Convert.ToInt64(r["RepairOrderID"]),
                OrderCode = Convert.ToString(r["OrderCode"]),
                CustomerAccountID = Convert.ToInt32(r["CustomerAccountID"]),
                CustomerName = Convert.ToString(r["CustomerName"]),
                ItemDescription = Convert.ToString(r["ItemDescription"]),
                SerialNo = r["SerialNo"] == DBNull.Value ? null : Convert.ToString(r["SerialNo"]),
                OrderDate = Convert.ToDateTime(r["OrderDate"]),
                Status = Convert.ToString(r["Status"]),
                IsUnderWarranty = Convert.ToInt32(r["IsUnderWarranty"]) == 1,
                WarrantyPolicy = r["WarrantyPolicy"] == DBNull.Value ? null : Convert.ToString(r["WarrantyPolicy"]),
                TotalPartsCost = Convert.ToDecimal(r["TotalPartsCost"]),
                TotalPartsSale = Convert.ToDecimal(r["TotalPartsSale"]),
                TotalLaborHours = Convert.ToDecimal(r["TotalLaborHours"]),
                TotalLaborCharge = Convert.ToDecimal(r["TotalLaborCharge"]),
                TotalAmount = Convert.ToDecimal(r["TotalAmount"]),
                WarrantyCoveredAmount = Convert.ToDecimal(r["WarrantyCoveredAmount"]),
                CustomerDueAmount = Convert.ToDecimal(r["CustomerDueAmount"]),
                InvoiceID = r["InvoiceID"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["InvoiceID"]),
                RegHeadID = r["RegHeadID"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["RegHeadID"]),
                StoreID = Convert.ToInt32(r["StoreID"]),
                AssignedWorkerID = r["AssignedWorkerID"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["AssignedWorkerID"]),
                WorkerName = r["WorkerName"] == DBNull.Value ? null : Convert.ToString(r["WorkerName"]),
                Notes = r["Notes"] == DBNull.Value ? null : Convert.ToString(r["Notes"])
            };
        }

        // ────────────── 8. قوائم ──────────────
        public DataTable GetRepairOrders()
        {
            // Every order is returned, newest id first, with no status or date filter. Orders
            // whose customer account is missing are left out by the join.
            var tbl = new DataTable();
            _db.GetData(@"SELECT ro.*, acc.AccountName AS CustomerName
                FROM workshop_repair_orders ro
                INNER JOIN accounts acc ON acc.AccountID = ro.CustomerAccountID
                ORDER BY ro.RepairOrderID DESC",
                null, tbl);
            return tbl;
        }

        /// <summary>
        /// Raw part lines in whatever order the database returns them. Column names match the
        /// INSERT in AddPartLine.
        /// </summary>
        public DataTable GetOrderParts(long repairOrderId)
        {
            var tbl = new DataTable();
            _db.GetData("SELECT * FROM workshop_repair_parts WHERE RepairOrderID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId } }, tbl);
            return tbl;
        }

        /// <summary>
        /// Raw labor lines for one order. CustomerCharge holds the line total, not the per-hour
        /// charge passed to AddLaborLine.
        /// </summary>
        public DataTable GetOrderLabor(long repairOrderId)
        {
            var tbl = new DataTable();
            _db.GetData("SELECT * FROM workshop_repair_labor WHERE RepairOrderID = @id",
                new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = repairOrderId } }, tbl);
            return tbl;
        }

        // ────────────── واجهات مختصرة ──────────────
        public bool AddPart(long repairOrderId, int itemUnitId, decimal qty, decimal salePrice,
            bool isWarrantyCovered, string notes, int userId, out string message)
        {
            // Pass-through kept so callers can use the shorter name. It behaves exactly like
            // AddPartLine.
            return AddPartLine(repairOrderId, itemUnitId, qty, salePrice, isWarrantyCovered, notes, userId, out message);
        }

        public bool IssueCustomerInvoice(long repairOrderId, int userId, out string msg)
        {
            // Runs the full settlement and reduces its result to a success flag and a message.
            var res = SettleAndInvoiceRepairOrder(repairOrderId, userId);
            msg = res.Message;
            return res.Success;
        }

        public bool PostWarrantyCostSettlement(long repairOrderId, int fyId, int userId, out string msg)
        {
            // Runs the same full settlement as IssueCustomerInvoice. The fiscal year comes from
            // the settlement's own lookup for today.
            var res = SettleAndInvoiceRepairOrder(repairOrderId, userId);
            msg = res.Message;
            return res.Success;
        }

        // ────────────── مساعدات ──────────────
        private static string GenerateOrderCode(DatabaseAccess db, DateTime date)
        {
            // The prefix fixes the year and month, for example WS-yyyyMM- with the order date's
            // digits.
            string prefix = string.Format("WS-{0:yyyyMM}-", date);
            // The text after the last hyphen of each matching code is cast to a number, and the
            // maximum plus one is taken. With no codes yet for the month, COALESCE gives 0 + 1 =
            // 1.
            object val = db.ExecuteScalar(
                "SELECT COALESCE(MAX(CAST(SUBSTRING_INDEX(OrderCode, '-', -1) AS UNSIGNED)), 0) + 1 FROM workshop_repair_orders WHERE OrderCode LIKE @p",
                new MySqlParameter("@p", MySqlDbType.VarChar, 30) { Value = prefix + "%" });
            int next = Convert.ToInt32(val);
            // D4 zero-pads to four digits, so 13 becomes 0013. A suffix above 9999 simply prints
            // with more digits.
            return string.Format("{0}{1:D4}", prefix, next);
        }

        private static void AddRegDetail(Regs regs, int accId, decimal debit, decimal credit,
            string arpName, string econNu, int countNu, int costCenterId = 0)
        {
            // Each call appends one line to the entry's detail table. Only one of debit or credit
            // is non-zero in every call made here.
            DataRow row = regs.Dt_Details.NewRow();
            row["ItemNatuerID"] = accId;
            row["ItemDebit"] = debit;
            row["ItemCredit"] = credit;
            row["ItempARPName"] = arpName;
            row["FlagType"] = "normal";
            row["DetailsType"] = countNu;
            row["econNumber"] = econNu;
            // Zero and negative cost centre ids both store 0. The settlement never passes one, so
            // every line gets 0.
            row["CostCenterID"] = costCenterId > 0 ? costCenterId : 0;
            regs.Dt_Details.Rows.Add(row);
        }

        // ────────────── نماذج البيانات ──────────────
        public sealed class RepairOrderResult
        {
            /// <summary>
            /// Defaults to false, so only code paths that explicitly succeed report success.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            public long RepairOrderID { get; set; }
            public string OrderCode { get; set; }
            public long InvoiceID { get; set; }
            public int RegHeadID { get; set; }
        }

        /// <summary>
        /// Read model filled by GetRepairOrder. Its nullable ids mirror the columns that may hold
        /// NULL.
        /// </summary>
        public sealed class RepairOrderDto
        {
            public long RepairOrderID { get; set; }
            public string OrderCode { get; set; }
            public int CustomerAccountID { get; set; }
            public string CustomerName { get; set; }
            public string ItemDescription { get; set; }
            public string SerialNo { get; set; }
            public DateTime OrderDate { get; set; }
            public string Status { get; set; }
            public bool IsUnderWarranty { get; set; }
            public string WarrantyPolicy { get; set; }
            public decimal TotalPartsCost { get; set; }
            public decimal TotalPartsSale { get; set; }
            public decimal TotalLaborHours { get; set; }
            public decimal TotalLaborCharge { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal WarrantyCoveredAmount { get; set; }
            public decimal CustomerDueAmount { get; set; }
            /// <summary>
            /// Nullable because the column may be NULL. It is mapped from the row without being set
            /// anywhere in this service.
            /// </summary>
            public long? InvoiceID { get; set; }
            /// <summary>
            /// Holds the settlement entry id, or null when the order is not settled or was settled
            /// without an entry.
            /// </summary>
            public int? RegHeadID { get; set; }
            public int StoreID { get; set; }
            /// <summary>
            /// Null when no worker is assigned, which CreateRepairOrder and UpdateRepairOrder store
            /// for any id of zero or below.
            /// </summary>
            public int? AssignedWorkerID { get; set; }
            public string WorkerName { get; set; }
            public string Notes { get; set; }
        }
    }
}
