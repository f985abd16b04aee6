/*
 * Decides whether a journal head in regs_h was produced by the fixed-asset engine, and of which
 * kind, using three sources: marker text in the head notes, a disposal line type in regs_b, and
 * rows in the depreciation runs table. Classify runs one CASE query that ranks the depreciation
 * marker first, then disposal, then event. Only when that query yields nothing does it probe the
 * runs table. Describe reads the head again and fills an Ownership record with the code, the asset
 * and event ids parsed from the notes, and a user message. The other helpers build the marker
 * strings written into notes, find a disposal head by asset, and map a kind to its owning screen
 * path or refusal text.
 */
using System;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    /// <summary>
    /// الهوية الموحّدة لقيود الأصول الثابتة المولَّدة بالمحرك.
    ///   • اندثار شهري           ← ملاحظات الرأس تحوي "[DEPRECIATION_RUN]" أو سطر في daqiq_depreciation_runs
    ///   • استبعاد أصل           ← ملاحظات الرأس تحوي "[ASSET_DISPOSAL]" أو تبدأ بـ "استبعاد أصل ثابت (" أو سطر قيد من نوع 'استبعاد أصل'
    ///   • حدث أصل               ← ملاحظات الرأس تحوي "[ASSET_EVENT]"
    /// أي شاشة تنويه/منع تنشأ من هذه الهوية بحصرها.
    /// </summary>
    public static class AssetEntryOwnership
    {
        /// <summary>
        /// These markers are matched as substrings of RegHeadNotes. The disposal and event markers
        /// are followed in the notes by ids and a closing bracket, as built by DisposalMarkerFor
        /// and EventMarkerFor.
        /// </summary>
        public const string DepreciationRunMarker = "[DEPRECIATION_RUN]";
        public const string DisposalMarker        = "[ASSET_DISPOSAL]";
        public const string EventMarker           = "[ASSET_EVENT]";
        /// <summary>
        /// The disposal value is compared with regs_b.RegType in ClassifySql, so a head with such a
        /// line counts as a disposal even when its notes carry no marker.
        /// </summary>
        public const string DisposalLineRegType   = "استبعاد أصل";
        public const string EventLineRegType      = "حدث أصل";
        /// <summary>
        /// Matched as a prefix with ordinal comparison, so it must stand at the very start of the
        /// notes.
        /// </summary>
        public const string DisposalHeadNotePrefix = "استبعاد أصل ثابت (";

        public const string RunsTable = "daqiq_depreciation_runs";
        /// <summary>
        /// Menu paths returned by OwnerScreenPath, so a blocked user is pointed at the screen that
        /// owns the entry.
        /// </summary>
        public const string DepreciationRunScreenPath = "القائمة الرئيسية ← الأصول الثابتة ← تشغيل الاندثار";
        public const string DisposalScreenPath = "القائمة الرئيسية ← الأصول الثابتة ← استبعاد الأصل";
        public const string EventScreenPath = "القائمة الرئيسية ← الأصول الثابتة ← أحداث الأصول";

        /// <summary>
        /// The CASE is evaluated top down, so notes holding both the depreciation and disposal
        /// markers give 1. IFNULL turns null notes into an empty string, which matches no pattern.
        /// A missing head id returns no row, which FromScalar reads as None. Every placeholder here
        /// must be supplied by both ClassifyCore and AddKindParameters.
        /// </summary>
        private const string ClassifySql = @"
SELECT
    CASE
        WHEN IFNULL(h.RegHeadNotes, '') LIKE @DepMarker THEN 1
        WHEN IFNULL(h.RegHeadNotes, '') LIKE @DispMarker
          OR IFNULL(h.RegHeadNotes, '') LIKE @DispPrefix
          OR EXISTS (SELECT 1 FROM regs_b b WHERE b.RegHeadID = h.RegHeadID AND b.RegType = @DispLine LIMIT 1) THEN 2
        WHEN IFNULL(h.RegHeadNotes, '') LIKE @EventMarker THEN 3
        ELSE 0
    END AS Kind
FROM regs_h h
WHERE h.RegHeadID = @Id
LIMIT 1;";

        /// <summary>
        /// Fallback for depreciation heads whose notes carry no marker; it only asks whether at
        /// least one run row references the head.
        /// </summary>
        private const string RunsSql = "SELECT 1 FROM daqiq_depreciation_runs WHERE RegHeadID = @Id LIMIT 1;";

        /// <summary>
        /// For asset 42 this yields "[ASSET_DISPOSAL]42]". The trailing bracket keeps a search for
        /// asset 4, "[ASSET_DISPOSAL]4]", from matching asset 42. Invariant culture keeps the
        /// digits ASCII so ExtractSuffixInt can read them back.
        /// </summary>
        public static string DisposalMarkerFor(int assetId)
            => DisposalMarker + assetId.ToString(CultureInfo.InvariantCulture) + "]";

        /// <summary>
        /// For asset 7 and event 15 this yields "[ASSET_EVENT]7:15]", the layout Describe parses
        /// back into AssetID 7 and EventID 15.
        /// </summary>
        public static string EventMarkerFor(int assetId, long eventId)
            => EventMarker + assetId.ToString(CultureInfo.InvariantCulture) + ":" + eventId.ToString(CultureInfo.InvariantCulture) + "]";

        /// <summary>
        /// True for any of the three engine kinds; it runs the same queries as Classify.
        /// </summary>
        public static bool IsEngineOwnedRegHead(int regHeadId, DatabaseAccess db = null)
            => Classify(regHeadId, db) != AssetEntryKind.None;

        public static bool OwnsRegHead(int regHeadId, DatabaseAccess db = null) => IsEngineOwnedRegHead(regHeadId, db);

        public static AssetEntryKind Classify(int regHeadId, DatabaseAccess db = null)
        {
            // Ids of zero or less return None without touching the database.
            if (regHeadId <= 0) return AssetEntryKind.None;
            if (db != null) return ClassifyCore(db, regHeadId);
            // Without a caller's DatabaseAccess, one is opened for this single call and disposed
            // after it.
            using (var fresh = new DatabaseAccess()) return ClassifyCore(fresh, regHeadId);
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so it sees rows written earlier in that
        /// same uncommitted transaction.
        /// </summary>
        public static AssetEntryKind Classify(MySqlConnection connection, MySqlTransaction transaction, int regHeadId)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (regHeadId <= 0) return AssetEntryKind.None;
            object head;
            using (var cmd = new MySqlCommand(ClassifySql, connection, transaction))
            {
                AddKindParameters(cmd.Parameters, regHeadId);
                head = cmd.ExecuteScalar();
            }
            var byHead = FromScalar(head);
            // The runs table is probed only when the notes and lines gave no kind.
            if (byHead != AssetEntryKind.None) return byHead;
            try
            {
                using (var cmd = new MySqlCommand(RunsSql, connection, transaction))
                {
                    cmd.Parameters.Add(new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId });
                    var probe = cmd.ExecuteScalar();
                    return probe != null && probe != DBNull.Value ? AssetEntryKind.DepreciationRun : AssetEntryKind.None;
                }
            }
            catch (MySqlException ex) when (ex.Number == 1146)
            {
                // MySQL error 1146 means the table does not exist, so an absent runs table counts
                // as no depreciation ownership; any other error propagates.
                return AssetEntryKind.None;
            }
        }

        /// <summary>
        /// Returns a filled Ownership rather than just a kind. An id of zero or less returns Kind
        /// None with an empty code and message.
        /// </summary>
        public static Ownership Describe(int regHeadId, DatabaseAccess db = null)
        {
            var result = new Ownership { RegHeadID = regHeadId };
            if (regHeadId <= 0) return result;
            // owned is disposed in the finally only when it was created here, never when the
            // caller passed db.
            var owned = db ?? new DatabaseAccess();
            try
            {
                DataTable table = new DataTable();
                owned.GetData(@"
SELECT IFNULL(h.RegHeadCode, '') AS RegHeadCode, IFNULL(h.RegHeadNotes, '') AS RegHeadNotes,
       (SELECT COUNT(1) FROM daqiq_depreciation_runs r WHERE r.RegHeadID = h.RegHeadID) AS RunRows
FROM regs_h h WHERE h.RegHeadID = @Id LIMIT 1;",
                    new MySqlParameter[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId } }, table);
                // The head is absent from regs_h, but depreciation ownership can still be claimed
                // when run rows reference the id. The message then has no code, since none was
                // read.
                if (table.Rows.Count == 0)
                {
                    object runs = owned.ExecuteScalar(
                        "SELECT COUNT(1) FROM daqiq_depreciation_runs WHERE RegHeadID = @Id;",
                        new MySqlParameter[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId } });
                    result.RunRows = runs == null || runs == DBNull.Value ? 0 : Convert.ToInt32(runs);
                    if (result.RunRows > 0)
                    {
                        result.Kind = AssetEntryKind.DepreciationRun;
                        result.Message = "القيد مصدره محرك الاندثار ولا يُعدَّل عبر شاشات الاندثار.";
                    }
                    return result;
                }
                var row = table.Rows[0];
                result.RegHeadCode = Convert.ToString(row["RegHeadCode"]) ?? string.Empty;
                result.RunRows = row["RunRows"] == DBNull.Value ? 0 : Convert.ToInt32(row["RunRows"]);
                var notes = Convert.ToString(row["RegHeadNotes"]) ?? string.Empty;
                // The order here is disposal, then event, then depreciation, tested with ordinal
                // string checks. Only the notes text and the run rows decide the kind in this
                // method.
                if (notes.Contains(DisposalMarker) || notes.StartsWith(DisposalHeadNotePrefix, StringComparison.Ordinal))
                {
                    result.Kind = AssetEntryKind.Disposal;
                    // ExtractSuffixInt skips the marker's own closing bracket and reads the digits
                    // after it. Notes that only start with the prefix have no marker, so AssetID
                    // stays 0.
                    result.AssetID = ExtractSuffixInt(notes, DisposalMarker, "]");
                    result.Message = "القيد " + result.RegHeadCode + " مصدره «استبعاد الأصل» ولا يُعدَّل من شاشات أخرى." + Environment.NewLine + "افتح شاشة الاستبعاد للأصل أو اعكسه هناك.";
                    return result;
                }
                if (notes.Contains(EventMarker))
                {
                    result.Kind = AssetEntryKind.Event;
                    result.AssetID = ExtractSuffixInt(notes, EventMarker, "]");
                    // With ":" as the close marker, the digits after the colon are read, giving
                    // the event id, while AssetID takes the digits before it.
                    result.EventID = ExtractSuffixInt(notes, EventMarker, ":");
                    result.Message = "القيد " + result.RegHeadCode + " مصدره حدث أصل ولا يُعدَّل من شاشات أخرى." + Environment.NewLine + "افتح شاشة أحداث الأصول أو اعكسه هناك.";
                    return result;
                }
                // A head with run rows but no marker text still counts as a depreciation run.
                if (notes.Contains(DepreciationRunMarker) || result.RunRows > 0)
                {
                    result.Kind = AssetEntryKind.DepreciationRun;
                    result.Message = "القيد " + result.RegHeadCode + " مصدره محرك الاندثار ولا يُعدَّل أو يُحذف من شاشة قيود أخرى." + Environment.NewLine + "استخدم فواتير الاندثار للمراجعة والإلغاء.";
                    return result;
                }
                // With no marker and no run rows, Kind stays None and Message stays empty.
                return result;
            }
            finally { if (db == null) owned.Dispose(); }
        }

        /// <summary>
        /// Returns null for ids of zero or less, or when no head note contains this asset's
        /// disposal marker.
        /// </summary>
        public static (int HeadId, string HeadCode, DateTime Date)? FindDisposalEntry(int assetId, DatabaseAccess db = null)
        {
            if (assetId <= 0) return null;
            var owned = db ?? new DatabaseAccess();
            try
            {
                var table = new DataTable();
                // ORDER BY RegHeadID with LIMIT 1 picks the lowest-numbered matching head when
                // several carry the same marker.
                owned.GetData(@"
SELECT RegHeadID, IFNULL(RegHeadCode, '') AS RegHeadCode, RegHeadDate FROM regs_h
WHERE IFNULL(RegHeadNotes, '') LIKE @M ORDER BY RegHeadID LIMIT 1;",
                    new MySqlParameter[] { new MySqlParameter("@M", MySqlDbType.VarChar) { Value = "%" + DisposalMarkerFor(assetId) + "%" } }, table);
                if (table.Rows.Count == 0) return null;
                var row = table.Rows[0];
                // A null RegHeadDate comes back as DateTime.MinValue rather than null.
                return (Convert.ToInt32(row["RegHeadID"]), Convert.ToString(row["RegHeadCode"]) ?? string.Empty,
                    row["RegHeadDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["RegHeadDate"]));
            }
            finally { if (db == null) owned.Dispose(); }
        }

        /// <summary>
        /// None and any unlisted kind give an empty string.
        /// </summary>
        public static string OwnerScreenPath(AssetEntryKind kind)
        {
            switch (kind)
            {
                case AssetEntryKind.DepreciationRun: return DepreciationRunScreenPath;
                case AssetEntryKind.Disposal: return DisposalScreenPath;
                case AssetEntryKind.Event: return EventScreenPath;
                default: return string.Empty;
            }
        }

        public static string DescribeRefusal(AssetEntryKind kind, string attemptedAction)
        {
            // A blank attemptedAction falls back to a generic word; otherwise it is trimmed and
            // placed in the sentence after the negation.
            string action = string.IsNullOrWhiteSpace(attemptedAction) ? "الإجراء" : attemptedAction.Trim();
            switch (kind)
            {
                case AssetEntryKind.DepreciationRun:
                    return "لا يمكن " + action + " لهذا القيد لأنه مصدره محرك الاندثار." + Environment.NewLine + "استخدم فواتير الاندثار للمراجعة والإلغاء.";
                case AssetEntryKind.Disposal:
                    return "لا يمكن " + action + " لهذا القيد لأنه مصدره «استبعاد الأصل»." + Environment.NewLine + "عدّل شاشة الاستبعاد نفسها، أو افتحها واعكسها ثم سجّل استبعادًا جديدًا.";
                case AssetEntryKind.Event:
                    return "لا يمكن " + action + " لهذا القيد لأنه مصدره «أحداث الأصول»." + Environment.NewLine + "راجع الحدث في شاشة أحداث الأصول، واستخدم الإلغاء المنطقي لتصحيحه.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Same two-step logic as the connection overload, but through DatabaseAccess with a
        /// parameter array instead of a command's collection.
        /// </summary>
        private static AssetEntryKind ClassifyCore(DatabaseAccess db, int regHeadId)
        {
            // This set must stay in step with AddKindParameters and with the placeholders in
            // ClassifySql.
            var parameters = new MySqlParameter[] {
                new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId },
                new MySqlParameter("@DepMarker", MySqlDbType.VarChar) { Value = "%" + EscapeLike(DepreciationRunMarker) + "%" },
                new MySqlParameter("@DispMarker", MySqlDbType.VarChar) { Value = "%" + EscapeLike(DisposalMarker) + "%" },
                new MySqlParameter("@DispPrefix", MySqlDbType.VarChar) { Value = EscapeLike(DisposalHeadNotePrefix) + "%" },
                new MySqlParameter("@DispLine", MySqlDbType.VarChar) { Value = DisposalLineRegType },
                new MySqlParameter("@EventMarker", MySqlDbType.VarChar) { Value = "%" + EscapeLike(EventMarker) + "%" },
            };
            AssetEntryKind result = FromScalar(db.ExecuteScalar(ClassifySql, parameters));
            if (result != AssetEntryKind.None) return result;
            try
            {
                object runs = db.ExecuteScalar(RunsSql, new MySqlParameter[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId } });
                return runs != null && runs != DBNull.Value ? AssetEntryKind.DepreciationRun : AssetEntryKind.None;
            }
            catch (MySqlException ex) when (ex.Number == 1146)
            {
                return AssetEntryKind.None;
            }
        }

        /// <summary>
        /// Mirrors the array in ClassifyCore, for use on a MySqlCommand.
        /// </summary>
        private static void AddKindParameters(MySqlParameterCollection parameters, int regHeadId)
        {
            parameters.Add(new MySqlParameter("@Id", MySqlDbType.Int32) { Value = regHeadId });
            parameters.Add(new MySqlParameter("@DepMarker", MySqlDbType.VarChar) { Value = "%" + EscapeLike(DepreciationRunMarker) + "%" });
            parameters.Add(new MySqlParameter("@DispMarker", MySqlDbType.VarChar) { Value = "%" + EscapeLike(DisposalMarker) + "%" });
            parameters.Add(new MySqlParameter("@DispPrefix", MySqlDbType.VarChar) { Value = EscapeLike(DisposalHeadNotePrefix) + "%" });
            parameters.Add(new MySqlParameter("@DispLine", MySqlDbType.VarChar) { Value = DisposalLineRegType });
            parameters.Add(new MySqlParameter("@EventMarker", MySqlDbType.VarChar) { Value = "%" + EscapeLike(EventMarker) + "%" });
        }

        /// <summary>
        /// Maps the CASE results 1, 2 and 3 to depreciation, disposal and event. Null or DBNull, as
        /// when no head row exists, and any other number give None.
        /// </summary>
        private static AssetEntryKind FromScalar(object value)
        {
            if (value == null || value == DBNull.Value) return AssetEntryKind.None;
            switch (Convert.ToInt32(value))
            {
                case 1: return AssetEntryKind.DepreciationRun;
                case 2: return AssetEntryKind.Disposal;
                case 3: return AssetEntryKind.Event;
                default: return AssetEntryKind.None;
            }
        }

        /// <summary>
        /// Finds openMarker, then the first closeMarker at or after it, and parses the run of
        /// digits that follows. For "x [ASSET_EVENT]7:15] y" with close ":", this reads "15" and
        /// returns 15. It returns 0 when either marker is absent.
        /// </summary>
        private static int ExtractSuffixInt(string text, string openMarker, string closeMarker)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int open = text.IndexOf(openMarker, StringComparison.Ordinal);
            if (open < 0) return 0;
            // Searching from open lets a close marker inside openMarker itself count, which is how
            // "]" lands on the marker's own bracket.
            int close = text.IndexOf(closeMarker, open, StringComparison.Ordinal);
            if (close < 0) return 0;
            int start = close + closeMarker.Length;
            int end = start;
            while (end < text.Length && char.IsDigit(text[end])) end++;
            int value;
            // An empty digit run makes TryParse fail, which yields 0.
            return int.TryParse(text.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Backslash is MySQL's default LIKE escape. Escaping it first, then % and _, makes the
        /// markers match literally; otherwise their underscores would match any single character.
        /// </summary>
        private static string EscapeLike(string value)
            => (value ?? string.Empty).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

        /// <summary>
        /// Result of Describe. The Is* flags are derived from Kind, so setting Kind alone is
        /// enough.
        /// </summary>
        public sealed class Ownership
        {
            public int RegHeadID { get; set; }
            public string RegHeadCode { get; set; } = string.Empty;
            public AssetEntryKind Kind { get; set; } = AssetEntryKind.None;
            public bool IsOwned => Kind != AssetEntryKind.None;
            public bool IsDepreciationRun => Kind == AssetEntryKind.DepreciationRun;
            public bool IsDisposal => Kind == AssetEntryKind.Disposal;
            public bool IsEvent => Kind == AssetEntryKind.Event;
            /// <summary>
            /// AssetID and EventID stay 0 when no marker with digits was found.
            /// </summary>
            public int AssetID { get; set; }
            public long EventID { get; set; }
            /// <summary>
            /// Number of daqiq_depreciation_runs rows that reference the head.
            /// </summary>
            public int RunRows { get; set; }
            public string Message { get; set; } = string.Empty;
        }
    }
}
