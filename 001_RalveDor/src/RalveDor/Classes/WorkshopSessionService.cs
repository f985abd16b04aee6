/*
 * Tracks worker time on workshop orders in MySQL. StartWork opens a work_sessions row,
 * PauseSession and ResumeSession switch its status, and FinishSession closes it. FinishSession
 * replays the session_events trail to get net minutes and prices them with a rate from
 * WorkshopWorkerRateService. Start, pause, resume and finish each append a session_events row
 * through WriteEvent inside the same transaction as the status change, and that trail is what
 * ComputeActiveMinutes reads back. Other paths record an already finished session, correct or
 * approve one, and move an order between in_progress and ready. Each operation first passes
 * EnsureSchemaReady, whose cached probe result is static and shared by all instances; most
 * operations report failure through OpResult.Message rather than by throwing.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>Primary operational stopwatch. Owns sessions of time spent working on orders.
    /// A worker cannot have two open sessions at once.
    /// All state transitions are transactional.</summary>
    public sealed class WorkshopSessionService
    {
        /// <summary>
        /// Each service instance holds its own DatabaseAccess. Every query in one method call goes
        /// through this field, so statements inside an InTransaction or InConnection callback reach
        /// the database through the same object.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        /// <summary>
        /// Pause reasons offered for a pause. RecordCompletedSession logs its synthetic pause with
        /// the first entry of this array.
        /// </summary>
        public static readonly string[] PauseReasons = { "اجتماع", "انتظار قطعة غيار", "انتظار مواد", "كسر مفاجئ", "استراحة" };

        /// <summary>
        /// Equal to the last entry of PauseReasons. It is kept as a constant so callers can compare
        /// a chosen reason against it without indexing the array.
        /// </summary>
        public const string PauseReasonBreak = "استراحة";

        /// <summary>
        /// Result returned by the mutating operations. Success stays false on every failure path,
        /// and only Message is filled there. SessionId stays 0 unless a session was touched.
        /// OrderStatus is set only by StartWork, MarkReady and ReopenOrder.
        /// </summary>
        public sealed class OpResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public long SessionId { get; set; }
            public string OrderStatus { get; set; }
        }

        /// <summary>
        /// Snapshot of a worker's single open session, read from the v_active_sessions view by
        /// GetOpenSession.
        /// </summary>
        public sealed class OpenSessionInfo
        {
            public long SessionId { get; set; }
            public long OrderId { get; set; }
            public string OrderCode { get; set; }
            public string Status { get; set; }
            public DateTime StartedAt { get; set; }
        }

        /// <summary>
        /// Registers a callback under this service's name that sets the cached schema probe back to
        /// null, so the next EnsureSchemaReady call probes the database again instead of trusting
        /// an earlier answer.
        /// </summary>
        static WorkshopSessionService()
        {
            MelroliaDatabaseContext.Register("WorkshopSessionService", () => _schemaReady = null);
        }

        /// <summary>
        /// Shared by all instances. null means not yet probed or reset, true means work_sessions
        /// was found, and false means the last probe did not find it. Only true short-circuits, so
        /// a false or null result is probed again on the next call.
        /// </summary>
        private static bool? _schemaReady;

        /// <summary>
        /// Returns true once work_sessions is known to exist. The table is probed at most until the
        /// first success; after that the cached true answers at once until the registered reset
        /// clears it. When r is given, a failed probe or a missing table puts a user message on it.
        /// A probe exception is logged and leaves the cache null, so the next call retries.
        /// </summary>
        private bool EnsureSchemaReady(OpResult r)
        {
            if (_schemaReady == true) return true;
            try
            {
                // The probe goes through MelroliaSchemaProbeCache with this instance's connection
                // helper; its result replaces whatever was cached before.
                _schemaReady = MelroliaSchemaProbeCache.TableExists(_db, "work_sessions");
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Database, "EnsureSchemaReady", null, "WorkshopSessionService", "SCHEMA_PROBE_FAIL");
                _schemaReady = null;
                if (r != null) r.Message = "تعذر التحقق من قاعدة البيانات. حاول لاحقاً.";
                return false;
            }
            // Reached both when the table is missing (false) and when the probe returned nothing
            // useful. The message is only attached for callers that pass a result object.
            if (_schemaReady != true && r != null) r.Message = "تعذر الوصول إلى جلسات العمل. شغّل أداة الصحة أو حدث قاعدة البيانات.";
            return _schemaReady == true;
        }

        /// <summary>
        /// Returns the worker's open session, or null. Null covers three cases: no open session,
        /// the schema not ready, or a failed query that was logged. Callers cannot tell these cases
        /// apart from the return value alone.
        /// </summary>
        public OpenSessionInfo GetOpenSession(int workerId)
        {
            try
            {
                if (!EnsureSchemaReady(null)) return null;
                var dt = new DataTable();
                // LIMIT 1 reflects the rule that a worker has at most one open session. If the
                // view ever held two rows for a worker, only one would be returned.
                _db.GetData(
                    "SELECT id, order_id, order_code, status, started_at FROM v_active_sessions WHERE worker_id = @wid LIMIT 1",
                    new[] { new MySqlParameter("@wid", MySqlDbType.Int32) { Value = workerId } }, dt);
                if (dt.Rows.Count == 0) return null;
                var row = dt.Rows[0];
                return new OpenSessionInfo
                {
                    SessionId = Convert.ToInt64(row["id"]),
                    OrderId = Convert.ToInt64(row["order_id"]),
                    OrderCode = Convert.ToString(row["order_code"]),
                    Status = Convert.ToString(row["status"]),
                    StartedAt = Convert.ToDateTime(row["started_at"])
                };
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Business, "GetOpenSession", null, "WorkshopSessionService", "OPEN_SESSION_FETCH_FAIL");
                return null;
            }
        }

        /// <summary>
        /// Opens a new active session for a worker on an order and moves the order to in_progress.
        /// It is serialised per worker by a MySQL named lock, so two clicks for the same worker
        /// cannot both pass the "already open" check. Every rule violation inside the transaction
        /// is thrown as InvalidOperationException and returned as Message.
        /// </summary>
        public OpResult StartWork(long orderId, int workerId, int userId)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            // Cheap argument checks run before any connection work. userId is not checked here
            // because a non-positive userId is simply stored as NULL.
            if (orderId <= 0 || workerId <= 0) { result.Message = "بيانات البدء غير مكتملة"; return result; }
            try
            {
                // MySQL named locks belong to the connection that took them. GET_LOCK and
                // RELEASE_LOCK therefore run inside one InConnection callback together with the
                // transaction they guard.
                _db.InConnection(() =>
                {
                    var lockName = "Melrolia_U2_StartWork_" + workerId;
                    // GET_LOCK waits up to 5 seconds. It returns 1 when the lock is taken, 0 on
                    // timeout and NULL on error. Anything but 1 ends the attempt with a busy
                    // message before any data is read.
                    var lockResult = _db.ExecuteScalar("SELECT GET_LOCK(@lk, 5)", new[] { new MySqlParameter("@lk", MySqlDbType.VarChar) { Value = lockName } });
                    if (lockResult == null || lockResult == DBNull.Value || Convert.ToInt32(lockResult) != 1)
                    {
                        result.Message = "التسلسل مشغول مع شخص آخر لبدء العمل.";
                        return;
                    }
                    try
                    {
                        _db.InTransaction((conn, tx) =>
                        {
                            // The duplicate check runs while the per-worker lock is held. A second
                            // StartWork for the same worker waits on the lock and then sees the
                            // row inserted here.
                            var alreadyOpen = _db.ExecuteScalar("SELECT id FROM v_active_sessions WHERE worker_id = @wid LIMIT 1", new[] { new MySqlParameter("@wid", MySqlDbType.Int32) { Value = workerId } });
                            if (alreadyOpen != null && alreadyOpen != DBNull.Value)
                                throw new InvalidOperationException("هذا الموظف لديه جلسة مفتوحة بالفعل. أوقفها أولاً.");
                            var dt = new DataTable();
                            // Filtering on assigned_worker_id means an order assigned to someone
                            // else is reported as not found, exactly like a missing id.
                            _db.GetData(
                                "SELECT order_code, status, can_start FROM orders WHERE id = @oid AND assigned_worker_id = @wid",
                                new[]
                                {
                                    new MySqlParameter("@wid", MySqlDbType.Int32) { Value = workerId },
                                    new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId }
                                }, dt);
                            if (dt.Rows.Count == 0) throw new InvalidOperationException("الأمر غير موجود.");
                            var row = dt.Rows[0];
                            var orderCode = Convert.ToString(row["order_code"]);
                            var fromStatus = Convert.ToString(row["status"]);
                            var canStart = Convert.ToInt32(row["can_start"]) > 0;
                            // Only an order that is assigned or already in_progress can get a
                            // session. Starting again on an in_progress order is allowed, so one
                            // order can collect several sessions over time.
                            if (fromStatus != MelroliaOrderStatuses.Assigned && fromStatus != MelroliaOrderStatuses.InProgress) throw new InvalidOperationException("الأمر " + orderCode + " في حالة \"" + fromStatus + "\" ولا يمكن البدء منها.");
                            // can_start is read as a number and treated as true when above 0. A
                            // zero value blocks the start even when the status check passed.
                            if (!canStart) throw new InvalidOperationException("الأمر " + orderCode + " غير جاهز للتنفيذ (مانع نشط قائم).");
                            _db.RunSql(
                                "INSERT INTO work_sessions (order_id, worker_id, started_at, status, started_by_user_id) VALUES (@oid, @wid, NOW(), 'active', @uid)",
                                new[]
                                {
                                    new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId },
                                    new MySqlParameter("@wid", MySqlDbType.Int32) { Value = workerId },
                                    new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value }
                                });
                            // LAST_INSERT_ID is tracked per connection in MySQL, so it returns the
                            // id of the work_sessions row inserted just above on this same
                            // connection.
                            var sid = Convert.ToInt64(_db.ExecuteScalar("SELECT LAST_INSERT_ID()", null));
                            // COALESCE keeps the order's first start time. Later sessions move the
                            // status to in_progress without overwriting started_at.
                            _db.RunSql(
                                "UPDATE orders SET status = 'in_progress', started_at = COALESCE(started_at, NOW()) WHERE id = @oid",
                                new[] { new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId } });
                            // Starting work clears the order's last recorded pause reason.
                            _db.RunSql(
                                "UPDATE orders SET last_pause_reason = NULL WHERE id = @oid",
                                new[] { new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId } });
                            // The Start event is written inside the transaction, so a rollback
                            // also removes it. ComputeActiveMinutes later reads it as the first
                            // entry of the trail.
                            WriteEvent(sid, orderId, workerId, userId, WorkshopSessionEventTypes.Start, null, null);
                            result.Success = true;
                            result.SessionId = sid;
                            result.OrderStatus = MelroliaOrderStatuses.InProgress;
                            result.Message = "تم بدء الجلسة وتحويل الأمر " + orderCode + " إلى قيد التنفيذ";
                        });
                    }
                    finally
                    {
                        // The lock is released whether the transaction committed or threw. Release
                        // failures are swallowed so they cannot replace the original outcome or
                        // exception.
                        try { _db.ExecuteScalar("SELECT RELEASE_LOCK(@lk)", new[] { new MySqlParameter("@lk", MySqlDbType.VarChar) { Value = lockName } }); } catch (MySqlException) { } catch (InvalidOperationException) { }
                    }
                });
                return result;
            }
            catch (InvalidOperationException ex) when (Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "StartWork", "WorkshopSessionService", "START_TX_FAIL");
                return result;
            }
        }

        /// <summary>
        /// Switches an active session to paused and logs the reason. A blank reason is stored as
        /// NULL and left out of the success message; any other reason is trimmed for both.
        /// </summary>
        public OpResult PauseSession(long sessionId, string pauseReason, int userId)
        {
            return TransitionSession(
                sessionId, userId,
                fromStatus: WorkSessionStatuses.Active, toStatus: WorkSessionStatuses.Paused, endSession: false,
                eventType: WorkshopSessionEventTypes.Pause, pauseReason: string.IsNullOrWhiteSpace(pauseReason) ? null : pauseReason.Trim(),
                successMessage: "تم إيقاف الجلسة مؤقتاً" + (string.IsNullOrWhiteSpace(pauseReason) ? string.Empty : " — السبب: " + pauseReason.Trim()),
                conflictMessage: "لا يمكن إيقاف الجلسة — الأمر ليس قيد التنفيذ.");
        }

        /// <summary>
        /// Switches a paused session back to active. The Resume event closes the paused interval
        /// that ComputeActiveMinutes will subtract.
        /// </summary>
        public OpResult ResumeSession(long sessionId, int userId)
        {
            return TransitionSession(
                sessionId, userId,
                fromStatus: WorkSessionStatuses.Paused, toStatus: WorkSessionStatuses.Active, endSession: false,
                eventType: WorkshopSessionEventTypes.Resume, pauseReason: null,
                successMessage: "تم استئناف الجلسة",
                conflictMessage: "لا يمكن استئناف الجلسة — الأمر ليس متوقفاً مؤقتاً.");
        }

        /// <summary>
        /// Completes an active session. It computes net minutes from the event trail, looks up the
        /// worker's hourly rate for the session's start date, and stores end time, minutes, rate
        /// and cost in one update. Only a session whose status is 'active' qualifies; a paused
        /// session is reported as not found or not active.
        /// </summary>
        public OpResult FinishSession(long sessionId, int userId)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            try
            {
                _db.InTransaction((conn, tx) =>
                {
                    var dt = new DataTable();
                    // FOR UPDATE locks the session row for the rest of the transaction, so a
                    // concurrent finish or pause waits and then no longer matches status =
                    // 'active'.
                    _db.GetData(
                        "SELECT order_id, worker_id, started_at FROM work_sessions WHERE id = @sid AND status = 'active' FOR UPDATE",
                        new[] { new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId } }, dt);
                    if (dt.Rows.Count == 0) throw new InvalidOperationException("الجلسة غير موجودة أو ليست نشطة.");
                    var oid = Convert.ToInt64(dt.Rows[0]["order_id"]);
                    var wid = Convert.ToInt32(dt.Rows[0]["worker_id"]);
                    var startedAt = Convert.ToDateTime(dt.Rows[0]["started_at"]);
                    // The end time is taken from the database clock, the same clock that NOW()
                    // used for started_at, so duration is not affected by the desktop clock.
                    var endedAt = Convert.ToDateTime(_db.ExecuteScalar("SELECT NOW()", null));
                    // Called before the Finish event is written, so the replay sees only Start,
                    // Pause and Resume events for this session.
                    var duration = ComputeActiveMinutes(_db, sessionId, startedAt, endedAt);
                    // The rate is looked up for the calendar date the session started. A session
                    // that runs past midnight is priced entirely at that first day's rate.
                    var rate = new WorkshopWorkerRateService().GetActiveHourlyRate(wid, startedAt.Date);
                    // Cost is minutes over 60 times the hourly rate, rounded to 3 decimals with
                    // halves away from zero. For example, 45 minutes at a rate of 12 gives
                    // 45/60*12 = 9.000.
                    var cost = Math.Round(duration / 60m * rate, 3, MidpointRounding.AwayFromZero);
                    _db.RunSql(
                        "UPDATE work_sessions SET ended_at = @ended, duration_minutes = @mins, hourly_rate = @rate, cost = @cost, status = 'completed', ended_by_user_id = @uid WHERE id = @sid",
                        new[]
                        {
                            new MySqlParameter("@ended", MySqlDbType.DateTime) { Value = endedAt },
                            new MySqlParameter("@mins", MySqlDbType.Decimal) { Value = duration },
                            new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = rate },
                            new MySqlParameter("@cost", MySqlDbType.Decimal) { Value = cost },
                            new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                            new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId }
                        });
                    WriteEvent(sessionId, oid, wid, userId, WorkshopSessionEventTypes.Finish, null, null);
                    result.Success = true;
                    result.SessionId = sessionId;
                    // The stored cost has 3 decimals, but the message shows it with 2.
                    result.Message = "انتهت الجلسة. المدة: " + duration.ToString("#,0.##") + " دقيقة — التكلفة: " + cost.ToString("0.00") + " د.ع";
                });
                return result;
            }
            catch (InvalidOperationException ex) when (Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "FinishSession", "WorkshopSessionService", "FINISH_TX_FAIL");
                return result;
            }
        }

        /// <summary>Records a worker's completed session. Creates the work_sessions record and its labor cost in one transaction.</summary>
        public OpResult RecordCompletedSession(long orderId, int workerId, DateTime startedAt, DateTime endedAt, decimal pauseMinutes, int userId, decimal? explicitHourlyRate = null)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            if (orderId <= 0 || workerId <= 0) { result.Message = "بيانات البدء غير مكتملة"; return result; }
            // An equal or earlier end time is rejected before any database work, so the minute
            // arithmetic below never starts from a negative span.
            if (endedAt <= startedAt) { result.Message = "وقت النهاية يجب أن يكون بعد وقت البداية"; return result; }
            try
            {
                _db.InTransaction((conn, tx) =>
                {
                    // Net minutes are the wall-clock span minus the declared pause. For example,
                    // 08:00 to 10:30 with 20 pause minutes gives 150 - 20 = 130. A negative pause
                    // counts as 0, and a pause longer than the span gives 0 minutes rather than a
                    // negative value.
                    var activeMinutes = (decimal)(endedAt - startedAt).TotalMinutes;
                    var durationMinutes = Math.Max(0m, activeMinutes - Math.Max(0m, pauseMinutes));
                    // An explicit rate of 0 or more is used as given. A null or negative value
                    // falls back to the worker's rate for the start date.
                    var rate = explicitHourlyRate.HasValue && explicitHourlyRate.Value >= 0m
                        ? explicitHourlyRate.Value
                        : new WorkshopWorkerRateService().GetActiveHourlyRate(workerId, startedAt.Date);
                    var cost = Math.Round(durationMinutes / 60m * rate, 3, MidpointRounding.AwayFromZero);

                    // The same userId is stored as both starter and ender. A non-positive userId
                    // becomes NULL in both columns.
                    _db.RunSql(
                        "INSERT INTO work_sessions (order_id, worker_id, started_at, ended_at, duration_minutes, hourly_rate, cost, status, started_by_user_id, ended_by_user_id) VALUES (@oid, @wid, @start, @end, @dur, @rate, @cost, 'completed', @uid, @uid)",
                        new[]
                        {
                            new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId },
                            new MySqlParameter("@wid", MySqlDbType.Int32) { Value = workerId },
                            new MySqlParameter("@start", MySqlDbType.DateTime) { Value = startedAt },
                            new MySqlParameter("@end", MySqlDbType.DateTime) { Value = endedAt },
                            new MySqlParameter("@dur", MySqlDbType.Decimal) { Value = durationMinutes },
                            new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = rate },
                            new MySqlParameter("@cost", MySqlDbType.Decimal) { Value = cost },
                            new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value }
                        });

                    var sessionId = Convert.ToInt64(_db.ExecuteScalar("SELECT LAST_INSERT_ID()", null));
                    WriteEvent(sessionId, orderId, workerId, userId, WorkshopSessionEventTypes.Start, null, "تسجيل جلسة مكتملة");
                    // A declared pause becomes a synthetic Pause event followed at once by a
                    // Resume event, labelled with the first PauseReasons entry and noting the
                    // total. It keeps the trail shaped like a live session, but the stored
                    // duration above is computed from pauseMinutes, not from these events.
                    if (pauseMinutes > 0) { WriteEvent(sessionId, orderId, workerId, userId, WorkshopSessionEventTypes.Pause, PauseReasons[0], "إجمالي الاستراحة " + pauseMinutes.ToString("#,0.##") + " دقيقة"); WriteEvent(sessionId, orderId, workerId, userId, WorkshopSessionEventTypes.Resume, null, null); }
                    WriteEvent(sessionId, orderId, workerId, userId, WorkshopSessionEventTypes.Finish, null, "مدة صافية: " + durationMinutes.ToString("#,0.##") + " دقيقة");

                    result.Success = true;
                    result.SessionId = sessionId;
                    result.Message = "تم تسجيل جلسة " + durationMinutes.ToString("#,0.##") + " دقيقة — التكلفة: " + cost.ToString("0.00") + " د.ع";
                });
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "RecordCompletedSession", "WorkshopSessionService", "RECORD_TX_FAIL");
                return result;
            }
        }

        /// <summary>Computes active minutes for a session by subtracting its paused intervals.</summary>
        private static decimal ComputeActiveMinutes(DatabaseAccess db, long sessionId, DateTime rawStart, DateTime rawEnd)
        {
            var dt = new DataTable();
            db.GetData(
                "SELECT event_type, event_at FROM session_events WHERE session_id = @sid ORDER BY event_at ASC",
                new[] { new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId } },
                dt);
            var cursor = rawStart;
            var state = WorkSessionStatuses.Active;
            double pausedMinutes = 0;
            foreach (DataRow row in dt.Rows)
            {
                var etype = Convert.ToString(row["event_type"]);
                var eventAt = Convert.ToDateTime(row["event_at"]);
                // An event earlier than the cursor is skipped, so an out-of-range or duplicate
                // timestamp cannot make an interval negative.
                if (eventAt < cursor) continue;
                if (eventAt > rawEnd) eventAt = rawEnd;
                // Time is added only for the stretch since the previous event, and only while
                // paused. The state change for this event is applied after the cursor moves.
                if (state == WorkSessionStatuses.Paused) pausedMinutes += (eventAt - cursor).TotalMinutes;
                cursor = eventAt;
                // Once the cursor reaches rawEnd, nothing after it can add paused time, so the
                // loop ends.
                if (cursor >= rawEnd) break;
                if (etype == WorkshopSessionEventTypes.Pause) state = WorkSessionStatuses.Paused;
                else if (etype == WorkshopSessionEventTypes.Resume) state = WorkSessionStatuses.Active;
                else if (etype == WorkshopSessionEventTypes.Finish) state = WorkshopSessionEventTypes.Finish;
            }
            // A pause with no closing Resume counts as paused up to rawEnd. For example, a Pause
            // at 10:50 with end 11:00 adds 10 minutes.
            if (state == WorkSessionStatuses.Paused && cursor < rawEnd) pausedMinutes += (rawEnd - cursor).TotalMinutes;
            var totalMinutes = (rawEnd - rawStart).TotalMinutes;
            // The result is never negative and is rounded to 2 decimals with halves away from
            // zero.
            return Math.Round((decimal)Math.Max(0, totalMinutes - pausedMinutes), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Approval is done entirely by the stored procedure sp_approve_work_session. Any error it
        /// raises is logged and returned as a failure message; this method itself checks nothing.
        /// </summary>
        public OpResult ApproveSession(long sessionId, int userId)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            try
            {
                _db.RunSql(
                    "CALL sp_approve_work_session(@sid)",
                    new[] { new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId } });
                result.Success = true;
                result.SessionId = sessionId;
                result.Message = "تم اعتماد الجلسة.";
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "ApproveSession", "WorkshopSessionService", "APPROVE_CALL_FAIL");
                return result;
            }
        }

        /// <summary>Corrects duration, rate and cost of a session.
        /// A session whose correction was already approved needs a supervisor and a written reason,
        /// and such a correction is written to the audit log.
        /// </summary>
        public OpResult EditSession(long sessionId, decimal netMinutes, decimal hourlyRate, int supervisorUserId, string supervisorReason, int userId)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            // Negative minutes or rate are rejected before the transaction. Zero is allowed and
            // gives zero cost.
            if (netMinutes < 0 || hourlyRate < 0) { result.Message = "القيم يجب أن تكون غير سالبة."; return result; }
            try
            {
                _db.InTransaction((conn, tx) =>
                {
                    var dt = new DataTable();
                    _db.GetData(
                        "SELECT correction_approved, duration_minutes, hourly_rate FROM work_sessions WHERE id = @sid",
                        new[] { new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId } }, dt);
                    if (dt.Rows.Count == 0) throw new InvalidOperationException("الجلسة غير موجودة.");
                    var needsSupervisor = Convert.ToInt32(dt.Rows[0]["correction_approved"]) == 1;
                    if (needsSupervisor && (supervisorUserId <= 0 || string.IsNullOrWhiteSpace(supervisorReason)))
                        throw new InvalidOperationException("الجلسة معتمدة سابقاً — يتطلب تصحيحها موافقة مشرف مع سبب مكتوب.");
                    var oldMinutes = Convert.ToDecimal(dt.Rows[0]["duration_minutes"]);
                    var oldRate = Convert.ToDecimal(dt.Rows[0]["hourly_rate"]);
                    // The new cost is recomputed from the given values with the same rounding as
                    // FinishSession. For example, 90 minutes at 10 gives 15.000.
                    var newCost = Math.Round((netMinutes / 60m) * hourlyRate, 3, MidpointRounding.AwayFromZero);
                    // supervisorReason is written as given, including null. When no supervisor is
                    // needed, an edit without a reason sets correction_reason to NULL.
                    _db.RunSql(
                        "UPDATE work_sessions SET duration_minutes = @min, hourly_rate = @rate, cost = @cost, correction_approved_by_user_id = @sup, correction_reason = @reason WHERE id = @sid",
                        new[]
                        {
                            new MySqlParameter("@min", MySqlDbType.Decimal) { Value = netMinutes },
                            new MySqlParameter("@rate", MySqlDbType.Decimal) { Value = hourlyRate },
                            new MySqlParameter("@cost", MySqlDbType.Decimal) { Value = newCost },
                            new MySqlParameter("@sup", MySqlDbType.Int32) { Value = supervisorUserId > 0 ? supervisorUserId : (object)DBNull.Value },
                            new MySqlParameter("@reason", MySqlDbType.VarChar) { Value = (object)supervisorReason ?? DBNull.Value },
                            new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId }
                        });
                    if (needsSupervisor)
                    {
                        // The audit row stores the session id as text together with a formatted
                        // summary of the old rate and minutes and the new minutes, cost and
                        // reason. It is written in the same transaction as the update.
                        _db.RunSql(
                            "INSERT INTO audit_log (entity_type, entity_id, action, new_value, actor_user_id, source) VALUES ('work_session', @sid2, 'supervisor_correction', @newv, @uid, 'desktop')",
                            new[]
                            {
                                new MySqlParameter("@sid2", MySqlDbType.VarChar) { Value = Convert.ToString(sessionId) },
                                new MySqlParameter("@newv", MySqlDbType.VarChar) { Value = string.Format("سعر أصلي: {0:0.00}، دقائق أصلية: {1:#,0.##}، دقائق معدلة: {2:#,0.##}، تكلفة: {3:0.00}، سبب: {4}", oldRate, oldMinutes, netMinutes, newCost, supervisorReason) },
                                new MySqlParameter("@uid", MySqlDbType.Int32) { Value = supervisorUserId > 0 ? supervisorUserId : userId }
                            });
                    }
                    result.Success = true;
                    result.SessionId = sessionId;
                    result.Message = "تم تعديل الجلسة بنجاح.";
                });
                return result;
            }
            catch (InvalidOperationException ex) when (Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "EditSession", "WorkshopSessionService", "EDIT_TX_FAIL");
                return result;
            }
        }

        /// <summary>CAS-style transition shared by Pause and Resume: the WHERE clause includes the expected
        /// current session status so a conflicting click (another PC changed it first) updates zero rows.</summary>
        private OpResult TransitionSession(long sessionId, int userId, string fromStatus, string toStatus, bool endSession,
            string eventType, string pauseReason, string successMessage, string conflictMessage)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            try
            {
                _db.InTransaction((conn, tx) =>
                {
                    // The status change and the check of the current status are one UPDATE. If
                    // another client already moved the session, the WHERE matches no row and
                    // nothing changes.
                    _db.RunSql(
                        "UPDATE work_sessions SET status = @to" + (endSession ? ", ended_at = NOW(), ended_by_user_id = @uid" : string.Empty) + " WHERE id = @sid AND status = @from",
                        endSession ? new[]
                        {
                            new MySqlParameter("@to", MySqlDbType.VarChar) { Value = toStatus },
                            new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value },
                            new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId },
                            new MySqlParameter("@from", MySqlDbType.VarChar) { Value = fromStatus }
                        } : new[]
                        {
                            new MySqlParameter("@to", MySqlDbType.VarChar) { Value = toStatus },
                            new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId },
                            new MySqlParameter("@from", MySqlDbType.VarChar) { Value = fromStatus }
                        });
                    // In MySQL, ROW_COUNT reports the rows changed by the previous statement on
                    // this connection. Zero means the session was missing or not in fromStatus,
                    // and conflictMessage is thrown.
                    var changed = _db.ExecuteScalar("SELECT ROW_COUNT();", null);
                    if ((changed == null || changed == DBNull.Value ? 0 : Convert.ToInt32(changed)) == 0)
                        throw new InvalidOperationException(conflictMessage);
                    var dt = new DataTable();
                    // The order and worker ids are read only after a successful update, so the row
                    // is known to exist and indexing Rows[0] is safe.
                    _db.GetData("SELECT order_id, worker_id FROM work_sessions WHERE id = @sid", new[] { new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId } }, dt);
                    var oid = Convert.ToInt64(dt.Rows[0]["order_id"]);
                    var wid = Convert.ToInt32(dt.Rows[0]["worker_id"]);
                    // The event is written in the same transaction, so the status change and its
                    // trail entry commit or roll back together.
                    WriteEvent(sessionId, oid, wid, userId, eventType, pauseReason, null);
                    result.Success = true;
                    result.SessionId = sessionId;
                    result.Message = successMessage;
                });
                return result;
            }
            catch (InvalidOperationException ex) when (Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "TransitionSession:" + eventType, "WorkshopSessionService", "TRANSITION_TX_FAIL");
                return result;
            }
        }

        /// <summary>Order may become ready only when no production session is active, the order is currently in_progress,
        /// and it has at least one produced unit to record.</summary>
        public bool CanMarkReady(long orderId, out string blockReason)
        {
            blockReason = null;
            try
            {
                if (!EnsureSchemaReady(null)) { blockReason = "قاعدة البيانات غير جاهزة (CHEAT-01). شغّل أداة الصحة."; return false; }
                var dt = new DataTable();
                _db.GetData(
                    "SELECT status, sessions_active, in_progress_units, production_units FROM v_orders_operational WHERE id = @oid",
                    new[] { new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId } }, dt);
                if (dt.Rows.Count == 0) { blockReason = "الأمر غير موجود."; return false; }
                var status = Convert.ToString(dt.Rows[0]["status"]);
                var activeSessions = Convert.ToInt32(dt.Rows[0]["sessions_active"]);
                var produced = Convert.ToInt32(dt.Rows[0]["production_units"]);
                if (status != MelroliaOrderStatuses.InProgress)
                {
                    blockReason = "لا يمكن تهيئة البيع — الأمر في حالة \"" + status + "\" (المطلوب: قيد التنفيذ).";
                    return false;
                }
                if (activeSessions > 0)
                {
                    blockReason = "يوجد " + activeSessions + " جلسة عمل نشطة في مراحل الإنتاج. أوقفها أولاً.";
                    return false;
                }
                if (produced == 0)
                {
                    blockReason = "لا توجد وحدات منتجة مسجلة على هذا الأمر.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Business, "CanMarkReady", null, "WorkshopSessionService", "CAN_READY_FAIL");
                blockReason = "تعذر التحقق من جاهزية الأمر.";
                return false;
            }
        }

        /// <summary>
        /// Moves an in_progress order to ready and stamps delivered_at. The gate checks are
        /// repeated inside the transaction, because the state may have changed since CanMarkReady
        /// was called. It can also override the good quantity and record a rejected quantity. An
        /// audit-trail entry is written only after the transaction succeeds.
        /// </summary>
        public OpResult MarkReady(long orderId, int userId, decimal? goodQtyOverride = null, decimal rejectedQty = 0m)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            // A negative rejected quantity is refused up front. A negative good quantity is
            // checked after the override is resolved.
            if (rejectedQty < 0) { result.Message = "الكمية المرفوضة لا يمكن أن تكون سالبة."; return result; }
            try
            {
                _db.InTransaction((conn, tx) =>
                {
                    var dt = new DataTable();
                    _db.GetData(
                        "SELECT order_code, good_qty, status, sessions_active, in_progress_units, production_units, COALESCE(manual_qty_override, 0) AS overridden FROM v_orders_operational WHERE id = @oid",
                        new[] { new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId } }, dt);
                    if (dt.Rows.Count == 0) throw new InvalidOperationException("الأمر غير موجود.");
                    var row = dt.Rows[0];
                    var orderCode = Convert.ToString(row["order_code"]);
                    var aggregateQty = Convert.ToDecimal(row["good_qty"]);
                    if (Convert.ToString(row["status"]) != MelroliaOrderStatuses.InProgress) throw new InvalidOperationException("لا يمكن تهيئة البيع — الأمر في حالة \"" + Convert.ToString(row["status"]) + "\" (المطلوب: قيد التنفيذ).");
                    if (Convert.ToInt32(row["sessions_active"]) > 0) throw new InvalidOperationException("يوجد جلسة عمل نشطة في مراحل الإنتاج.");
                    if (Convert.ToInt32(row["production_units"]) == 0) throw new InvalidOperationException("لا توجد وحدات منتجة مسجلة على هذا الأمر.");
                    var overridden = Convert.ToInt32(row["overridden"]);
                    // The override wins when given; otherwise the view's good_qty is used. For
                    // example, good_qty 100 with an override of 95 gives finalQty 95.
                    var finalQty = goodQtyOverride.HasValue ? goodQtyOverride.Value : aggregateQty;
                    if (finalQty < 0) throw new InvalidOperationException("الكمية النهائية لا يمكن أن تكون سالبة.");
                    // The WHERE on status = 'in_progress' repeats the status rule in the UPDATE
                    // itself. A concurrent change between the read and this write then leaves zero
                    // rows changed.
                    _db.RunSql(
                        "UPDATE orders SET status = 'ready', delivered_at = NOW() WHERE id = @oid AND status = 'in_progress'",
                        new[] { new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId } });
                    var changed = _db.ExecuteScalar("SELECT ROW_COUNT();", null);
                    if (changed == null || Convert.ToInt32(changed) == 0) throw new InvalidOperationException("فشل تحديث حالة الأمر — ربما تم تغيير حالته للتو من حساب آخر.");
                    // Quantities are written to the order when the caller gives an override or a
                    // rejected quantity, or when the view's overridden value is 1. Otherwise
                    // finalQty appears only in the events and the message.
                    if (overridden == 1 || goodQtyOverride.HasValue || rejectedQty > 0)
                    {
                        _db.RunSql(
                            "UPDATE orders SET manual_qty_override = @good, customer_rejected_qty = @rejected WHERE id = @oid",
                            new[]
                            {
                                new MySqlParameter("@good", MySqlDbType.Decimal) { Value = finalQty },
                                new MySqlParameter("@rejected", MySqlDbType.Decimal) { Value = rejectedQty },
                                new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId }
                            });
                    }
                    // An event is logged when the final quantity differs from the view's value or
                    // when something was rejected. For example, 100 -> 95 with 5 rejected writes
                    // old 100 and new 95.
                    var adjusted = finalQty != aggregateQty || rejectedQty > 0;
                    if (adjusted)
                    {
                        // Order-level events carry no session and no worker. WriteEvent stores the
                        // null session id and worker id 0 as NULL.
                        WriteEvent(null, orderId, 0, userId, "delivery_qty_adjustment", null, rejectedQty > 0 ? "المرفوض " + rejectedQty.ToString("0.##") : null, aggregateQty, finalQty);
                    }
                    WriteEvent(null, orderId, 0, userId, "status_transition", null, "استلام الأمر — الكمية السليمة النهائية: " + finalQty.ToString("0.##") + (rejectedQty > 0 ? " (مرفوض: " + rejectedQty.ToString("0.##") + ")" : string.Empty));
                    result.Success = true;
                    result.OrderStatus = MelroliaOrderStatuses.Ready;
                    result.Message = "الأمر " + orderCode + ": تم التسليم للمحاسبة"
                        + (adjusted ? " — الكمية النهائية: " + finalQty.ToString("0.##") + (rejectedQty > 0 ? "، المرفوض: " + rejectedQty.ToString("0.##") : string.Empty) : string.Empty)
                        + ".";
                });
                if (result.Success)
                {
                    // This runs outside the transaction, only after it completed and only when
                    // Success is set, so a rolled-back transition is never audited.
                    new Classes.AuditTrailService(_db).Log(
                        entityName: "order",
                        actionCode: "status_transition",
                        entityRef: Convert.ToString(orderId),
                        details: result.Message,
                        userId: userId);
                }
                return result;
            }
            catch (InvalidOperationException ex) when (Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "MarkReady", "WorkshopSessionService", "READY_TX_FAIL");
                return result;
            }
        }

        /// <summary>Reopens a ready order back to in_progress. The order must currently be ready,
        /// and the caller must give an explicit reason (never defaulted).</summary>
        public OpResult ReopenOrder(long orderId, string reason, int userId)
        {
            var result = new OpResult();
            if (!EnsureSchemaReady(result)) return result;
            reason = (reason ?? string.Empty).Trim();
            if (reason.Length == 0) { result.Message = "يجب إدخال سبب إعادة فتح الأمر."; return result; }
            try
            {
                // The order code is captured in this local so the audit entry written after the
                // transaction can name the order.
                string orderCode = null;
                _db.InTransaction((conn, tx) =>
                {
                    // Existence is checked first, so a missing order gives a "not found" message
                    // rather than the wrong-state message below.
                    var code = _db.ExecuteScalar("SELECT order_code FROM orders WHERE id = @oid", new[] { new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId } });
                    if (code == null || code == DBNull.Value) throw new InvalidOperationException("الأمر غير موجود.");
                    orderCode = Convert.ToString(code);
                    // The status condition in the WHERE makes this a no-op unless the order is
                    // ready, and ROW_COUNT then turns that into the wrong-state message.
                    _db.RunSql("UPDATE orders SET status = 'in_progress', delivered_at = NULL WHERE id = @oid AND status = 'ready'", new[] { new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId } });
                    var changed = _db.ExecuteScalar("SELECT ROW_COUNT();", null);
                    if (changed == null || Convert.ToInt32(changed) == 0) throw new InvalidOperationException("إعادة الفتح متاحة فقط من حالة \"جاهز\".");
                    WriteEvent(null, orderId, 0, userId, "reopen", null, "السبب: " + reason);
                    result.Success = true;
                    result.OrderStatus = MelroliaOrderStatuses.InProgress;
                    result.Message = "تم إعادة فتح الأمر " + orderCode + " بنجاح.";
                });
                if (result.Success)
                {
                    new Classes.AuditTrailService(_db).Log(
                        entityName: "order",
                        actionCode: "status_transition",
                        entityRef: Convert.ToString(orderId),
                        details: "إعادة فتح الأمر " + orderCode + " — السبب: " + reason,
                        userId: userId);
                }
                return result;
            }
            catch (InvalidOperationException ex) when (Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = Models.DaqiqErrorHandling.LogFaultForResult(ex, Models.DaqiqErrorCategory.Business, "ReopenOrder", "WorkshopSessionService", "REOPEN_TX_FAIL");
                return result;
            }
        }

        /// <summary>
        /// Appends one session_events row. Non-positive or missing session, worker and user ids are
        /// stored as NULL, as are absent reason, note and old/new values. This lets order-level
        /// events such as reopen or status_transition share the table with session events. It runs
        /// on this instance's connection helper, so it joins whatever transaction the caller is in.
        /// </summary>
        private void WriteEvent(long? sessionId, long orderId, int workerId, int userId, string eventType, string pauseReason, string note, decimal? oldValue = null, decimal? newValue = null)
        {
            _db.RunSql(
                "INSERT INTO session_events (session_id, order_id, worker_id, event_type, pause_reason, note, old_value, new_value, created_by_user_id) " +
                "VALUES (@sid, @oid, @wid, @et, @pr, @note, @oldv, @newv, @uid)",
                new[]
                {
                    new MySqlParameter("@sid", MySqlDbType.Int64) { Value = sessionId.HasValue && sessionId.Value > 0 ? (object)sessionId.Value : DBNull.Value },
                    new MySqlParameter("@oid", MySqlDbType.Int64) { Value = orderId },
                    new MySqlParameter("@wid", MySqlDbType.Int32) { Value = workerId > 0 ? (object)workerId : DBNull.Value },
                    new MySqlParameter("@et", MySqlDbType.VarChar) { Value = eventType },
                    new MySqlParameter("@pr", MySqlDbType.VarChar) { Value = (object)pauseReason ?? DBNull.Value },
                    new MySqlParameter("@note", MySqlDbType.VarChar) { Value = (object)note ?? DBNull.Value },
                    new MySqlParameter("@oldv", MySqlDbType.Decimal) { Value = oldValue.HasValue ? (object)oldValue.Value : DBNull.Value },
                    new MySqlParameter("@newv", MySqlDbType.Decimal) { Value = newValue.HasValue ? (object)newValue.Value : DBNull.Value },
                    new MySqlParameter("@uid", MySqlDbType.Int32) { Value = userId > 0 ? (object)userId : DBNull.Value }
                });
        }
    }
}
