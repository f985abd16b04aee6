/*
 * Reads and updates the systemrecords log table through xClsDb and serves the log viewer's grid,
 * filters and detail pane. Data_Get_Log chooses between the unified log query and the login audit
 * query by view kind, asks for one row more than the limit to detect truncation, then trims back
 * to the limit. Level changes come in two forms: plain per-reference updates (SetStatus, SetLevel)
 * and guarded batches that run inside one transaction (SetDismissed, RestoreDismissed). Insert
 * writes one row either on its own or on the caller's open transaction. Cleanup of old rows
 * requires permission, a reason, a five-day floor and a non-empty mirror table, and then runs
 * batched deletes and an audit insert in one transaction.
 */
using App;
using RalveDor.Classes.Classes_General;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;

namespace RalveDor.Classes
{
    /// <summary>سجل العمليات (SystemRecords).</summary>
    public class SystemRecord : ClsStatic
    {
        /// <summary>Log categories named by the services, whose values were not shipped: each names itself.</summary>
        public static class Categories
        {
            public const string Contracts = nameof(Contracts);
        }

        /// <summary>
        /// Row cap used by Data_Get_ForGrid and the default of SystemLogQuery.MaxRows; through
        /// Data_Get_Log a cap of 10000 becomes LIMIT 10001, so one extra row signals truncation.
        /// </summary>
        public const int DefaultMaxRows = 10000;
        // Audit operation codes named by the store transfer callers; each is its own name.
        public const string ActionCreate = nameof(ActionCreate), ActionUpdate = nameof(ActionUpdate), ActionDelete = nameof(ActionDelete),
            ActionPost = nameof(ActionPost), ActionUnpost = nameof(ActionUnpost);

        // ==============================================================
        // خصائص تعكس أعمدة الجدول الجديدة (للإدخال)
        // ==============================================================
        public long SysRecordID { get; set; }
        /// <summary>
        /// Every update, detail read and status change matches rows on this reference, not on
        /// SysRecordID; Insert fills it from xClsMain.GetRefCode before writing.
        /// </summary>
        public long SysRecordRef { get; set; }
        /// <summary>
        /// Insert overwrites this with the current user setting, so any value a caller assigned
        /// beforehand is lost.
        /// </summary>
        public int SysRecordUserID { get; set; }
        /// <summary>
        /// Insert sets this to recordDateOverride when given, otherwise to local DateTime.Now, and
        /// stores it as the row date.
        /// </summary>
        public DateTime SysRecordDate { get; set; }
        /// <summary>
        /// When this is blank at Insert time, AppSettings2.Default.IdentifyingNumber (or an empty
        /// string) is written in its place; the property itself is left unchanged.
        /// </summary>
        public string SysRecordSN { get; set; }
        public string SysRecordTitel { get; set; }
        public string SysRecordDetails { get; set; }
        /// <summary>
        /// Insert does not read this property or SysDeviceName; it reads the MAC address and
        /// machine name from the running machine.
        /// </summary>
        public string SysRecordMacAdd { get; set; }
        public string SysDeviceName { get; set; }
        /// <summary>
        /// SetStatus passes values through Sanitize, so 0 or 5 is stored as 1; the view filters
        /// treat 4 as the dismissed marker.
        /// </summary>
        public short SysRecordLevel { get; set; }   // 1=Info, 2=Warning, 3=Error, 4=Dismissed (مخزّنة)

        /// <summary>
        /// Insert takes these six values as arguments and does not read the properties.
        /// </summary>
        public string Operation { get; set; }
        public string EntityName { get; set; }
        public string EntityRef { get; set; }
        public string IPAddress { get; set; }
        public string AppVersion { get; set; }
        public string SessionId { get; set; }

        /// <summary>عبارة SQL للمستوى الاستعادي المبني على قراءة الحالة قبل التحديث (Severity المنظّف إن وُجد).</summary>
        private const string RestoreLevelExpr =
            "CASE " +
            "WHEN UPPER(IFNULL(`ErrorSeverity`,'')) IN ('ERROR','CRITICAL') THEN 3 " +
            "WHEN UPPER(IFNULL(`ErrorSeverity`,'')) = 'WARNING' THEN 2 " +
            "WHEN SysRecordDetails LIKE '%Severity: Error%' OR SysRecordDetails LIKE '%Severity: Critical%' THEN 3 " +
            "ELSE 1 END";

        // ==============================================================
        // استرداد سجل العمليات
        // مدعوم بفلتر نطاق زمني ومستوى ونص بحث ونوع عرض
        // ==============================================================
        /// <summary>قراءة سجل العمليات للشبكة (مع النصوص الطويلة) بحدّ أقصى DefaultMaxRows صفاً.</summary>
        public DataTable Data_Get_ForGrid(DateTime? from = null, DateTime? to = null, short? level = null, bool excludeDismissed = false,
            string text = null, SystemLogViewKind viewKind = SystemLogViewKind.All)
        {
            // Only the date, level, dismissed, text and view filters are set; UserId, Category,
            // Severity and TraceCode stay null, so they filter nothing.
            var query = new SystemLogQuery
            {
                ViewKind = viewKind,
                From = from,
                To = to,
                Level = level,
                ExcludeDismissed = excludeDismissed,
                Text = text,
                IncludeLongText = true
            };

            // The cap is used directly as the LIMIT, so this caller cannot tell whether rows were
            // cut off. The unified query is used even when viewKind is AuditTrail.
            return Query_UnifiedLog(query, DefaultMaxRows);
        }

        /// <summary>Unified System Log and Audit Trail read model with optional row limit support.</summary>
        public SystemLogResult Data_Get_Log(SystemLogQuery query)
        {
            if (query == null) throw new ArgumentNullException("query");

            // A requested MaxRows of 0 or less gives fetchRows 0, which MaxRowsClause turns into
            // no LIMIT, and truncation is then never reported.
            int requested = query.MaxRows;
            int fetchRows = requested > 0 ? requested + 1 : 0;
            // The AuditTrail view reads the login audit table instead of systemrecords and ignores
            // the level, dismissed, category, severity and trace filters.
            bool auditMode = query.ViewKind == SystemLogViewKind.AuditTrail;
            DataTable table = auditMode ? Query_AuditTrail(query, fetchRows) : Query_UnifiedLog(query, fetchRows);

            bool truncated = false;
            // Example: MaxRows 500 fetches 501 rows. If 501 come back, Truncated is set and one
            // row is removed; if 500 or fewer come back, nothing is removed.
            if (requested > 0 && table.Rows.Count > requested)
            {
                truncated = true;
                // Removal runs from the end so the indexes of rows still to be removed do not
                // shift. Rows arrive newest first, so the oldest rows past the limit are the ones
                // dropped.
                for (int i = table.Rows.Count - 1; i >= requested; i--)
                    table.Rows.RemoveAt(i);
            }

            // HasLongText is always true in audit mode. In the other modes it reports whether
            // SysRecordDetails and Operation were selected.
            return new SystemLogResult
            {
                Rows = table,
                Truncated = truncated,
                MaxRows = requested,
                HasLongText = auditMode || query.IncludeLongText
            };
        }

        /// <summary>
        /// Takes the text after the last slash as the correlation value. Examples: "ABC/123" gives
        /// "123" with bareToken false; "ABC/" and "XYZ" give "ABC" and "XYZ" with bareToken true;
        /// null gives "" with bareToken true.
        /// </summary>
        public static void SplitTraceCode(string token, out string correlation, out bool bareToken)
        {
            string trimmed = (token ?? string.Empty).Trim();
            int slash = trimmed.LastIndexOf('/');
            // A slash in the last position counts as having no suffix, so that case falls through
            // to the bare-token branch.
            if (slash >= 0 && slash < trimmed.Length - 1)
            {
                correlation = trimmed.Substring(slash + 1).Trim();
                bareToken = false;
                return;
            }
            // TrimEnd removes every trailing slash, so "A//" gives "A".
            correlation = trimmed.TrimEnd('/').Trim();
            bareToken = true;
        }

        /// <summary>
        /// Backslash is escaped first so the backslashes added for % and _ are not doubled again.
        /// Example: "50%_x" becomes "50\%\_x". Its result is paired with ESCAPE in the trace prefix
        /// clause.
        /// </summary>
        private static string LikeEscape(string text)
        {
            return (text ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
        }

        /// <summary>
        /// Example: 501 gives " LIMIT 501" and 0 gives "". The invariant culture keeps the digits
        /// free of group separators.
        /// </summary>
        private static string MaxRowsClause(int fetchRows)
        {
            if (fetchRows <= 0) return string.Empty;
            return " LIMIT " + fetchRows.ToString(CultureInfo.InvariantCulture);
        }

        private DataTable Query_UnifiedLog(SystemLogQuery query, int fetchRows)
        {
            var dt = new DataTable();
            // Stored ErrorSeverity text wins over the numeric level. "Critical" comes only from
            // the column; Error and Warning also follow levels 3 and 2. A dismissed row (level 4)
            // with no severity text therefore reads as Info.
            const string derivedSeverity =
                "CASE " +
                "WHEN UPPER(IFNULL(`ErrorSeverity`,'')) = 'CRITICAL' THEN 'Critical' " +
                "WHEN UPPER(IFNULL(`ErrorSeverity`,'')) = 'ERROR' OR SysRecordLevel = 3 THEN 'Error' " +
                "WHEN UPPER(IFNULL(`ErrorSeverity`,'')) = 'WARNING' OR SysRecordLevel = 2 THEN 'Warning' " +
                "ELSE 'Info' END";

            // EventCategory is the trimmed Logtype when it is not blank, otherwise the derived
            // severity name.
            string categoryExpression = "COALESCE(NULLIF(TRIM(Logtype),''), " + derivedSeverity + ")";
            // EventSeverity is the raw ErrorSeverity text when it is not blank, so it keeps the
            // stored spelling and case. Otherwise it is the derived name.
            string severityExpression = "COALESCE(NULLIF(TRIM(`ErrorSeverity`),''), " + derivedSeverity + ")";
            // Without long text, the SysRecordDetails and Operation columns are absent from the
            // result table altogether.
            string longColumns = query.IncludeLongText ? ", SysRecordDetails, Operation" : string.Empty;
            string limit = MaxRowsClause(fetchRows);

            // @dTo is an exclusive upper bound. View kind 1 keeps levels 1 and 4. View kind 2
            // keeps dismissed, warning and error rows plus any row with failure, trace or fix
            // markers. View kind 3 satisfies no branch, so this query returns no rows for it.
            // HAVING filters on the computed aliases, which WHERE cannot reference. The trace
            // filter matches exactly on five columns, and adds an EntityRef prefix match only for
            // bare tokens.
            string mySql =
                "SELECT SysRecordID, SysRecordRef, SysRecordDate, SysRecordUserID, SysRecordLevel, " +
                "SysRecordTitel, COALESCE(`ErrorOriginatingForm`, EntityName) AS OriginatingForm, " +
                "COALESCE(TraceCode, EntityRef) AS TraceCode, ErrorUserMessage, ErrorTechnicalMessage, ErrorSuggestedFix, " +
                "SourceTable, Id, UserGroup, `Function`, Action_Name, Reason, ErrorCode " +
                longColumns + ", ErrorTechnicalMessage AS LockedErrorMessage, " +
                "ErrorExceptionType AS ExceptionType, ErrorOccurredAtUtc, ErrorType AS RecordErrorType, " +
                "ErrorModule AS RecordErrorModule, ErrorAppVersion AS RecordErrorAppVersion, ErrorDeviceName AS RecordErrorDeviceName, " +
                "COALESCE(`Status`, CASE WHEN SysRecordLevel = 4 THEN 'Dismissed' ELSE 'NotResolved' END) AS ProblemStatus, " +
                severityExpression + " AS EventSeverity, " +
                categoryExpression + " AS EventCategory " +
                "FROM _xsystembase.systemrecords " +
                "WHERE (@dFrom IS NULL OR SysRecordDate >= @dFrom) AND (@dTo IS NULL OR SysRecordDate < @dTo) " +
                "AND (@level IS NULL OR SysRecordLevel = @level) " +
                "AND (@viewKind = 0 OR (@viewKind = 1 AND SysRecordLevel IN (1,4)) OR " +
                "(@viewKind = 2 AND (SysRecordLevel = 4 OR SysRecordLevel >= 2 OR " +
                "UPPER(IFNULL(`ErrorSeverity`,'')) IN ('WARNING','ERROR','CRITICAL') OR " +
                "OperationResult = 'Failure' OR ErrorOccurredAtUtc IS NOT NULL OR " +
                "(TraceCode IS NOT NULL AND TRIM(TraceCode) <> '') OR " +
                "(ErrorSuggestedFix IS NOT NULL AND TRIM(ErrorSuggestedFix) <> '')))) " +
                "AND (@excludeDismissed = 0 OR SysRecordLevel <> 4) " +
                "AND (@nText IS NULL OR SysRecordTitel LIKE @nLikeText OR SysRecordDetails LIKE @nLikeText OR SysRecordMacAdd LIKE @nLikeText OR SysDeviceName LIKE @nLikeText OR Operation LIKE @nLikeText OR EntityName LIKE @nLikeText OR EntityRef LIKE @nLikeText OR IPAddress LIKE @nLikeText OR AppVersion LIKE @nLikeText OR SessionId LIKE @nLikeText) " +
                "AND (@nUser IS NULL OR SysRecordUserID = @nUser) " +
                "AND (@traceCorrelation IS NULL OR TraceCode = @traceCorrelation OR EntityRef = @traceCorrelation OR SessionId = @traceCorrelation OR batchId = @traceCorrelation OR operationId = @traceCorrelation OR " +
                "(@traceTokenEnabled = 1 AND EntityRef LIKE @traceCorrelationLike ESCAPE '\\\\')) " +
                "HAVING (@category IS NULL OR EventCategory = @category) " +
                "AND (@severity IS NULL OR EventSeverity = @severity) " +
                "ORDER BY SysRecordDate DESC" + limit + ";";

            // Blank category or severity becomes null, which disables that HAVING filter. Other
            // values are trimmed and compared for equality under the column collation.
            string category = string.IsNullOrWhiteSpace(query.Category) ? null : query.Category.Trim();
            string severity = string.IsNullOrWhiteSpace(query.Severity) ? null : query.Severity.Trim();

            // @dTo is midnight after To's date, so all of the To day is included; a To of 15:30 on
            // some day still admits rows up to 23:59:59 that day. The text is trimmed and wrapped
            // in % for a contains match. A UserId of zero or less leaves @nUser null.
            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@dFrom", MySqlDbType.DateTime){ Value = (object)query.From ?? DBNull.Value },
                new MySqlParameter("@dToValue", MySqlDbType.DateTime){ Value = (object)query.To ?? DBNull.Value },
                new MySqlParameter("@dTo", MySqlDbType.DateTime){ Value = (object)(query.To.HasValue ? query.To.Value.Date.AddDays(1) : (DateTime?)null) ?? DBNull.Value },
                new MySqlParameter("@level", MySqlDbType.Int16){ Value = (object)query.Level ?? DBNull.Value },
                new MySqlParameter("@excludeDismissed", MySqlDbType.Int32){ Value = query.ExcludeDismissed ? 1 : 0 },
                new MySqlParameter("@viewKind", MySqlDbType.Int16){ Value = (short)query.ViewKind },
                new MySqlParameter("@nText", MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(query.Text) ? (object)DBNull.Value : query.Text.Trim() },
                new MySqlParameter("@nLikeText", MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(query.Text) ? (object)DBNull.Value : "%" + query.Text.Trim() + "%" },
                new MySqlParameter("@nUser", MySqlDbType.Int32){ Value = query.UserId.HasValue && query.UserId.Value > 0 ? (object)query.UserId.Value : DBNull.Value },
                new MySqlParameter("@category", MySqlDbType.VarChar){ Value = (object)category ?? DBNull.Value },
                new MySqlParameter("@severity", MySqlDbType.VarChar){ Value = (object)severity ?? DBNull.Value }
            };

            string correlation;
            bool bareToken;
            // With no trace code, both trace filters are off and the LIKE parameter becomes
            // DBNull.
            if (!string.IsNullOrWhiteSpace(query.TraceCode))
            {
                SplitTraceCode(query.TraceCode, out correlation, out bareToken);
            }
            else
            {
                correlation = null;
                bareToken = false;
            }

            // A token such as "/" yields an empty correlation. Turning it into null disables the
            // whole trace clause instead of matching empty values.
            if (string.IsNullOrWhiteSpace(correlation))
            {
                correlation = null;
            }
            parameters.Add(new MySqlParameter("@traceCorrelation", MySqlDbType.VarChar) { Value = (object)correlation ?? DBNull.Value });
            // Example: bare token "ORD-1" gives the pattern "ORD-1%", an EntityRef prefix match.
            // @traceTokenEnabled keeps this pattern inactive for "x/ORD-1" style codes, which
            // match exactly only.
            parameters.Add(new MySqlParameter("@traceCorrelationLike", MySqlDbType.VarChar) { Value = correlation != null ? LikeEscape(correlation) + "%" : (object)DBNull.Value });
            parameters.Add(new MySqlParameter("@traceTokenEnabled", MySqlDbType.Int32) { Value = bareToken ? 1 : 0 });

            // GetData fills dt from the parameterised query, and the caller receives that table.
            xClsDb.GetData(mySql, parameters.ToArray(), dt);
            return dt;
        }

        /// <summary>
        /// Passes fetchRows 0, so no LIMIT applies, and leaves UserId null, so every user's audit
        /// rows come back.
        /// </summary>
        public DataTable Data_Get_AuditTrail(DateTime? from = null, DateTime? to = null, string text = null)
        {
            return Query_AuditTrail(new SystemLogQuery
            {
                ViewKind = SystemLogViewKind.AuditTrail,
                From = from,
                To = to,
                Text = text
            }, 0);
        }

        private DataTable Query_AuditTrail(SystemLogQuery query, int fetchRows)
        {
            var dt = new DataTable();
            DateTime? from = query.From;
            DateTime? to = query.To;
            string text = query.Text;
            // Only action types 10, 11, 13 and 14 are read, and EventType and ActionText carry the
            // same label. MachineName falls back to DeviceName and then to an empty string.
            // IPAddress, Notes and RecordModify come back as NULL, and RemarkID repeats Id. The
            // date range uses the same exclusive next-day bound as the unified query.
            string sql =
                "SELECT Id, UserId, CASE ActionType WHEN 10 THEN 'Login' WHEN 11 THEN 'Logout' WHEN 13 THEN 'Failed_Login' WHEN 14 THEN 'Reset_Password' ELSE '' END AS EventType, " +
                "CASE ActionType WHEN 10 THEN 'Login' WHEN 11 THEN 'Logout' WHEN 13 THEN 'Failed_Login' WHEN 14 THEN 'Reset_Password' ELSE '' END AS ActionText, " +
                "ActionDateTime, Ref_Table, Ref_Name_Table, COALESCE(NULLIF(TRIM(MachineName),''), NULLIF(TRIM(DeviceName),''), '') AS MachineName, NULL AS IPAddress, AppVersion, SessionId, " +
                "InsertDateTime, insertUserID, InsertDeviceName, InsertDeviceSN, isActive, ErrorID, NULL AS Notes, Id AS RemarkID, NULL AS RecordModify " +
                "FROM _HRDb.commonobject_auditlog " +
                "WHERE ActionType IN (10,11,13,14) " +
                "AND (@dFrom IS NULL OR ActionDateTime >= @dFrom) AND (@dTo IS NULL OR ActionDateTime < @dTo) " +
                "AND (@nText IS NULL OR Ref_Table LIKE @nLikeText OR Ref_Name_Table LIKE @nLikeText OR MachineName LIKE @nLikeText OR DeviceName LIKE @nLikeText OR AppVersion LIKE @nLikeText OR SessionId LIKE @nLikeText OR CAST(RecordID AS CHAR) LIKE @nLikeText) " +
                "AND (@nUser IS NULL OR UserID = @nUser) ORDER BY ActionDateTime DESC" + MaxRowsClause(fetchRows) + ";";

            var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("@dFrom", MySqlDbType.DateTime){ Value = (object)from ?? DBNull.Value },
                new MySqlParameter("@dTo", MySqlDbType.DateTime){ Value = (object)(to.HasValue ? to.Value.Date.AddDays(1) : (DateTime?)null) ?? DBNull.Value },
                new MySqlParameter("@dToValue", MySqlDbType.DateTime){ Value = (object)to ?? DBNull.Value },
                new MySqlParameter("@nText", MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(text) ? (object)DBNull.Value : text.Trim() },
                new MySqlParameter("@nLikeText", MySqlDbType.VarChar){ Value = string.IsNullOrWhiteSpace(text) ? (object)DBNull.Value : "%" + text.Trim() + "%" },
                new MySqlParameter("@nUser", MySqlDbType.Int32){ Value = query.UserId.HasValue && query.UserId.Value > 0 ? (object)query.UserId.Value : DBNull.Value }
            };

            xClsDb.GetData(sql, parameters.ToArray(), dt);
            // When both columns exist, Notes is made writable and unbounded, then each row gets
            // the translated label of its NotesDecoded text. AcceptChanges clears the row states
            // so these rewrites do not show as pending edits.
            if (dt.Columns.Contains("Notes") && dt.Columns.Contains("NotesDecoded"))
            {
                DataColumn notes = dt.Columns["Notes"];
                notes.ReadOnly = false;
                notes.MaxLength = -1;
                foreach (DataRow row in dt.Rows)
                    row[notes] = LabelTranslator.TranslateActionLabel(
                        Convert.ToString(row["NotesDecoded"], CultureInfo.InvariantCulture));
                dt.AcceptChanges();
            }
            return dt;
        }

        /// <summary>تغيير مستوى عدة سجلات (القيم خارج 1..4 تُعامل كـ 1).</summary>
        public void SetStatus(IEnumerable<long> refs, short status)
        {
            // A null collection does nothing. An empty one runs no SQL.
            if (refs == null) return;
            // Example: a status of 7 or 0 is stored as 1; 2 stays 2.
            short level = Sanitize(status);
            // Duplicates are removed so each reference gets one UPDATE. Each UPDATE is a separate
            // RunSql call and no transaction is opened here.
            foreach (long r in System.Linq.Enumerable.Distinct(refs))
            {
                var p = new[]
                {
                    new MySqlParameter("@Level", MySqlDbType.Int16) { Value = level },
                    new MySqlParameter("@Ref", MySqlDbType.Int64) { Value = r },
                };
                // There is no guard on the current level, so any row with this reference is
                // overwritten, unlike SetDismissed and RestoreDismissed.
                xClsDb.RunSql("UPDATE systemrecords SET SysRecordLevel = @Level WHERE SysRecordRef = @Ref", p);
            }
        }

        public void SetStatus(long recordRef, short status)
        {
            // Wraps the single reference in an array so it follows the same sanitising and update
            // path.
            SetStatus(new[] { recordRef }, status);
        }

        /// <summary>يحصر المستوى في 1..4 (القيمة الافتراضية 1).</summary>
        private static short Sanitize(short s)
        {
            // Anything outside 1..4 becomes 1, the Info level.
            if (s < 1 || s > 4) return 1;
            return s;
        }

        /// <summary>
        /// Keeps, for each Details text, the rows whose date equals the latest date for that text;
        /// equal dates give several rows. Rows with null Details never match, because the equality
        /// yields NULL. The result goes into Dt_Get and its count into RecordsCount.
        /// </summary>
        public void Data_Get_Alerts()
        {
            const string sql =
                "SELECT sr.* FROM systemrecords sr " +
                "WHERE sr.SysRecordDate = (SELECT MAX(SysRecordDate) FROM systemrecords WHERE SysRecordDetails = sr.SysRecordDetails) " +
                "ORDER BY sr.SysRecordDate DESC";
            Dt_Get = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;
        }

        public void Data_Get()
        {
            // Reads every row and column with no LIMIT, newest first, into the shared Dt_Get
            // table.
            const string sql = "SELECT * FROM systemrecords ORDER BY SysRecordDate DESC";
            Dt_Get = new DataTable();
            xClsDb.GetData(sql, null, Dt_Get);
            RecordsCount = Dt_Get.Rows.Count;
        }

        // ==============================================================
        // تسجيل سجل جديد
        // ==============================================================
        public void Insert(string title, string details, RecordLevel level,
                           string operation = null, string entityName = null, string entityRef = null,
                           string ipAddress = null, string appVersion = null, string sessionId = null,
                           DateTime? recordDateOverride = null,
                           MySqlTransaction transaction = null)
        {
            // These assignments leave the instance holding the reference, user and date of the row
            // just written.
            SysRecordRef = xClsMain.GetRefCode();
            SysRecordUserID = AppSettings2.Default.CurrentUserID;
            SysRecordDate = recordDateOverride ?? DateTime.Now;

            // Blank or whitespace SysRecordSN falls back to the identifying number setting, then
            // to an empty string.
            string sn = string.IsNullOrWhiteSpace(SysRecordSN) ? (AppSettings2.Default.IdentifyingNumber ?? string.Empty) : SysRecordSN;

            // Title and details become empty strings when null, while the six optional fields
            // become DBNull and so are stored as SQL NULL. The MAC and device calls also refresh
            // the matching AppSettings2 values.
            var parameters = new[]
            {
                new MySqlParameter("@Ref",  MySqlDbType.Int64) { Value = SysRecordRef },
                new MySqlParameter("@Uid",  MySqlDbType.Int32) { Value = SysRecordUserID },
                new MySqlParameter("@dt",   MySqlDbType.DateTime) { Value = SysRecordDate },
                new MySqlParameter("@SN",   MySqlDbType.VarChar) { Value = sn },
                new MySqlParameter("@Title", MySqlDbType.VarChar) { Value = title ?? string.Empty },
                new MySqlParameter("@Details", MySqlDbType.Text) { Value = details ?? string.Empty },
                new MySqlParameter("@Mac", MySqlDbType.VarChar) { Value = GetMacAddress() ?? string.Empty },
                new MySqlParameter("@Device", MySqlDbType.VarChar) { Value = GetDeviceName() ?? string.Empty },
                new MySqlParameter("@Level", MySqlDbType.Int16) { Value = (short)level },
                new MySqlParameter("@Op",   MySqlDbType.VarChar) { Value = operation ?? (object)DBNull.Value },
                new MySqlParameter("@Ent",  MySqlDbType.VarChar) { Value = entityName ?? (object)DBNull.Value },
                new MySqlParameter("@EntRef", MySqlDbType.VarChar) { Value = entityRef ?? (object)DBNull.Value },
                new MySqlParameter("@Ip",   MySqlDbType.VarChar) { Value = ipAddress ?? (object)DBNull.Value },
                new MySqlParameter("@AppV", MySqlDbType.VarChar) { Value = appVersion ?? (object)DBNull.Value },
                new MySqlParameter("@Sess", MySqlDbType.VarChar) { Value = sessionId ?? (object)DBNull.Value },
            };

            const string insertSql =
                "INSERT INTO systemrecords " +
                "(SysRecordRef, SysRecordUserID, SysRecordDate, SysRecordSN, SysRecordTitel, SysRecordDetails, SysRecordMacAdd, SysDeviceName, SysRecordLevel, " +
                " Operation, EntityName, EntityRef, IPAddress, AppVersion, SessionId) " +
                "VALUES " +
                "(@Ref, @Uid, @dt, @SN, @Title, @Details, @Mac, @Device, @Level, " +
                " @Op, @Ent, @EntRef, @Ip, @AppV, @Sess)";

            // With no transaction, RunSql runs the insert on its own, outside any caller's work.
            if (transaction == null)
            {
                xClsDb.RunSql(insertSql, parameters);
                return;
            }

            // Throws before any SQL runs when the transaction has no connection.
            if (transaction.Connection == null)
                throw new InvalidOperationException("المعاملة غير مرتبطة باتصال مفتوح.");

            // Using the caller's connection and transaction means the log row commits or rolls
            // back with the caller's work. This method neither commits nor closes the connection.
            using (var mCmd = new MySqlCommand(insertSql, transaction.Connection, transaction) { CommandTimeout = 30 })
            {
                mCmd.Parameters.AddRange(parameters);
                mCmd.ExecuteNonQuery();
            }
        }

        /// <summary>تغيير مستوى (SysRecordLevel) عدة سجلات، سجلاً سجلاً.</summary>
        public void SetLevel(System.Collections.Generic.IEnumerable<long> refs, RecordLevel level)
        {
            // Works like SetStatus, but the enum value is cast to short without Sanitize, so a
            // value cast from outside 1..4 is written as is.
            if (refs == null) return;
            foreach (long r in System.Linq.Enumerable.Distinct(refs))
            {
                var p = new[]
                {
                    new MySqlParameter("@Level", MySqlDbType.Int16) { Value = (short)level },
                    new MySqlParameter("@Ref", MySqlDbType.Int64) { Value = r },
                };
                xClsDb.RunSql("UPDATE systemrecords SET SysRecordLevel = @Level WHERE SysRecordRef = @Ref", p);
            }
        }

        /// <summary>
        /// Writes the machine name into AppSettings2.Default.DeviceName and returns that same
        /// value.
        /// </summary>
        private static string GetDeviceName()
            => AppSettings2.Default.DeviceName = System.Environment.MachineName;

        /// <summary>
        /// Returns the first Ethernet or Wi-Fi interface that is up, in enumeration order, as
        /// hexadecimal digits without separators. If there is none, an empty string is stored and
        /// returned.
        /// </summary>
        private static string GetMacAddress()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    if (nic.OperationalStatus == OperationalStatus.Up)
                        return AppSettings2.Default.MacAddress = nic.GetPhysicalAddress().ToString();
                }
            }
            return AppSettings2.Default.MacAddress = string.Empty;
        }

        /// <summary>معايير استعلام سجل العمليات.</summary>
        public sealed class SystemLogQuery
        {
            public SystemLogViewKind ViewKind { get; set; }
            public DateTime? From { get; set; }
            public DateTime? To { get; set; }
            public short? Level { get; set; }
            public bool ExcludeDismissed { get; set; }
            public string Text { get; set; }
            public string Category { get; set; }
            public string Severity { get; set; }
            /// <summary>
            /// Null, zero or negative means no user filter in either query.
            /// </summary>
            public int? UserId { get; set; }
            /// <summary>
            /// Either "prefix/value", which matches exactly on the value, or a bare token, which
            /// also matches as an EntityRef prefix. SplitTraceCode shows the parsing.
            /// </summary>
            public string TraceCode { get; set; }
            /// <summary>
            /// True by default, so callers must opt out to skip the long columns.
            /// </summary>
            public bool IncludeLongText { get; set; } = true;
            /// <summary>
            /// Defaults to DefaultMaxRows; a value of 0 or less removes the limit.
            /// </summary>
            public int MaxRows { get; set; } = DefaultMaxRows;
        }

        /// <summary>Unified System Log / Audit Trail row-set with limit flag and text-availability flag.</summary>
        public sealed class SystemLogResult
        {
            public DataTable Rows { get; set; }
            /// <summary>
            /// Set only when more than MaxRows rows existed and the extra rows were removed.
            /// </summary>
            public bool Truncated { get; set; }
            public int MaxRows { get; set; }
            public bool HasLongText { get; set; }
        }

        public sealed class SystemLogRecordText
        {
            /// <summary>
            /// False when no row has the reference; the text properties are then null rather than
            /// empty.
            /// </summary>
            public bool Found { get; set; }
            public string Details { get; set; }
            public string UserMessage { get; set; }
            public string TechnicalMessage { get; set; }
            public string SuggestedFix { get; set; }
        }

        /// <summary>تغيير مستوى عدة سجلات على دفعات داخل transaction واحدة؛ الشرط guard يُفحص في قاعدة البيانات لكل صف.
        /// يعيد عدد الصفوف المتأثرة.</summary>
        private int SetLevelBatch(IEnumerable<long> refs, string levelExpr, string guard)
        {
            // A null or empty collection returns 0 without opening a transaction.
            var distinctRefs = refs == null
                ? new List<long>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(refs));
            if (distinctRefs.Count == 0) return 0;
            int affected = 0;
            // All batches run in one transaction, so a failing batch can roll back the earlier
            // ones through ExecuteInTransaction.
            xClsDb.ExecuteInTransaction(() =>
            {
                // Example: 1200 references run as batches of 500, 500 and 200.
                for (int offset = 0; offset < distinctRefs.Count; offset += StatusBatchSize)
                {
                    int count = System.Math.Min(StatusBatchSize, distinctRefs.Count - offset);
                    string[] names = new string[count];
                    var parameters = new MySqlParameter[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Parameter names restart at @Ref0 in each batch, because each batch is a
                        // separate command.
                        names[i] = "@Ref" + i.ToString(CultureInfo.InvariantCulture);
                        parameters[i] = new MySqlParameter(names[i], MySqlDbType.Int64)
                        {
                            Value = distinctRefs[offset + i]
                        };
                    }
                    // The guard in WHERE makes each update a compare-and-set: rows whose level no
                    // longer matches are left alone and are not counted. levelExpr and guard are
                    // inserted as SQL text, and both callers pass fixed strings.
                    affected += xClsDb.ExecuteNonQuery(
                        "UPDATE systemrecords SET SysRecordLevel = " + levelExpr +
                        " WHERE " + guard + " AND SysRecordRef IN (" + string.Join(",", names) + ")",
                        parameters);
                }
            });
            return affected;
        }

        /// <summary>Dismiss: Info-only compare-and-set of the raw marker. Active/Warning/Error rows never change.</summary>
        public int SetDismissed(IEnumerable<long> refs)
        {
            // Only rows currently at level 1 move to 4. Warning, error and already dismissed rows
            // keep their level, and the return value counts only the rows changed.
            return SetLevelBatch(refs, "4", "SysRecordLevel = 1");
        }

        /// <summary>Restore: Dismissed-only compare-and-set from SysRecordDetails ErrorSeverity.</summary>
        public int RestoreDismissed(IEnumerable<long> refs)
        {
            // Only level-4 rows change. Each row's new level comes from RestoreLevelExpr: ERROR or
            // CRITICAL severity gives 3, WARNING gives 2, "Severity: Error" or "Severity:
            // Critical" in the details gives 3, and anything else gives 1.
            return SetLevelBatch(refs, RestoreLevelExpr, "SysRecordLevel = 4");
        }

        /// <summary>Full line detail loaded once on demand.</summary>
        public SystemLogRecordText Data_Get_RecordText(long recordRef)
        {
            // Reads the four long text columns for one reference; if several rows share it, only
            // the first returned row is used.
            const string SQL =
                "SELECT SysRecordDetails, ErrorUserMessage, ErrorTechnicalMessage, " +
                "ErrorSuggestedFix FROM _xsystembase.systemrecords WHERE SysRecordRef=@Ref";
            var dt = new DataTable();
            xClsDb.GetData(SQL, new[] { new MySqlParameter("@Ref", MySqlDbType.Int64) { Value = recordRef } }, dt);
            if (dt.Rows.Count == 0) return new SystemLogRecordText { Found = false };
            DataRow row = dt.Rows[0];
            return new SystemLogRecordText
            {
                Found = true,
                Details = Get(row, "SysRecordDetails"),
                UserMessage = Get(row, "ErrorUserMessage"),
                TechnicalMessage = Get(row, "ErrorTechnicalMessage"),
                SuggestedFix = Get(row, "ErrorSuggestedFix")
            };
        }

        /// <summary>Users present in the system log (for the audit filter).</summary>
        public DataTable Data_Get_LogUsers()
        {
            // Lists only users with at least one log row. Log user IDs with no matching row in the
            // users table are left out.
            const string SQL = "SELECT DISTINCT u.UserID, u.UserName FROM _srdb.users u WHERE u.UserID IN (SELECT DISTINCT SysRecordUserID FROM _xsystembase.systemrecords) ORDER BY u.UserName";
            var dt = new DataTable();
            xClsDb.GetData(SQL, null, dt);
            return dt;
        }

        /// <summary>
        /// Returns an empty string for a null row, a missing column or a DBNull value, so callers
        /// never get null from it.
        /// </summary>
        private static string Get(DataRow row, string column)
        {
            return row != null && row.Table.Columns.Contains(column)
                && row[column] != null && row[column] != DBNull.Value
                ? Convert.ToString(row[column], CultureInfo.InvariantCulture) : string.Empty;
        }


        /// <summary>عدد سجلات النظام الأقدم من تاريخ محدد.
        /// </summary>
        public int CountOlderThan(DateTime cutoffDate)
        {
            // The comparison is strict, so rows dated exactly at the cutoff are not counted.
            const string SQL = "SELECT COUNT(*) FROM `systemrecords` WHERE SysRecordDate < @Cutoff";
            var p = new[] { new MySqlParameter("@Cutoff", MySqlDbType.DateTime) { Value = cutoffDate } };
            object r = xClsDb.ExecuteScalar(SQL, p);
            // A DBNull result is read as 0.
            return Convert.ToInt32(r == DBNull.Value ? (object)0 : r);
        }

        /// <summary>Destructive cleanup is deny-by-default: administrator with an unlocked developer session only.</summary>
        public static bool CanCleanSystemLog
        {
            get
            {
                // Both the administrator flag and an unlocked developer session are needed; either
                // one alone returns false.
                return RalveDor.Permission.PermissionService.IsCurrentUserAdministrator
                    && RalveDor.AppClasses.SystemTools.MelroliaDeveloperGate.IsSessionUnlocked;
            }
        }

        /// <summary>Disables the legacy unaudited destructive DELETE surface before any SQL runs.</summary>
        public int DeleteOlderThan(DateTime cutoffDate, int batchSize = 1000)
        {
            // This overload always throws a user-facing exception. Deletion happens only in the
            // overload that takes a reason.
            throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new System.InvalidOperationException(
                "تنظيف سجل النظام غير مفعّل في عميل العرض لأن الحذف الفيزيائي يغيّر السجل المحاسبي. استخدم Helper/API مغلف وموثّق ولا تمنح عميل العرض صلاحية DELETE مباشرة."));
        }

        /// <summary>حذف السجلات الأقدم من تاريخ محدد على دفعات بعد التحقق من الصلاحية والمبرر والنسخة الآمنة، مع تسجيل العملية.</summary>
        public int DeleteOlderThan(DateTime cutoffDate, string reason, int batchSize = 1000)
        {
            // The permission is checked here first and again inside the transaction before any
            // delete.
            if (!CanCleanSystemLog)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new System.UnauthorizedAccessException(
                    "عميل العرض لا يمتلك صلاحية حذف فعلي من سجل النظام."));
            // The trimmed reason needs at least 10 characters, and the untrimmed one at most 1000.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10 || reason.Length > 1000)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new System.InvalidOperationException(
                    "مبرر تنظيف السجل يجب أن يكون من 10 إلى 1000 حرف."));
            // The cutoff may be no later than midnight five days before today. A cutoff four days
            // back, or at 08:00 five days back, is rejected.
            if (cutoffDate > System.DateTime.Today.AddDays(-5))
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new System.InvalidOperationException("لا يُسمح بحذف سجل أحدث من خمسة أيام."));
            // Example: 50 becomes 100, 20000 becomes 5000, and 1000 stays 1000.
            batchSize = System.Math.Max(100, System.Math.Min(5000, batchSize));
            // Counts the mirror table rows dated within the last 1826 days.
            object mirror = xClsDb.ExecuteScalar(
                "SELECT COUNT(*) FROM _xsystembase.SystemRecords_0000 WHERE SysRecordDate >= CURDATE() - INTERVAL 1826 DAY",
                null);
            // Cleanup goes on only when the mirror holds at least one row.
            if (System.Convert.ToInt32(mirror, System.Globalization.CultureInfo.InvariantCulture) < 1)
                throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new System.InvalidOperationException(
                    "يجب التأكد من وجود نسخة آمنة من سجل النظام قبل أي تنظيف."));

            int totalDeleted = 0;
            xClsDb.InTransaction((conn, tx) =>
            {
                // The user's row is checked again on the open transaction. IsAdministrator must be
                // 1, or, when it is null, the job title must be one of the listed values. The
                // count must be exactly 1, and CanCleanSystemLog must still hold.
                using (var cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM _srdb.users WHERE UserID=@UserID AND ((IsAdministrator IS NOT NULL AND IsAdministrator=1) OR (IsAdministrator IS NULL AND IFNULL(JobTitle,'') IN ('مدير النظام','Admin','مدير')))",
                    conn, tx))
                {
                    cmd.Parameters.AddWithValue("@UserID", Auth.CurrentUser.UserID);
                    if (System.Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != 1
                        || !SystemRecord.CanCleanSystemLog)
                        throw RalveDor.Models.DaqiqErrorHandling.MarkUserFacing(new System.UnauthorizedAccessException(
                            "تمت إعادة التحقق من الصلاحية فشلت قبل التنفيذ."));
                }
                // This runs before any DELETE, so the implicit commit that MySQL applies to CREATE
                // TABLE covers no deleted rows.
                using (var cmd = new MySqlCommand(
                    "CREATE TABLE IF NOT EXISTS `systemrecords_melrolia_cleanup_audit` (`id` bigint NOT NULL AUTO_INCREMENT, `at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, `user_id` int, `cutoff` datetime NOT NULL, `reason` varchar(1500) NOT NULL, PRIMARY KEY (`id`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci",
                    conn, tx))
                {
                    cmd.ExecuteNonQuery();
                }

                // Set only after the deletes and the audit insert finish. If either throws, the
                // finally skips the DROP and the exception reaches InTransaction.
                bool completed = false;
                try
                {
                    // Example: 2500 old rows with a batch of 1000 delete 1000, 1000 and then 500,
                    // and the loop stops on the short batch. When the count is an exact multiple
                    // of the batch, one more DELETE returns 0 and ends the loop.
                    while (true)
                    {
                        int deleted;
                        using (var cmd = new MySqlCommand(
                            "DELETE FROM _xsystembase.systemrecords WHERE SysRecordDate < @Cutoff LIMIT " + batchSize.ToString() + ";",
                            conn, tx))
                        {
                            // Each batch gets up to 300 seconds.
                            cmd.CommandTimeout = 300;
                            cmd.Parameters.AddWithValue("@Cutoff", cutoffDate);
                            deleted = cmd.ExecuteNonQuery();
                        }
                        totalDeleted += deleted;
                        if (deleted < batchSize) break;
                    }
                    // The reason column holds the deleted count, the cutoff date, the trimmed
                    // reason and the machine name. Its 1500-character width leaves room beyond the
                    // 1000-character reason limit for that added text.
                    using (var cmd = new MySqlCommand(
                        "INSERT INTO `systemrecords_melrolia_cleanup_audit` (`user_id`, `cutoff`, `reason`) VALUES (@UserID, @Cutoff, @Reason)",
                        conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@Cutoff", cutoffDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@UserID", Auth.CurrentUser.UserID);
                        cmd.Parameters.AddWithValue("@Reason",
                            "حُذف " + totalDeleted.ToString() + " سجل قبل " +
                            cutoffDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) +
                            " | المبرر: " + reason.Trim() + " | الجهاز: " + System.Environment.MachineName);
                        cmd.ExecuteNonQuery();
                    }
                    completed = true;
                }
                finally
                {
                    // The two helper tables are dropped only after the deletion and audit succeed, because DDL commits the open transaction.
                    if (completed)
                    {
                        using (var cmd = new MySqlCommand(
                            "DROP TABLE IF EXISTS _xsystembase.systemrecords_melrolia_delete_context, _xsystembase._melrolia_old_syslog_ids",
                            conn, tx))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            });
            // Returns the sum of every batch's affected rows.
            return totalDeleted;
        }

        /// <summary>
        /// Stored as a short in SysRecordLevel. The alias names share the values 1 to 3, so
        /// converting a stored level back to a name may give any name with that value.
        /// </summary>
        public enum RecordLevel : short
        {
            Info = 1,
            Warning = 2,
            Error = 3,
            Dismissed = 4,
            // Other names the callers use for the same stored levels (SysRecordLevel keeps only 1-4).
            Low = Info, Good = Info, Normal = Info, Informational = Info, Audit = Info, CHANGE = Info,
            Caution = Warning, Important = Warning, Risk = Warning,
            Level1_Critical = Error, Type1 = Info,
        }

        /// <summary>Operation names written from the callers (BulkPriceUpdateService).</summary>
        public static class RecordSource
        {
            public const string Accounts = nameof(Accounts);
        }

        public static class OperationType
        {
            public const string BulkPriceUpdate = nameof(BulkPriceUpdate);
        }

        public enum SystemLogViewKind : short
        {
            All = 0,
            UserActions = 1,
            Errors = 2,
            AuditTrail = 3,
        }

        public DataTable Dt_Get_Calc = new DataTable();
        public Account xAccounts = new Account();
        public DataTable xDtAllAcc = new DataTable();
        public User xUsers = new User();
        public DataTable Dt_Get_Cbo_Raseed = new DataTable();
        /// <summary>
        /// The shared ClsMain instance that Insert uses to obtain new SysRecordRef values.
        /// </summary>
        private readonly ClsMain xClsMain = ClsMain.Instance;
        /// <summary>
        /// Number of references per UPDATE in SetLevelBatch; each batch sends that many Int64
        /// parameters.
        /// </summary>
        private const int StatusBatchSize = 500;
    }
}
