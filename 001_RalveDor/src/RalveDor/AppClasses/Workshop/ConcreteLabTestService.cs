/*
 * Reads, saves and deletes concrete lab test records in MySQL, each tied to a workshop dispatch,
 * through a DatabaseAccess helper held by the service. The read methods build parameterised
 * SELECTs joined to dispatches, orders and users, and fill DataTables. SaveLabTest inserts when
 * the id is zero or less, generating a daily LAB- code inside one transaction; otherwise it
 * updates the row and reads its code back. Deleting requires the Workshop delete permission, and
 * save and delete failures go through ErrorReporter and come back as message text, not exceptions.
 * CalculateMpa is a separate static helper that turns a break force into strength.
 */
using System;
using System.Data;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Permission;
using ProjectReports;


namespace RalveDor.AppClasses.Workshop
{

    /// <summary>
    /// Holds no state except its own DatabaseAccess instance, so each method call stands alone and
    /// callers may reuse one service for many calls.
    /// </summary>
    public sealed class ConcreteLabTestService
    {
        /// <summary>
        /// Created with the service and used by every instance method; the static CalculateMpa
        /// never touches it.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        // ============================================================
        // Get all tests (with optional filters)
        // ============================================================
        public DataTable GetLabTests(
            long? dispatchId = null,
            long? orderId = null,
            int? ageDays = null,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            // The table is returned even when no row matches, so callers get an empty DataTable
            // rather than null.
            var dt = new DataTable();

            // Each filter adds a SQL condition and its matching parameter together, so the two
            // lists always stay paired by name.
            var conditions = new List<string>();
            var parms = new List<MySqlParameter>();

            // Ids and age of zero or less count as "no filter", so passing 0 is the same as
            // passing null.
            if (dispatchId.HasValue && dispatchId.Value > 0)
            {
                conditions.Add("lt.`dispatch_id` = @dispatch_id");
                parms.Add(new MySqlParameter("@dispatch_id", MySqlDbType.Int64) { Value = dispatchId.Value });
            }

            if (orderId.HasValue && orderId.Value > 0)
            {
                // The order filter is applied on the dispatch's order_id, so it finds tests
                // through their dispatch rather than a column on the test row.
                conditions.Add("d.`order_id` = @order_id");
                parms.Add(new MySqlParameter("@order_id", MySqlDbType.Int64) { Value = orderId.Value });
            }

            if (ageDays.HasValue && ageDays.Value > 0)
            {
                conditions.Add("lt.`age_days` = @age_days");
                parms.Add(new MySqlParameter("@age_days", MySqlDbType.Int32) { Value = ageDays.Value });
            }

            // Both date bounds are cut to the day and compared inclusively, so fromDate = toDate
            // returns that single day's samples.
            if (fromDate.HasValue)
            {
                conditions.Add("lt.`sample_date` >= @from_date");
                parms.Add(new MySqlParameter("@from_date", MySqlDbType.Date) { Value = fromDate.Value.Date });
            }

            if (toDate.HasValue)
            {
                conditions.Add("lt.`sample_date` <= @to_date");
                parms.Add(new MySqlParameter("@to_date", MySqlDbType.Date) { Value = toDate.Value.Date });
            }

            // Conditions are always ANDed; for example, with only ageDays = 7 the clause is "
            // WHERE lt.`age_days` = @age_days" and the other filters are absent.
            string whereClause = conditions.Count > 0
                ? " WHERE " + string.Join(" AND ", conditions)
                : string.Empty;

            // The INNER JOIN drops tests whose dispatch row is gone, while the LEFT JOINs keep
            // tests that have no order or no tester, leaving those columns null; newest test ids
            // come first.
            _db.GetData(@"
                SELECT lt.`test_id`, lt.`test_code`,
                       lt.`dispatch_id`, d.`dispatch_number`,
                       d.`order_id`, o.`order_number`, o.`client_name`,
                       lt.`sample_date`, lt.`sampled_by`,
                       lt.`cube_number`, lt.`slump_cm`, lt.`temp_c`,
                       lt.`age_days`, lt.`break_force_kn`,
                       lt.`compressive_mpa`, lt.`required_mpa`,
                       lt.`is_passed`, lt.`notes`,
                       lt.`tested_by_user_id`, ut.`user_name` AS `tested_by_name`,
                       lt.`created_at`
                FROM `tbl_workshop_lab_tests` lt
                INNER JOIN `tbl_workshop_dispatches` d ON d.`dispatch_id` = lt.`dispatch_id`
                LEFT  JOIN `tbl_workshop_orders` o ON o.`order_id` = d.`order_id`
                LEFT  JOIN `tbl_users` ut ON ut.`user_id` = lt.`tested_by_user_id`" +
                whereClause + @"
                ORDER BY lt.`test_id` DESC",
            parms.ToArray(), dt);
            return dt;
        }

        // ============================================================
        // Get one test
        // ============================================================
        public DataRow GetLabTestById(long testId)
        {
            // Ids of zero or less skip the database and return null, the same result as an id that
            // finds no row.
            if (testId <= 0) return null;
            var dt = new DataTable();
            // Selecting lt.* returns every stored column of the test, plus dispatch and order
            // labels, unlike the fixed column list in GetLabTests.
            _db.GetData(@"
                SELECT lt.*, d.`dispatch_number`, o.`order_number`, o.`client_name`
                FROM `tbl_workshop_lab_tests` lt
                INNER JOIN `tbl_workshop_dispatches` d ON d.`dispatch_id` = lt.`dispatch_id`
                LEFT  JOIN `tbl_workshop_orders` o ON o.`order_id` = d.`order_id`
                WHERE lt.`test_id` = @test_id LIMIT 1",
                new[] { new MySqlParameter("@test_id", MySqlDbType.Int64) { Value = testId } },
                dt);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        // ============================================================
        // Save lab test (insert or update)
        // ============================================================
        public sealed class SaveResult
        {
            /// <summary>
            /// Left false on the validation exit and in the catch block; set to true only after the
            /// transaction block returns.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Starts as the id passed in; on insert it is replaced by the new row's id from
            /// LAST_INSERT_ID().
            /// </summary>
            public long TestId { get; set; }
            public string TestCode { get; set; }
        }

        public SaveResult SaveLabTest(
            long testId,
            long dispatchId,
            DateTime sampleDate,
            string sampledBy,
            string cubeNumber,
            decimal? slumpCm,
            decimal? tempC,
            int ageDays,
            decimal breakForceKn,
            decimal compressiveStrengthMpa,
            decimal requiredStrengthMpa,
            bool isPassed,
            string notes,
            int currentUserId)
        {
            // Pre-filling TestId means a failed or rejected save still reports the id the caller
            // asked about.
            var res = new SaveResult { TestId = testId };

            // This is the only input check; a missing dispatch returns at once with Success false,
            // before any database work.
            if (dispatchId <= 0)
            {
                res.Message = "رقم التوصيلة مطلوب.";
                return res;
            }

            // An empty or blank cube number is stored as the literal "CUBE", so the column never
            // receives an empty value from here.
            cubeNumber = (cubeNumber ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cubeNumber)) cubeNumber = "CUBE";
            sampledBy = (sampledBy ?? string.Empty).Trim();
            notes = (notes ?? string.Empty).Trim();

            // An age of zero or less falls back to 28 days.
            if (ageDays <= 0) ageDays = 28;

            try
            {
                // Every command below is given the same connection and transaction from
                // InTransaction, so the code lookup, insert or update and code read-back share one
                // transaction; any exception reaches the catch block.
                _db.InTransaction(delegate(MySqlConnection conn, MySqlTransaction tx)
                {
                    // The branch is chosen by the incoming id: zero or less inserts a new row,
                    // anything else updates the existing row with that id.
                    if (testId <= 0)
                    {
                        // The code is today's highest number plus one, so the first test of a day gets
                        // LAB-0001 and the number restarts every day. The code carries no date, so
                        // the same code recurs on different days. Past 9999 the format prints five
                        // digits.
                        string testCode = "LAB-";
                        // The lookup runs on the insert's connection and transaction, locks the rows
                        // it reads, and uses the database server's date, not the client's.
                        using (var seqCmd = new MySqlCommand(
                            "SELECT COALESCE(MAX(CAST(SUBSTRING(`test_code`, 5) AS UNSIGNED)), 0) FROM `tbl_workshop_lab_tests` WHERE DATE(`created_at`) = CURDATE() FOR UPDATE;",
                            conn, tx))
                        {
                            // SUBSTRING from position 5 skips the four-character "LAB-" prefix;
                            // with today's highest code LAB-0012 the scalar is 12, so seq becomes
                            // 13 and the code "LAB-0013", and with no rows today COALESCE yields 0
                            // and seq 1.
                            var o = seqCmd.ExecuteScalar();
                            int seq = 1;
                            if (o != null && o != DBNull.Value) seq = Convert.ToInt32(o) + 1;
                            testCode = "LAB-" + seq.ToString("0000");
                        }

                        const string insSql = @"INSERT INTO `tbl_workshop_lab_tests`
                            (`test_code`, `dispatch_id`, `sample_date`, `sampled_by`,
                             `cube_number`, `slump_cm`, `temp_c`, `age_days`,
                             `break_force_kn`, `compressive_mpa`, `required_mpa`,
                             `is_passed`, `notes`, `tested_by_user_id`)
                        VALUES
                            (@test_code, @dispatch_id, @sample_date, @sampled_by,
                             @cube_number, @slump_cm, @temp_c, @age_days,
                             @break_force_kn, @compressive_mpa, @required_mpa,
                             @is_passed, @notes, @tested_by_user_id);
                        SELECT LAST_INSERT_ID();";

                        using (var cmd = new MySqlCommand(insSql, conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@test_code", MySqlDbType.VarChar, 30) { Value = testCode });
                            cmd.Parameters.Add(new MySqlParameter("@dispatch_id", MySqlDbType.Int64) { Value = dispatchId });
                            cmd.Parameters.Add(new MySqlParameter("@sample_date", MySqlDbType.Date) { Value = sampleDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@sampled_by", MySqlDbType.VarChar, 100) { Value = (object)sampledBy ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@cube_number", MySqlDbType.VarChar, 50) { Value = cubeNumber });
                            cmd.Parameters.Add(new MySqlParameter("@slump_cm", MySqlDbType.Decimal) { Value = slumpCm.HasValue ? (object)slumpCm.Value : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@temp_c", MySqlDbType.Decimal) { Value = tempC.HasValue ? (object)tempC.Value : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@age_days", MySqlDbType.Int32) { Value = ageDays });
                            cmd.Parameters.Add(new MySqlParameter("@break_force_kn", MySqlDbType.Decimal) { Value = breakForceKn });
                            cmd.Parameters.Add(new MySqlParameter("@compressive_mpa", MySqlDbType.Decimal) { Value = compressiveStrengthMpa });
                            cmd.Parameters.Add(new MySqlParameter("@required_mpa", MySqlDbType.Decimal) { Value = requiredStrengthMpa });
                            cmd.Parameters.Add(new MySqlParameter("@is_passed", MySqlDbType.Byte) { Value = isPassed ? 1 : 0 });
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            // A user id of zero or less is stored as NULL, leaving the test
                            // without a tester.
                            cmd.Parameters.Add(new MySqlParameter("@tested_by_user_id", MySqlDbType.Int32) { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value });
                            res.TestId = Convert.ToInt64(cmd.ExecuteScalar());
                            res.TestCode = testCode;
                        }
                    }
                    else
                    {
                        // The UPDATE sets every editable field but not test_code or
                        // tested_by_user_id, so an edit keeps the original code and tester.
                        const string upsql = @"UPDATE `tbl_workshop_lab_tests` SET
                            `dispatch_id` = @dispatch_id, `sample_date` = @sample_date,
                            `sampled_by` = @sampled_by, `cube_number` = @cube_number,
                            `slump_cm` = @slump_cm, `temp_c` = @temp_c,
                            `age_days` = @age_days, `break_force_kn` = @break_force_kn,
                            `compressive_mpa` = @compressive_mpa, `required_mpa` = @required_mpa,
                            `is_passed` = @is_passed, `notes` = @notes
                        WHERE `test_id` = @test_id";

                        using (var cmd = new MySqlCommand(upsql, conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@test_id", MySqlDbType.Int64) { Value = testId });
                            cmd.Parameters.Add(new MySqlParameter("@dispatch_id", MySqlDbType.Int64) { Value = dispatchId });
                            cmd.Parameters.Add(new MySqlParameter("@sample_date", MySqlDbType.Date) { Value = sampleDate.Date });
                            cmd.Parameters.Add(new MySqlParameter("@sampled_by", MySqlDbType.VarChar, 100) { Value = (object)sampledBy ?? DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@cube_number", MySqlDbType.VarChar, 50) { Value = cubeNumber });
                            cmd.Parameters.Add(new MySqlParameter("@slump_cm", MySqlDbType.Decimal) { Value = slumpCm.HasValue ? (object)slumpCm.Value : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@temp_c", MySqlDbType.Decimal) { Value = tempC.HasValue ? (object)tempC.Value : DBNull.Value });
                            cmd.Parameters.Add(new MySqlParameter("@age_days", MySqlDbType.Int32) { Value = ageDays });
                            cmd.Parameters.Add(new MySqlParameter("@break_force_kn", MySqlDbType.Decimal) { Value = breakForceKn });
                            cmd.Parameters.Add(new MySqlParameter("@compressive_mpa", MySqlDbType.Decimal) { Value = compressiveStrengthMpa });
                            cmd.Parameters.Add(new MySqlParameter("@required_mpa", MySqlDbType.Decimal) { Value = requiredStrengthMpa });
                            cmd.Parameters.Add(new MySqlParameter("@is_passed", MySqlDbType.Byte) { Value = isPassed ? 1 : 0 });
                            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar, 500) { Value = (object)notes ?? DBNull.Value });
                            cmd.ExecuteNonQuery();
                        }

                        // The code is read back after the update so the caller gets it in
                        // SaveResult the same way as on insert; if no row has this id,
                        // Convert.ToString turns the null scalar into an empty string.
                        const string codesql = "SELECT `test_code` FROM `tbl_workshop_lab_tests` WHERE `test_id` = @test_id LIMIT 1";
                        using (var cmd = new MySqlCommand(codesql, conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@test_id", MySqlDbType.Int64) { Value = testId });
                            res.TestCode = Convert.ToString(cmd.ExecuteScalar());
                        }
                    }
                });
                res.Success = true;
                res.Message = "تم حفظ الفحص بنجاح.";
            }
            catch (Exception ex)
            {
                res.Success = false;
                // The text returned by ErrorReporter becomes the message shown to the caller in
                // place of the exception.
                res.Message = ErrorReporter.ReportError(ex, "ConcreteLabTestService.SaveLabTest", "تعذر حفظ الفحص.");
            }

            return res;
        }

        // ============================================================
        // Delete lab test
        // ============================================================
        public bool DeleteLabTest(long testId, out string error)
        {
            // Starts null so every early return leaves a defined value; an id of zero or less
            // returns false with error still null.
            error = null;
            if (testId <= 0) return false;
            // A null permission object is treated the same as one without delete rights.
            var permission= PermissionService.For("Workshop");
            if (permission == null || !permission.CanDelete)
            {
                error = "لا تملك صلاحية حذف بيانات الفحوصات المعملية.";
                return false;
            }
            try
            {
                // The affected row count is not read, so true means the statement ran without
                // error, not that a row was removed.
                _db.ExecuteNonQuery(
                    "DELETE FROM `tbl_workshop_lab_tests` WHERE `test_id` = @test_id",
                    new[] { new MySqlParameter("@test_id", MySqlDbType.Int64) { Value = testId } });
                return true;
            }
            catch (Exception ex)
            {
                error = ErrorReporter.ReportError(ex, "ConcreteLabTestService.DeleteLabTest", "تعذر حذف الفحص.");
                return false;
            }
        }

        // ============================================================
        // Get dispatches for lookup
        // ============================================================
        public DataTable GetDispatchesForLookup()
        {
            var dt = new DataTable();
            // The LEFT JOIN lists every dispatch, including ones without an order, whose order
            // columns are then null; no parameters are passed.
            _db.GetData(@"
                SELECT d.`dispatch_id`, d.`dispatch_number`,
                       o.`order_id`, o.`order_number`,
                       o.`client_name`,
                       d.`dispatch_date`, d.`truck_capacity_m3`
                FROM `tbl_workshop_dispatches` d
                LEFT JOIN `tbl_workshop_orders` o ON o.`order_id` = d.`order_id`
                ORDER BY d.`dispatch_id` DESC", null, dt);
            return dt;
        }

        // ============================================================
        // Calculate compressive strength from break force
        // ============================================================
        public static decimal CalculateMpa(decimal breakForceKn, string specimenType = "Cube150")
        {
            // A break force of zero or less returns 0 without looking at the specimen type.
            if (breakForceKn <= 0) return 0;
            decimal areaMm2;
            // Any specimen name other than the two listed, including null, is treated as a 150 mm
            // cube.
            switch (specimenType)
            {
                case "Cube100":  areaMm2 = 100m * 100m; break;
                case "Cylinder": areaMm2 = 17671.5m;   break;       // π*75²
                case "Cube150":
                default:         areaMm2 = 150m * 150m; break;      // 0.02250 m²
            }
            // Dividing kN by mm²/1000 equals N per mm², which is MPa; for example, 675 kN on a 150
            // mm cube gives 675 / 22.5 = 30.00, and on a 100 mm cube gives 675 / 10 = 67.50,
            // rounded to two decimals.
            return Math.Round(breakForceKn / (areaMm2 / 1000m), 2);
        }
    }
}
