/*
 * Reads the database's version stamp from the version table, normalizes it and compares it with
 * the program's version to classify the database as current, older, newer or unknown. It also
 * counts the real tables, views and triggers and reads the counts declared in
 * _daqiq_schema_objects into a DaqiqSchemaObjectsReport. EvaluateAndProbe first tries one combined
 * query; when MySQL reports error 1146 (a table is missing), it falls back to Evaluate plus
 * ProbeSchemaObjects. Normalize and Compare are the shared basis for every version decision, and
 * the remaining methods build user-facing text or check the chart-of-accounts standard.
 */
global using MelroliaDatabaseVersion = RalveDor.AppClasses.SystemTools.DaqiqDatabaseVersion;
using System;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.Classes;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// قراءة إصدار القاعدة (Version.DBVersion) ومقارنته بإصدار البرنامج، وعدّ كائنات
    /// هيكلها ومطابقتها بجدول التحققات.
    ///
    /// لا يُعدّل النظام بنية القاعدة أثناء التشغيل: يُنشأ هيكلها في المثبّت
    /// (init_single_db.cmd)، ويُرقّى بحزمة التحديث (upgrade_databases.cmd)، ثم يُعاد فتح النظام.
    /// </summary>
    public static class DaqiqDatabaseVersion
    {
        /// <summary>مفتاح عدد الجداول المعلَن في جدول التحققات.</summary>
        public const string SchemaObjectsTablesKey = "Schema.Objects.Tables";
        /// <summary>مفتاح عدد العروض المعلَن في جدول التحققات.</summary>
        public const string SchemaObjectsViewsKey = "Schema.Objects.Views";
        /// <summary>مفتاح عدد المشغّلات المعلَن في جدول التحققات.</summary>
        public const string SchemaObjectsTriggersKey = "Schema.Objects.Triggers";

        /// <summary>العبارة المشتركة التي تصف السياسة بلا إضافةٍ زائدة.</summary>
        public const string RuntimeStructurePolicy = "لا يُعدّل النظام بنية القاعدة أثناء التشغيل";
        /// <summary>نص الإحالة المشترك إلى المثبّت وحزمة التحديث.</summary>
        public const string InstallerReferral = "أعد إنشاء القاعدة من المثبّت (init_single_db.cmd / إنشاء قاعدة جديدة) أو رقِّها من حزمة التحديث (upgrade_databases.cmd) ثم أعد فتح النظام.";

        /// <summary>
        /// يطبّع إصداراً نصياً فيصبح قابلاً للمقارنة: «4.6.0» = «4.6.0.0» تماماً.
        /// يُعيد null إن لم يكن رقم إصدار (كالخالي أو "نص ما").
        /// </summary>
        public static Version Normalize(string text)
        {
            // Blank input gives null, so Compare returns null and callers report Unknown.
            if (string.IsNullOrWhiteSpace(text)) { return null; }

            Version v;
            // Version.TryParse needs two to four numeric parts, so "4" or "abc" fails and yields
            // null.
            if (!Version.TryParse(text.Trim(), out v)) { return null; }

            return new Version(v.Major < 0 ? 0 : v.Major,
                               v.Minor < 0 ? 0 : v.Minor,
                               v.Build < 0 ? 0 : v.Build,
                               v.Revision < 0 ? 0 : v.Revision);
        }

        /// <summary>
        /// يقارن إصدارين مطبّعين: سالب إن كان يسار أقدم، صفر إن تساويا، موجب إن
        /// كان الأقدم هو اليمين. يُعيد null إن كان أحدهما غير قابل للتطبيع.
        /// </summary>
        public static int? Compare(string left, string right)
        {
            Version l = Normalize(left);
            Version r = Normalize(right);
            if (l == null || r == null) { return null; }
            return l.CompareTo(r);
        }

        /// <summary>
        /// يقرأ أعلى إصدار مسجّل للقاعدة، أو أول نص غير قابل للتطبيع إن لم يوجد إصدار صالح.
        /// </summary>
        public static string ReadDatabaseStamp(DatabaseAccess db)
        {
            // A null connection yields a null stamp, which Evaluate turns into Unknown.
            if (db == null) { return null; }

            // The query already drops NULL and blank values, but any number of rows may remain, so
            // every row is scanned.
            DataTable raw = db.GetData(

                "SELECT Value FROM version WHERE Type = 'Version.DBVersion' AND Value IS NOT NULL AND TRIM(Value) <> ''",
                null);

            Version best = null;
            string bestText = null;
            // Keeps the highest parseable version, so rows "9.0.0", "10.0.0" and "x" give
            // "10.0.0".
            foreach (DataRow row in raw.Rows)
            {
                string textValue = Convert.ToString(row["Value"]);
                if (string.IsNullOrWhiteSpace(textValue)) { continue; }
                textValue = textValue.Trim();

                Version parsed = Normalize(textValue);
                if (parsed != null)
                {
                    if (best == null || parsed > best)
                    {
                        best = parsed;
                        bestText = textValue;
                    }
                }
                else if (best == null && bestText == null)
                {
                    // Unparseable text is kept only as a fallback while nothing parseable has been
                    // seen. With "abc" then "4.6", the later parse replaces it because best is
                    // still null; with only "abc", it is returned and later compares as Unknown.
                    bestText = textValue;
                }
            }

            // Returns the trimmed text as stored, not the normalized Version, so "4.6" is shown
            // exactly as written.
            return bestText;
        }

        /// <summary>
        /// يقارن ما في القاعدة بالبرنامج. إن تعذّرت القراءة أو المقارنة يُعاد
        /// <see cref="DaqiqDatabaseVersionState.Unknown"/>.
        /// </summary>
        public static DaqiqDatabaseVersionState Evaluate(DatabaseAccess db, out string databaseVersion, out string appVersion)
        {
            // Set before the try so the out value is filled even when Unknown is returned.
            appVersion = AppVersionInfo.Version;
            databaseVersion = null;

            try
            {
                // Only MySqlException and InvalidOperationException become Unknown; any other
                // exception propagates to the caller.
                databaseVersion = ReadDatabaseStamp(db);
            }
            catch (MySqlException)
            {
                return DaqiqDatabaseVersionState.Unknown;
            }
            catch (InvalidOperationException)
            {
                return DaqiqDatabaseVersionState.Unknown;
            }

            // Null when either side cannot be normalized, including a missing stamp or an empty
            // program version.
            int? cmp = Compare(databaseVersion, appVersion);
            if (cmp == null) { return DaqiqDatabaseVersionState.Unknown; }

            // A negative result means the database stamp is lower than the program version.
            if (cmp.Value < 0) { return DaqiqDatabaseVersionState.DatabaseOlder; }
            if (cmp.Value > 0) { return DaqiqDatabaseVersionState.DatabaseNewer; }
            return DaqiqDatabaseVersionState.Current;
        }

        /// <summary>
        /// يقرأ الإصدار وأعداد الكائنات الفعلية والمعلَنة في استعلام واحد؛ وإن غاب
        /// جدول يحتاجه الاستعلام يعود إلى القراءتين المنفصلتين.
        /// </summary>
        public static DaqiqDatabaseVersionState EvaluateAndProbe(DatabaseAccess db, out string databaseVersion, out string appVersion,
                                                                out DaqiqSchemaObjectsReport report)
        {
            // Unlike Evaluate, a null connection throws here instead of yielding Unknown.
            if (db == null) { throw new ArgumentNullException("db"); }

            appVersion = AppVersionInfo.Version;
            databaseVersion = null;
            // Starts with an empty report so the out value is valid on every return; the fallback
            // path replaces it.
            report = new DaqiqSchemaObjectsReport();

            // The filter catches only error 1146, so other MySQL errors from the combined query
            // propagate instead of becoming Unknown.
            try
            {
                // One round trip for everything. A missing version or _daqiq_schema_objects table
                // makes the whole statement fail with 1146. A declared key with no row gives NULL,
                // and GROUP_CONCAT joins every stamp with '|'.
                DataTable one = db.GetData(

                    "SELECT " +
                    "(SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE') AS ActualTables," +
                    "(SELECT COUNT(*) FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE()) AS ActualViews," +
                    "(SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE()) AS ActualTriggers," +
                    "(SELECT Value FROM _daqiq_schema_objects WHERE TypeName = @K1 LIMIT 1) AS DeclaredTables," +
                    "(SELECT Value FROM _daqiq_schema_objects WHERE TypeName = @K2 LIMIT 1) AS DeclaredViews," +
                    "(SELECT Value FROM _daqiq_schema_objects WHERE TypeName = @K3 LIMIT 1) AS DeclaredTriggers," +
                    "(SELECT GROUP_CONCAT(Value SEPARATOR '|') FROM version WHERE Type = 'Version.DBVersion' AND Value IS NOT NULL AND TRIM(Value) <> '') AS DatabaseVersion",
                    new MySqlParameter[] {
                        new MySqlParameter("@K1", SchemaObjectsTablesKey),
                        new MySqlParameter("@K2", SchemaObjectsViewsKey),
                        new MySqlParameter("@K3", SchemaObjectsTriggersKey),
                    });

                // With no row, databaseVersion stays null and the result becomes Unknown.
                if (one.Rows.Count > 0)
                {
                    DataRow row = one.Rows[0];
                    report.ActualTables = ToInt32(row["ActualTables"]);
                    report.ActualViews = ToInt32(row["ActualViews"]);
                    report.ActualTriggers = ToInt32(row["ActualTriggers"]);
                    // Declared counts become null when absent, non-integer or negative (see
                    // ToNullableInt), which the report reads as no declaration.
                    report.DeclaredTables = ToNullableInt(row["DeclaredTables"]);
                    report.DeclaredViews = ToNullableInt(row["DeclaredViews"]);
                    report.DeclaredTriggers = ToNullableInt(row["DeclaredTriggers"]);

                    // أعلى إصدارٍ لا العشوائية في الترتيب: اختيار «النص الأخير ترتيباً»
                    // يجعل قاعدة تحمل 10.0.0 و 9.0.0 تُقرأ كأنها 9.0.0.
                    string raw = row["DatabaseVersion"] == DBNull.Value
                                     ? null
                                     : Convert.ToString(row["DatabaseVersion"]);
                    // GROUP_CONCAT returns NULL when no stamp matches, so the version stays null.
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        Version best = null;
                        string bestText = null;
                        // Same selection rule as ReadDatabaseStamp: "9.0.0|10.0.0" gives "10.0.0",
                        // and text that fails to parse is used only when nothing parses.
                        foreach (string part in raw.Split(new char[] { '|' }))
                        {
                            if (string.IsNullOrWhiteSpace(part)) { continue; }
                            string textValue = part.Trim();
                            Version parsed = Normalize(textValue);
                            if (parsed != null)
                            {
                                if (best == null || parsed > best)
                                {
                                    best = parsed;
                                    bestText = textValue;
                                }
                            }
                            else if (best == null && bestText == null)
                            {
                                bestText = textValue;
                            }
                        }
                        databaseVersion = bestText;
                    }
                }

                // Same mapping from comparison result to state as in Evaluate.
                int? cmp = Compare(databaseVersion, appVersion);
                if (cmp == null) { return DaqiqDatabaseVersionState.Unknown; }
                if (cmp.Value < 0) { return DaqiqDatabaseVersionState.DatabaseOlder; }
                if (cmp.Value > 0) { return DaqiqDatabaseVersionState.DatabaseNewer; }
                return DaqiqDatabaseVersionState.Current;
            }
            catch (MySqlException ex) when (ex.Number == 1146)
            {
                // الاستعلام كلّه رُفض لأن جدولاً فيه غير موجود، لا لأن عداً امتنع.
                // تُقرأ النسخة والأعداد على نحو مستقل، لكلٍّ دفاعه الأصلي.
                DaqiqDatabaseVersionState state = Evaluate(db, out databaseVersion, out appVersion);
                // Evaluate turns its own read errors into Unknown, while ProbeSchemaObjects
                // tolerates only a missing checks table; its errors on the actual counts
                // propagate.
                report = ProbeSchemaObjects(db);
                return state;
            }
        }

        /// <summary>
        /// يقرأ أعداد الجداول والعروض والمشغّلات الفعلية، والأعداد المعلَنة في جدول
        /// التحققات إن وُجد.
        /// </summary>
        public static DaqiqSchemaObjectsReport ProbeSchemaObjects(DatabaseAccess db)
        {
            // A null connection throws rather than producing an empty report.
            if (db == null) { throw new ArgumentNullException("db"); }

            DaqiqSchemaObjectsReport report = new DaqiqSchemaObjectsReport();

            // Tables and views are counted in one query; triggers are counted separately below.
            DataTable actual = db.GetData(
                "SELECT (SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE') AS ActualTables,"
                + "(SELECT COUNT(*) FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE()) AS ActualViews",
                null);
            // An empty result leaves both counts at zero.
            if (actual.Rows.Count > 0)
            {
                report.ActualTables = ToInt32(actual.Rows[0]["ActualTables"]);
                report.ActualViews = ToInt32(actual.Rows[0]["ActualViews"]);
            }

            // ToInt32 maps a null or DBNull scalar to 0.
            report.ActualTriggers = ToInt32(db.ExecuteScalar(
                "SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE()", null));

            // Only this read is guarded: a missing _daqiq_schema_objects table (1146) leaves every
            // declared count null, and HasDeclaration then becomes false.
            try
            {
                DataTable declared = db.GetData(
                    "SELECT TypeName, Value FROM _daqiq_schema_objects WHERE TypeName IN (@K1,@K2,@K3)",
                    new MySqlParameter[] {
                        new MySqlParameter("@K1", SchemaObjectsTablesKey),
                        new MySqlParameter("@K2", SchemaObjectsViewsKey),
                        new MySqlParameter("@K3", SchemaObjectsTriggersKey),
                    });
                // Keys match case-insensitively; if a key appears more than once, the last row
                // read wins.
                foreach (DataRow row in declared.Rows)
                {
                    string key = Convert.ToString(row["TypeName"]);
                    int? count = ToNullableInt(row["Value"]);
                    if (string.Equals(key, SchemaObjectsTablesKey, StringComparison.OrdinalIgnoreCase)) { report.DeclaredTables = count; continue; }
                    if (string.Equals(key, SchemaObjectsViewsKey, StringComparison.OrdinalIgnoreCase)) { report.DeclaredViews = count; continue; }
                    if (string.Equals(key, SchemaObjectsTriggersKey, StringComparison.OrdinalIgnoreCase)) { report.DeclaredTriggers = count; continue; }
                }
            }
            catch (MySqlException ex) when (ex.Number == 1146)
            {
            }

            return report;
        }

        /// <summary>
        /// ما يُظهَر للمستخدم حين يرفض النظام العمل على قاعدة أقدم: يوجهه إلى
        /// أداة الترحيل، دون أن يقدم العمل.
        /// </summary>
        public static string BuildStructureRefusalMessage(string databaseVersion, string appVersion, string detail)
        {
            // A blank database version is shown as unknown, and a blank program version falls back
            // to AppVersionInfo.Version.
            string message = "قاعدة البيانات مفتوحة بإصدار " +
                             (string.IsNullOrWhiteSpace(databaseVersion) ? "غير معلوم" : databaseVersion.Trim()) +
                             "، والبرنامج إصداره " +
                             (string.IsNullOrWhiteSpace(appVersion) ? AppVersionInfo.Version : appVersion.Trim()) +
                             ".\r\nتُحدَّث بنية القاعدة للإصدار الحالي حصراً عبر أداة الترحيل. تُعاد إلى الاستخدام العادي فور ذلك.";

            // Extra detail goes on its own line, and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(detail))
            {
                message += Environment.NewLine + detail.Trim();
            }

            return message;
        }

        /// <summary>
        /// هل دليل الحسابات المسجّل في القاعدة هو معيار UAS 2026؟
        /// أي تعذّر في القراءة يُعاد <c>false</c>.
        /// </summary>
        public static bool IsUas2026TemplateDatabase()
        {
            // Opens and disposes its own connection. MySqlException or InvalidOperationException
            // yields false; other exceptions propagate.
            try
            {
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    object raw = db.ExecuteScalar(
                        "SELECT ValueText FROM university_info WHERE `Key` = @K",
                        new MySqlParameter[] { new MySqlParameter("@K", "ChartStandard") });
                    // A missing ChartStandard row gives a null scalar and therefore false;
                    // otherwise the parsed value must equal Uas2026.
                    return raw != null && raw != DBNull.Value &&
                           ChartStandardResolver.Parse(Convert.ToString(raw)) == ChartStandard.Uas2026;
                }
            }
            catch (MySqlException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Builds a one-line status from the state and both versions, joined as given, so a null
        /// version appears as empty text. Unknown and any unlisted state fall to the default
        /// branch, which omits the database version.
        /// </summary>
        public static string Describe(DaqiqDatabaseVersionState state, string databaseVersion, string appVersion)
        {
            switch (state)
            {
                case DaqiqDatabaseVersionState.Current:
                    return "الإصدار " + appVersion + " — القاعدة " + databaseVersion + " من نفس الإصدار.";
                case DaqiqDatabaseVersionState.DatabaseOlder:
                    return "الإصدار " + appVersion + " — القاعدة " + databaseVersion + " من إصدار أقدم.";
                case DaqiqDatabaseVersionState.DatabaseNewer:
                    return "الإصدار " + appVersion + " — القاعدة " + databaseVersion + " من إصدار أحدث.";
                default:
                    return "الإصدار " + appVersion + " — إصدار القاعدة غير مقروء.";
            }
        }

        /// <summary>
        /// Turns a scalar count into an int, with null or DBNull read as 0 and the conversion done
        /// with the invariant culture.
        /// </summary>
        private static int ToInt32(object value)
        {
            if (value == null || value == DBNull.Value) { return 0; }
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        private static int? ToNullableInt(object value)
        {
            // Parses through text, so "12" gives 12, while "-1", "12.5" or "x" give null; a
            // negative count is treated as undeclared.
            if (value == null || value == DBNull.Value) { return null; }
            int out2;
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out out2) && out2 >= 0
                       ? out2
                       : (int?)null;
        }
    }
}
