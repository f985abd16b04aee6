/*
 * Lists, fetches and saves vehicles through one DatabaseAccess instance. GetVehicles returns an
 * empty table when the vehicles table does not exist, and otherwise joins each vehicle to its
 * driver's name. SaveVehicle trims and defaults its inputs, rejects a missing name or plate, then
 * updates the row when the id is positive. Otherwise it inserts a new row with a generated
 * VEH-nnnn code, holding a named MySQL lock while it does so. Outcomes come back in a SaveResult,
 * writes that reach Success are audited, and exceptions are turned into its Message rather than
 * thrown.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using ProjectReports;

namespace RalveDor.Classes
{
    public sealed class VehicleService
    {
        /// <summary>
        /// Every method, including the InConnection and InTransaction callbacks in SaveVehicle,
        /// runs its SQL through this one shared instance.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public DataTable GetVehicles(bool includeInactive)
        {
            var dt = new DataTable();
            // A missing vehicles table yields a table with no columns, so callers should check for
            // columns before reading named ones.
            if (!MelroliaSchemaProbeCache.TableExists(_db, "vehicles")) return dt;

            var driverName = "full_name";
            // The leading space keeps the WHERE clause apart from the join text it is appended to.
            var whereInactive = includeInactive ? string.Empty : " WHERE v.is_active = 1";
            const string joinDriver = "LEFT JOIN employees dr ON dr.employee_id = v.driver_id";
            // The LEFT JOIN keeps vehicles that have no driver, and COALESCE gives them an empty
            // driver_name. Rows sort active first, then by name.
            _db.GetData("SELECT v.vehicle_id, v.vehicle_code, v.plate_number, v.vehicle_name, v.vehicle_type, " +
                        "v.capacity_m3, v.model_year, v.driver_id, COALESCE(dr." + driverName + ", '') AS driver_name, v.asset_id, " +
                        "v.asset_account_id, v.expense_account_id, v.cost_center_id, v.odometer_reading, v.status, " +
                        "v.is_active, COALESCE(v.notes, '') AS notes, v.created_at, v.updated_at " +
                        "FROM vehicles v " + joinDriver + whereInactive + " ORDER BY v.is_active DESC, v.vehicle_name", null, dt);
            return dt;
        }

        public DataRow GetVehicleById(int vehicleId)
        {
            // Non-positive ids return null without querying.
            if (vehicleId <= 0) return null;
            var dt = new DataTable();
            _db.GetData("SELECT * FROM vehicles WHERE vehicle_id = @id LIMIT 1", new[]
            {
                new MySqlParameter("@id", MySqlDbType.Int32) { Value = vehicleId }
            }, dt);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// Success starts false, so every early return without setting it reads as a failure.
        /// VehicleCode stays null unless a save reaches the point that fills it.
        /// </summary>
        public sealed class SaveResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int VehicleId { get; set; }
            public string VehicleCode { get; set; }
        }

        public SaveResult SaveVehicle(int vehicleId, string plateNumber, string vehicleName, string vehicleType,
            decimal capacityM3, string modelYear, int? driverId, int? assetId, int? assetAccountId,
            int? expenseAccountId, int? costCenterId, decimal odometerReading, string status, bool isActive,
            string notes, int currentUserId)
        {
            // VehicleId starts as the id passed in and is replaced only by a successful insert.
            var result = new SaveResult { VehicleId = vehicleId };
            plateNumber = (plateNumber ?? string.Empty).Trim();
            vehicleName = (vehicleName ?? string.Empty).Trim();
            // A blank vehicle type or status is replaced by a fixed Arabic default. Blank model
            // year and notes are later stored as NULL.
            vehicleType = string.IsNullOrWhiteSpace(vehicleType) ? "شاحنة" : vehicleType.Trim();
            status = string.IsNullOrWhiteSpace(status) ? "نشطة" : status.Trim();
            modelYear = (modelYear ?? string.Empty).Trim();
            notes = (notes ?? string.Empty).Trim();

            // The name is checked before the plate, so only the first missing field is reported.
            if (string.IsNullOrEmpty(vehicleName))
            {
                result.Message = "اسم المركبة مطلوب";
                return result;
            }
            if (string.IsNullOrEmpty(plateNumber))
            {
                result.Message = "رقم اللوحة مطلوب";
                return result;
            }

            try
            {
                // A positive id updates that row; zero or a negative id inserts a new one.
                if (vehicleId > 0)
                {
                    // The update leaves vehicle_code and created_by untouched. Optional ids that
                    // are null or not positive are written as NULL, so a driverId of 0 clears the
                    // driver.
                    _db.RunSql(
                        "UPDATE vehicles SET plate_number=@plate, vehicle_name=@name, vehicle_type=@type, " +
                        "capacity_m3=@cap, model_year=@year, driver_id=@drv, asset_id=@asset, asset_account_id=@aacc, " +
                        "expense_account_id=@eacc, cost_center_id=@cc, odometer_reading=@odo, status=@status, " +
                        "is_active=@act, notes=@notes WHERE vehicle_id=@id",
                        new[]
                        {
                            new MySqlParameter("@plate", MySqlDbType.String) { Value = plateNumber },
                            new MySqlParameter("@name", MySqlDbType.String) { Value = vehicleName },
                            new MySqlParameter("@type", MySqlDbType.String) { Value = vehicleType },
                            new MySqlParameter("@cap", MySqlDbType.Decimal) { Value = capacityM3 },
                            new MySqlParameter("@year", MySqlDbType.String)
                            { Value = string.IsNullOrEmpty(modelYear) ? (object)DBNull.Value : modelYear },
                            new MySqlParameter("@drv", MySqlDbType.Int32)
                            { Value = driverId.HasValue && driverId.Value > 0 ? (object)driverId.Value : DBNull.Value },
                            new MySqlParameter("@asset", MySqlDbType.Int32)
                            { Value = assetId.HasValue && assetId.Value > 0 ? (object)assetId.Value : DBNull.Value },
                            new MySqlParameter("@aacc", MySqlDbType.Int32)
                            { Value = assetAccountId.HasValue && assetAccountId.Value > 0 ? (object)assetAccountId.Value : DBNull.Value },
                            new MySqlParameter("@eacc", MySqlDbType.Int32)
                            { Value = expenseAccountId.HasValue && expenseAccountId.Value > 0 ? (object)expenseAccountId.Value : DBNull.Value },
                            new MySqlParameter("@cc", MySqlDbType.Int32)
                            { Value = costCenterId.HasValue && costCenterId.Value > 0 ? (object)costCenterId.Value : DBNull.Value },
                            new MySqlParameter("@odo", MySqlDbType.Decimal) { Value = odometerReading },
                            new MySqlParameter("@status", MySqlDbType.String) { Value = status },
                            new MySqlParameter("@act", MySqlDbType.Int32) { Value = isActive ? 1 : 0 },
                            new MySqlParameter("@notes", MySqlDbType.String)
                            { Value = string.IsNullOrEmpty(notes) ? (object)DBNull.Value : notes },
                            new MySqlParameter("@id", MySqlDbType.Int32) { Value = vehicleId }
                        });

                    // The code is read back because the update never changes it.
                    result.VehicleCode = Convert.ToString(_db.ExecuteScalar(
                        "SELECT vehicle_code FROM vehicles WHERE vehicle_id=@id LIMIT 1",
                        new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = vehicleId } }));
                    result.Success = true;
                    result.Message = "تم تحديث المركبة " + vehicleName + ".";
                }
                else
                {
                    // A MySQL GET_LOCK belongs to the session that takes it, so the lock, the
                    // insert and RELEASE_LOCK are all run inside one InConnection callback.
                    _db.InConnection(() =>
                    {
                        // GET_LOCK waits up to 10 seconds. It returns 1 when the lock is taken, 0
                        // on timeout and NULL on error. Anything but 1 leaves Success false and
                        // skips the insert.
                        var lockResult = _db.ExecuteScalar("SELECT GET_LOCK('vehicles_code', 10)");
                        if (lockResult == null || lockResult == DBNull.Value || Convert.ToInt32(lockResult) != 1)
                        {
                            result.Message = "تعذر حجز رقم المركبة، يرجى المحاولة مرة أخرى";
                            return;
                        }

                        try
                        {
                            _db.InTransaction((conn, tr) =>
                            {
                                // The next number is the highest vehicle_id plus one. With a
                                // highest id of 41, nextId is 42 and the code is "VEH-0042". D4
                                // pads to at least four digits, so 12345 gives "VEH-12345".
                                var max = _db.ExecuteScalar("SELECT COALESCE(MAX(vehicle_id),0)+1 FROM vehicles");
                                var nextId = max == null || max == DBNull.Value ? 1 : Convert.ToInt32(max);
                                var code = string.Format("VEH-{0:D4}", nextId);

                                _db.RunSql(
                                    "INSERT INTO vehicles (vehicle_code, plate_number, vehicle_name, vehicle_type, capacity_m3, " +
                                    "model_year, driver_id, asset_id, asset_account_id, expense_account_id, cost_center_id, " +
                                    "odometer_reading, status, is_active, notes, created_by) VALUES (@code, @plate, @name, " +
                                    "@type, @cap, @year, @drv, @asset, @aacc, @eacc, @cc, @odo, @status, @act, @notes, @user)",
                                    new[]
                                    {
                                        new MySqlParameter("@code", MySqlDbType.String) { Value = code },
                                        new MySqlParameter("@plate", MySqlDbType.String) { Value = plateNumber },
                                        new MySqlParameter("@name", MySqlDbType.String) { Value = vehicleName },
                                        new MySqlParameter("@type", MySqlDbType.String) { Value = vehicleType },
                                        new MySqlParameter("@cap", MySqlDbType.Decimal) { Value = capacityM3 },
                                        new MySqlParameter("@year", MySqlDbType.String)
                                        { Value = string.IsNullOrEmpty(modelYear) ? (object)DBNull.Value : modelYear },
                                        new MySqlParameter("@drv", MySqlDbType.Int32)
                                        { Value = driverId.HasValue && driverId.Value > 0 ? (object)driverId.Value : DBNull.Value },
                                        new MySqlParameter("@asset", MySqlDbType.Int32)
                                        { Value = assetId.HasValue && assetId.Value > 0 ? (object)assetId.Value : DBNull.Value },
                                        new MySqlParameter("@aacc", MySqlDbType.Int32)
                                        { Value = assetAccountId.HasValue && assetAccountId.Value > 0 ? (object)assetAccountId.Value : DBNull.Value },
                                        new MySqlParameter("@eacc", MySqlDbType.Int32)
                                        { Value = expenseAccountId.HasValue && expenseAccountId.Value > 0 ? (object)expenseAccountId.Value : DBNull.Value },
                                        new MySqlParameter("@cc", MySqlDbType.Int32)
                                        { Value = costCenterId.HasValue && costCenterId.Value > 0 ? (object)costCenterId.Value : DBNull.Value },
                                        new MySqlParameter("@odo", MySqlDbType.Decimal) { Value = odometerReading },
                                        new MySqlParameter("@status", MySqlDbType.String) { Value = status },
                                        new MySqlParameter("@act", MySqlDbType.Int32) { Value = isActive ? 1 : 0 },
                                        new MySqlParameter("@notes", MySqlDbType.String)
                                        { Value = string.IsNullOrEmpty(notes) ? (object)DBNull.Value : notes },
                                        new MySqlParameter("@user", MySqlDbType.Int32)
                                        { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value }
                                    });

                                // VehicleId is the auto-increment id reported for this insert,
                                // read separately from the number used to build the code.
                                result.VehicleId = Convert.ToInt32(_db.ExecuteScalar("SELECT LAST_INSERT_ID()"));
                                result.VehicleCode = code;
                                result.Success = true;
                                result.Message = "تم حفظ المركبة " + vehicleName + " (" + code + ")";
                            });
                        }
                        finally
                        {
                            // Failures to release the lock are logged at Info level and swallowed,
                            // so they do not replace the save result or an exception already in
                            // flight.
                            try
                            {
                                _db.ExecuteScalar("SELECT RELEASE_LOCK('vehicles_code')");
                            }
                            catch (Exception releaseEx)
                            {
                                MelroliaErrorHandling.LogNonCritical(releaseEx, "VehicleService.SaveVehicle",
                                    MelroliaErrorCategory.Database, null, "RELEASE_LOCK vehicles_code",
                                    MelroliaErrorSeverity.Info);
                            }
                        }
                    });
                }

                // The audit entry is written only after a save that reached Success. It adds the
                // driver and cost centre only when they are positive.
                if (result.Success)
                {
                    new AuditTrailService(_db).Log("VEHICLE_SAVE", "vehicles", Convert.ToString(result.VehicleId),
                        "Vehicle " + result.VehicleCode + " - " + vehicleName + " plate=" + plateNumber +
                        " type=" + vehicleType + " - " + (isActive ? "active" : "inactive") +
                        (driverId.HasValue && driverId.Value > 0 ? " driver=" + driverId.Value : string.Empty) +
                        (costCenterId.HasValue && costCenterId.Value > 0 ? " cost_center=" + costCenterId.Value : string.Empty),
                        currentUserId);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the text that ErrorReporter returns becomes the
                // result's Message.
                result.Message = ErrorReporter.ReportError(ex, "حفظ المركبة", "VehicleService.SaveVehicle");
                return result;
            }
        }
    }
}
