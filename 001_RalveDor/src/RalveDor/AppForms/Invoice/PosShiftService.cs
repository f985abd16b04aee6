/*
 * Keeps cashier shifts in the MySQL tables pos_shifts and pos_shift_payments. It validates the
 * schema once per database key, searches shifts with per-shift invoice totals, opens or reuses the
 * open shift for a user, cash box and terminal, checks that a shift is still open before posting,
 * and closes shifts. The open paths lock the matching open row with FOR UPDATE inside a
 * transaction. If the insert fails with a duplicate-key error, they read the shift that is already
 * open. Closing runs in one transaction: lock and check the status, recompute expected cash,
 * update the shift row, write audit records, rewrite the payment rows, and post a journal entry
 * for any cash over or short. Most public entry points call EnsureSchema first;
 * EnsureShiftOpenForPosting and GetCurrentShiftCashBalance do not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using App;
using RalveDor.Classes;
using Localization2;
using MySql.Data.MySqlClient;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// إدارة شفت الكاشير
    /// </summary>
    public static class PosShiftService
    {
        /// <summary>Name of the per-drawer count table handed to the close-shift save.</summary>
        public const string TableDrawer = "ShiftDrawerCounts";

        // The shift status values its SQL writes and compares ('Open', 'Closed').
        public const string StatusOpen = "Open";
        public const string StatusClosed = "Closed";

        /// <summary>
        /// MySQL's duplicate-entry error number. IsDuplicateEntryException matches it anywhere in
        /// an exception's inner chain.
        /// </summary>
        private const int DuplicateKeyErrorNumber = 1062;
        /// <summary>
        /// Lock object for EnsureSchema, so the check of EnsuredShiftSchemas and the add after
        /// validation happen as one step.
        /// </summary>
        private static readonly object EnsureSchemaSync = new object();
        /// <summary>
        /// Database keys whose shift schema has already passed validation, compared
        /// case-insensitively. It is static, so it lasts for the whole process. A key is added only
        /// after EnsureSchemaCore returns, so a failed validation is retried on the next call.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> EnsuredShiftSchemas = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Key of the active database context, so each database is validated separately rather than
        /// once for the whole process.
        /// </summary>
        private static string CurrentKey() => MelroliaDatabaseContext.CurrentKey;

        /// <summary>تأكد من وجود جداول الشفت.</summary>
        public static void EnsureSchema()
        {
            // The key is read before taking the lock. A context switch after this point is not
            // seen by this call.
            var key = CurrentKey();
            lock (EnsureSchemaSync)
            {
                // Callers for a key that is already validated return at once. Any other caller
                // waits on the lock while the first one runs the full validation.
                if (EnsuredShiftSchemas.Contains(key))
                    return;

                // If this throws, the exception leaves the lock and the key stays unrecorded.
                EnsureSchemaCore();
                EnsuredShiftSchemas.Add(key);
            }
        }

        /// <summary>
        /// Hands the contract checks the column, index and foreign-key names that this class's SQL
        /// and the database constraints rely on. Nothing is cached here; caching is done by
        /// EnsureSchema.
        /// </summary>
        private static void EnsureSchemaCore()
        {
            // Runs the terminal service's own schema step first. The foreign-key list below
            // includes FK_pos_shifts_PosID, which links shifts to terminals.
            RalveDor.AppForms.Invoice.PosTerminalService.EnsureSchema();

            using (var db = new DatabaseAccess())
            {
                RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateApplicationSchema(db, false);
                // Every pos_shifts column read or written by the SELECT, INSERT and UPDATE
                // statements in this class appears in this list.
                RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateRequiredColumns(db, "pos_shifts", new[]
                {
                    "ShiftID",
                    "UserID",
                    "MainCashBoxID",
                    "PosID",
                    "OpenedAt",
                    "ClosedAt",
                    "OpeningCash",
                    "ExpectedCash",
                    "CountedCash",
                    "CashDifference",
                    "Status",
                    "CreatedBy",
                    "ClosedBy",
                    "Notes",
                    "CreatedAt",
                    "LinkedPaymentTransactionID"
                });
                // These are the columns written by InsertPaymentRow, plus the key and CreatedAt.
                RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateRequiredColumns(db, "pos_shift_payments", new[]
                {
                    "PaymentID",
                    "ShiftID",
                    "MethodCode",
                    "AccountID",
                    "SystemTotal",
                    "CountedTotal",
                    "Difference",
                    "Notes",
                    "CreatedAt"
                });
                // The UserStatus index matches the UserID/Status lookup that FindOpenShiftId and
                // GetCurrentOpenShift run on every open.
                RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateRequiredIndexes(db, "pos_shifts", new[]
                {
                    "IX_pos_shifts_UserStatus",
                    "IX_pos_shifts_MainCashBox",
                    "IX_pos_shifts_OpenedClosed",
                    "IX_pos_shifts_CreatedAt",
                    "IX_pos_shifts_Users"
                });
                RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateRequiredIndexes(db, "pos_shift_payments", new[]
                {
                    "IX_pos_shift_payments_ShiftMethod",
                    "IX_pos_shift_payments_RecordType",
                    "IX_pos_shift_payments_AccountID"
                });
                RalveDor.AppClasses.SystemTools.DaqiqSchemaContract.ValidateRequiredForeignKeys(db, new[]
                {
                    "FK_pos_shifts_Users",
                    "FK_pos_shifts_MainCashBoxID",
                    "FK_pos_shifts_CreatedBy",
                    "FK_pos_shifts_ClosedBy",
                    "FK_pos_shifts_LinkedPaymentTransactionID",
                    "FK_pos_shifts_PosID",
                    "FK_pos_shift_payments_ShiftID",
                    "FK_pos_shift_payments_AccountID",
                    "FK_pos_shift_payments_RecordedBy"
                });
            }
        }

        /// <summary>
        /// Filters shifts by these rules: a null date means no bound, a 0 user or cash-box id means
        /// any, an empty status or "All" means any, and search text is matched as a substring of
        /// ShiftID or Notes. Returns one row per shift with invoice counts and totals, newest
        /// OpenedAt first.
        /// </summary>
        public static DataTable SearchShifts(DateTime? fromDate, DateTime? toDate, int userId, int mainCashBoxId, string status, string searchText)
        {
            EnsureSchema();

            var dt = new DataTable();
            // Both dates are cut to midnight. toDate becomes an exclusive bound of the next
            // midnight in the SQL, so a toDate of day D includes shifts opened at any time on D.
            DateTime? from = fromDate?.Date;
            DateTime? to = toDate?.Date;
            string normalizedStatus = (status ?? string.Empty).Trim();
            // Both the English "All" and the Arabic word for all are cleared, so '@status = '''
            // turns the status filter off.
            if (string.Equals(normalizedStatus, "All", StringComparison.OrdinalIgnoreCase)
                || normalizedStatus == "الجميع")
            {
                normalizedStatus = string.Empty;
            }

            string normalizedSearch = (searchText ?? string.Empty).Trim();
            // Blank search text becomes an empty string, which turns the search condition off.
            // Other text is wrapped in % for a contains match.
            string like = string.IsNullOrWhiteSpace(normalizedSearch) ? string.Empty : $"%{normalizedSearch}%";

            using (var db = new DatabaseAccess())
            {
                // The LEFT JOINs keep shifts that have no invoices; their counts and totals come
                // out as 0. The CASE on COUNT stops the return SUMs from yielding NULL when no
                // invoice rows are joined. Return columns count rows whose InvoiceType (NULL
                // treated as 1) equals 5 and total their absolute amounts. The SaleInvoices
                // columns count and sum every linked invoice, including those rows.
                db.GetData(@"
                    SELECT
                        ps.ShiftID,
                        ps.OpenedAt,
                        ps.ClosedAt,
                        ps.OpeningCash,
                        ps.ExpectedCash,
                        ps.CountedCash,
                        ps.CashDifference,
                        ps.Status,
                        ps.Notes,
                        ps.UserID,
                        ps.MainCashBoxID,
                        CASE
                            WHEN COUNT(pi.SalesTransactionID) = 0 THEN 0
                            ELSE SUM(CASE WHEN COALESCE(st.InvoiceType, 1) = 5 THEN 1 ELSE 0 END)
                        END AS ReturnInvoicesCount,
                        CASE
                            WHEN COUNT(pi.SalesTransactionID) = 0 THEN 0
                            ELSE SUM(CASE WHEN COALESCE(st.InvoiceType, 1) = 5 THEN ABS(COALESCE(pi.TotalAmount, 0)) ELSE 0 END)
                        END AS ReturnInvoicesTotal,
                        COUNT(pi.SalesTransactionID) AS SaleInvoicesCount,
                        COALESCE(SUM(pi.TotalAmount), 0) AS SaleInvoicesTotal
                    FROM pos_shifts ps
                    LEFT JOIN pos_shift_invoices pi
                        ON pi.ShiftID = ps.ShiftID
                    LEFT JOIN sales_transactions st
                        ON st.SalesTransactionID = pi.SalesTransactionID
                    WHERE (@fromDate IS NULL OR ps.OpenedAt >= @fromDate)
                      AND (@toDate IS NULL OR ps.OpenedAt < DATE_ADD(@toDate, INTERVAL 1 DAY))
                      AND (@userId = 0 OR ps.UserID = @userId)
                      AND (@mainCashBoxId = 0 OR ps.MainCashBoxID = @mainCashBoxId)
                      AND (@status = '' OR ps.Status = @status)
                      AND (@searchText = '' OR CAST(ps.ShiftID AS CHAR) LIKE @searchText OR COALESCE(ps.Notes, '') LIKE @searchText)
                    GROUP BY
                        ps.ShiftID,
                        ps.OpenedAt,
                        ps.ClosedAt,
                        ps.OpeningCash,
                        ps.ExpectedCash,
                        ps.CountedCash,
                        ps.CashDifference,
                        ps.Status,
                        ps.Notes,
                        ps.UserID,
                        ps.MainCashBoxID
                    ORDER BY ps.OpenedAt DESC;",
                    new[]
                    {
                        new MySqlParameter("@fromDate", from.HasValue ? (object)from.Value : DBNull.Value),
                        new MySqlParameter("@toDate", to.HasValue ? (object)to.Value : DBNull.Value),
                        new MySqlParameter("@userId", userId),
                        new MySqlParameter("@mainCashBoxId", mainCashBoxId),
                        new MySqlParameter("@status", normalizedStatus),
                        new MySqlParameter("@searchText", like)
                    },
                    dt);
            }

            return dt;
        }

        /// <summary>
        /// A fresh RalveDor.Invoice instance supplies the terminal id. The open-shift SQL treats a
        /// result of 0 or less as "any terminal".
        /// </summary>
        private static int ResolveCurrentPosTerminalId()
        {
            return new RalveDor.Invoice().ResolveCurrentPosTerminalId();
        }

        /// <summary>
        /// Parameters shared by FindOpenShiftId and GetCurrentOpenShift. Their names must match the
        /// base WHERE clause and OpenShiftFilterSql.
        /// </summary>
        private static MySqlParameter[] BuildOpenShiftFilterParameters(int userId, int mainCashBoxId, int posId)
        {
            return new[]
            {
                new MySqlParameter("@userId", userId),
                new MySqlParameter("@mainCashBoxId", mainCashBoxId),
                new MySqlParameter("@posId", posId)
            };
        }

        private static string OpenShiftFilterSql()
        {
            return @"
                AND (@posId <= 0 OR PosID = @posId)
                LIMIT 1;";
        }

        /// <summary>
        /// Walks the whole InnerException chain because the MySqlException may come back wrapped by
        /// the transaction helper or the data-access layer.
        /// </summary>
        private static bool IsDuplicateEntryException(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is MySqlException mySqlEx && mySqlEx.Number == DuplicateKeyErrorNumber)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Must run inside db's transaction. The FOR UPDATE lock on the found row then lasts until
        /// that transaction ends, so a second opener in the same path blocks until the first
        /// commits. Returns 0 when no open shift matches.
        /// </summary>
        private static long FindOpenShiftId(DatabaseAccess db, int userId, int mainCashBoxId, int posId)
        {
            // Trimming and removing the ';' turns the tail into "LIMIT 1 FOR UPDATE;", because the
            // lock clause must follow LIMIT.
            string sql = @"
                SELECT ShiftID FROM pos_shifts
                WHERE UserID = @userId
                  AND MainCashBoxID = @mainCashBoxId
                  AND Status = 'Open'
                  AND ClosedAt IS NULL" + OpenShiftFilterSql().TrimEnd().TrimEnd(';') + " FOR UPDATE;";

            object result = db.ExecuteScalar(sql, BuildOpenShiftFilterParameters(userId, mainCashBoxId, posId));
            // A null (no row) or DBNull result maps to 0, the "none open" value callers test with
            // > 0.
            return (result != null && result != DBNull.Value) ? Convert.ToInt64(result) : 0L;
        }

        /// <summary>
        /// Opens a shift, or handles one already open according to failIfAlreadyOpen. The new row
        /// starts with ExpectedCash equal to openingCash, CountedCash and CashDifference at 0, and
        /// Status 'Open'. Returns the shift id.
        /// </summary>
        public static long CreateNewShift(int userId, int mainCashBoxId, decimal openingCash, string notes, bool failIfAlreadyOpen = true)
        {
            // A non-positive id falls back to the session setting. For example, userId 0 with
            // CurrentUserID 7 opens the shift for user 7.
            if (userId <= 0)
                userId = AppSettings2.Default.CurrentUserID;
            if (mainCashBoxId <= 0)
                mainCashBoxId = AppSettings2.Default.AccCashBoxID;

            // The check is repeated after the fallbacks because the settings themselves may be 0.
            if (userId <= 0 || mainCashBoxId <= 0)
                throw new InvalidOperationException("لا يمكن فتح شفت بدون مستخدم وخزينة صالحة.");

            EnsureSchema();
            // Always resolved from the current terminal here, unlike GetOrOpenCurrentShift, which
            // keeps a positive posId given by the caller.
            int posId = ResolveCurrentPosTerminalId();

            using (var db = new DatabaseAccess())
            {
                long shiftId = 0;
                try
                {
                    // The lookup, the insert and LAST_INSERT_ID share one transaction, so the FOR
                    // UPDATE lock covers the whole check-then-insert.
                    db.InTransaction(delegate ()
                    {
                        // 1. Check for existing open shift SPECIFIC to this POS
                        var existingShiftId = FindOpenShiftId(db, userId, mainCashBoxId, posId);
                        if (existingShiftId > 0)
                        {
                            // This exception is not a duplicate-key error, so it passes through
                            // the catch filter below to the caller.
                            if (failIfAlreadyOpen)
                                throw new InvalidOperationException("يوجد شفت مفتوح بالفعل لهذا المستخدم على هذا الهاتف.");
                            
                            // With failIfAlreadyOpen false, the open shift is reused and nothing
                            // is inserted.
                            shiftId = existingShiftId;
                            return;
                        }

                        // 2. Insert new shift record directly
                        db.RunSql(@"INSERT INTO pos_shifts
                                (UserID, MainCashBoxID, PosID, OpenedAt, OpeningCash, ExpectedCash, CountedCash, CashDifference, Status, Notes, CreatedBy, LinkedPaymentTransactionID)
                                VALUES
                                (@userId, @mainCashBoxId, @posId, NOW(), @openingCash, @openingCash, 0, 0, 'Open', @notes, @createdBy, NULL);",
                            new MySqlParameter("@userId", userId),
                            new MySqlParameter("@mainCashBoxId", mainCashBoxId),
                            new MySqlParameter("@posId", posId > 0 ? (object)posId : DBNull.Value),
                            new MySqlParameter("@openingCash", openingCash),
                            new MySqlParameter("@createdBy", AppSettings2.Default.CurrentUserID),
                            new MySqlParameter("@notes", notes ?? string.Empty));

                        // LAST_INSERT_ID is per connection, so it must run on the same db right
                        // after the insert and before any other insert.
                        shiftId = Convert.ToInt64(db.ExecuteScalar("SELECT LAST_INSERT_ID();", null));
                    });
                }
                catch (Exception ex) when (IsDuplicateEntryException(ex))
                {
                    if (failIfAlreadyOpen)
                        throw new InvalidOperationException("يوجد شفت مفتوح بالفعل لهذا المستخدم على هذا الهاتف.");
                    
                    // Runs after the failed transaction and without a lock. No posId is passed, so
                    // GetCurrentOpenShift resolves the terminal again. Returns 0 if nothing is
                    // found.
                    var existing = GetCurrentOpenShift(userId, mainCashBoxId);
                    shiftId = existing?.ShiftID ?? 0;
                }

                return shiftId;
            }
        }

        /// <summary>
        /// No lock is taken. The answer can change as soon as it returns if another session opens
        /// or closes a shift.
        /// </summary>
        public static bool HasOpenShift(int userId, int mainCashBoxId, int posId = 0)
        {
            return GetCurrentOpenShift(userId, mainCashBoxId, posId) != null;
        }

        /// <summary>جلب بيانات الشفت برقم الشفت مباشرةً — لا يعتمد على مستخدم الجلسة أو الخزينة أو الجهاز الحاليين</summary>
        public static PosShiftInfo GetShiftById(long shiftId)
        {
            // Returns null for a non-positive id or a missing row. It returns shifts in any
            // status, not only open ones.
            if (shiftId <= 0) return null;
            EnsureSchema();
            using (var db = new DatabaseAccess())
            {
                DataTable dt = db.GetData(
                    "SELECT * FROM pos_shifts WHERE ShiftID = @shiftId LIMIT 1;",
                    new MySqlParameter("@shiftId", shiftId));
                if (dt.Rows.Count == 0) return null;
                return DataRowToShift(dt.Rows[0]);
            }
        }

        /// <summary>جلب الشفت المفتوح الحالي، أو فتح شفت جديد إن لم يوجد</summary>
        public static long GetOrOpenCurrentShift(int userId, int mainCashBoxId, decimal openingCash, int posId = 0)
        {
            if (userId <= 0) userId = AppSettings2.Default.CurrentUserID;
            if (mainCashBoxId <= 0) mainCashBoxId = AppSettings2.Default.AccCashBoxID;
            // Returns 0 as the "no shift" result; it does not throw.
            if (userId <= 0 || mainCashBoxId <= 0) return 0;

            EnsureSchema();
            // Only a non-positive posId is replaced by the current terminal.
            if (posId <= 0) posId = ResolveCurrentPosTerminalId();

            using (var db = new DatabaseAccess())
            {
                long shiftId = 0;
                try
                {
                    db.InTransaction(delegate ()
                    {
                        // 1. Check for existing open shift
                        var existing = FindOpenShiftId(db, userId, mainCashBoxId, posId);
                        // An existing open shift is returned as it is. openingCash is ignored in
                        // that case.
                        if (existing > 0)
                        {
                            shiftId = existing;
                            return;
                        }

                        // 2. Insert new shift record directly
                        db.RunSql(@"INSERT INTO pos_shifts
                                (UserID, MainCashBoxID, PosID, OpenedAt, OpeningCash, ExpectedCash, CountedCash, CashDifference, Status, Notes, CreatedBy, LinkedPaymentTransactionID)
                                VALUES
                                (@userId, @mainCashBoxId, @posId, NOW(), @openingCash, @openingCash, 0, 0, 'Open', NULL, @createdBy, NULL);",
                            new MySqlParameter("@userId", userId),
                            new MySqlParameter("@mainCashBoxId", mainCashBoxId),
                            new MySqlParameter("@posId", posId > 0 ? (object)posId : DBNull.Value),
                            new MySqlParameter("@openingCash", openingCash),
                            new MySqlParameter("@createdBy", AppSettings2.Default.CurrentUserID));

                        shiftId = Convert.ToInt64(db.ExecuteScalar("SELECT LAST_INSERT_ID();", null));
                    });
                }
                catch (Exception ex) when (IsDuplicateEntryException(ex))
                {
                    // The fallback read does not pass posId, so a posId supplied by the caller is
                    // not used here.
                    var existing = GetCurrentOpenShift(userId, mainCashBoxId);
                    shiftId = existing?.ShiftID ?? 0;
                }

                return shiftId;
            }
        }

        /// <summary>
        /// A plain read with no row lock. EnsureSchema runs before the fallbacks, and the fallbacks
        /// match the write paths. Returns null when nothing matches.
        /// </summary>
        public static PosShiftInfo GetCurrentOpenShift(int userId, int mainCashBoxId, int posId = 0)
        {
            EnsureSchema();
            if (userId <= 0) userId = AppSettings2.Default.CurrentUserID;
            if (mainCashBoxId <= 0) mainCashBoxId = AppSettings2.Default.AccCashBoxID;
            if (posId <= 0) posId = ResolveCurrentPosTerminalId();

            using (var db = new DatabaseAccess())
            {
                // OpenShiftFilterSql starts with a newline and AND, so it joins the WHERE clause
                // directly after the ClosedAt condition.
                DataTable dt = db.GetData(@"
                    SELECT * FROM pos_shifts
                    WHERE UserID = @userId
                      AND MainCashBoxID = @mainCashBoxId
                      AND Status = 'Open'
                      AND ClosedAt IS NULL" + OpenShiftFilterSql(), BuildOpenShiftFilterParameters(userId, mainCashBoxId, posId));
                if (dt.Rows.Count == 0) return null;
                return DataRowToShift(dt.Rows[0]);
            }
        }


        /// <summary>يتأكد أن الشفت لا يزال Open قبل الترحيل. يمنع ترحيل فواتير إلى شفت مغلق في نافذة متزامنة.</summary>
        public static void EnsureShiftOpenForPosting(long shiftId, MySqlTransaction transaction)
        {
            // Returns without checking when shiftId is 0 or less or when no transaction is given.
            if (shiftId <= 0 || transaction == null) return;
            object result;
            // Runs on the caller's connection and transaction rather than DatabaseAccess, so the
            // row lock belongs to the caller's transaction. It also conflicts with the same lock
            // taken by CloseShiftWithCountRows, so a close and a posting cannot overlap on one
            // shift.
            using (var cmd = new MySqlCommand(@"
                SELECT Status
                FROM pos_shifts
                WHERE ShiftID = @shiftId
                  AND ClosedAt IS NULL
                LIMIT 1
                FOR UPDATE;", transaction.Connection, transaction))
            {
                cmd.CommandTimeout = 30;
                cmd.Parameters.Add(new MySqlParameter("@shiftId", MySqlDbType.Int64) { Value = shiftId });
                result = cmd.ExecuteScalar();
            }

            // The first message covers a missing row or one whose ClosedAt is set. The second
            // covers a row still without ClosedAt but whose Status is not 'Open' after trimming
            // and ignoring case.
            var status = result == null || result == DBNull.Value ? null : Convert.ToString(result);
            if (status == null)
                throw new InvalidOperationException("لا يمكن الترحيل لأن الشفت محدد غير موجود أو أغلق.");
            if (!string.Equals(status.Trim(), "Open", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("لا يمكن الترحيل لأن الشفت المحدد ليس مفتوحاً.");
        }

        /// <summary>
        /// Closes a shift in one database transaction. Non-positive ids return without doing
        /// anything. expectedCash from the caller may be replaced by the reconciled value before
        /// any write.
        /// </summary>
        public static void CloseShiftWithCountRows(long shiftId, decimal expectedCash, decimal countedCash, string notes, DataTable paymentSummary, DataTable drawerCounts = null)
        {
            if (shiftId <= 0) return;
            EnsureSchema();

            using (var db = new DatabaseAccess())
            {
                // This InTransaction overload hands out the connection and transaction. The raw
                // commands and the audit inserts use them, so all writes share the same
                // transaction.
                db.InTransaction(delegate (MySqlConnection connection, MySqlTransaction transaction)
                {
                    object currentStatusRaw;
                    // Takes the same row lock as EnsureShiftOpenForPosting. Once this close
                    // commits, those checks find ClosedAt set and refuse further postings.
                    using (var statusCommand = new MySqlCommand(@"
                        SELECT Status
                        FROM pos_shifts
                        WHERE ShiftID = @shiftId
                          AND ClosedAt IS NULL
                        LIMIT 1
                        FOR UPDATE;", connection, transaction))
                    {
                        statusCommand.CommandTimeout = 30;
                        statusCommand.Parameters.Add(new MySqlParameter("@shiftId", MySqlDbType.Int64) { Value = shiftId });
                        currentStatusRaw = statusCommand.ExecuteScalar();
                    }

                    if (currentStatusRaw == null || currentStatusRaw == DBNull.Value)
                        throw new InvalidOperationException("لا يمكن إغلاق الشفت لأنه غير موجود أو أغلق من شاشة أخرى.");
                    if (!string.Equals(Convert.ToString(currentStatusRaw).Trim(), "Open", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("لا يمكن إغلاق الشفت لأنه لم يعد مفتوحاً.");

                    // Recomputes expected cash from the shift's invoice payments. A failure there
                    // aborts the close, because the wrapper throws.
                    decimal reconciledExpectedCash = CalculateReconciledShiftExpectedCash(shiftId, countedCash, expectedCash);
                    // The tolerance is 0.005. For example, a caller value of 100.00 against a
                    // reconciled 100.004 keeps 100.00, while a reconciled 100.01 replaces it and
                    // logs a warning record.
                    if (Math.Abs(reconciledExpectedCash - expectedCash) > 0.005m)
                    {
                        // Audit failures are logged through TryLogException and do not abort the
                        // close.
                        try
                        {
                            new SystemRecord().Insert(
                                "إعادة احتساب مبلغ الشفت قبل الإغلاق",
                                $"تم تصحيح المبلغ النظري للشفت {shiftId} من {expectedCash:N4} إلى {reconciledExpectedCash:N4} بعد انتهاء الترحيل/العمليات المعلقة وقبل الإغلاق",
                                SystemRecord.RecordLevel.Warning,
                                "PosShift",
                                "PosShifts",
                                shiftId.ToString(), null, null, null, null, transaction);
                        }
                        catch (Exception systemRecordEx)
                        {
                            RalveDor.Models.DaqiqErrorHandling.TryLogException(systemRecordEx, RalveDor.Models.DaqiqErrorCategory.Business, "PosShiftService.CloseShiftWithCountRows.ReconcileRecord", null, "PosShift", "Reconcile", null, "PosShifts", shiftId.ToString(), RalveDor.Models.DaqiqErrorSeverity.Error);
                        }
                        // Every later step, including the stored ExpectedCash, payment rows and
                        // journal entry, uses the reconciled amount.
                        expectedCash = reconciledExpectedCash;
                    }

                    // Marks the row Closed before the payment rows and the posting are written.
                    // GetPostingCashBoxId reads MainCashBoxID, which this update does not change.
                    UpdateShiftRecord(db, shiftId, expectedCash, countedCash, notes);
                    try
                    {
                        new SystemRecord().Insert(
                            "إغلاق وردية",
                            $"إغلاق الشفت {shiftId} — المبلغ النظري: {expectedCash:N2}، المعدود: {countedCash:N2}، الفرق: {(countedCash - expectedCash):N2}" + (string.IsNullOrWhiteSpace(notes) ? string.Empty : "، ملاحظات: " + notes),
                            SystemRecord.RecordLevel.Warning,
                            "Shift",
                            "pos_shifts",
                            shiftId.ToString(), null, null, null, null, transaction);
                    }
                    catch (Exception systemRecordEx)
                    {
                        RalveDor.Models.DaqiqErrorHandling.TryLogException(systemRecordEx, RalveDor.Models.DaqiqErrorCategory.Business, "PosShiftService.CloseShiftWithCountRows.CloseRecord", null, "PosShift", "Close", null, "PosShifts", shiftId.ToString(), RalveDor.Models.DaqiqErrorSeverity.Error);
                    }
                    // Replaces the shift's payment rows using the final expectedCash and
                    // countedCash.
                    SavePaymentDistribution(db, shiftId, paymentSummary, drawerCounts, expectedCash, countedCash, notes);
                    // Runs last and throws when a required account, cash box or operation is
                    // missing.
                    CreateCashAdjustmentPosting(db, transaction, shiftId, expectedCash, countedCash);
                });
            }
        }

        /// <summary>
        /// Wraps any failure of the reconciliation service in an InvalidOperationException with the
        /// original as the inner exception. countedCash is passed through to the service.
        /// </summary>
        private static decimal CalculateReconciledShiftExpectedCash(long shiftId, decimal countedCash, decimal currentExpectedCash)
        {
            try
            {
                return new RalveDor.AppReports.Report.PosShiftReconciliationService().CalculateExpectedCash(shiftId, countedCash);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("تعذر إعادة احتساب المبلغ النظري للشفت من دفعات الفواتير. تم إلغاء التشغيل لحماية التقارير.", ex);
            }
        }

        /// <summary>
        /// Posts the cash difference as a two-line entry. For example, expected 150.00 and counted
        /// 147.50 gives difference -2.50: debit the short account 2.50 and credit the shift's cash
        /// box 2.50. Counted 152.00 gives +2.00: debit the cash box and credit the over account.
        /// </summary>
        private static void CreateCashAdjustmentPosting(DatabaseAccess db, MySqlTransaction transaction, long shiftId, decimal expectedCash, decimal countedCash)
        {
            // The difference is rounded to 4 places before the tolerance test. Any absolute value
            // under 0.005 posts nothing.
            decimal difference = Math.Round(countedCash - expectedCash, 4, MidpointRounding.AwayFromZero);
            if (Math.Abs(difference) < 0.005m) return;

            // The cash box is the shift row's MainCashBoxID, read inside the same transaction.
            int postingCashBoxId = GetPostingCashBoxId(db, shiftId);
            if (postingCashBoxId <= 0) throw new InvalidOperationException("لا يمكن إنشاء قيد فرق الصندوق لأن خزينة الشفت غير محددة.");

            var accountSettings = new RalveDor.AppForms.Settings.PostingAccountSettingsService();
            var lines = new System.Collections.Generic.List<Regs.RegPostingLine>();
            decimal amount = Math.Abs(difference);
            // "UI.Shift." plus the id, for example "UI.Shift.42". It is used as NoPaper on both
            // lines and in their notes, so the entry can be traced to the shift.
            string resourceKey = string.Format("UI.Shift.{0}", shiftId);

            if (difference < 0)
            {
                int cashShortAccountId = accountSettings.ResolveRequiredAccount(
                    "PosCashShortAccountId",
                    "حساب عجز الصندوق",
                    0,
                    null,
                    false);
                lines.Add(new Regs.RegPostingLine { AccID = cashShortAccountId, Debit = amount, Credit = 0, RegType = "FinancialForm", Notes = string.Format("عجز صندوق إغلاق الشفت {0}؛ المطلوب={1:N2}، المعدود={2:N2}", resourceKey, expectedCash, countedCash), NoPaper = resourceKey, LineNo = 1 });
                lines.Add(new Regs.RegPostingLine { AccID = postingCashBoxId, Debit = 0, Credit = amount, RegType = "FinancialForm", Notes = "تسوية صندوق إغلاق الشفت " + resourceKey, NoPaper = resourceKey, LineNo = 2 });
            }
            else
            {
                int cashOverAccountId = accountSettings.ResolveRequiredAccount(
                    "PosCashOverAccountId",
                    "حساب زيادة الصندوق",
                    0,
                    null,
                    false);
                lines.Add(new Regs.RegPostingLine { AccID = postingCashBoxId, Debit = amount, Credit = 0, RegType = "FinancialForm", Notes = string.Format("زيادة صندوق إغلاق الشفت {0}؛ المطلوب={1:N2}، المعدود={2:N2}", resourceKey, expectedCash, countedCash), NoPaper = resourceKey, LineNo = 1 });
                lines.Add(new Regs.RegPostingLine { AccID = cashOverAccountId, Debit = 0, Credit = amount, RegType = "FinancialForm", Notes = "تسوية زيادة صندوق إغلاق الشفت " + resourceKey, NoPaper = resourceKey, LineNo = 2 });
            }

            DateTime postDate = DateTime.Now;
            // Looks up the operation whose OperationCode equals today's date. If there is none,
            // the close fails here.
            object operationRaw = db.ExecuteScalar("SELECT OperationID FROM sys_operations WHERE OperationCode = @code LIMIT 1;", new MySqlParameter("@code", MySqlDbType.Date) { Value = postDate.Date });
            int operationId = operationRaw == null || operationRaw == DBNull.Value ? 0 : Convert.ToInt32(operationRaw);
            if (operationId <= 0) throw new InvalidOperationException("لا يمكن إنشاء قيد فرق الصندوق لأن عملية إغلاق الشفت غير موجودة.");

            // The shortage case credits the cash box. The guard flag is set only on this Regs
            // instance.
            var regs = new Regs { BypassNegativeCashGuard = true };
            // The same value 6 is passed here and to the cash-flow sync below, so the synced
            // record matches the posting.
            int postedId = regs.PostFromLines(ClsMain.Instance.GetRefCode(), 6,
                "تسوية الشفت " + resourceKey + " فرق صندوق الصندوقية", "NotSignedByUser", AppSettings2.Default.CurrentUserID,
                operationId, null, postDate, lines, false, transaction);

            // Syncs the new posting with shiftId as the source id, inside the same transaction as
            // the close.
            new RalveDor.Classes.CashFlowSyncService().SyncAfterSaveOrUpdate(
                postedId,
                6,
                RalveDor.Classes.CashFlowSyncService.ResolveSourceModule(6),
                shiftId,
                transaction);
        }

        /// <summary>
        /// Writes the closing figures. CashDifference is counted minus expected and is not rounded,
        /// so counted 480 and expected 500 stores -20. ClosedAt comes from the database clock. A
        /// null notes value replaces Notes with an empty string.
        /// </summary>
        private static void UpdateShiftRecord(DatabaseAccess db, long shiftId, decimal expectedCash, decimal countedCash, string notes)
        {
            decimal cashDifference = countedCash - expectedCash;
            db.RunSql(@"UPDATE pos_shifts SET
                    ClosedAt = NOW(),
                    ExpectedCash = @expectedCash,
                    CountedCash = @countedCash,
                    CashDifference = @cashDifference,
                    Status = 'Closed',
                    Notes = @notes,
                    ClosedBy = @closedBy
                    WHERE ShiftID = @shiftId;",
                new MySqlParameter("@shiftId", shiftId),
                new MySqlParameter("@expectedCash", expectedCash),
                new MySqlParameter("@countedCash", countedCash),
                new MySqlParameter("@cashDifference", cashDifference),
                new MySqlParameter("@closedBy", AppSettings2.Default.CurrentUserID),
                new MySqlParameter("@notes", notes ?? string.Empty));
        }

        /// <summary>
        /// Rebuilds this shift's pos_shift_payments rows. Summary rows decide method, account and
        /// whether a row is cash. Drawer counts, when present, give per-cash-box system and counted
        /// totals. Cash boxes that no cash summary row claims are added at the end. If nothing cash
        /// was written, one row for the shift's cash box is added with the whole-shift figures.
        /// </summary>
        private static void SavePaymentDistribution(DatabaseAccess db, long shiftId, DataTable paymentSummary, DataTable drawerCounts, decimal expectedCash, decimal countedCash, string notes)
        {
            int defaultAccountId = GetPostingCashBoxId(db, shiftId);
            var systemByAccount = new Dictionary<int, decimal>();
            var countedByAccount = new Dictionary<int, decimal>();

            // Example: drawer rows for box 3 (500 system, 480 counted) and box 4 (200, 200), with
            // a single cash summary row for account 3. This gives a row 3 of 500/480 and a
            // leftover row 4 of 200/200 with a NULL method.
            if (drawerCounts != null)
            {
                foreach (DataRow drawerRow in drawerCounts.Rows)
                {
                    // Values of deleted rows cannot be read, so such rows are skipped. If the same
                    // CashBoxID appears twice, the later row overwrites the earlier one.
                    if (drawerRow == null || drawerRow.RowState == DataRowState.Deleted) continue;
                    // CashBoxID is read through the indexer, so this column must exist in
                    // drawerCounts. The summary columns below, by contrast, are read with
                    // fallbacks.
                    int drawerAccountId = GetInt(drawerRow["CashBoxID"]);
                    if (drawerAccountId <= 0) continue;
                    systemByAccount[drawerAccountId] = GetDecimal(drawerRow, "SystemTotal");
                    countedByAccount[drawerAccountId] = GetDecimal(drawerRow, "CountedTotal");
                }
            }

            // Explicit mode applies only when at least one drawer row had a positive CashBoxID.
            bool useExplicitDrawerAmounts = countedByAccount.Count > 0;
            // Existing rows are deleted first, so running the close again replaces the
            // distribution instead of adding duplicates.
            db.RunSql("DELETE FROM pos_shift_payments WHERE ShiftID = @shiftId;", new MySqlParameter("@shiftId", shiftId));

            bool anyCashSaved = false;
            bool cashHandled = false;

            if (paymentSummary != null)
            {
                foreach (DataRow row in paymentSummary.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted) continue;

                    // Each lookup takes the first non-zero or non-blank value across the listed
                    // columns. For example, AccountID 0 and TreasuryID 5 gives account 5.
                    int methodCode = GetInt(row, "MethodCode", "ReceiptTypeID", "PaymentMethodID");
                    int accountId = GetInt(row, "AccountID", "TreasuryID", "CashBoxID", "AccID", "MainCashBoxID");
                    string methodName = GetString(row, "JournalName", "MethodName", "ReceiptName");
                    // A row counts as cash when a flag column is true or the method name equals
                    // either of the two names compared here.
                    bool isCash = GetBool(row, "IsCash", "Cash", "IsCashPayment")
                                  || string.Equals(methodName, "نقداً", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(methodName, UiStrings.DefaultCustomerName(), StringComparison.OrdinalIgnoreCase);

                    // Cash rows with no account go to the shift's cash box. Any row still without
                    // an account is dropped.
                    if (accountId <= 0 & isCash) accountId = defaultAccountId;
                    if (accountId <= 0) continue;

                    decimal amount = GetDecimal(row, "SystemTotal", "Amount", "Total", "ReceivedAmount", "PaidAmount", "NetAmount");
                    if (isCash)
                    {
                        anyCashSaved = true;
                        // Each matched box is removed from countedByAccount, so the leftover loop
                        // only adds boxes no summary row claimed. A box with no drawer entry gets
                        // counted 0.
                        if (useExplicitDrawerAmounts)
                        {
                            decimal systemTotal = systemByAccount.ContainsKey(accountId) ? systemByAccount[accountId] : amount;
                            decimal countedTotal = countedByAccount.ContainsKey(accountId) ? countedByAccount[accountId] : 0m;
                            InsertPaymentRow(db, shiftId, methodCode, accountId, systemTotal, countedTotal, notes);
                            countedByAccount.Remove(accountId);
                            cashHandled = true;
                        }
                        else if (!cashHandled)
                        {
                            // Without drawer counts, the first cash row carries the whole shift's
                            // expected and counted cash. For example, cash rows of 250 and 50 with
                            // expected 300 and counted 290 become 300/290 and then 50/50.
                            amount = expectedCash;
                            InsertPaymentRow(db, shiftId, methodCode, accountId, amount, countedCash, notes);
                            cashHandled = true;
                        }
                        else
                        {
                            // Later cash rows record counted equal to system, so they show no
                            // difference.
                            InsertPaymentRow(db, shiftId, methodCode, accountId, amount, amount, notes);
                        }
                    }
                    else
                    {
                        decimal countedTotal = GetDecimal(row, "CountedTotal", "CountedAmount", "ActualAmount");
                        // A counted value of 0 or a missing one is treated as "not counted" and
                        // set equal to the system amount, which makes the difference 0.
                        if (countedTotal == 0m) countedTotal = amount;
                        InsertPaymentRow(db, shiftId, methodCode, accountId, amount, countedTotal, notes);
                    }
                }
            }

            if (useExplicitDrawerAmounts)
            {
                foreach (KeyValuePair<int, decimal> counted in countedByAccount)
                {
                    if (counted.Key <= 0) continue;
                    decimal systemTotal = systemByAccount.ContainsKey(counted.Key) ? systemByAccount[counted.Key] : 0m;
                    // Method 0 is stored as NULL by InsertPaymentRow. A drawer whose box had no
                    // system entry gets system 0.
                    InsertPaymentRow(db, shiftId, 0, counted.Key, systemTotal, counted.Value, notes);
                    anyCashSaved = true;
                }
            }

            // Fallback row when no cash row was written at all. It needs the shift to have a cash
            // box.
            if (!anyCashSaved && defaultAccountId > 0)
            {
                InsertPaymentRow(db, shiftId, 0, defaultAccountId, expectedCash, countedCash, notes);
            }
        }

        /// <summary>
        /// Difference is counted minus system, so system 500 and counted 480 stores -20. A
        /// non-positive methodCode is stored as NULL, and null notes as an empty string.
        /// </summary>
        private static void InsertPaymentRow(DatabaseAccess db, long shiftId, int methodCode, int accountId, decimal systemTotal, decimal countedTotal, string notes)
        {
            decimal difference = countedTotal - systemTotal;
            db.RunSql("" + 
                "INSERT INTO pos_shift_payments\n" +
                "    (ShiftID, MethodCode, AccountID, SystemTotal, CountedTotal, Difference, Notes)\n" +
                "VALUES\n" +
                "    (@shiftId, @methodCode, @accountId, @systemTotal, @countedTotal, @difference, @notes);\n",
                new MySqlParameter("@shiftId", shiftId),
                new MySqlParameter("@methodCode", methodCode > 0 ? (object)methodCode : DBNull.Value),
                new MySqlParameter("@accountId", accountId),
                new MySqlParameter("@systemTotal", systemTotal),
                new MySqlParameter("@countedTotal", countedTotal),
                new MySqlParameter("@difference", difference),
                new MySqlParameter("@notes", notes ?? string.Empty));
        }

        private static int GetInt(object value)
        {
            // Null or DBNull gives 0. Other values go through Convert.ToInt32, which throws if a
            // value cannot be converted.
            return value != null && value != DBNull.Value ? Convert.ToInt32(value) : 0;
        }

        /// <summary>جلب بيانات الشفت من صف البيانات في قاعدة البيانات</summary>
        private static PosShiftInfo DataRowToShift(DataRow row)
        {
            // Missing columns take default values. A missing or NULL OpenedAt becomes the local
            // current time.
            return new PosShiftInfo
            {
                ShiftID = GetLong(row, "ShiftID"),
                UserID = GetInt(row, "UserID"),
                MainCashBoxID = GetInt(row, "MainCashBoxID"),
                PosID = GetInt(row, "PosID"),
                OpenedAt = GetDateTime(row, "OpenedAt") ?? DateTime.Now,
                ClosedAt = GetDateTime(row, "ClosedAt"),
                OpeningCash = GetDecimal(row, "OpeningCash"),
                ExpectedCash = GetDecimal(row, "ExpectedCash"),
                CountedCash = GetDecimal(row, "CountedCash"),
                CashDifference = GetDecimal(row, "CashDifference"),
                Status = GetString(row, "Status")
            };
        }

        private static int GetPostingCashBoxId(DatabaseAccess db, long shiftId)
        {
            // Returns 0 when the shift row is missing or MainCashBoxID is NULL. Callers treat 0 as
            // "no cash box".
            object raw = db.ExecuteScalar(@"SELECT MainCashBoxID FROM pos_shifts WHERE ShiftID = @shiftId LIMIT 1;", new MySqlParameter("@shiftId", shiftId));
            return raw != null && raw != DBNull.Value ? Convert.ToInt32(raw) : 0;
        }

        private static int GetInt(DataRow row, string col)
        {
            // Returns the default when the row is null, the column is absent or the value is
            // DBNull. The sibling single-column getters follow the same rule.
            if (row != null && row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                return Convert.ToInt32(row[col]);
            return 0;
        }

        private static long GetLong(DataRow row, string col)
        {
            if (row != null && row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                return Convert.ToInt64(row[col]);
            return 0L;
        }

        private static decimal GetDecimal(DataRow row, string col)
        {
            if (row != null && row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                return Convert.ToDecimal(row[col]);
            return 0m;
        }

        private static DateTime? GetDateTime(DataRow row, string col)
        {
            if (row != null && row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                return Convert.ToDateTime(row[col]);
            return null;
        }

        private static string GetString(DataRow row, string col)
        {
            if (row != null && row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                return Convert.ToString(row[col]) ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-zero value in column order, so a real 0 in an earlier column falls
        /// through to the next one.
        /// </summary>
        private static int GetInt(DataRow row, params string[] cols)
        {
            if (row == null || cols == null) return 0;
            foreach (string col in cols)
            {
                int value = GetInt(row, col);
                if (value != 0) return value;
            }
            return 0;
        }

        /// <summary>
        /// Same rule as the int version. An amount of exactly 0 in SystemTotal makes the lookup try
        /// Amount, Total and the others in turn.
        /// </summary>
        private static decimal GetDecimal(DataRow row, params string[] cols)
        {
            if (row == null || cols == null) return 0m;
            foreach (string col in cols)
            {
                decimal value = GetDecimal(row, col);
                if (value != 0m) return value;
            }
            return 0m;
        }

        /// <summary>
        /// Blank or whitespace values are skipped in the same way.
        /// </summary>
        private static string GetString(DataRow row, params string[] cols)
        {
            if (row == null || cols == null) return string.Empty;
            foreach (string col in cols)
            {
                string value = GetString(row, col);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// The first column holding a real bool decides the result, even when it is false. Text of
        /// "1", "True", "Yes" or the Arabic yes returns true. Any other text moves on to the next
        /// column. Deleted or detached rows give false.
        /// </summary>
        private static bool GetBool(DataRow row, params string[] cols)
        {
            if (row == null || cols == null) return false;
            if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) return false;
            foreach (string col in cols)
            {
                if (row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                {
                    object value = row[col];
                    if (value is bool) return (bool)value;
                    string text = Convert.ToString(value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(text) && (text == "1" || text.Equals("True", StringComparison.OrdinalIgnoreCase) || text.Equals("Yes", StringComparison.OrdinalIgnoreCase) || text == "نعم")) return true;
                }
            }
            return false;
        }

        /// <summary>حساب النقد المتوقع حالياً من فواتير الشفت — يُستخدم للعرض في شاشة الشفت</summary>
        public static decimal GetCurrentShiftCashBalance(long shiftId)
        {
            // Non-positive ids give 0. The reconciliation service runs with counted 0. If it
            // throws, the code instead sums Amount from shift_invoices rows with PaymentID 1,
            // skipping rows whose InvoiceType (NULL treated as 8) is 12. If that also fails, or
            // returns NULL, the result is 0.
            if (shiftId <= 0) return 0m;
            try
            {
                var service = new RalveDor.AppReports.Report.PosShiftReconciliationService();
                return service.CalculateExpectedCash(shiftId, 0m);
            }
            catch
            {
                try
                {
                    using (var db = new RalveDor.Classes.DatabaseAccess())
                    {
                        string sql = "SELECT COALESCE(SUM(CASE WHEN COALESCE(InvoiceType, 8) = 12 THEN 0 ELSE Amount END),0) FROM shift_invoices WHERE ShiftID = @shiftId AND PaymentID = 1;";
                        object result = db.ExecuteScalar(sql, new MySql.Data.MySqlClient.MySqlParameter("@shiftId", shiftId));
                        if (result != null && result != DBNull.Value) return Convert.ToDecimal(result);
                    }
                }
                catch { }
            }
            return 0m;
        }
    }
}
