/*
 * Reads and writes concrete orders in a MySQL database, and loads the lookup lists an order form
 * needs: customer accounts, projects, mix designs and pump vehicles. Readers fill DataTables
 * through the shared DatabaseAccess instance. GetOrders and the lookups other than GetCustomers
 * first check that their table exists and return an empty table when it does not. SaveOrder checks
 * its inputs and then either inserts a new order, generating its code, or updates an existing one
 * after checking it against deliveries already posted. Everything runs in one InTransaction
 * callback and the outcome comes back in a SaveResult. UpdateStatus changes only the status
 * column.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using RalveDor.Classes;
using RalveDor.Models;
using ProjectReports;

namespace RalveDor.AppClasses.Workshop
{
    public sealed class ConcreteOrderService
    {
        /// <summary>
        /// One DatabaseAccess instance is shared by every method of this service, including the
        /// transaction used by SaveOrder.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Builds the WHERE clause from optional parts joined with AND, so any mix of the closed
        /// filter and the two date bounds can be used. With no filters it returns every order.
        /// </summary>
        public DataTable GetOrders(bool includeClosed, DateTime? fromDate = null, DateTime? toDate = null)
        {
            var dt = new DataTable();
            // When the probe reports the table as missing, the caller gets a DataTable with no
            // columns and no rows instead of a query error.
            if (!MelroliaSchemaProbeCache.TableExists(this._db, "concrete_order"))
                return dt;
            var clauses = new System.Collections.Generic.List<string>();
            var parameters = new System.Collections.Generic.List<MySqlParameter>();

            if (!includeClosed)
                clauses.Add("UPPER(IFNULL(o.status,'')) <> 'CLOSED'");

            if (fromDate.HasValue)
            {
                clauses.Add("o.order_date >= @fromDate");
                // The time part is dropped and the bound is inclusive, so a fromDate of 5 March at
                // 14:30 still includes orders dated 5 March.
                parameters.Add(new MySqlParameter("@fromDate", MySqlDbType.Date) { Value = fromDate.Value.Date });
            }

            if (toDate.HasValue)
            {
                clauses.Add("o.order_date <= @toDate");
                // The upper bound is inclusive on the date alone, which matches whole days if
                // order_date holds only dates.
                parameters.Add(new MySqlParameter("@toDate", MySqlDbType.Date) { Value = toDate.Value.Date });
            }

            // With no clauses the string is empty and the query runs unfiltered. Only fixed text
            // is joined here, while the date values travel as parameters.
            var where = clauses.Count > 0 ? "WHERE " + string.Join(" AND ", clauses) : string.Empty;

            // The LEFT JOINs keep an order even when its customer, project, mix or version row is
            // missing, and the joined names then come back as NULL. remaining_qty_m3 is computed
            // per row, for example 30.000 requested minus 12.500 delivered gives 17.500. Rows come
            // back newest first, and orders on the same day are sorted by id, highest first.
            _db.GetData(@"
SELECT
  o.concrete_order_id,
  o.order_code,
  o.order_date,
  o.customer_account_id,
  o.project_id,
  o.site_location,
  c.account_name AS customer_name,
  p.project_name AS project_name,
  m.mix_name AS mix_name,
  v.version_no AS version_no,
  o.total_requested_qty_m3,
  o.delivered_qty_m3,
  (o.total_requested_qty_m3 - o.delivered_qty_m3) AS remaining_qty_m3,
  o.price_per_m3,
  o.slump_required,
  o.pump_required,
  o.status
FROM concrete_order AS o
LEFT JOIN accounts AS c ON c.account_id = o.customer_account_id
LEFT JOIN concrete_project AS p ON p.project_id = o.project_id
LEFT JOIN concrete_mix_design AS m ON m.mix_design_id = o.mix_design_id
LEFT JOIN concrete_mix_version AS v ON v.mix_version_id = o.mix_version_id
" + where + @"
ORDER BY o.order_date DESC, o.concrete_order_id DESC;", parameters.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// Returns the editable columns of one order, including the raw mix, version and pump
        /// vehicle ids, or null when the id is not positive or no row matches. This method does not
        /// check that the table exists.
        /// </summary>
        public DataRow GetOrderById(long orderId)
        {
            if (orderId <= 0)
                return null;

            var dt = new DataTable();
            _db.GetData(@"
SELECT
  o.concrete_order_id,
  o.order_code,
  o.order_date,
  o.customer_account_id,
  o.project_id,
  o.site_location,
  o.mix_design_id,
  o.mix_version_id,
  o.total_requested_qty_m3,
  o.slump_required,
  o.pump_required,
  o.assigned_pump_vehicle_id,
  o.contact_person,
  o.contact_phone,
  o.price_per_m3,
  o.status,
  o.notes
FROM concrete_order AS o
WHERE o.concrete_order_id = @orderId
LIMIT 1;", new[] { new MySqlParameter("@orderId", MySqlDbType.Int64) { Value = orderId } }, dt);

            return dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        /// <summary>
        /// Outcome of SaveOrder. Success stays false until the transaction callback finishes
        /// without throwing. Message holds a validation text, the saved text or the reported error.
        /// OrderId starts as the id passed in and is replaced by the new id on insert.
        /// </summary>
        public sealed class SaveResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public long OrderId { get; set; }
            public string OrderCode { get; set; }
        }

        /// <summary>
        /// An orderId of zero or less inserts a new order and any positive id updates that order. A
        /// projectId, versionId or assignedPumpVehicleId of zero or less is stored as NULL.
        /// </summary>
        public SaveResult SaveOrder(
            long orderId,
            DateTime orderDate,
            int customerId,
            int? projectId,
            string siteLocation,
            int mixDesignId,
            int? versionId,
            decimal totalRequestedQtyM3,
            decimal? slumpRequired,
            bool pumpRequired,
            int? assignedPumpVehicleId,
            string contactPerson,
            string contactPhone,
            decimal pricePerM3,
            string status,
            string notes,
            int currentUserId)
        {
            var res = new SaveResult { OrderId = orderId };

            // The text inputs are trimmed and null becomes an empty string, so the checks below
            // and the stored values see the same cleaned text.
            siteLocation = (siteLocation ?? string.Empty).Trim();
            contactPerson = (contactPerson ?? string.Empty).Trim();
            contactPhone = (contactPhone ?? string.Empty).Trim();
            // A blank status becomes null. An insert then stores OPEN, while an update writes NULL
            // to the column.
            status = string.IsNullOrWhiteSpace(status) ? null : status.Trim();
            notes = (notes ?? string.Empty).Trim();

            // The checks stop at the first failure and return with Success false, before any
            // database work.
            if (customerId <= 0)
            {
                res.Message = "Select a customer.";
                return res;
            }

            if (string.IsNullOrWhiteSpace(siteLocation))
            {
                res.Message = "Site location is required.";
                return res;
            }

            if (mixDesignId <= 0)
            {
                res.Message = "Select a mix design.";
                return res;
            }

            if (totalRequestedQtyM3 <= 0)
            {
                res.Message = "Requested quantity must be greater than zero.";
                return res;
            }

            try
            {
                // Each query below is given conn and tx, so its reads and writes share the
                // transaction InTransaction provides.
                _db.InTransaction((conn, tx) =>
                {
                    if (orderId <= 0)
                    {
                        var orderCode = "CON-ORD-001";
                        // The next code number is one more than the highest order id, or 1 when
                        // the table is empty, because COALESCE turns the NULL MAX into 0.
                        using (var codeCmd = new MySqlCommand(
                            "SELECT COALESCE(MAX(concrete_order_id), 0) + 1 AS next_id FROM concrete_order;",
                            conn,
                            tx))
                        {
                            var nextIdObj = codeCmd.ExecuteScalar();
                            var nextId = 1;
                            if (nextIdObj != null && nextIdObj != DBNull.Value)
                                nextId = Convert.ToInt32(nextIdObj);

                            // D3 pads to at least three digits, so nextId 7 gives CON-ORD-007, and
                            // 1234 gives CON-ORD-1234 with no cutting.
                            orderCode = "CON-ORD-" + nextId.ToString("D3");
                        }

                        // New orders always start with delivered_qty_m3 at zero and created_at at
                        // the server's NOW(). LAST_INSERT_ID in the same batch returns the new
                        // row's id through ExecuteScalar.
                        using (var cmd = new MySqlCommand(@"
INSERT INTO concrete_order
(
  order_code,
  order_date,
  customer_account_id,
  project_id,
  site_location,
  mix_design_id,
  mix_version_id,
  total_requested_qty_m3,
  delivered_qty_m3,
  slump_required,
  pump_required,
  assigned_pump_vehicle_id,
  contact_person,
  contact_phone,
  price_per_m3,
  status,
  notes,
  created_by_user_id,
  created_at
)
VALUES
(
  @orderCode,
  @orderDate,
  @customerId,
  @projectId,
  @siteLocation,
  @mixDesignId,
  @versionId,
  @totalRequestedQtyM3,
  0.000,
  @slumpRequired,
  @pumpRequired,
  @assignedPumpVehicleId,
  @contactPerson,
  @contactPhone,
  @pricePerM3,
  @status,
  @notes,
  @userId,
  NOW()
);
SELECT LAST_INSERT_ID();", conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@orderCode", MySqlDbType.VarChar, 30) { Value = orderCode });
                            cmd.Parameters.Add(new MySqlParameter("@orderDate", MySqlDbType.Date) { Value = orderDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@customerId", MySqlDbType.Int32) { Value = customerId });
                            cmd.Parameters.Add(new MySqlParameter("@projectId", MySqlDbType.Int32) { Value = (projectId.HasValue && projectId.Value > 0) ? projectId.Value : (object)DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@siteLocation", MySqlDbType.VarChar, 250) { Value = siteLocation });
                            cmd.Parameters.Add(new MySqlParameter("@mixDesignId", MySqlDbType.Int32) { Value = mixDesignId });
                            cmd.Parameters.Add(new MySqlParameter("@versionId", MySqlDbType.Int32) { Value = (versionId.HasValue && versionId.Value > 0) ? versionId.Value : (object)DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@totalRequestedQtyM3", MySqlDbType.Decimal) { Value = totalRequestedQtyM3 });
                            cmd.Parameters.Add(new MySqlParameter("@slumpRequired", MySqlDbType.Decimal) { Value = slumpRequired.HasValue ? (object)slumpRequired.Value : DBNull.Value });
                            // The boolean is sent as 1 or 0 in a Byte parameter.
                            cmd.Parameters.Add(new MySqlParameter("@pumpRequired", MySqlDbType.Byte) { Value = pumpRequired ? 1 : 0 });
                            cmd.Parameters.Add(new MySqlParameter("@assignedPumpVehicleId", MySqlDbType.Int32) { Value = (assignedPumpVehicleId.HasValue && assignedPumpVehicleId.Value > 0) ? assignedPumpVehicleId.Value : (object)DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@contactPerson", MySqlDbType.VarChar, 100) { Value = (object)contactPerson ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@contactPhone", MySqlDbType.VarChar, 50) { Value = (object)contactPhone ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@pricePerM3", MySqlDbType.Decimal) { Value = pricePerM3 });
                            cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.VarChar, 20) { Value = status ?? "OPEN" });
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            // A user id of zero or less is stored as NULL in created_by_user_id.
                            cmd.Parameters.Add(new MySqlParameter("@userId", MySqlDbType.Int32) { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value });

                            res.OrderId = Convert.ToInt64(cmd.ExecuteScalar());
                            res.OrderCode = orderCode;
                        }
                    }
                    else
                    {
                        // Loads the order's delivered quantity together with a summary of its
                        // linked deliveries in one row. The subquery groups deliveries by order,
                        // and IFNULL turns the values into 0 when the order has no deliveries, so
                        // the reader never sees NULL there.
                        using (var reqCmd = new MySqlCommand(@"
SELECT
  o.delivered_qty_m3,
  IFNULL(d.delivery_count, 0) AS delivery_count,
  IFNULL(d.customer_account_id, 0) AS customer_account_id,
  IFNULL(d.project_id, 0) AS project_id,
  IFNULL(d.mix_design_id, 0) AS mix_design_id,
  IFNULL(d.mix_version_id, 0) AS mix_version_id,
  IFNULL(d.price_per_m3, 0) AS price_per_m3
FROM concrete_order AS o
LEFT JOIN
(
  SELECT
    concrete_order_id,
    COUNT(*) AS delivery_count,
    MAX(customer_account_id) AS customer_account_id,
    MAX(project_id) AS project_id,
    MAX(mix_design_id) AS mix_design_id,
    MAX(mix_version_id) AS mix_version_id,
    MAX(price_per_m3) AS price_per_m3
  FROM concrete_delivery
  WHERE concrete_order_id = @orderId
  GROUP BY concrete_order_id
) AS d ON d.concrete_order_id = o.concrete_order_id
WHERE o.concrete_order_id = @orderId
LIMIT 1;", conn, tx))
                        {
                            reqCmd.Parameters.Add(new MySqlParameter("@orderId", MySqlDbType.Int64) { Value = orderId });
                            using (var rdr = reqCmd.ExecuteReader())
                            {
                                // No row means the id matched no order. The exception is marked
                                // user facing, leaves the callback and ends up in the catch below,
                                // so nothing is updated.
                                if (!rdr.Read())
                                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("Concrete order was not found."));

                                var delivered = Convert.ToDecimal(rdr["delivered_qty_m3"]);
                                // The requested quantity may not drop below what has already been
                                // delivered. For example, 10 requested against 12.5 delivered
                                // fails with the message (10.000 < 12.500), formatted with the
                                // invariant culture so the decimal point is always a dot.
                                if (totalRequestedQtyM3 < delivered)
                                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                                        "Requested quantity cannot be lower than delivered quantity (" + totalRequestedQtyM3.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) +
                                        " < " + delivered.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + ")."));

                                var deliveryCount = Convert.ToInt32(rdr["delivery_count"]);
                                // Once deliveries exist, the commercial fields are frozen. Only
                                // the largest value of each column among the order's deliveries is
                                // compared with the new input.
                                if (deliveryCount > 0)
                                {
                                    var sameCustomer = Convert.ToInt32(rdr["customer_account_id"]) == customerId;
                                    // A missing or non-positive projectId is compared as 0, which
                                    // matches deliveries whose project_id is NULL and was turned
                                    // into 0 by IFNULL. Version ids are handled the same way on
                                    // the next lines.
                                    var sameProject = Convert.ToInt32(rdr["project_id"]) == ((projectId.HasValue && projectId.Value > 0) ? projectId.Value : 0);
                                    var sameMix = Convert.ToInt32(rdr["mix_design_id"]) == mixDesignId;
                                    var sameVersion = Convert.ToInt32(rdr["mix_version_id"]) == ((versionId.HasValue && versionId.Value > 0) ? versionId.Value : 0);
                                    // Decimal equality ignores trailing zeros, so a stored 12.50
                                    // matches an input of 12.5.
                                    var samePrice = Convert.ToDecimal(rdr["price_per_m3"]) == pricePerM3;

                                    if (!sameCustomer || !sameProject || !sameMix || !sameVersion || !samePrice)
                                        throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                                            "This order already has " + deliveryCount + " linked deliveries." + Environment.NewLine +
                                            "Customer, project, mix, version, and price cannot be changed after deliveries are posted."));
                                }
                            }
                        }

                        // Overwrites every editable column. order_code, delivered_qty_m3 and the
                        // created fields are not in the SET list and keep their values.
                        using (var cmd = new MySqlCommand(@"
UPDATE concrete_order
SET
  order_date = @orderDate,
  customer_account_id = @customerId,
  project_id = @projectId,
  site_location = @siteLocation,
  mix_design_id = @mixDesignId,
  mix_version_id = @versionId,
  total_requested_qty_m3 = @totalRequestedQtyM3,
  slump_required = @slumpRequired,
  pump_required = @pumpRequired,
  assigned_pump_vehicle_id = @assignedPumpVehicleId,
  contact_person = @contactPerson,
  contact_phone = @contactPhone,
  price_per_m3 = @pricePerM3,
  status = @status,
  notes = @notes
WHERE concrete_order_id = @orderId;", conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@orderId", MySqlDbType.Int64) { Value = orderId });
                            cmd.Parameters.Add(new MySqlParameter("@orderDate", MySqlDbType.Date) { Value = orderDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@customerId", MySqlDbType.Int32) { Value = customerId });
                            cmd.Parameters.Add(new MySqlParameter("@projectId", MySqlDbType.Int32) { Value = (projectId.HasValue && projectId.Value > 0) ? projectId.Value : (object)DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@siteLocation", MySqlDbType.VarChar, 250) { Value = siteLocation });
                            cmd.Parameters.Add(new MySqlParameter("@mixDesignId", MySqlDbType.Int32) { Value = mixDesignId });
                            cmd.Parameters.Add(new MySqlParameter("@versionId", MySqlDbType.Int32) { Value = (versionId.HasValue && versionId.Value > 0) ? versionId.Value : (object)DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@totalRequestedQtyM3", MySqlDbType.Decimal) { Value = totalRequestedQtyM3 });
                            cmd.Parameters.Add(new MySqlParameter("@slumpRequired", MySqlDbType.Decimal) { Value = slumpRequired.HasValue ? (object)slumpRequired.Value : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@pumpRequired", MySqlDbType.Byte) { Value = pumpRequired ? 1 : 0 });
                            cmd.Parameters.Add(new MySqlParameter("@assignedPumpVehicleId", MySqlDbType.Int32) { Value = (assignedPumpVehicleId.HasValue && assignedPumpVehicleId.Value > 0) ? assignedPumpVehicleId.Value : (object)DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@contactPerson", MySqlDbType.VarChar, 100) { Value = (object)contactPerson ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@contactPhone", MySqlDbType.VarChar, 50) { Value = (object)contactPhone ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@pricePerM3", MySqlDbType.Decimal) { Value = pricePerM3 });
                            cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.VarChar, 20) { Value = (object)status ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            cmd.ExecuteNonQuery();
                        }

                        // The code is read back after the update so the result carries the order's
                        // existing code, which the update never changes.
                        using (var codeCmd = new MySqlCommand(
                            "SELECT order_code FROM concrete_order WHERE concrete_order_id = @orderId LIMIT 1;", conn, tx))
                        {
                            codeCmd.Parameters.Add(new MySqlParameter("@orderId", MySqlDbType.Int64) { Value = orderId });
                            res.OrderCode = Convert.ToString(codeCmd.ExecuteScalar());
                        }
                    }
                });

                // These lines run only when InTransaction returns without throwing, so a
                // validation exception from inside the callback skips them.
                res.Success = true;
                res.Message = "Order saved.";
            }
            catch (Exception ex)
            {
                res.Success = false;
                // The caller gets the text returned by ErrorReporter, and Success is set false
                // again in case it was changed.
                res.Message = ErrorReporter.ReportError(ex, "Failed to save order.", "ConcreteOrderService.SaveOrder");
            }

            return res;
        }

        /// <summary>
        /// Convenience overload that runs the full version and throws away its error text.
        /// </summary>
        public bool UpdateStatus(long orderId, string newStatus)
        {
            return UpdateStatus(orderId, newStatus, out _);
        }

        public bool UpdateStatus(long orderId, string newStatus, out string error)
        {
            error = null;
            // A non-positive id or a blank status is rejected without touching the database.
            if (orderId <= 0 || string.IsNullOrWhiteSpace(newStatus))
            {
                error = "Invalid status update.";
                return false;
            }

            try
            {
                // The status is trimmed before it is stored. The method returns true once RunSql
                // returns, whether or not a row matched the id.
                _db.RunSql(@"
UPDATE concrete_order
SET status = @status
WHERE concrete_order_id = @orderId;",
                    new MySqlParameter("@status", MySqlDbType.VarChar, 20) { Value = newStatus.Trim() },
                    new MySqlParameter("@orderId", MySqlDbType.Int64) { Value = orderId });
                return true;
            }
            catch (Exception ex)
            {
                error = ErrorReporter.ReportError(ex, "Failed to update order status.", "ConcreteOrderService.UpdateStatus");
                return false;
            }
        }

        /// <summary>
        /// Chooses customer accounts in one of two ways. If the CONCRETE_CUSTOMER posting profile
        /// names a parent account code, it lists that account and its descendants. Otherwise it
        /// lists accounts whose names contain customer or client.
        /// </summary>
        public DataTable GetCustomers()
        {
            var dt = new DataTable();
            var customerProfile = QuickAccountPostingRuleResolver.ResolveProfile("CONCRETE_CUSTOMER");
            var customerParent = customerProfile?.ParentAccountCode?.Trim() ?? string.Empty;
            // The pattern matches the parent code itself and codes that continue with a dot. With
            // parent 1200, the codes 1200 and 1200.05 match, but 12005 does not.
            var customerFilterClause = customerParent.Length > 0
                ? "WHERE (a.account_code = @parentAccountCode OR a.account_code LIKE CONCAT(@parentAccountCode, '.%'))"
                : "WHERE (a.account_name LIKE '%customer%' OR a.account_name LIKE '%client%')";
            // Accounts with a NULL is_deleted count as not deleted. The parameter array is passed
            // only when the parent filter, which uses it, is chosen, and null is passed otherwise.
            _db.GetData(@"
SELECT a.account_id, a.account_code, a.account_name
FROM accounts AS a
" + customerFilterClause + @"
  AND IFNULL(a.is_deleted,0)=0
ORDER BY a.account_code;", customerParent.Length > 0
                ? new[] { new MySqlParameter("@parentAccountCode", MySqlDbType.VarChar) { Value = customerParent } }
                : null, dt);
            return dt;
        }

        /// <summary>
        /// Lists every project by name for a picker, or returns an empty table if the table is
        /// absent. activeFilter is empty, so no rows are filtered.
        /// </summary>
        public DataTable GetProjects()
        {
            var dt = new DataTable();
            if (!MelroliaSchemaProbeCache.TableExists(this._db, "concrete_project"))
                return dt;
            var activeFilter = "";
            _db.GetData(@"
SELECT p.project_id, p.project_name
FROM concrete_project AS p
"
            + activeFilter + @"
ORDER BY p.project_name;", null, dt);
            return dt;
        }

        /// <summary>
        /// Returns every mix design with its code and name, sorted by name, or an empty table when
        /// the table does not exist.
        /// </summary>
        public DataTable GetMixDesigns()
        {
            var dt = new DataTable();
            if (!MelroliaSchemaProbeCache.TableExists(this._db, "concrete_mix_design"))
                return dt;
            var activeFilter = "";
            _db.GetData(@"
SELECT m.mix_design_id, m.mix_code, m.mix_name
FROM concrete_mix_design AS m
"
            + activeFilter + @"
ORDER BY m.mix_name;", null, dt);
            return dt;
        }

        /// <summary>
        /// Returns every pump vehicle with its code and name, sorted by name, or an empty table
        /// when the pump_vehicle table is absent.
        /// </summary>
        public DataTable GetPumpVehicles()
        {
            var dt = new DataTable();
            if (!MelroliaSchemaProbeCache.TableExists(this._db, "pump_vehicle"))
                return dt;
            var activeFilter = "";
            _db.GetData(@"
SELECT v.pump_vehicle_id, v.vehicle_code, v.vehicle_name
FROM pump_vehicle AS v
"
            + activeFilter + @"
ORDER BY v.vehicle_name;", null, dt);
            return dt;
        }
    }
}
