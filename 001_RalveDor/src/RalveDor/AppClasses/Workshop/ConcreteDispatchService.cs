/*
 * Records and updates truck dispatches of concrete against orders in MySQL, and reads the lists
 * that dispatch screens need. The write methods (save, confirm delivery, reassign vehicle) each
 * run all their steps inside one database transaction. Inside it they lock the dispatch row with
 * FOR UPDATE, check that the plant day is still open, write the changes, and then refresh the
 * order's delivered quantity through the shared static RecomputeOrderDelivered. Errors are not
 * thrown to the caller: they come back as a SaveResult with Success false and a reported message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Workshop
{
    public sealed class ConcreteDispatchService
    {
        /// <summary>
        /// Database helper used by every method here; the read methods and the InTransaction
        /// wrapper both go through it.
        /// </summary>
        private readonly RalveDor.Classes.DatabaseAccess _db = new RalveDor.Classes.DatabaseAccess();

        /// <summary>
        /// Builds the WHERE clause from only the filters given and binds each value as a parameter.
        /// With includeClosed true and no other filters, every dispatch row is returned, newest
        /// dispatch_time first.
        /// </summary>
        public DataTable GetDispatches(long? orderId = null, bool includeClosed = false, DateTime? fromDate = null, DateTime? toDate = null)
        {
            var dt = new DataTable();
            var wheres = new List<string>();
            var pars = new List<MySqlParameter>();
            // A missing, zero or negative orderId adds no order filter at all, so it means "all
            // orders", not "no orders".
            if (orderId.HasValue && orderId.Value > 0) { wheres.Add("d.`order_id` = @order"); pars.Add(new MySqlParameter("@order", MySqlDbType.Int64) { Value = orderId.Value }); }
            // SQL NOT IN also drops rows whose status is NULL, because the comparison is unknown
            // rather than true.
            if (!includeClosed) wheres.Add("d.`status` NOT IN ('closed')");
            // The lower bound is cut to midnight, so any time passed in still includes the whole
            // first day.
            if (fromDate.HasValue) { wheres.Add("d.`dispatch_time` >= @from"); pars.Add(new MySqlParameter("@from", MySqlDbType.DateTime) { Value = fromDate.Value.Date }); }
            // The upper bound becomes the last second of the given day: a toDate at any time of
            // day turns into 23:59:59 of that same day. Fractional seconds after that instant
            // would fall outside.
            if (toDate.HasValue) { wheres.Add("d.`dispatch_time` <= @to"); pars.Add(new MySqlParameter("@to", MySqlDbType.DateTime) { Value = toDate.Value.Date.AddDays(1).AddSeconds(-1) }); }
            // Joined with AND, so every filter must match. An empty list leaves the query with no
            // WHERE.
            string where = wheres.Count > 0 ? "WHERE " + string.Join(" AND ", wheres) : string.Empty;
            // The LEFT JOIN keeps dispatches whose vehicle row is missing (the vehicle columns are
            // then NULL). The INNER JOINs drop any dispatch without a matching order or product.
            _db.GetData(@"
SELECT d.*, v.`vehicle_code`, v.`vehicle_plate`, v.`vehicle_type`,
       cp.`product_name` AS concrete_name,
       o.`quantity_ordered` AS order_qty_m3
FROM `concrete_dispatches` d
LEFT JOIN `concrete_vehicles` v ON v.`vehicle_id` = d.`vehicle_id`
INNER JOIN `concrete_orders` o ON o.`order_id` = d.`order_id`
INNER JOIN `concrete_products` cp ON cp.`product_id` = o.`product_id`
" + where + @"
ORDER BY d.`dispatch_time` DESC;", pars.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// Returns the raw dispatch row, or null when the id is zero or negative or no row exists;
        /// callers must check for null.
        /// </summary>
        public DataRow GetDispatchById(long dispatchId)
        {
            if (dispatchId <= 0) return null;
            var dt = new DataTable();
            _db.GetData(@"SELECT * FROM `concrete_dispatches` WHERE `dispatch_id` = @id LIMIT 1;",
                new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = dispatchId } }, dt);
            return dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        /// <summary>
        /// Adds a new dispatch when dispatchId is zero or less, otherwise edits the existing one.
        /// Returns a SaveResult rather than throwing.
        /// </summary>
        public SaveResult SaveDispatch(
            long dispatchId,
            long orderId,
            int vehicleId,
            int? driverId,
            decimal loadedQtyM3,
            DateTime dispatchTime,
            string ticketNumber,
            string notes,
            int currentUserId)
        {
            // Success starts false, so each early return below is a failed result that carries
            // only a validation message. No database work has been done at that point.
            var res = new SaveResult { DispatchId = dispatchId };
            if (orderId <= 0) { res.Message = ConcreteMelroliaTerms.UiValidationOrderRequired; return res; }
            if (vehicleId <= 0) { res.Message = ConcreteMelroliaTerms.UiValidationVehicle; return res; }
            if (loadedQtyM3 <= 0) { res.Message = ConcreteMelroliaTerms.UiValidationLoadQty; return res; }
            // Null ticket and notes become empty strings after trimming, so the blank-ticket check
            // further on covers null, empty and whitespace alike.
            ticketNumber = (ticketNumber ?? string.Empty).Trim();
            notes = (notes ?? string.Empty).Trim();

            try
            {
                // All reads and writes in the lambda share this connection and transaction.
                // Anything thrown inside ends up in the catch below as a failed result.
                _db.InTransaction((conn, tx) =>
                {
                    // The day of the new dispatch time must be open; for an edit, the day of the
                    // stored time is checked as well.
                    PlantDailyClosingService.EnsureDayOpen(conn, tx, dispatchTime);

                    if (dispatchId > 0)
                    {
                        // FOR UPDATE locks the existing row for the rest of the transaction, so it
                        // cannot change between this check and the UPDATE.
                        using (var lc = new MySqlCommand(
                                   @"SELECT `dispatch_time` FROM `concrete_dispatches` WHERE `dispatch_id` = @id FOR UPDATE;", conn, tx))
                        {
                            lc.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = dispatchId });
                            var o = lc.ExecuteScalar();
                            if (o == null || o == DBNull.Value)
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(ConcreteMelroliaTerms.ErrDispatchNotFound));
                            // Checking the stored time as well stops an edit from moving a
                            // dispatch out of a day that is already closed.
                            PlantDailyClosingService.EnsureDayOpen(conn, tx, Convert.ToDateTime(o));
                        }
                        // Runs before any write, so a dispatch already posted is refused before it
                        // is changed.
                        ConcreteDeliveryPostingService.EnsureDispatchNotPosted(
                            conn,
                            tx,
                            dispatchId,
                            ConcreteMelroliaTerms.ErrDispatchPostedToJournalEditOrDelete);
                    }

                    // Stays 0 when the vehicle row is missing or its capacity is NULL, and the
                    // capacity check below is then skipped.
                    decimal vehicleCapacity = 0m;
                    using (var capCmd = new MySqlCommand(
                               @"SELECT `load_capacity_m3` FROM `concrete_vehicles` WHERE `vehicle_id` = @vid LIMIT 1;", conn, tx))
                    {
                        capCmd.Parameters.Add(new MySqlParameter("@vid", MySqlDbType.Int32) { Value = vehicleId });
                        var val = capCmd.ExecuteScalar();
                        if (val != null && val != DBNull.Value)
                            vehicleCapacity = Convert.ToDecimal(val, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // Example: 9 m3 loaded on a vehicle with 8 m3 capacity is rejected, while a
                    // vehicle with no capacity set accepts any load.
                    if (vehicleCapacity > 0m && loadedQtyM3 > vehicleCapacity)
                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                            string.Format(ConcreteMelroliaTerms.ErrDispatchLoadExceedsVehicleCapacity, loadedQtyM3, vehicleCapacity)));

                    if (dispatchId <= 0)
                    {
                        string dispatchCode = ConcreteMelroliaTerms.AutoDispatchCodePending;
                        // Takes the digits from the third character of each code that starts with
                        // DI and finds the highest number. Example: if the highest is DI0041, then
                        // nextSeq is 42 and the code is the prefix plus "0042".
                        using (var seq = new MySqlCommand(
                                   @"SELECT MAX(CAST(SUBSTRING(`dispatch_code`,3) AS UNSIGNED)) FROM `concrete_dispatches` WHERE `dispatch_code` LIKE 'DI%';", conn, tx))
                        {
                            var maxRes = seq.ExecuteScalar();
                            int nextSeq = 1;
                            // MAX over no matching rows gives NULL, so the first dispatch code
                            // gets sequence 1.
                            if (maxRes != null && maxRes != DBNull.Value)
                                nextSeq = Convert.ToInt32(maxRes) + 1;
                            // "D4" pads to at least four digits; from 10000 upward the number
                            // simply gets longer.
                            dispatchCode = ConcreteMelroliaTerms.AutoDispatchCodePrefix + nextSeq.ToString("D4");
                        }

                        // Only new dispatches get an automatic ticket, built from the dispatch
                        // code; edits keep whatever ticket was passed.
                        if (string.IsNullOrWhiteSpace(ticketNumber))
                            ticketNumber = ConcreteMelroliaTerms.AutoTicketNumberPrefix + dispatchCode;

                        // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                        // connection. ExecuteScalar returns the new id from the SELECT, because
                        // the INSERT returns no rows.
                        using (var ins = new MySqlCommand(@"
                            INSERT INTO `concrete_dispatches`
                              (`dispatch_code`,`order_id`,`vehicle_id`,`driver_id`,`loaded_qty_m3`,
                               `dispatch_time`,`ticket_number`,`notes`,`created_by_user_id`)
                            VALUES
                              (@code,@order,@vid,@did,@qty,@t,@tn,@notes,@u);
                            SELECT LAST_INSERT_ID();", conn, tx))
                        {
                            ins.Parameters.Add(new MySqlParameter("@code", MySqlDbType.VarChar, 30) { Value = dispatchCode });
                            ins.Parameters.Add(new MySqlParameter("@order", MySqlDbType.Int64) { Value = orderId });
                            ins.Parameters.Add(new MySqlParameter("@vid", MySqlDbType.Int32) { Value = vehicleId });
                            // A null, zero or negative driver is stored as NULL rather than as an
                            // id.
                            ins.Parameters.Add(new MySqlParameter("@did", MySqlDbType.Int32) { Value = driverId.HasValue && driverId.Value > 0 ? (object)driverId.Value : DBNull.Value });
                            ins.Parameters.Add(new MySqlParameter("@qty", MySqlDbType.Decimal) { Value = loadedQtyM3 });
                            ins.Parameters.Add(new MySqlParameter("@t", MySqlDbType.DateTime) { Value = dispatchTime });
                            ins.Parameters.Add(new MySqlParameter("@tn", MySqlDbType.VarChar, 50) { Value = ticketNumber });
                            ins.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            // A user id of zero or less is stored as NULL in created_by_user_id.
                            ins.Parameters.Add(new MySqlParameter("@u", MySqlDbType.Int32) { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value });
                            res.DispatchId = Convert.ToInt64(ins.ExecuteScalar());
                            res.DispatchCode = dispatchCode;
                        }

                        // Moves the order to in_delivery only from approved or scheduled. Orders
                        // in any other status are left as they are, and updating zero rows is not
                        // treated as an error.
                        using (var cmd = new MySqlCommand(
                                   @"UPDATE `concrete_orders` SET `status` = 'in_delivery' WHERE `order_id` = @id AND `status` IN ('approved','scheduled');",
                                   conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = orderId });
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // order_id and dispatch_code are not in the SET list, so an edit can never
                        // move a dispatch to another order or change its code.
                        using (var cmd = new MySqlCommand(@"
                            UPDATE `concrete_dispatches`
                               SET `vehicle_id` = @vid,
                                   `driver_id` = @did,
                                   `loaded_qty_m3` = @qty,
                                   `dispatch_time` = @t,
                                   `ticket_number` = @tn,
                                   `notes` = @notes
                             WHERE `dispatch_id` = @id;", conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = dispatchId });
                            cmd.Parameters.Add(new MySqlParameter("@vid", MySqlDbType.Int32) { Value = vehicleId });
                            cmd.Parameters.Add(new MySqlParameter("@did", MySqlDbType.Int32) { Value = driverId.HasValue && driverId.Value > 0 ? (object)driverId.Value : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@qty", MySqlDbType.Decimal) { Value = loadedQtyM3 });
                            cmd.Parameters.Add(new MySqlParameter("@t", MySqlDbType.DateTime) { Value = dispatchTime });
                            cmd.Parameters.Add(new MySqlParameter("@tn", MySqlDbType.VarChar, 50) { Value = ticketNumber });
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            cmd.ExecuteNonQuery();
                        }

                        // Reads the stored code back so the result reports it for edits as well as
                        // inserts.
                        using (var cmd = new MySqlCommand(
                                   @"SELECT `dispatch_code` FROM `concrete_dispatches` WHERE `dispatch_id` = @id;", conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = dispatchId });
                            res.DispatchCode = Convert.ToString(cmd.ExecuteScalar());
                        }
                        // Edits can change loaded_qty_m3, so the order total is rebuilt. This
                        // recomputes the orderId passed in.
                        RecomputeOrderDelivered(conn, tx, orderId);
                    }
                });

                // Reached only when the transaction lambda finished without an exception.
                res.Success = true;
                res.Message = ConcreteMelroliaTerms.ConcreteOpSaved;
            }
            catch (Exception ex)
            {
                res.Success = false;
                // The text returned by the error reporter becomes the message the caller shows.
                res.Message = ProjectReports.ErrorReporter.ReportError(ex, ConcreteMelroliaTerms.UiOpFailed, ConcreteMelroliaTerms.UiOpGenericFail);
            }
            return res;
        }

        /// <summary>
        /// Records what happened on site for one dispatch: arrival and pouring times, slump, water,
        /// final status and returned quantity. It then refreshes the order's delivered total.
        /// </summary>
        public SaveResult ConfirmDelivery(
            long dispatchId,
            DateTime? arrivalTime,
            DateTime? pouringStartTime,
            DateTime? pouringEndTime,
            decimal? slumpMeasured,
            decimal waterAddedLiters,
            string status,
            decimal returnQtyM3,
            string returnReason,
            int currentUserId)
        {
            var res = new SaveResult { DispatchId = dispatchId };
            // A blank status falls back to the workflow's delivered value. Any other text is
            // stored as given after trimming.
            status = string.IsNullOrWhiteSpace(status) ? ConcreteDispatchWorkflow.Delivered : status.Trim();
            returnReason = (returnReason ?? string.Empty).Trim();

            try
            {
                _db.InTransaction((conn, tx) =>
                {
                    long orderId = 0; decimal loadedQty = 0m;
                    DateTime dispatchLocalDay;
                    // Locks the dispatch row and reads the order, loaded quantity and dispatch
                    // time that the checks and the recompute need.
                    using (var cmd = new MySqlCommand(@"
                        SELECT `order_id`,`loaded_qty_m3`,`status`,`dispatch_time`
                          FROM `concrete_dispatches` WHERE `dispatch_id` = @id FOR UPDATE;", conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = dispatchId });
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read()) throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(ConcreteMelroliaTerms.ErrDispatchNotFound));
                            orderId = Convert.ToInt64(rdr["order_id"]);
                            loadedQty = Convert.ToDecimal(rdr["loaded_qty_m3"]);
                            Convert.ToString(rdr["status"]);
                            dispatchLocalDay = Convert.ToDateTime(rdr["dispatch_time"]);
                        }
                    }

                    // The open-day check uses the stored dispatch time, since confirmation does
                    // not change it.
                    PlantDailyClosingService.EnsureDayOpen(conn, tx, dispatchLocalDay);

                    ConcreteDeliveryPostingService.EnsureDispatchNotPosted(
                        conn,
                        tx,
                        dispatchId,
                        ConcreteMelroliaTerms.ErrDispatchJournalPostedEditConfirmForbidden);

                    // The returned quantity must be between 0 and the loaded quantity, inclusive.
                    // Example: loaded 8 allows a return of 8 but rejects 8.5. The message prints
                    // the loaded figure with "0.##", so 7.50 shows as "7.5".
                    if (returnQtyM3 < 0m || returnQtyM3 > loadedQty)
                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                            ConcreteMelroliaTerms.ErrDispatchReturnExceedsLoaded + loadedQty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ConcreteMelroliaTerms.ErrDispatchNegativeOrAboveLoadedSuffix));

                    // Every confirmation field is overwritten: an argument left null clears the
                    // stored value.
                    using (var cmd = new MySqlCommand(@"
                        UPDATE `concrete_dispatches`
                           SET `arrival_time` = @at,
                               `pouring_start_time` = @ps,
                               `pouring_end_time` = @pe,
                               `slump_measured` = @sm,
                               `water_added_liters` = @wa,
                               `status` = @st,
                               `return_qty_m3` = @rq,
                               `return_reason` = @rr
                         WHERE `dispatch_id` = @id;", conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = dispatchId });
                        cmd.Parameters.Add(new MySqlParameter("@at", MySqlDbType.DateTime) { Value = arrivalTime.HasValue ? (object)arrivalTime.Value : DBNull.Value });
                        cmd.Parameters.Add(new MySqlParameter("@ps", MySqlDbType.DateTime) { Value = pouringStartTime.HasValue ? (object)pouringStartTime.Value : DBNull.Value });
                        cmd.Parameters.Add(new MySqlParameter("@pe", MySqlDbType.DateTime) { Value = pouringEndTime.HasValue ? (object)pouringEndTime.Value : DBNull.Value });
                        cmd.Parameters.Add(new MySqlParameter("@sm", MySqlDbType.Decimal) { Value = slumpMeasured.HasValue ? (object)slumpMeasured.Value : DBNull.Value });
                        cmd.Parameters.Add(new MySqlParameter("@wa", MySqlDbType.Decimal) { Value = waterAddedLiters });
                        cmd.Parameters.Add(new MySqlParameter("@st", MySqlDbType.VarChar, 20) { Value = status });
                        cmd.Parameters.Add(new MySqlParameter("@rq", MySqlDbType.Decimal) { Value = returnQtyM3 });
                        cmd.Parameters.Add(new MySqlParameter("@rr", MySqlDbType.VarChar, 250) { Value = (object)returnReason ?? DBNull.Value });
                        cmd.ExecuteNonQuery();
                    }

                    // The recompute counts the full loaded_qty_m3 of dispatches in delivered or
                    // closed status; return_qty_m3 is not subtracted from that sum.
                    RecomputeOrderDelivered(conn, tx, orderId);
                });

                res.Success = true;
                res.Message = ConcreteMelroliaTerms.ConcreteOpDispatchSavedAndSnapshotRefreshed;
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = ProjectReports.ErrorReporter.ReportError(ex, ConcreteMelroliaTerms.UiOpFailed, ConcreteMelroliaTerms.UiOpGenericFail);
            }
            return res;
        }

        /// <summary>
        /// Static so that other code can call it with its own connection and transaction. It
        /// overwrites quantity_delivered with the sum and returns that same sum.
        /// </summary>
        public static decimal RecomputeOrderDelivered(MySqlConnection conn, MySqlTransaction tx, long orderId)
        {
            decimal sum;
            // COALESCE makes an order with no qualifying dispatches give 0 instead of NULL.
            // Example: dispatches of 8 delivered, 6 closed and 7 in any other status sum to 14.
            using (var cmd = new MySqlCommand(@"SELECT COALESCE(SUM(`loaded_qty_m3`),0) FROM `concrete_dispatches` WHERE `order_id` = @o AND `status` IN ('delivered','closed');",
                                              conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@o", MySqlDbType.Int64) { Value = orderId });
                sum = Convert.ToDecimal(cmd.ExecuteScalar());
            }
            // Sets the total outright rather than adding to it, so calling this again with
            // unchanged data gives the same value.
            using (var cmd = new MySqlCommand(@"UPDATE `concrete_orders` SET `quantity_delivered` = @d WHERE `order_id` = @id;", conn, tx))
            {
                cmd.Parameters.Add(new MySqlParameter("@d", MySqlDbType.Decimal) { Value = sum });
                cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = orderId });
                cmd.ExecuteNonQuery();
            }
            return sum;
        }

        /// <summary>
        /// Lists only scheduled and in_delivery orders for picking a dispatch target, newest order
        /// date first and then highest id.
        /// </summary>
        public DataTable GetActiveOrdersForDispatch()
        {
            var dt = new DataTable();
            _db.GetData(@"
SELECT o.`order_id`, o.`order_number`, o.`client_name_text`, o.`delivery_location`,
       p.`product_name`, o.`quantity_ordered`, o.`quantity_delivered`, o.`status`
FROM `concrete_orders` o
INNER JOIN `concrete_products` p ON p.`product_id` = o.`product_id`
WHERE o.`status` IN ('scheduled','in_delivery')
ORDER BY o.`order_date` DESC, o.`order_id` DESC;", null, dt);
            return dt;
        }

        public DataTable GetAvailableMixers()
        {
            var dt = new DataTable();
            // Returns an empty table with no columns when the mixers table does not exist in this
            // database, so callers must handle missing columns.
            if (!RalveDor.Classes.MelroliaSchemaProbeCache.TableExists(_db, "concrete_mixers")) return dt;
            _db.GetData(@"SELECT `mixer_id`, `mixer_name` FROM `concrete_mixers` WHERE `status` = 'available' ORDER BY `mixer_name`;", null, dt);
            return dt;
        }

        /// <summary>
        /// Same pattern as the mixers list: an empty table when concrete_drivers is absent,
        /// otherwise available drivers sorted by name.
        /// </summary>
        public DataTable GetDrivers()
        {
            var dt = new DataTable();
            if (!RalveDor.Classes.MelroliaSchemaProbeCache.TableExists(_db, "concrete_drivers")) return dt;
            _db.GetData(@"SELECT `driver_id`, `driver_name` FROM `concrete_drivers` WHERE `status` = 'available' ORDER BY `driver_name`;", null, dt);
            return dt;
        }

        /// <summary>
        /// Moves a dispatch to a different vehicle and optionally a different driver, requires a
        /// reason, and writes both a note on the dispatch and an audit entry.
        /// </summary>
        public ConcreteDispatchService.SaveResult ReassignVehicleOnBreakdown(
            long dispatchId,
            int newVehicleId,
            int? newDriverId,
            string reason,
            int userId)
        {
            var res = new ConcreteDispatchService.SaveResult { DispatchId = dispatchId };
            // These checks run before any database work and return a failed result with only a
            // message.
            if (dispatchId <= 0) { res.Message = ConcreteMelroliaTerms.ErrDispatchNotIdentified; return res; }
            if (newVehicleId <= 0) { res.Message = ConcreteMelroliaTerms.ErrDispatchNewVehicleRequired; return res; }
            if (string.IsNullOrWhiteSpace(reason))
            {
                res.Message = ConcreteMelroliaTerms.ErrDispatchVehicleReassignReasonRequired;
                return res;
            }

            try
            {
        _db.InTransaction((conn, tx) =>
                {
                    string curStatus;
                    int curVehicle;
                    decimal loaded;
                    DateTime dispatchLocalDay;
                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                               @"SELECT `vehicle_id`,`loaded_qty_m3`,`status`,`dispatch_code`,`dispatch_time`,`voided_at_utc` FROM `concrete_dispatches` WHERE `dispatch_id` = @id FOR UPDATE;",
                               conn,
                               tx))
                    {
                        cmd.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64) { Value = dispatchId });
                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (!rdr.Read())
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(ConcreteMelroliaTerms.ErrDispatchNotFound));
                            // A voided dispatch is reported with the same not-found message as a
                            // missing one.
                            if (!rdr.IsDBNull(rdr.GetOrdinal("voided_at_utc")))
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(ConcreteMelroliaTerms.ErrDispatchNotFound));
                            curVehicle = Convert.ToInt32(rdr["vehicle_id"]);
                            loaded = Convert.ToDecimal(rdr["loaded_qty_m3"]);
                            curStatus = Convert.ToString(rdr["status"]);
                            dispatchLocalDay = Convert.ToDateTime(rdr["dispatch_time"]);
                        }
                    }

                    // Reassigning to the current vehicle is refused.
                    if (curVehicle == newVehicleId)
                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                            ConcreteMelroliaTerms.ErrDispatchVehicleReassignMustDiffer));

                    // The day check uses the stored dispatch time, because reassignment does not
                    // change it.
                    PlantDailyClosingService.EnsureDayOpen(conn, tx, dispatchLocalDay);

                    decimal newCap = 0m;
                    int defDriver = 0;
                    using (var vc = new MySql.Data.MySqlClient.MySqlCommand(
                               @"SELECT `load_capacity_m3`,`default_driver_id` FROM `concrete_vehicles` WHERE `vehicle_id` = @vid LIMIT 1;",
                               conn,
                               tx))
                    {
                        vc.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@vid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = newVehicleId });
                        using (var rdr = vc.ExecuteReader())
                        {
                            // Unlike SaveDispatch, a missing target vehicle is an error here.
                            if (!rdr.Read())
                                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(ConcreteMelroliaTerms.ErrDispatchNewVehicleMissing));
                            if (!rdr.IsDBNull(0))
                                newCap = Convert.ToDecimal(rdr[0], System.Globalization.CultureInfo.InvariantCulture);
                            if (!rdr.IsDBNull(1))
                                defDriver = Convert.ToInt32(rdr[1]);
                        }
                    }

                    // A NULL or zero capacity on the new vehicle skips this check, just as in
                    // SaveDispatch.
                    if (newCap > 0m && loaded > newCap)
                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                            string.Format(ConcreteMelroliaTerms.ErrDispatchLoadedExceedsNewVehicleCapacityM3, newCap, loaded)));

                    // An explicit positive driver takes precedence; otherwise the new vehicle's
                    // default driver is used. If that is also missing, it is 0 and the dispatch
                    // stores NULL. Example: newDriverId null with default 12 gives driver 12.
                    int resolvedDriver = (newDriverId.HasValue && newDriverId.Value > 0)
                        ? newDriverId.Value
                        : defDriver;

                    // The note records the old and new vehicle, the trimmed reason and the user.
                    string noteNew = string.Format(ConcreteMelroliaTerms.AuditTrailDispatchVehicleReassignNoteFmt, curVehicle, newVehicleId, reason.Trim(), userId);

                    // Appends the note on a new line (CHAR(10)) instead of replacing the notes;
                    // COALESCE keeps NULL notes from making the CONCAT result NULL.
                    using (var up = new MySql.Data.MySqlClient.MySqlCommand(
                               @"UPDATE `concrete_dispatches`
                                 SET `vehicle_id` = @nv,
                                     `driver_id` = @nd,
                                     `notes` = CONCAT(COALESCE(`notes`,''), CHAR(10), @note)
                                 WHERE `dispatch_id` = @id;",
                               conn,
                               tx))
                    {
                        up.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@nv", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = newVehicleId });
                        up.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@nd", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = resolvedDriver > 0 ? (object)resolvedDriver : DBNull.Value });
                        up.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@note", MySql.Data.MySqlClient.MySqlDbType.VarChar, 500) { Value = noteNew });
                        up.Parameters.Add(new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int64) { Value = dispatchId });
                        up.ExecuteNonQuery();
                    }

                    // The audit entry is written on the same connection and transaction as the
                    // update. Its text also carries the status read before the change.
                    new RalveDor.Classes.AuditTrailService(conn, tx).Log(
                        ConcreteMelroliaTerms.AuditDispatchVehicleReassign,
                        ConcreteMelroliaTerms.DocTypeDispatch,
                        dispatchId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        string.Format(ConcreteMelroliaTerms.AuditTrailDispatchVehicleOldNewNoteFmt, curStatus, curVehicle, newVehicleId, reason.Trim()),
                        userId);
                });

                res.Success = true;
                res.Message = ConcreteMelroliaTerms.ConcreteOpFleetReassignDone;
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = ProjectReports.ErrorReporter.ReportError(ex, ConcreteMelroliaTerms.UiOpFailed, ConcreteMelroliaTerms.UiOpGenericFail);
            }
            return res;
        }

        /// <summary>
        /// Result returned by the write methods. DispatchId starts as the id passed in and is
        /// replaced by the new id after an insert. DispatchCode stays null on early validation
        /// failures.
        /// </summary>
        public sealed class SaveResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public long DispatchId { get; set; }
            public string DispatchCode { get; set; }
        }
    }
}
