/*
 * Keeps a per-project event log of status changes in the project_status_log table and reads it
 * back. Load fetches one project's rows in LogID order, and ReadState replays them to decide
 * whether the project is currently completed and whether it is closed. The Insert overloads add a
 * row either through the injected DatabaseAccess or inside a caller's open transaction, and
 * LogRunningStatusChange and SetRegHead build on that transactional path. When the table is
 * missing, the instance Insert throws a user-facing error, LogRunningStatusChange skips silently,
 * and Load returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects
{
    /// <summary>One row of project_status_log.</summary>
    public sealed class ProjectStatusLogEntry
    {
        /// <summary>
        /// Identity of the row; Load sorts by it, so ReadState treats a higher LogID as a later
        /// event.
        /// </summary>
        public int LogID { get; set; }
        public int CenterID { get; set; }
        public string Status { get; set; }
        public string Stage { get; set; }
        /// <summary>
        /// Null when the column is NULL; BuildParams writes NULL for any id that is missing or not
        /// above zero.
        /// </summary>
        public int? RegHeadID { get; set; }
        public string RegHeadCode { get; set; }
        public decimal? FinalContractValue { get; set; }
        /// <summary>
        /// Empty rather than null when the column is NULL; BuildParams stores blank notes as NULL,
        /// so whitespace-only notes read back as empty.
        /// </summary>
        public string Notes { get; set; }
        public int UserID { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Display-only properties derived from the stored values; an unrecognised Stage is shown
        /// exactly as stored.
        /// </summary>
        public string StageArabic { get { return ProjectStatusLogService.StageToArabic(Stage); } }
        public string StatusArabic { get { return ProjectProfileService.ProjectStatusToArabic(Status); } }
        public string CreatedAtText { get { return MelroliaFormats.FormatDateTime(CreatedAt); } }
        public string RegHeadText { get { return string.IsNullOrWhiteSpace(RegHeadCode) ? string.Empty : RegHeadCode; } }
    }

    /// <summary>Whether a project is completed, and whether it was closed, as read from the log.</summary>
    public sealed class ProjectCompletionState
    {
        /// <summary>
        /// Set by ReadState after replaying the whole log; false when the log is empty or the table
        /// is missing.
        /// </summary>
        public bool IsCompleted { get; set; }
        public ProjectStatusLogEntry CompletionEntry { get; set; }  // financial completion (stage Completed)
        public ProjectStatusLogEntry ClosedEntry { get; set; }     // contractual close (stage Closed)
    }

    /// <summary>
    /// project_status_log - one row per status event of a project.
    /// The table is not created here: writes are refused when it is missing.
    /// </summary>
    public sealed partial class ProjectStatusLogService
    {
        /// <summary>
        /// Also the name given to the existence probe, so it must match the table name written in
        /// the SQL texts below.
        /// </summary>
        public const string TableName = "project_status_log";

        /// <summary>
        /// Stage values are compared case-sensitively in ReadState and by exact match in
        /// StageToArabic, so rows must store them spelled exactly as here.
        /// </summary>
        public const string StageOpen = "Open";
        public const string StageSuspended = "Suspended";
        public const string StageCompleted = "Completed";   // financial completion
        public const string StageClosed = "Closed";         // contractual close
        public const string StageReopened = "Reopened";

        private readonly DatabaseAccess _db;

        /// <summary>
        /// Convenience constructor that creates its own DatabaseAccess.
        /// </summary>
        public ProjectStatusLogService()
            : this(new DatabaseAccess())
        {
        }

        public ProjectStatusLogService(DatabaseAccess db)
        {
            // Null is refused up front so every later call can use _db without checking it.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        // ------------------------------------------------------------------ schema

        public bool TableExists()
        {
            return MelroliaSchemaProbeCache.TableExists(_db, TableName);
        }

        public static string MissingTableMessage
        {
            get
            {
                return "قاعدة البيانات الحالية لا تحتوي جدول سجل حالات المشاريع (project_status_log). "
                    + "هذا الجدول كان يُنشأ في تحديثات قديمة لنادي الغولف وليس جزءاً من قاعدة محاسبة قوائم التشييد. "
                    + "أوقف الاكتمال وأبلِغ قسم النظم لإضافة الجدول كتحديث نظامي مرقّم وموثّق.";
            }
        }

        /// <summary>
        /// Guard for writes: throws an InvalidOperationException carrying MissingTableMessage,
        /// marked as user-facing, instead of creating the table.
        /// </summary>
        public void EnsureTable()
        {
            if (!TableExists())
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(MissingTableMessage));
            }
        }

        // ------------------------------------------------------------------ labels

        public static string StageToArabic(string stage)
        {
            // Input is trimmed and null becomes empty before matching; the default branch returns
            // the original untrimmed value, or empty for null.
            switch ((stage ?? string.Empty).Trim())
            {
                case StageOpen: return "تشغيل / مفتوح";
                case StageSuspended: return "توقف مؤقت";
                case StageCompleted: return "اكتمال فني (تسوية نهائية)";
                case StageClosed: return "إغلاق عقدي";
                case StageReopened: return "إعادة فتح";
                default: return stage ?? string.Empty;
            }
        }

        // ------------------------------------------------------------------ reads

        public List<ProjectStatusLogEntry> Load(int centerId)
        {
            var result = new List<ProjectStatusLogEntry>();
            // A missing table or a non-positive id gives an empty list rather than an error, which
            // ReadState reads as not completed.
            if (!TableExists() || centerId <= 0)
            {
                return result;
            }

            // Ordering by LogID puts events in insertion order, which the replay in ReadState
            // depends on.
            const string sql = @"
SELECT LogID, CenterID, Status, Stage, RegHeadID, RegHeadCode,
       FinalContractValue, Notes, UserID, UserName, CreatedAt
FROM project_status_log
WHERE CenterID = @C
ORDER BY LogID, CreatedAt;";

            DataTable dt = _db.GetData(sql, new[]
            {
                new MySqlParameter("@C", MySqlDbType.Int32) { Value = centerId }
            });

            // RegHeadID, RegHeadCode, FinalContractValue and Notes are checked for DBNull; the
            // other columns are converted directly.
            foreach (DataRow r in dt.Rows)
            {
                result.Add(new ProjectStatusLogEntry
                {
                    LogID = Convert.ToInt32(r["LogID"], CultureInfo.InvariantCulture),
                    CenterID = Convert.ToInt32(r["CenterID"], CultureInfo.InvariantCulture),
                    Status = Convert.ToString(r["Status"], CultureInfo.InvariantCulture),
                    Stage = Convert.ToString(r["Stage"], CultureInfo.InvariantCulture),
                    RegHeadID = r["RegHeadID"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["RegHeadID"], CultureInfo.InvariantCulture),
                    RegHeadCode = r["RegHeadCode"] == DBNull.Value ? string.Empty : Convert.ToString(r["RegHeadCode"], CultureInfo.InvariantCulture),
                    FinalContractValue = r["FinalContractValue"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["FinalContractValue"], CultureInfo.InvariantCulture),
                    Notes = r["Notes"] == DBNull.Value ? string.Empty : Convert.ToString(r["Notes"], CultureInfo.InvariantCulture),
                    UserID = Convert.ToInt32(r["UserID"], CultureInfo.InvariantCulture),
                    UserName = Convert.ToString(r["UserName"], CultureInfo.InvariantCulture),
                    CreatedAt = Convert.ToDateTime(r["CreatedAt"], CultureInfo.InvariantCulture)
                });
            }

            return result;
        }

        /// <summary>
        /// Reduces the log to "is this project completed right now".
        /// Reopened undoes the last close, or the completion when nothing is closed.
        /// </summary>
        public ProjectCompletionState ReadState(int centerId)
        {
            var state = new ProjectCompletionState();
            // Tracks whether a close is currently in force, so a Reopened row knows which of the
            // two states to undo.
            bool previousClosed = false;

            foreach (ProjectStatusLogEntry e in Load(centerId))
            {
                // Later Completed or Closed rows overwrite earlier ones, so the state keeps the
                // most recent entry of each.
                if (e.Stage == StageCompleted)
                {
                    state.IsCompleted = true;
                    state.CompletionEntry = e;
                    continue;
                }
                if (e.Stage == StageClosed)
                {
                    previousClosed = true;
                    state.ClosedEntry = e;
                    continue;
                }
                if (e.Stage == StageReopened)
                {
                    // Example: Completed, Closed, Reopened leaves IsCompleted true with
                    // ClosedEntry null; a second Reopened then clears the completion too.
                    // Completed followed only by Reopened gives not completed.
                    if (previousClosed)
                    {
                        previousClosed = false;
                        state.ClosedEntry = null;
                    }
                    else
                    {
                        state.IsCompleted = false;
                        state.CompletionEntry = null;
                    }
                }
            }

            return state;
        }

        // ------------------------------------------------------------------ write

        public int Insert(
            int centerId,
            string status,
            string stage,
            int? regHeadId,
            decimal? finalContractValue,
            string notes,
            int userId)
        {
            // Throws before any SQL runs when the table is missing.
            EnsureTable();
            object raw = _db.ExecuteScalar(InsertSql,
                BuildParams(centerId, status, stage, regHeadId, finalContractValue, notes, userId));
            // Returns the new LogID from LAST_INSERT_ID, or 0 when the scalar came back null or
            // DBNull.
            return raw == null || raw == DBNull.Value
                ? 0
                : Convert.ToInt32(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Transactional overload, so the log row commits or rolls back with the caller's other
        /// work; unlike the instance Insert it does not check that the table exists.
        /// </summary>
        public static int Insert(
            MySqlConnection connection,
            MySqlTransaction transaction,
            int centerId,
            string status,
            string stage,
            int? regHeadId,
            decimal? finalContractValue,
            string notes,
            int userId)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            // A null connection falls back to the transaction's own connection.
            using (var cmd = new MySqlCommand(InsertSql, connection ?? transaction.Connection, transaction))
            {
                cmd.Parameters.AddRange(BuildParams(centerId, status, stage, regHeadId, finalContractValue, notes, userId));
                object raw = cmd.ExecuteScalar();
                return raw == null || raw == DBNull.Value
                    ? 0
                    : Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Records a change of the project's running status (e.g. Active → Suspended)
        /// in the status log, best-effort: nothing is written when the status did
        /// not change or the log table does not exist.
        /// </summary>
        public static void LogRunningStatusChange(
            DatabaseAccess db,
            int centerId,
            string fromStatus,
            string toStatus,
            string notes,
            int userId)
        {
            // Both statuses are normalised first, so two inputs that normalise to the same value,
            // compared ignoring case, count as no change.
            string from = ProjectProfileService.NormalizeProjectStatus(fromStatus);
            string to = ProjectProfileService.NormalizeProjectStatus(toStatus);
            if (db == null || centerId <= 0 || string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A missing table is skipped silently, unlike the instance Insert, which throws.
            if (!MelroliaSchemaProbeCache.TableExists(db, TableName))
            {
                return;
            }

            // A move to Suspended is logged as Suspended; any other running status as Open.
            string stage = string.Equals(to, StageSuspended, StringComparison.OrdinalIgnoreCase)
                ? StageSuspended
                : StageOpen;

            // The row is written with no RegHeadID and no FinalContractValue, and the returned
            // LogID is discarded.
            db.InTransaction((connection, transaction) => Insert(connection, transaction,
                centerId, to, stage, null, null, notes, userId));
        }

        /// <summary>
        /// Links an existing log row to an entry id within the caller's transaction; nothing is
        /// reported when no row has that LogID.
        /// </summary>
        public static void SetRegHead(MySqlConnection connection, MySqlTransaction transaction, int logId, int regHeadId)
        {
            const string sql = @"
UPDATE project_status_log
SET RegHeadID = @R
WHERE LogID = @L;";

            using (var cmd = new MySqlCommand(sql, connection ?? transaction.Connection, transaction))
            {
                cmd.Parameters.Add(new MySqlParameter("@R", MySqlDbType.Int32) { Value = regHeadId });
                cmd.Parameters.Add(new MySqlParameter("@L", MySqlDbType.Int32) { Value = logId });
                cmd.ExecuteNonQuery();
            }
        }

        private static MySqlParameter[] BuildParams(
            int centerId, string status, string stage, int? regHeadId, decimal? finalContractValue, string notes, int userId)
        {
            // Notes are trimmed; beyond 500 characters they are cut to 499 and an ellipsis is
            // appended, so a 620-character note is stored as 500 characters.
            string trimmedNotes = (notes ?? string.Empty).Trim();
            if (trimmedNotes.Length > 500)
            {
                trimmedNotes = trimmedNotes.Substring(0, 499) + "…";
            }

            // The status is normalised here as well, so both insert paths store the same form; a
            // RegHeadID of zero or less and empty notes are sent as NULL.
            return new[]
            {
                new MySqlParameter("@C", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@S", MySqlDbType.VarString) { Value = ProjectProfileService.NormalizeProjectStatus(status) },
                new MySqlParameter("@St", MySqlDbType.VarString) { Value = stage },
                new MySqlParameter("@R", MySqlDbType.Int32) { Value = regHeadId.HasValue && regHeadId.Value > 0 ? regHeadId.Value : (object)DBNull.Value },
                new MySqlParameter("@V", MySqlDbType.Decimal) { Value = finalContractValue.HasValue ? finalContractValue.Value : (object)DBNull.Value },
                new MySqlParameter("@N", MySqlDbType.VarString) { Value = trimmedNotes.Length == 0 ? DBNull.Value : (object)trimmedNotes },
                new MySqlParameter("@U", MySqlDbType.Int32) { Value = userId }
            };
        }

        /// <summary>
        /// Two statements in one command: the insert, then the SELECT whose value ExecuteScalar
        /// returns as the new id.
        /// </summary>
        private const string InsertSql = @"
INSERT INTO project_status_log (CenterID, Status, Stage, RegHeadID, FinalContractValue, Notes, UserID)
VALUES (@C, @S, @St, @R, @V, @N, @U);
SELECT LAST_INSERT_ID();";
    }
}
