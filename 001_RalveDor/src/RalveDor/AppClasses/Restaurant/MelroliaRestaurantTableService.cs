/*
 * Manages dining tables and their sessions in MySQL through DatabaseAccess. A table is busy when a
 * session row with Status 0 points at it, and closing sets Status 1. Before using the restaurant
 * tables, each public operation checks the schema once per process through VerifyTablesReady. That
 * check result is cached in a static flag that the registered database-context callback can clear.
 * Opening, closing and transferring sessions each run their checks and writes on one connection
 * inside a single DatabaseAccess.InTransaction call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Restaurant
{
    public static class MelroliaRestaurantTableService
    {
        /// <summary>
        /// True once the schema checks have passed. It is read without the lock on the fast path
        /// and written only while holding Gate.
        /// </summary>
        private static bool _tablesVerified;
        private static readonly object Gate = new object();

        /// <summary>
        /// Registers a reset callback under this service's name. When MelroliaDatabaseContext
        /// invokes it, the flag is cleared and the next call queries information_schema again.
        /// </summary>
        static MelroliaRestaurantTableService()
        {
            MelroliaDatabaseContext.Register("MelroliaRestaurantTableService", () =>
            {
                lock (Gate) _tablesVerified = false;
            });
        }
        /// <summary>
        /// Each call creates a fresh DatabaseAccess. Methods that issue several statements keep one
        /// instance in a local.
        /// </summary>
        private static DatabaseAccess Db()
        {
            return new DatabaseAccess();
        }

        /// <summary>
        /// Turns the verification message into an InvalidOperationException. A null result means
        /// the schema is ready and nothing is thrown.
        /// </summary>
        public static void EnsureSchema()
        {
            var error = VerifyTablesReady();
            if (error != null)
                throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Non-throwing form of the schema check. It returns false when no database is applied,
        /// when verification reports a problem, or when the query itself throws; the thrown case is
        /// logged before returning false.
        /// </summary>
        public static bool AreTablesAvailable()
        {
            if (!DatabaseAccess.IsDatabaseApplied)
                return false;
            try
            {
                return VerifyTablesReady() == null;
            }
            catch (Exception exception)
            {
                Models.DaqiqErrorHandling.TryLogException(
                    exception,
                    Models.DaqiqErrorCategory.Database,
                    "AreTablesAvailable",
                    null,
                    "MelroliaRestaurantTableService",
                    "تعذر التحقق من جداول المطعم.",
                    null,
                    null,
                    null,
                    Models.DaqiqErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// Uses double-checked locking and returns either null or a user-facing message. The flag
        /// is set only when both checks pass, so a failing schema is re-queried on every call until
        /// it is fixed.
        /// </summary>
        private static string VerifyTablesReady()
        {
            if (_tablesVerified)
                return null;
            lock (Gate)
            {
                if (_tablesVerified)
                    return null;
                // Counts how many of the seven named restaurant tables exist in the current
                // schema. A null scalar is treated as zero.
                var count = Convert.ToInt32(Db().ExecuteScalar(
                    @"SELECT COUNT(*) FROM information_schema.tables
                      WHERE table_schema = DATABASE()
                        AND table_name IN ('tblMelroliaRestaurantTables','tblMelroliaRestaurantSessions','tblMelroliaRestaurantOrders','tblMelroliaRestaurantOrderItems','tblMelroliaRestaurantOrderModifiers','tblMelroliaRestaurantOrderEvents','tblMelroliaRestaurantPrintJobs')") ?? 0);
                if (count < 7)
                    return "جداول المطعم غير مثبتة. ثبت الملف scripts/restaurant_tables_migration.sql على قاعدة البيانات." +
                           Environment.NewLine + "شغله بصلاحية ALTER ثم أعد تشغيل النظام.";
                var columnCount = Convert.ToInt32(Db().ExecuteScalar(
                    @"SELECT COUNT(*) FROM information_schema.columns
                      WHERE table_schema = DATABASE()
                        AND table_name = 'tblMelroliaRestaurantOrders'
                        AND column_name IN ('DiscountKind','DiscountValue','SplitKind','SplitPartsCount','SplitWholeTotal','SplitLongName','SplitDayText','ServiceChargePercent','ServiceChargeAmount')") ?? 0);
                // Passes when at least four of the nine listed order columns exist, not
                // necessarily all nine.
                if (columnCount < 4)
                    return "قاعدة البيانات تحتاج تحديث جداول المطعم (خصم/تقسيم)." +
                           Environment.NewLine + "شغّل scripts/restaurant_tables_migration.sql من جديد.";
                _tablesVerified = true;
                return null;
            }
        }
        public static List<RestaurantTableInfo> GetTables(bool includeInactive)
        {
            EnsureSchema();
            var dt = new DataTable();
            Db().GetData(
                @"SELECT t.TableID, t.TableName, t.Zone, t.Seats, t.SortOrder, t.IsActive, t.Notes,
                         COALESCE(s.SessionID, 0) AS OpenSessionID, s.OpenedAt, COALESCE(s.GuestsCount, 0) AS GuestsCount,
                         COALESCE(s.Notes, '') AS SessionNotes
                  FROM tblMelroliaRestaurantTables t
                  LEFT JOIN tblMelroliaRestaurantSessions s ON s.TableID = t.TableID AND s.Status = 0
                  WHERE (@All = 1 OR t.IsActive = 1)
                  ORDER BY t.Zone, t.SortOrder, t.TableName",
                new[] { new MySqlParameter("@All", includeInactive ? 1 : 0) }, dt);
            var list = new List<RestaurantTableInfo>();
            foreach (DataRow r in dt.Rows)
            {
                list.Add(new RestaurantTableInfo
                {
                    TableID = Convert.ToInt32(r["TableID"]),
                    TableName = Convert.ToString(r["TableName"]) ?? "",
                    Zone = Convert.ToString(r["Zone"]) ?? "",
                    Seats = Convert.ToInt32(r["Seats"]),
                    SortOrder = Convert.ToInt32(r["SortOrder"]),
                    IsActive = Convert.ToInt32(r["IsActive"]) != 0,
                    Notes = Convert.ToString(r["Notes"]) ?? "",
                    OpenSessionID = Convert.ToInt64(r["OpenSessionID"]),
                    OpenedAt = r["OpenedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["OpenedAt"]),
                    GuestsCount = Convert.ToInt32(r["GuestsCount"]),
                    SessionNotes = Convert.ToString(r["SessionNotes"]) ?? ""
                });
            }
            return list;
        }

        /// <summary>
        /// Inserts when TableID is 0 or less and updates otherwise, returning the table's id in
        /// both cases. The name is trimmed and required.
        /// </summary>
        public static int SaveTable(RestaurantTableInfo t)
        {
            EnsureSchema();
            if (t == null || string.IsNullOrWhiteSpace(t.TableName))
                throw new InvalidOperationException("اسم الطاولة مطلوب.");
            var name = t.TableName.Trim();
            var db = Db();
            // The duplicate-name check excludes the table's own id. For a new table with TableID
            // 0, it compares against every row whose id is not 0.
            var dup = db.ExecuteScalar(
                "SELECT TableID FROM tblMelroliaRestaurantTables WHERE TableName=@n AND TableID <> @id LIMIT 1",
                new[] { new MySqlParameter("@n", name), new MySqlParameter("@id", t.TableID) });
            if (dup != null && dup != DBNull.Value)
                throw new InvalidOperationException("يوجد طاولة باسم " + name + " مسبقاً.");

            if (t.TableID > 0)
            {
                // Deactivating a table is refused while it has an open session. Activating it, or
                // keeping it active, skips this check.
                if (!t.IsActive)
                {
                    var busy = db.ExecuteScalar(
                        "SELECT SessionID FROM tblMelroliaRestaurantSessions WHERE TableID=@id AND Status=0 LIMIT 1",
                        new[] { new MySqlParameter("@id", t.TableID) });
                    if (busy != null && busy != DBNull.Value)
                        throw new InvalidOperationException("لا يمكن تعطيل الطاولة " + name + " لأنها مشغولة بجلسة مفتوحة. أغلق الجلسة أولاً.");
                }
                db.RunSql(
                    @"UPDATE tblMelroliaRestaurantTables
                         SET TableName=@n, Zone=@z, Seats=@s, SortOrder=@o, IsActive=@a, Notes=@note
                       WHERE TableID=@id",
                    TableParams(t, name));
                return t.TableID;
            }

            // The generated id is narrowed to int to match TableID.
            return (int)db.ExecuteInsertGetId(
                @"INSERT INTO tblMelroliaRestaurantTables
                     (TableName, Zone, Seats, SortOrder, IsActive, Notes)
                  VALUES (@n, @z, @s, @o, @a, @note)",
                TableParams(t, name));
        }

        private static MySqlParameter[] TableParams(RestaurantTableInfo t, string name)
        {
            return new[]
            {
                new MySqlParameter("@id", t.TableID),
                new MySqlParameter("@n", name),
                new MySqlParameter("@z", (t.Zone ?? "").Trim()),
                new MySqlParameter("@s", Math.Max(1, t.Seats)),
                new MySqlParameter("@o", t.SortOrder),
                new MySqlParameter("@a", MySqlDbType.Bit) { Value = t.IsActive ? 1 : 0 },
                new MySqlParameter("@note", (t.Notes ?? "").Trim())
            };
        }

        /// <summary>
        /// The sector-archive check runs before any transaction starts. Inside the transaction the
        /// table must exist and be active, and must have no open session. The new session is then
        /// inserted with Status 0 and OpenedAt set to NOW(), and its generated id is returned.
        /// </summary>
        public static long OpenSession(int tableId, int guests, int userId, string notes)
        {
            EnsureSchema();
            MelroliaSectorArchive.EnsureCanCreateNewSectorDocument("Restaurants");
            var db = Db();
            long sessionId = 0;
            db.InTransaction((conn, tran) =>
            {
                using (var okCmd = new MySqlCommand("SELECT IsActive FROM tblMelroliaRestaurantTables WHERE TableID=@t", conn, tran))
                {
                    okCmd.Parameters.AddWithValue("@t", tableId);
                    var active = okCmd.ExecuteScalar();
                    // A null scalar means no table row has this id.
                    if (active == null) throw new InvalidOperationException("تعذر العثور على الطاولة المحددة.");
                    if (Convert.ToInt32(active) == 0) throw new InvalidOperationException("هذه الطاولة معطلة حالياً ولا يمكن فتح جلسة عليها.");
                }

                using (var busyCmd = new MySqlCommand("SELECT SessionID FROM tblMelroliaRestaurantSessions WHERE TableID=@t AND Status=0 LIMIT 1", conn, tran))
                {
                    busyCmd.Parameters.AddWithValue("@t", tableId);
                    var busy = busyCmd.ExecuteScalar();
                    if (busy != null && busy != DBNull.Value)
                        throw new InvalidOperationException("الطاولة مشغولة بالفعل. حدّث الخريطة وحاول مرة أخرى.");
                }

                using (var ins = new MySqlCommand(
                    @"INSERT INTO tblMelroliaRestaurantSessions (TableID, GuestsCount, Status, OpenedAt, ClosedAt, CreatedByUserID, Notes)
                      VALUES (@t, @g, 0, NOW(), NULL, @u, @n);
                      SELECT LAST_INSERT_ID();", conn, tran))
                {
                    ins.Parameters.AddWithValue("@t", tableId);
                    // Negative guest counts are stored as 0. A userId of 0 or less and blank notes
                    // are stored as NULL.
                    ins.Parameters.AddWithValue("@g", Math.Max(0, guests));
                    ins.Parameters.AddWithValue("@u", userId > 0 ? (object)userId : DBNull.Value);
                    ins.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim());
                    // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                    // connection, so ExecuteScalar yields the new SessionID.
                    sessionId = Convert.ToInt64(ins.ExecuteScalar() ?? 0L);
                }
                if (sessionId <= 0) throw new InvalidOperationException("تعذر فتح الجلسة.");
            });
            return sessionId;
        }

        /// <summary>
        /// Refuses to close while any order of the session has Status 0, 1 or 2, and the error
        /// names the first one found. It then marks the session closed and stamps ClosedAt on the
        /// session's orders that have none.
        /// </summary>
        public static void CloseSession(long sessionId)
        {
            EnsureSchema();
            var db = Db();
            db.InTransaction((conn, tran) =>
            {
                object openOrder;
                using (var openOrderCmd = new MySqlCommand(
                    "SELECT OrderID FROM tblMelroliaRestaurantOrders WHERE SessionID=@s AND Status IN (0,1,2) LIMIT 1", conn, tran))
                {
                    openOrderCmd.Parameters.AddWithValue("@s", sessionId);
                    openOrder = openOrderCmd.ExecuteScalar();
                }
                if (openOrder != null && openOrder != DBNull.Value)
                    throw new InvalidOperationException(
                        "لا يمكن إغلاق الجلسة قبل تحصيل أو إلغاء الطلب المفتوح رقم " + Convert.ToInt64(openOrder) + ".");

                // The Status=0 guard makes closing an already-closed session update nothing
                // without raising an error. The order ClosedAt stamping below still runs in that
                // case.
                using (var cmd = new MySqlCommand(
                    @"UPDATE tblMelroliaRestaurantSessions
                         SET Status=1, ClosedAt=NOW()
                       WHERE SessionID=@s AND Status=0", conn, tran))
                {
                    cmd.Parameters.AddWithValue("@s", sessionId);
                    cmd.ExecuteNonQuery();
                }

                using (var invCmd = new MySqlCommand(
                    @"UPDATE tblMelroliaRestaurantOrders
                         SET ClosedAt=NOW()
                       WHERE SessionID=@s AND ClosedAt IS NULL", conn, tran))
                {
                    invCmd.Parameters.AddWithValue("@s", sessionId);
                    invCmd.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Validates everything before moving the session. The target table must exist and be
        /// active. The session must be open and not already on the target. The target must have no
        /// open session of its own.
        /// </summary>
        public static void TransferSession(long sessionId, int toTableId)
        {
            EnsureSchema();
            var db = Db();
            db.InTransaction((conn, tran) =>
            {
                using (var dest = new MySqlCommand("SELECT IsActive FROM tblMelroliaRestaurantTables WHERE TableID=@t", conn, tran))
                {
                    dest.Parameters.AddWithValue("@t", toTableId);
                    var theActive = dest.ExecuteScalar();
                    if (theActive == null) throw new InvalidOperationException("تعذر العثور على الطاولة الهدف.");
                    if (Convert.ToInt32(theActive) == 0) throw new InvalidOperationException("الطاولة الهدف معطلة حالياً.");
                }

                object from;
                using (var cur = new MySqlCommand("SELECT TableID FROM tblMelroliaRestaurantSessions WHERE SessionID=@s AND Status=0", conn, tran))
                {
                    cur.Parameters.AddWithValue("@s", sessionId);
                    from = cur.ExecuteScalar();
                }
                if (from == null || from == DBNull.Value) throw new InvalidOperationException("لا توجد جلسة مفتوحة بهذا الرقم.");
                // Moving a session onto its current table is rejected rather than treated as a
                // no-op.
                if (Convert.ToInt32(from) == toTableId) throw new InvalidOperationException("الطاولة الحالية هي نفسها الطاولة الهدف.");

                object busyVal;
                using (var busy = new MySqlCommand("SELECT SessionID FROM tblMelroliaRestaurantSessions WHERE TableID=@t AND Status=0 LIMIT 1", conn, tran))
                {
                    busy.Parameters.AddWithValue("@t", toTableId);
                    busyVal = busy.ExecuteScalar();
                }
                if (busyVal != null && busyVal != DBNull.Value) throw new InvalidOperationException("الطاولة الهدف مشغولة بجلسة أخرى.");

                // Repeats the Status=0 condition, so only an open session is ever moved.
                using (var upd = new MySqlCommand(
                    "UPDATE tblMelroliaRestaurantSessions SET TableID=@t WHERE SessionID=@s AND Status=0", conn, tran))
                {
                    upd.Parameters.AddWithValue("@t", toTableId);
                    upd.Parameters.AddWithValue("@s", sessionId);
                    upd.ExecuteNonQuery();
                }
            });
        }
    }
}
