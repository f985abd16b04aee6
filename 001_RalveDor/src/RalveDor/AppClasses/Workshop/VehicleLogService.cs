/*
 * Records vehicle fuel and service logs, and posts a two-line journal entry for any log with a
 * positive cost inside the same database transaction as the row write. SaveVehicleLog validates
 * its input and takes the expense account and cost center from the caller or from the vehicle's
 * defaults. In one transaction it then reverses any earlier entry through UnpostVehicleLogHead,
 * inserts or updates the row, raises the vehicle's meter reading and posts the new entry.
 * DeleteVehicleLog follows the same reverse-then-change path before marking the row inactive.
 * Every query goes through one shared DatabaseAccess instance, and the remaining methods return
 * filtered lists and lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using ProjectReports;

namespace RalveDor.AppClasses.Workshop
{
    /// <summary>
    /// Vehicle fuel/service log management + cost posting.
    /// Posts a direct journal entry (expense DR / paid CR) via Regs.PostFromLines.
    /// </summary>
    public sealed class VehicleLogService
    {
        public const string VehicleLogSourceDocType = "DAQIQ_VEHICLE_LOG";
        public const string AuditActionLogPosted = "VEHICLE_LOG_POSTED";
        public const string AuditActionLogPostingCancelled = "VEHICLE_LOG_POSTING_CANCELLED";
        /// <summary>
        /// Register type for posted heads, passed to PostFromLines and also given as a string to
        /// each line's RegType. GetVehicleLogById joins reg_head on the literal RegType = 3, so
        /// that query and this value must stay equal.
        /// </summary>
        private const int VehicleLogRegHeadType = 3;
        /// <summary>
        /// One connection helper per service instance, used by every query here and handed to Regs
        /// as xClsDb so that posting and reversal use the same database access.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Outcome of SaveVehicleLog. LogId holds the caller's id and is replaced by the new id
        /// after an insert. RegHeadId and RegHeadCode are filled only when an entry was posted, and
        /// Message carries either the success text or the reported error.
        /// </summary>
        public sealed class SaveResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public long LogId { get; set; }
            public int RegHeadId { get; set; }
            public string RegHeadCode { get; set; }
        }

        /// <summary>Vehicle-log rows. Optional filters.</summary>
        public DataTable GetVehicleLogs(int? vehicleId = null, string logType = null,
            DateTime? fromDate = null, DateTime? toDate = null)
        {
            DataTable result = new DataTable();
            List<string> where = new List<string>();
            List<MySqlParameter> prms = new List<MySqlParameter>();

            // A vehicle id of zero or below counts as no filter, the same as null.
            if (vehicleId.HasValue && vehicleId.Value > 0)
            {
                where.Add("vl.VehicleID = @vehicleId");
                prms.Add(new MySqlParameter("@vehicleId", MySqlDbType.Int32) { Value = vehicleId.Value });
            }
            // A blank or whitespace-only type is ignored, and any other type is trimmed before
            // comparison, so " FUEL " matches rows stored as "FUEL".
            if (!string.IsNullOrWhiteSpace(logType))
            {
                where.Add("vl.LogType = @logType");
                prms.Add(new MySqlParameter("@logType", MySqlDbType.VarChar, 30) { Value = logType.Trim() });
            }
            // Both bounds use only the date part and are inclusive, so fromDate and toDate set to
            // the same day return exactly that day's logs.
            if (fromDate.HasValue)
            {
                where.Add("vl.LogDate >= @fromDate");
                prms.Add(new MySqlParameter("@fromDate", MySqlDbType.Date) { Value = fromDate.Value.Date });
            }
            if (toDate.HasValue)
            {
                where.Add("vl.LogDate <= @toDate");
                prms.Add(new MySqlParameter("@toDate", MySqlDbType.Date) { Value = toDate.Value.Date });
            }

            // Conditions are joined with AND. With no filters the query returns every log whatever
            // its Active value, because Active is only returned as a column.
            string whereClause = where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty;

            // LEFT JOINs keep a log even when its vehicle or accounts are missing; those name
            // columns then come back null. The sort puts the newest date first and, within one
            // date, the higher id first.
            _db.GetData(
                "SELECT vl.VehicleLogID, vl.VehicleID, v.VehicleCode, v.VehicleName, v.PlateNo, " +
                "vl.LogType, vl.LogDate, vl.OdometerReading, vl.QtyLiters, " +
                "vl.TotalCost, skd.AccCode AS ExpenseAccCode, skd.AccName AS ExpenseAccName, " +
                "vl.PaidAccID, skp.AccCode AS PaidAccCode, skp.AccName AS PaidAccName, " +
                "vl.CreateUserID, vl.Notes, vl.Active " +
                "FROM daqiq_vehicle_logs vl " +
                "LEFT JOIN daqiq_vehicles v ON v.VehicleID = vl.VehicleID " +
                "LEFT JOIN sub_accs skd ON skd.SubAccId = vl.ExpenseAccID " +
                "LEFT JOIN sub_accs skp ON skp.SubAccId = vl.PaidAccID" +
                whereClause + " ORDER BY vl.LogDate DESC, vl.VehicleLogID DESC",
                prms.ToArray(), result);
            return result;
        }

        /// <summary>
        /// Returns the full log row plus vehicle, account and posted entry details, or null when
        /// the id is not positive or no row matches.
        /// </summary>
        public DataRow GetVehicleLogById(long logId)
        {
            if (logId <= 0) { return null; }
            DataTable t = new DataTable();
            // The reg_head join only matches heads whose RegType is 3. PostedRegHeadCode is
            // therefore null for an unposted log and for a head of any other type.
            _db.GetData(
                "SELECT vl.*, v.VehicleCode, v.VehicleName, v.PlateNo, " +
                "skd.AccCode AS ExpenseAccCode, skd.AccName AS ExpenseAccName, " +
                "skp.AccCode AS PaidAccCode, skp.AccName AS PaidAccName, " +
                "rh.RegHeadCode AS PostedRegHeadCode " +
                "FROM daqiq_vehicle_logs vl " +
                "LEFT JOIN daqiq_vehicles v ON v.VehicleID = vl.VehicleID " +
                "LEFT JOIN sub_accs skd ON skd.SubAccId = vl.ExpenseAccID " +
                "LEFT JOIN sub_accs skp ON skp.SubAccId = vl.PaidAccID " +
                "LEFT JOIN reg_head rh ON rh.RegHeadId = vl.RegHeadId AND rh.RegType = 3 " +
                "WHERE vl.VehicleLogID = @id LIMIT 1",
                new[] { new MySqlParameter("@id", MySqlDbType.Int64) { Value = logId } }, t);
            return t.Rows.Count > 0 ? t.Rows[0] : null;
        }

        public SaveResult SaveVehicleLog(long logId, int vehicleId, string logType, DateTime logDate,
            decimal odometerReading, decimal qtyLiters, decimal totalCost,
            int? expenseAccountId, int? costCenterId, string notes, int currentUserId, int? paidAccountId = null)
        {
            // Every early return leaves Success false, so callers can rely on that flag alone.
            var res = new SaveResult { LogId = logId };
            // These checks run before any database access. A missing vehicle or a negative cost
            // returns a message and never throws.
            if (vehicleId <= 0)
            {
                res.Message = RalveDor.Localization.AppUiStrings.UserSaveVehicleRequired;
                return res;
            }
            if (totalCost < 0)
            {
                res.Message = "إجمالي التكلفة لا يمكن أن يكون سالباً.";
                return res;
            }

            // An empty log type falls back to the fuel type, and trimming keeps the value within
            // the 30-character parameter used below.
            logType = string.IsNullOrWhiteSpace(logType)
                ? WorkshopCodeNames.LogTypeFuel
                : logType.Trim();
            // Null notes become an empty string, so the row stores "" rather than NULL and the
            // narration test below sees an empty value.
            notes = (notes ?? string.Empty).Trim();

            try
            {
                int defaultCcId = 0;
                int defaultExpAccId = 0;
                string vehicleLabel = string.Empty;
                // The vehicle is read outside the transaction. Its expense account and cost center
                // act as defaults, and its code labels the narration and the audit text.
                DataTable vt = new DataTable();
                _db.GetData(
                    "SELECT ExpenseAccID, CostCenterID, VehicleCode, PlateNo, VehicleName " +
                    "FROM daqiq_vehicles WHERE VehicleID = @id LIMIT 1",
                    new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = vehicleId } }, vt);
                if (vt.Rows.Count == 0)
                {
                    throw DaqiqErrorHandling.MarkUserFacing(
                        new InvalidOperationException("المركبة المحددة غير موجودة."));
                }
                defaultExpAccId = Convert.ToInt32(vt.Rows[0]["ExpenseAccID"]);
                defaultCcId = Convert.ToInt32(vt.Rows[0]["CostCenterID"]);
                vehicleLabel = Convert.ToString(vt.Rows[0]["VehicleCode"]);

                // The posting prefers a positive caller value and otherwise uses the vehicle
                // default. For example, expenseAccountId null with a vehicle ExpenseAccID of 55
                // posts to 55. The saved row still stores the caller's values, or NULL, and not
                // these resolved ones.
                int expense = expenseAccountId.HasValue && expenseAccountId.Value > 0
                    ? expenseAccountId.Value : defaultExpAccId;
                // The paid account has no vehicle default, so posting needs a positive value from
                // the caller.
                int paid = paidAccountId.HasValue && paidAccountId.Value > 0
                    ? paidAccountId.Value : 0;
                int center = costCenterId.HasValue && costCenterId.Value > 0
                    ? costCenterId.Value : defaultCcId;

                // Only a cost above zero posts an entry. A zero cost saves the row without
                // accounting, and fiscalYearId then stays 0.
                bool post = totalCost > 0m;
                int fiscalYearId = 0;
                if (post)
                {
                    // All posting checks run before the transaction opens, so a rejected posting
                    // changes nothing. Both accounts must exist, must differ, and must not be
                    // parent accounts.
                    if (expense <= 0)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(
                            new InvalidOperationException("للترحيل مع تكلفة " + totalCost.ToString("0.00", CultureInfo.InvariantCulture) +
                                ": حدد الحساب المصروف (من القائمة أو من المركبة)." + Environment.NewLine +
                                "لحفظ السجل دون ترحيل محاسبي ضع التكلفة صفراً أو ألغِ الترحيل من الإعدادات."));
                    }
                    if (paid <= 0)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(
                            new InvalidOperationException("للترحيل حدد حساب الدفع (المورد أو الصندوق)."));
                    }
                    if (paid == expense)
                    {
                        throw DaqiqErrorHandling.MarkUserFacing(
                            new InvalidOperationException("حساب الدفع يجب أن يختلف عن حساب المصروف."));
                    }

                    ValidatePostableAccount(expense, "الحساب المصروف");
                    ValidatePostableAccount(paid, "حساب الدفع");
                    // Resolves the fiscal year that covers the log date, which the journal head
                    // and the audit record both use.
                    fiscalYearId = new FiscalYear().EnsureOpenYearForDate(logDate.Date);
                }

                // Everything inside this callback is one unit. Any exception thrown here,
                // including the user-facing ones, ends the save and reaches the catch below.
                _db.InTransaction((conn, tx) =>
                {
                    int oldRegHeadId = 0;
                    if (logId > 0)
                    {
                        using (var cmdOld = new MySqlCommand(
                            "SELECT RegHeadId FROM daqiq_vehicle_logs WHERE VehicleLogID = @id LIMIT 1", conn, tx))
                        {
                            cmdOld.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = logId });
                            object o = cmdOld.ExecuteScalar();
                            // On edit, a missing row aborts the whole save. A NULL RegHeadId or a
                            // value of 0 means the log has no posted entry, and the reversal below
                            // is skipped.
                            if (o == null)
                            {
                                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                                    "تعذّر قراءة القيد المرحّل — أعد تحميل السجل قبل الحفظ (تعديل بدون حفظ تلقائي للمحاسبة)."));
                            }
                            oldRegHeadId = o == DBNull.Value ? 0 : Convert.ToInt32(o);
                        }
                    }

                    // Any earlier entry is reversed before the row changes. Editing a posted log
                    // from 50 to 0 therefore removes the old entry and posts nothing new, and
                    // RegHeadId is left NULL.
                    if (oldRegHeadId > 0)
                    {
                        UnpostVehicleLogHead(conn, tx, oldRegHeadId, logId, "تعديل", currentUserId);
                    }

                    // The insert and LAST_INSERT_ID run in one command on the same connection, so
                    // the id returned belongs to this row. The posting below uses that id.
                    if (logId <= 0)
                    {
                        using (var cmd = new MySqlCommand(
                            "INSERT INTO daqiq_vehicle_logs " +
                            "(VehicleID, LogType, LogDate, OdometerReading, QtyLiters, TotalCost, ExpenseAccID, PaidAccID, CostCenterID, " +
                            "CreateUserID, Notes, Active) " +
                            "VALUES (@vehicleId, @logType, @logDate, @odo, @qty, @total, " +
                            "@expAccId, @paidAccId, @ccId, @userId, @notes, 1); " +
                            "SELECT LAST_INSERT_ID();", conn, tx))
                        {
                            AddVehicleLogParameters(cmd, vehicleId, logType, logDate, odometerReading, qtyLiters, totalCost,
                                expenseAccountId, paidAccountId, costCenterId, notes);
                            // A non-positive user id is stored as NULL rather than as 0.
                            cmd.Parameters.Add(new MySqlParameter("@userId", MySqlDbType.Int32)
                            { Value = currentUserId > 0 ? (object)currentUserId : DBNull.Value });
                            res.LogId = Convert.ToInt64(cmd.ExecuteScalar());
                        }
                    }
                    else
                    {
                        // The update leaves CreateUserID, Active and RegHeadId untouched.
                        // RegHeadId was already cleared by the reversal, if there was one, and is
                        // set again only when posting.
                        using (var cmd = new MySqlCommand(
                            "UPDATE daqiq_vehicle_logs SET VehicleID = @vehicleId, LogType = @logType, " +
                            "LogDate = @logDate, OdometerReading = @odo, QtyLiters = @qty, TotalCost = @total, " +
                            "ExpenseAccID = @expAccId, PaidAccID = @paidAccId, CostCenterID = @ccId, Notes = @notes " +
                            "WHERE VehicleLogID = @id", conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = logId });
                            AddVehicleLogParameters(cmd, vehicleId, logType, logDate, odometerReading, qtyLiters, totalCost,
                                expenseAccountId, paidAccountId, costCenterId, notes);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The meter only moves forward. With a stored reading of 12000, a log at 11500
                    // leaves it unchanged and a log at 12500 sets it to 12500. A zero reading
                    // skips the update.
                    if (odometerReading > 0m)
                    {
                        using (var cmdVeh = new MySqlCommand(
                            "UPDATE daqiq_vehicles SET MeterReading = @odo WHERE VehicleID = @vehicleId " +
                            "AND (MeterReading IS NULL OR MeterReading < @odo)", conn, tx))
                        {
                            cmdVeh.Parameters.Add(new MySqlParameter("@odo", MySqlDbType.Decimal)
                            { Value = odometerReading });
                            cmdVeh.Parameters.Add(new MySqlParameter("@vehicleId", MySqlDbType.Int32) { Value = vehicleId });
                            cmdVeh.ExecuteNonQuery();
                        }
                    }

                    if (post)
                    {
                        // The narration joins the vehicle code, the type's display name, the ISO
                        // date and any notes. It is shared by the head, both lines and the audit
                        // text.
                        string narr = "حركة مركبة: " + vehicleLabel + " — " + WorkshopCodeNames.Arabic(logType) + " — " +
                                      logDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(notes)) { narr += " — " + notes; }
                        // Long text is cut to 479 characters plus an ellipsis, 480 in total. A
                        // 600-character narration keeps its first 479 characters.
                        if (narr.Length > 480) { narr = narr.Substring(0, 479) + "…"; }

                        // A cost center of zero becomes null, so neither the lines nor the head
                        // carry one.
                        int? ccNull = center > 0 ? (int?)center : null;
                        // The paper reference comes from the log id, which after an insert is the
                        // new id, so an entry can be traced back to its log.
                        string noPaper = "VEHLOG-" + res.LogId.ToString(CultureInfo.InvariantCulture);
                        string lineRegType = VehicleLogRegHeadType.ToString(CultureInfo.InvariantCulture);
                        var lines = new List<Regs.RegPostingLine>
                        {
                            new Regs.RegPostingLine { AccID = expense, Debit = totalCost, Credit = 0m,
                                RegType = lineRegType, Notes = narr, NoPaper = noPaper,
                                LineNo = 1, CostCenterID = ccNull },
                            new Regs.RegPostingLine { AccID = paid, Debit = 0m, Credit = totalCost,
                                RegType = lineRegType, Notes = narr, NoPaper = noPaper,
                                LineNo = 2, CostCenterID = ccNull }
                        };

                        var regs = new Regs { xClsDb = _db };
                        // Posting runs on the open transaction tx, so the entry and the log row
                        // succeed or fail together. The source type and log id are passed as the
                        // entry's link back to this log.
                        int headId = regs.PostFromLines(ClsMain.Instance.GetRefCode(), VehicleLogRegHeadType, narr, string.Empty, currentUserId,
                            fiscalYearId, ccNull, logDate.Date, lines, false, tx,
                            null, null, null, null, null, null, null, false,
                            WorkshopWorkOrderPostingService.VehicleLogTotalSourceDocType, res.LogId);
                        // A non-positive head id counts as a failed posting. Throwing here stops
                        // the callback before RegHeadId is written.
                        if (headId <= 0)
                        {
                            throw DaqiqErrorHandling.MarkUserFacing(
                                new InvalidOperationException("فشل إنشاء قيد UTK عند ترحيل حركة المركبة. بلا تنفيذ تلقائي تم التراجع عن الحفظ."));
                        }

                        // Storing the head id is what lets a later edit or delete find this entry
                        // and reverse it.
                        using (var cmd = new MySqlCommand(
                            "UPDATE daqiq_vehicle_logs SET RegHeadId = @head WHERE VehicleLogID = @id", conn, tx))
                        {
                            cmd.Parameters.Add(new MySqlParameter("@head", MySqlDbType.Int32) { Value = headId });
                            cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = res.LogId });
                            cmd.ExecuteNonQuery();
                        }

                        // RegHeadCode is read from the Regs instance after PostFromLines, which is
                        // where the returned head code comes from.
                        res.RegHeadId = headId;
                        res.RegHeadCode = regs.RegHeadCode;

                        // The audit record is written inside the same transaction and only when an
                        // entry was posted. It notes whether a previous entry was reversed first.
                        var audit = new AuditTrailService(conn, tx);
                        audit.Log(
                            "تحديث حركة مركبة",
                            RalveDor.Models.AuditEntityTypes.VehicleLog,
                            res.LogId.ToString(CultureInfo.InvariantCulture),
                            "حركة " + vehicleLabel + " — " + WorkshopCodeNames.Arabic(logType) +
                            " | قيد " + regs.RegHeadCode + " | مبلغ " + totalCost.ToString("0.00", CultureInfo.InvariantCulture) +
                            (oldRegHeadId > 0 ? " | بعد عكس قيد مرحّل سابق" : "") + ".",
                            currentUserId, fiscalYearId, ccNull);
                    }
                });

                // Success is set only after the whole transaction callback has returned without an
                // exception.
                res.Success = true;
                res.Message = post
                    ? "تم ترحيل حركة المركبة. قيد (UTK) رقم " + res.RegHeadCode +
                      " — تم تحميل المصروف على المركبة ومركز التكلفة."
                    : "تم حفظ حركة المركبة.";
            }
            catch (Exception ex)
            {
                // Every exception, whether validation or database, ends here. It becomes a
                // reported message rather than being rethrown, so callers must check Success.
                res.Success = false;
                res.Message = ErrorReporter.ReportAccountingError(ex, "فشل حفظ حركة المركبة.", "SaveVehicleLog");
            }
            return res;
        }

        /// <summary>Deactivates a vehicle log and reverses its posted entry if any.</summary>
        public bool DeleteVehicleLog(long logId, out string error)
        {
            error = null;
            // A non-positive id returns false with error still null, so callers cannot tell this
            // case apart by the message.
            if (logId <= 0) { return false; }
            // Deletion needs delete permission on the fleet menu. A null permission object counts
            // as a refusal.
            var perm = PermissionService.For(RalveDor.Security.MenuHostIds.MenuAutoFleetGlobal);
            if (perm == null || !perm.CanDelete)
            {
                error = "ليس لديك صلاحية حذف حركات المركبات.";
                return false;
            }
            try
            {
                // The same read, reverse, then change sequence as an edit, all inside one
                // transaction.
                _db.InTransaction((conn, tx) =>
                {
                    int oldRegHeadId = 0;
                    using (var cmdOld = new MySqlCommand(
                        "SELECT RegHeadId FROM daqiq_vehicle_logs WHERE VehicleLogID = @id LIMIT 1", conn, tx))
                    {
                        cmdOld.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = logId });
                        object o = cmdOld.ExecuteScalar();
                        // This uses the same rule as an edit: a missing row aborts the delete
                        // before anything changes.
                        if (o == null)
                        {
                            throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                                "تعذّر قراءة القيد المرحّل — أعد تحميل السجل قبل الحفظ (تعديل بدون حفظ تلقائي للمحاسبة)."));
                        }
                        oldRegHeadId = o == DBNull.Value ? 0 : Convert.ToInt32(o);
                    }
                    if (oldRegHeadId > 0)
                    {
                        // The audit user is the one in the application settings, since this method
                        // takes no user id parameter.
                        UnpostVehicleLogHead(conn, tx, oldRegHeadId, logId, "حذف", global::App.AppSettings2.Default.CurrentUserID);
                    }
                    // The delete is a soft delete: the row stays and is only marked inactive.
                    // GetVehicleLogs does not filter on Active, so the row still appears there.
                    using (var cmd = new MySqlCommand(
                        "UPDATE daqiq_vehicle_logs SET Active = 0 WHERE VehicleLogID = @id", conn, tx))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = logId });
                        cmd.ExecuteNonQuery();
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                error = ErrorReporter.ReportAccountingError(ex, "فشل حذف حركة المركبة.", "DeleteVehicleLog");
                return false;
            }
        }

        /// <summary>عكس قيد مرحّل سابق وتسجيل تدقيق.</summary>
        private void UnpostVehicleLogHead(MySqlConnection conn, MySqlTransaction tx, int oldRegHeadId, long logId,
            string reasonLabel, int currentUserId)
        {
            // Reads the old head's reference code, type and code. If no head row exists, the
            // reference stays 0, deletion is skipped, and the log is still cleared and audited.
            long oldRefCode = 0L;
            int oldRegType = 0;
            string oldCode = string.Empty;
            using (var cmdHead = new MySqlCommand(
                "SELECT RefCode, RegType, RegHeadCode FROM reg_head WHERE RegHeadId = @head LIMIT 1", conn, tx))
            {
                cmdHead.Parameters.Add(new MySqlParameter("@head", MySqlDbType.Int32) { Value = oldRegHeadId });
                using (var rdr = cmdHead.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        oldRefCode = rdr["RefCode"] == DBNull.Value ? 0L : Convert.ToInt64(rdr["RefCode"]);
                        oldRegType = rdr["RegType"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["RegType"]);
                        oldCode = rdr["RegHeadCode"] == DBNull.Value ? string.Empty : Convert.ToString(rdr["RegHeadCode"]);
                    }
                }
            }
            // The entry is deleted by reference and type within tx, so the reversal belongs to the
            // caller's transaction.
            if (oldRefCode > 0L)
            {
                try
                {
                    var regsDel = new Regs { xClsDb = _db };
                    regsDel.DeleteEntryByRefAndType(oldRefCode, oldRegType, tx);
                }
                catch (InvalidOperationException ioex) when (!DaqiqErrorHandling.IsUserFacingValidation(ioex))
                {
                    InvalidOperationException ex2 = ErrorReporter.ToUserException(ioex,
                        "فشل إلغاء قيد المركبة السابق: " + oldCode);
                    // When ToUserException returns null, the original exception is rethrown with
                    // its stack intact.
                    if (ex2 != null) { throw ex2; }
                    throw;
                }
            }
            // Clearing RegHeadId keeps the row from pointing at an entry that no longer exists,
            // whether or not a new one is posted afterwards.
            using (var cmdClr = new MySqlCommand(
                "UPDATE daqiq_vehicle_logs SET RegHeadId = NULL WHERE VehicleLogID = @id", conn, tx))
            {
                cmdClr.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int64) { Value = logId });
                cmdClr.ExecuteNonQuery();
            }
            // The audit text falls back to "#" and the head id when the head has no code or no
            // head row was found.
            var audit = new AuditTrailService(conn, tx);
            audit.Log(
                "إلغاء ترحيل مركبة",
                RalveDor.Models.AuditEntityTypes.VehicleLog,
                logId.ToString(CultureInfo.InvariantCulture),
                "عكس قيد " + (string.IsNullOrEmpty(oldCode) ? "#" + oldRegHeadId.ToString() : oldCode) +
                " مع " + reasonLabel + ".",
                currentUserId, null, null);
        }

        static void AddVehicleLogParameters(MySqlCommand cmd, int vehicleId, string logType, DateTime logDate,
            decimal odometerReading, decimal qtyLiters, decimal totalCost,
            int? expenseAccountId, int? paidAccountId, int? costCenterId, string notes)
        {
            cmd.Parameters.Add(new MySqlParameter("@vehicleId", MySqlDbType.Int32) { Value = vehicleId });
            cmd.Parameters.Add(new MySqlParameter("@logType", MySqlDbType.VarChar, 30) { Value = logType });
            cmd.Parameters.Add(new MySqlParameter("@logDate", MySqlDbType.Date) { Value = logDate.Date });
            cmd.Parameters.Add(new MySqlParameter("@odo", MySqlDbType.Decimal) { Value = odometerReading });
            cmd.Parameters.Add(new MySqlParameter("@qty", MySqlDbType.Decimal) { Value = qtyLiters });
            cmd.Parameters.Add(new MySqlParameter("@total", MySqlDbType.Decimal) { Value = totalCost });
            // Non-positive account and cost center ids are stored as NULL, matching how
            // SaveVehicleLog treats zero as "not chosen".
            cmd.Parameters.Add(new MySqlParameter("@expAccId", MySqlDbType.Int32)
            { Value = expenseAccountId.HasValue && expenseAccountId.Value > 0 ? (object)expenseAccountId.Value : DBNull.Value });
            cmd.Parameters.Add(new MySqlParameter("@paidAccId", MySqlDbType.Int32)
            { Value = paidAccountId.HasValue && paidAccountId.Value > 0 ? (object)paidAccountId.Value : DBNull.Value });
            cmd.Parameters.Add(new MySqlParameter("@ccId", MySqlDbType.Int32)
            { Value = costCenterId.HasValue && costCenterId.Value > 0 ? (object)costCenterId.Value : DBNull.Value });
            // Null notes become NULL, although SaveVehicleLog always passes a non-null trimmed
            // string.
            cmd.Parameters.Add(new MySqlParameter("@notes", MySqlDbType.VarChar, 500)
            { Value = (object)notes ?? DBNull.Value });
        }

        /// <summary>
        /// Throws a user-facing error when the account does not exist or is a parent account. The
        /// label names which account failed in the message.
        /// </summary>
        void ValidatePostableAccount(int accId, string label)
        {
            DataTable t = new DataTable();
            _db.GetData("SELECT IsParent, AccCode, AccName FROM sub_accs WHERE SubAccId = @id LIMIT 1",
                new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = accId } }, t);
            if (t.Rows.Count == 0)
            {
                throw DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(label + ": غير موجود (انظر القسم SUB)."));
            }
            if (Convert.ToInt32(t.Rows[0]["IsParent"]) == 1)
            {
                throw DaqiqErrorHandling.MarkUserFacing(
                    new InvalidOperationException(
                        label + " — " + Convert.ToString(t.Rows[0]["AccCode"]) + " — " + Convert.ToString(t.Rows[0]["AccName"]) +
                        " — يجب أن يكون حساباً فرعياً."));
            }
        }

        // ---- Lookups -------------------------------------------------------

        public DataTable GetPaidFromAccounts()
        {
            // Returns Account's sub-account lookup table, filled by Data_Get_LkpAcc_All_Sub with
            // the arguments shown.
            Account acc = new Account();
            acc.Data_Get_LkpAcc_All_Sub(null, false, true);
            return acc.Dt_Get_LkpAcc;
        }

        public DataTable GetVehiclesForLookup()
        {
            DataTable dt = new DataTable();
            // If the vehicles table does not exist, the result is an empty table with no columns
            // rather than an exception.
            if (!DaqiqSchemaProbeCache.TableExists(_db, "daqiq_vehicles")) { return dt; }
            string activeFilter = "v.Active = 1";
            _db.GetData(
                "SELECT v.VehicleID, v.VehicleCode, v.PlateNo, v.VehicleName FROM daqiq_vehicles v WHERE " +
                activeFilter +
                " ORDER BY v.VehicleCode",
                null, dt);
            return dt;
        }

        public DataTable GetExpenseAccounts()
        {
            DataTable dt = new DataTable();
            // Only active, non-parent accounts with AccType 4 are listed, ordered by code.
            _db.GetData(
                "SELECT SubAccId, AccCode, AccName FROM sub_accs " +
                "WHERE IsParent = 0 AND Active = 1 AND AccType = 4 ORDER BY AccCode",
                null, dt);
            return dt;
        }

        public DataTable GetCostCenters()
        {
            DataTable dt = new DataTable();
            // The same table-existence guard as the vehicle lookup: an empty table when
            // cost_centers is absent, otherwise active centers ordered by code.
            if (!DaqiqSchemaProbeCache.TableExists(_db, "cost_centers")) { return dt; }
            string activeFilter = "cc.Active = 1";
            _db.GetData(
                "SELECT cc.CostCenterId, cc.CcCode, cc.CcName FROM cost_centers cc WHERE " +
                activeFilter +
                " ORDER BY cc.CcCode",
                null, dt);
            return dt;
        }
    }
}
