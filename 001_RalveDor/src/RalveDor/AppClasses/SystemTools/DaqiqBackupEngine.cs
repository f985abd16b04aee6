/*
 * Creates, checks and restores MySQL dumps. ExportToFile turns off foreign-key checks and InnoDB
 * strict mode on one session and has MySqlBackup write the dump. AppendIntegrityManifest then
 * appends a trailer with a schema line of per-shape object counts and a completion line holding
 * the base-table total and row counts for IntegrityTables. ReadCompletion and ReadSchemaManifest
 * parse those lines back from the last 8 KB of a file, and CreateVerifiedPreClosingBackup,
 * DescribeCompletionMismatch and VerifyImportedSchema compare them against the file or the live
 * database. ImportFromFile replays a dump one statement at a time and tracks in a ScriptObjectSet
 * which objects the script leaves behind, so the trailer writer and both parsers must change
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.AppForms.SystemTools;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// MySQL backup and restore built on MySqlBackup. Every backup carries a
    /// trailer with a table/row manifest and a schema manifest that can later
    /// be compared against the live database.
    /// </summary>
    public static class DaqiqBackupEngine
    {
        /// <summary>
        /// Turns off foreign-key checks for the session of the given command.
        /// </summary>
        private static void DisableForeignKeyChecks(MySqlCommand command)
        {
            // Session scope means only this connection is affected; ExportToFile and
            // ImportFromFile turn the setting back on in their finally blocks.
            command.CommandText = "SET SESSION FOREIGN_KEY_CHECKS = 0";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Delegates to DaqiqBackupPolicyService; CreateVerifiedPreClosingBackup writes its files
        /// into whatever directory this returns.
        /// </summary>
        public static string GetPreClosingBackupDirectory()
        {
            return DaqiqBackupPolicyService.ResolveSafePreClosingDirectory();
        }

        /// <summary>Marker line written once a SQL export has finished.</summary>
        public const string CompletionMarker = "-- DAQIQ_BACKUP_COMPLETE";

        /// <summary>
        /// Ensures the connection string pins UTF8 session variables.
        /// </summary>
        public static string EnsureUtf8(string connectionString)
        {
            // Null, empty or whitespace input throws before normalization, so every export, import
            // and row-count snapshot fails early when no connection is configured.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException("اتصال قاعدة البيانات غير مهيأ.");
            }

            connectionString = DaqiqDbConnectionTuner.Normalize(connectionString);

            string lower = connectionString.ToLowerInvariant();
            // The charset test is a case-insensitive substring match on either spelling, so an
            // existing setting of any value is kept. Example: "Server=h;Database=d" becomes
            // "Server=h;Database=d;CharSet=utf8mb4", while "Server=h;" gets no extra separator.
            if (!lower.Contains("charset=") && !lower.Contains("character set="))
            {
                connectionString = connectionString
                    + (connectionString.Trim().EndsWith(";") ? string.Empty : ";")
                    + "CharSet=utf8mb4";
            }

            return connectionString;
        }

        /// <summary>
        /// Marker line carrying the per-shape object counts of the exported schema.
        /// </summary>
        public const string SchemaManifestMarker = "-- DAQIQ_BACKUP_SCHEMA";

        private static readonly Regex DefinerVersionedBlockRegex = new Regex(@"/\*![0-9]*\s*DEFINER\s*=.*?\*/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches a bare DEFINER=user@host clause, with or without backticks and an optional
        /// trailing (), together with its leading whitespace.
        /// </summary>
        private static readonly Regex DefinerInlineClauseRegex = new Regex(@"\s*DEFINER\s*=\s*`?[^`\s@]+`?@`?[^`\s]+`?(\(\))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex SqlSecurityDefinerRegex = new Regex(@"SQL\s+SECURITY\s+DEFINER", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// DEFINER=`user`@`host` references a MySQL account that is not re-created by
        /// SQL import. Strip those clauses so CREATE can succeed as the backup user,
        /// and normalize SQL SECURITY DEFINER to INVOKER in view statements.
        /// </summary>
        public static string StripDefinerClauses(string sql)
        {
            // Null or empty input, and statements with no DEFINER text at all, are returned
            // unchanged without running any regex.
            if (string.IsNullOrEmpty(sql) || sql.IndexOf("DEFINER", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return sql;
            }

            string head = sql.TrimStart();
            // LOCK TABLES, UNLOCK TABLES and SET statements pass through untouched even when they
            // contain the word DEFINER, for example inside a string value.
            if (head.StartsWith("LOCK TABLES", StringComparison.OrdinalIgnoreCase)
                || head.StartsWith("UNLOCK TABLES", StringComparison.OrdinalIgnoreCase)
                || head.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
            {
                return sql;
            }

            string stripped = DefinerVersionedBlockRegex.Replace(sql, string.Empty);
            stripped = DefinerInlineClauseRegex.Replace(stripped, string.Empty);

            // This is a case-insensitive substring search for VIEW anywhere in the statement, not
            // a parse, so any statement containing that word has SQL SECURITY DEFINER rewritten to
            // INVOKER.
            if (stripped.IndexOf(SH.View, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                stripped = SqlSecurityDefinerRegex.Replace(stripped, "SQL SECURITY INVOKER");
            }

            return stripped;
        }

        /// <summary>
        /// Windows RTL dialogs can reorder slash-separated paths confusingly; show each path on
        /// its own line in a compact multi-line "dir \ file" form users can copy.
        /// </summary>
        public static string FormatPathForRtlDisplay(string fullPath)
        {
            // Null or blank input yields an empty string.
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return string.Empty;
            }

            string dir = Path.GetDirectoryName(fullPath) ?? string.Empty;
            string name = Path.GetFileName(fullPath) ?? fullPath;
            // A bare file name has no directory part, so it is returned on a single line behind
            // the prefix glyph.
            if (string.IsNullOrWhiteSpace(dir))
            {
                return "⧉ " + fullPath + "\u202C";
            }

            // U+202A (left-to-right embedding) and U+202C (pop directional formatting) wrap each
            // part so it reads left to right inside the Arabic labels; directory and file go on
            // separate lines.
            return "مجلد: \u202A" + dir + "\u202C"
                + Environment.NewLine
                + "ملف: \u202A" + name + "\u202C";
        }

        /// <summary>
        /// Writes a verified backup before year closure, named after the company and fiscal year.
        /// </summary>
        public static string CreateVerifiedPreClosingBackup(string fiscalYearName)
        {
            // The stored database setting is passed to ExportToFile as the connection string; a
            // blank value is reported as a user-facing error before anything is written.
            string sourceDb = global::App.AppSettingsStore.Default.DbPath;
            if (string.IsNullOrWhiteSpace(sourceDb))
            {
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "لا توجد قاعدة بيانات مكوّنة لإنشاء نسخة احتياطية قبل الإقفال. تأكَّد من اكتمال الإعداد ثم أعِد المحاولة."));
            }

            string dest = GetPreClosingBackupDirectory();

            // Falls back to a fixed name when the company name is null or blank, so the file name
            // never starts with an empty part.
            string companyPart = (global::RalveDor.Classes.MelroliaCompanyIdentity.NameOrEmpty ?? string.Empty).Trim();
            if (companyPart.Length == 0)
            {
                companyPart = "RalveDor";
            }

            string fyPart = string.IsNullOrWhiteSpace(fiscalYearName)
                ? "غير_محدد"
                : fiscalYearName.Trim();

            // The pattern is company_fiscalyear_yyyyMMdd_HHmmss.sql with invariant digits.
            // Example: company "Acme Trading" and year "FY1" give "Acme_Trading_FY1_" followed by
            // the local timestamp and ".sql".
            string fileName = Sanitize(companyPart) + "_"
                + Sanitize(fyPart)
                + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                + ".sql";

            string fullPath = Path.Combine(dest, fileName);

            try
            {
                ExportToFile(sourceDb, fullPath);

                FileInfo f = new FileInfo(fullPath);
                BackupCompletion verify = ReadCompletion(fullPath);
                // IsComplete alone would also accept the other exporter's trailer, so
                // HasDaqiqTrailer is checked as well; an empty or missing file also fails here.
                if (!f.Exists || f.Length <= 0 || !verify.IsComplete || !verify.HasDaqiqTrailer)
                {
                    // Deletion failures are ignored so that the verification error below is still
                    // the one reported.
                    if (f.Exists)
                    {
                        try { f.Delete(); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }

                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "فشل التحقق من النسخة الاحتياطية قبل الإقفال. لا يتم إكمال الإقفال بدون نسخة مثبتة."));
                }

                return fullPath;
            }
            catch (Exception ex) when (!DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                // Reached for any failure not already marked user-facing. The verification failure
                // thrown above is marked, so it skips this block and propagates unchanged. A
                // partial file is removed first so no unverified dump is left in the backup
                // folder.
                try
                {
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

                // The original exception is logged, then wrapped as the inner exception of a
                // user-facing message that names the target path.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Database,
                    "فشل النسخ الاحتياطي قبل الإقفال",
                    null,
                    string.Empty,
                    "إلغاء الإقفال حتى اكتمال نسخة UTF-8 مثبتة.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);

                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "فشل تصدير نسخة احتياطية قبل الإقفال إلى:\r\n" + fullPath + "\r\n" + Environment.NewLine
                    + "لم يُغلق العام المالي. تأكد من نسخة الخادم والمسار المسموح ثم أعد المحاولة.", ex));
            }
        }

        /// <summary>
        /// Turns free text into a file-name fragment of at most 40 characters. Example on Windows:
        /// "  Al Noor: Trading " trims to "Al Noor: Trading", ':' and spaces become '_' to give
        /// "Al_Noor__Trading", and collapsing repeats yields "Al_Noor_Trading". Input that ends up
        /// empty returns "company".
        /// </summary>
        private static string Sanitize(string raw)
        {
            string cleaned = (raw ?? string.Empty).Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                cleaned = cleaned.Replace(c, '_');
            }

            cleaned = cleaned.Replace(' ', '_');
            // The loop repeats until no double underscore remains, because one Replace pass turns
            // "___" into "__".
            while (cleaned.Contains("__"))
            {
                cleaned = cleaned.Replace("__", "_");
            }

            cleaned = cleaned.Trim('_');

            // Truncation can expose a trailing underscore, hence the second trim; the result may
            // then be shorter than 40.
            if (cleaned.Length > 40)
            {
                cleaned = cleaned.Substring(0, 40).Trim('_');
            }

            return cleaned.Length == 0 ? "company" : cleaned;
        }

        /// <summary>
        /// Exports the current database into a replayable SQL file, then
        /// appends row-count and table manifests so the result can be proven
        /// against the live catalog later.
        /// </summary>
        public static void ExportToFile(string connectionString, string filePath)
        {
            // Only the path is checked here; EnsureUtf8 validates the connection string.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("مسار ملف النسخة الاحتياطية غير مهيأ.", nameof(filePath));
            }

            string connWithUtf8 = EnsureUtf8(connectionString);

            using (MySqlConnection con = new MySqlConnection(connWithUtf8))
            using (MySqlCommand cmd = new MySqlCommand())
            {
                con.Open();
                cmd.Connection = con;
                // Zero removes the command time limit, so long-running export and count queries
                // are not cut off.
                cmd.CommandTimeout = 0;

                // The session settings are made through the same command that MySqlBackup receives
                // below.
                DisableForeignKeyChecks(cmd);

                // Strict mode is switched off for the export. It is restored on success just after
                // the export, or in the finally block on failure.
                cmd.CommandText = "SET SESSION innodb_strict_mode = 0";
                cmd.ExecuteNonQuery();
                // Applies to transactions started afterwards on this session.
                cmd.CommandText = "SET SESSION TRANSACTION ISOLATION LEVEL REPEATABLE READ";
                cmd.ExecuteNonQuery();

                bool exported = false;
                try
                {
                    // Parallel processing is disabled so the export runs sequentially on the
                    // command passed in.
                    var backup = new MySqlBackup(cmd)
                    {
                        ExportInfo = { EnableParallelProcessing = false }
                    };
                    backup.ExportToFile(filePath);

                    cmd.CommandText = "SET SESSION innodb_strict_mode = 1";
                    cmd.ExecuteNonQuery();
                    // This is set before the manifest is appended. If only the trailer step fails,
                    // strict mode has already been restored and the finally block does not repeat
                    // it.
                    exported = true;

                    // Runs on the same open connection once the dump file is written.
                    AppendIntegrityManifest(filePath, con);
                }
                finally
                {
                    // Restoring settings is best effort: a broken or disposed connection raises
                    // one of the caught exceptions, which are ignored so the original error keeps
                    // propagating.
                    if (!exported)
                    {
                        try { cmd.CommandText = "SET SESSION innodb_strict_mode = 1"; cmd.ExecuteNonQuery(); }
                        catch (MySqlException) { }
                        catch (ObjectDisposedException) { }
                        catch (InvalidOperationException) { }
                    }

                    // Foreign-key checks are re-enabled on every path, success or failure.
                    try { cmd.CommandText = "SET SESSION FOREIGN_KEY_CHECKS = 1"; cmd.ExecuteNonQuery(); }
                    catch (MySqlException) { }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                }
            }
        }

        /// <summary>
        /// Appends a trailer with the schema manifest and per-table row counts so
        /// a restored database can be cross-checked against the dump it came from.
        /// </summary>
        private static void AppendIntegrityManifest(string filePath, MySqlConnection con)
        {
            // The trailer records the number of base tables, row counts for the IntegrityTables
            // that exist, and per-shape object counts from LiveSchemaObjects.
            long totalTables = 0;
            Dictionary<string, long> tableCounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, HashSet<string>> objects;

            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = con;
                cmd.CommandTimeout = 0;

                cmd.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_type='BASE TABLE'";
                totalTables = Convert.ToInt64(cmd.ExecuteScalar());

                List<string> tableList = new List<string>();
                cmd.CommandText = "SELECT TABLE_NAME FROM information_schema.tables WHERE table_schema=DATABASE() AND table_type='BASE TABLE'";
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        tableList.Add(Convert.ToString(dr[0]));
                    }
                }

                // Only IntegrityTables present in the schema are counted; absent ones are left out
                // of the trailer rather than written as zero. Names are backtick-quoted with
                // embedded backticks doubled.
                foreach (string tbl in IntegrityTables)
                {
                    if (tableList.Contains(tbl, StringComparer.OrdinalIgnoreCase))
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM `" + tbl.Replace("`", "``") + "`";
                        tableCounts[tbl] = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                }
            }

            // LiveSchemaObjects always fills all five shape keys, so the indexing below finds
            // every key even for an empty schema.
            objects = LiveSchemaObjects(con);

            StringBuilder manifest = new StringBuilder();
            manifest.Append(Environment.NewLine);
            manifest.Append("-- DAQIQ_BACKUP_INTEGRITY ")
                .Append(new string('=', 60))
                .Append(Environment.NewLine);
            manifest.Append("-- يحتوي على بيانات وهيكل قاعدة البيانات لغرض التحقق القانوني من سلامة النسخة الاحتياطية." + Environment.NewLine);
            // These key names must match ManifestKey, which VerifyImportedSchema uses to look the
            // counts up again.
            manifest.Append(SchemaManifestMarker)
                .Append(" tables=").Append(objects[SH.Table].Count.ToString(CultureInfo.InvariantCulture))
                .Append(" views=").Append(objects[SH.View].Count.ToString(CultureInfo.InvariantCulture))
                .Append(" routines=").Append(objects[SH.Routine].Count.ToString(CultureInfo.InvariantCulture))
                .Append(" triggers=").Append(objects[SH.Trigger].Count.ToString(CultureInfo.InvariantCulture))
                .Append(" events=").Append(objects[SH.Evt].Count.ToString(CultureInfo.InvariantCulture))
                .Append(Environment.NewLine);
            // Example completion line: "-- DAQIQ_BACKUP_COMPLETE tables=42 auth=3 accounts=120".
            // ReadCompletion splits on spaces and '=', so a counted table name must contain
            // neither and must not be "tables".
            manifest.Append(CompletionMarker).Append(" tables=").Append(totalTables.ToString(CultureInfo.InvariantCulture));

            foreach (KeyValuePair<string, long> kv in tableCounts)
            {
                manifest.Append(' ').Append(kv.Key).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }

            manifest.Append(Environment.NewLine);

            // Written without a byte-order mark, so no marker bytes land in the middle of the
            // file. The trailer must fit in the last 8192 bytes that ReadCompletion and
            // ReadSchemaManifest read.
            File.AppendAllText(filePath, manifest.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Reads the completion marker and per-table row-count trailer from a
        /// backup file. Only the tail of the file is read, so a large dump
        /// is inspected the same way as a small one.
        /// </summary>
        public static BackupCompletion ReadCompletion(string sqlFilePath)
        {
            // An empty path, a missing file or an empty tail all return a BackupCompletion with
            // both flags false and no counts.
            BackupCompletion info = new BackupCompletion();
            if (string.IsNullOrWhiteSpace(sqlFilePath) || !File.Exists(sqlFilePath))
            {
                return info;
            }

            string tail = ReadTail(sqlFilePath, 8192);
            if (string.IsNullOrEmpty(tail))
            {
                return info;
            }

            // The second marker is only recorded as a flag; its content is not parsed.
            if (tail.IndexOf("-- ZENDAREL_SQL_EXPORT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                info.HasExporterTrailer = true;
            }

            // LastIndexOf picks the final completion marker when the tail contains more than one.
            int at = tail.LastIndexOf(CompletionMarker, StringComparison.Ordinal);
            if (at < 0)
            {
                return info;
            }

            int eol = tail.IndexOf('\n', at);
            // The marker line runs to the next '\n' or to the end of the tail; the split below
            // drops a trailing '\r'.
            string markerLine = eol < 0 ? tail.Substring(at) : tail.Substring(at, eol - at);

            info.HasDaqiqTrailer = true;

            foreach (string tok in markerLine.Substring(CompletionMarker.Length).Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = tok.IndexOf('=');
                // Tokens with no '=', or with '=' first or last, are skipped, as are values that
                // don't parse as a long. Example: "tables=42" sets TableCount to 42, and "auth=3"
                // adds RowCounts["auth"] = 3.
                if (eq <= 0 || eq == tok.Length - 1)
                {
                    continue;
                }

                string key = tok.Substring(0, eq);
                long count;
                if (long.TryParse(tok.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                {
                    if (string.Equals(key, "tables", StringComparison.OrdinalIgnoreCase))
                    {
                        info.TableCount = count;
                    }
                    else
                    {
                        info.RowCounts[key] = count;
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Reads at most the final bytes of the file, or the whole file when it is shorter, while
        /// allowing other handles to keep it open for writing. The start offset can fall inside a
        /// multi-byte UTF-8 character, which then decodes as a replacement character; the ASCII
        /// markers the callers search for are unaffected. Only the bytes actually read are decoded.
        /// </summary>
        private static string ReadTail(string path, int bytes)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long start = Math.Max(0, fs.Length - bytes);
                fs.Seek(start, SeekOrigin.Begin);
                byte[] buf = new byte[fs.Length - start];
                int n = fs.Read(buf, 0, buf.Length);
                return new UTF8Encoding(false).GetString(buf, 0, n);
            }
        }

        /// <summary>
        /// Compares the completion trailer of a backup file against a live
        /// row-count snapshot and reports every table whose count changed or
        /// disappeared. Returns null when the two match or when the file has
        /// no trailer to verify against.
        /// </summary>
        public static string DescribeCompletionMismatch(BackupCompletion declared, Dictionary<string, long> actual)
        {
            // Null inputs and files without this engine's trailer return null, as does a trailer
            // with no row counts. The result alone therefore doesn't tell "matches" apart from
            // "nothing to check".
            if (declared == null || !declared.HasDaqiqTrailer || actual == null)
            {
                return null;
            }

            if (declared.RowCounts.Count == 0)
            {
                return null;
            }

            List<string> problems = new List<string>();
            // Only tables named in the trailer are checked; extra tables in the live snapshot are
            // ignored. Counts are formatted with N0 in the current culture.
            foreach (KeyValuePair<string, long> kv in declared.RowCounts)
            {
                long now;
                if (!actual.TryGetValue(kv.Key, out now))
                {
                    problems.Add(kv.Key + ": الملف يحتوي " + kv.Value.ToString("N0") + " صفاً بينما الجدول غير موجود في قاعدة البيانات الحالية.");
                }
                else if (now != kv.Value)
                {
                    problems.Add(kv.Key + ": الملف يحتوي " + kv.Value.ToString("N0") + " صفاً بينما قاعدة البيانات الحالية تحتوي " + now.ToString("N0") + " صفاً.");
                }
            }

            if (problems.Count == 0)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            foreach (string p in problems)
            {
                // Each problem becomes one bulleted line, with newlines between lines and none
                // after the last.
                if (sb.Length > 0)
                {
                    sb.Append(Environment.NewLine);
                }

                sb.Append("• ").Append(p);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Restores the database from a SQL dump statement by statement, with
        /// foreign-key checks off during the import and back on afterwards,
        /// then verifies that every object the script created exists.
        /// </summary>
        public static void ImportFromFile(string connectionString, string sqlFilePath)
        {
            if (string.IsNullOrWhiteSpace(sqlFilePath))
            {
                throw new ArgumentException("ملف النسخة الاحتياطية غير محدد.", nameof(sqlFilePath));
            }

            if (!File.Exists(sqlFilePath))
            {
                throw new FileNotFoundException("ملف النسخة الاحتياطية غير موجود.", sqlFilePath);
            }

            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(EnsureUtf8(connectionString));
            // A dump that still carries user-variable assignments must not abort the import.
            csb.AllowUserVariables = true;

            // Holds the net set of objects the script leaves behind, built only from statements
            // that executed successfully.
            ScriptObjectSet created = new ScriptObjectSet();

            using (MySqlConnection con = new MySqlConnection(csb.ConnectionString))
            using (MySqlCommand cmd = new MySqlCommand())
            {
                con.Open();
                cmd.Connection = con;
                cmd.CommandTimeout = 0;

                // Foreign-key checks stay off while statements run, so tables and rows may arrive
                // in any order.
                DisableForeignKeyChecks(cmd);

                // SET NAMES utf8mb4 makes the session character set match the UTF-8 dump text.
                cmd.CommandText = "SET NAMES utf8mb4";
                cmd.ExecuteNonQuery();
                try
                {
                    foreach (DaqiqSqlScriptReader.Statement stmt in DaqiqSqlScriptReader.ReadFile(sqlFilePath))
                    {
                        string kind;
                        string name;
                        bool isCreate;
                        // Classification reads the raw statement text, before DEFINER clauses are
                        // stripped.
                        bool identified = DaqiqSqlScriptReader.TryClassify(stmt.Text, out kind, out name, out isCreate);

                        cmd.CommandText = StripDefinerClauses(stmt.Text);
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (MySqlException ex)
                        {
                            // The MySQL error becomes the inner exception. The message gives the
                            // statement's ordinal and starting line and, when the statement was
                            // classified, its object kind and name. Processing stops at the first
                            // failing statement.
                            throw new InvalidOperationException(
                                "فشل تنفيذ العبارة رقم " + stmt.Index.ToString("N0", CultureInfo.InvariantCulture)
                                    + " (بدءاً من السطر " + stmt.LineNumber.ToString("N0", CultureInfo.InvariantCulture) + ")"
                                    + (identified ? ": " + ObjectKindLabel(kind) + " «" + name + "»" : string.Empty)
                                    + " — ألغي استيراد النسخة الاحتياطية بأكمله ولم يتغير شيء في قاعدة البيانات.",
                                ex);
                        }

                        // Recorded only after success, so a failing statement never enters the
                        // expected set.
                        if (identified)
                        {
                            created.Apply(kind, name, isCreate);
                        }
                    }
                }
                finally
                {
                    // Checks are re-enabled whether the loop finished or threw; schema
                    // verification runs only after a complete loop.
                    cmd.CommandText = "SET SESSION FOREIGN_KEY_CHECKS = 1";
                    cmd.ExecuteNonQuery();
                }

                // The schema manifest is read from the same file and compared with the live
                // catalog on this connection; missing objects make this throw.
                VerifyImportedSchema(con, created, ReadSchemaManifest(sqlFilePath));
            }
        }

        /// <summary>
        /// Maps a shape key to its singular Arabic label for error messages; unrecognised kinds get
        /// a generic label. The comparison is exact and case-sensitive.
        /// </summary>
        private static string ObjectKindLabel(string kind)
        {
            if (kind == SH.Table) return "الجدول";
            if (kind == SH.View) return "العرض";
            if (kind == SH.Routine) return "الإجراء/الدالة";
            if (kind == SH.Trigger) return "المشغل";
            if (kind == SH.Evt) return "الحدث المجدول";
            return "العنصر";
        }

        /// <summary>
        /// Plural counterpart of ObjectKindLabel, used in VerifyImportedSchema messages.
        /// </summary>
        private static string ObjectKindPluralLabel(string kind)
        {
            if (kind == SH.Table) return "الجداول";
            if (kind == SH.View) return "العروض";
            if (kind == SH.Routine) return "الإجراءات/الدوال";
            if (kind == SH.Trigger) return "المشغلات";
            if (kind == SH.Evt) return "الأحداث المجدولة";
            return "العناصر";
        }

        /// <summary>
        /// Translates a shape key into the key AppendIntegrityManifest writes on the schema line,
        /// for example ROUTINE to "routines"; any other kind falls back to lower case.
        /// </summary>
        private static string ManifestKey(string kind)
        {
            if (kind == SH.Table) return "tables";
            if (kind == SH.View) return "views";
            if (kind == SH.Routine) return "routines";
            if (kind == SH.Trigger) return "triggers";
            if (kind == SH.Evt) return "events";
            return kind.ToLowerInvariant();
        }

        /// <summary>Names of every object in the connected schema, grouped by shape.</summary>
        public static Dictionary<string, HashSet<string>> LiveSchemaObjects(MySqlConnection con)
        {
            // All five shape keys are created up front so callers can index any shape without
            // checking; names compare case-insensitively.
            Dictionary<string, HashSet<string>> objects = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string shape in new[] { SH.Table, SH.View, SH.Routine, SH.Trigger, SH.Evt })
            {
                objects[shape] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = con;
                cmd.CommandTimeout = 0;

                cmd.CommandText = "SELECT TABLE_NAME, TABLE_TYPE FROM information_schema.tables WHERE table_schema=DATABASE() ORDER BY TABLE_NAME";
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // A TABLE_TYPE containing VIEW, such as VIEW or SYSTEM VIEW, is filed as a
                        // view; every other type, BASE TABLE included, counts as a table. This
                        // count can therefore differ from the BASE TABLE-only total on the
                        // completion line.
                        string type = (Convert.ToString(dr[1], CultureInfo.InvariantCulture) ?? string.Empty).IndexOf("VIEW", StringComparison.OrdinalIgnoreCase) >= 0 ? SH.View : SH.Table;
                        objects[type].Add(Convert.ToString(dr[0], CultureInfo.InvariantCulture));
                    }
                }

                // Procedures and functions share one set, so a procedure and a function with the
                // same name count once.
                cmd.CommandText = "SELECT ROUTINE_NAME FROM information_schema.routines WHERE routine_schema=DATABASE()";
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        objects[SH.Routine].Add(Convert.ToString(dr[0], CultureInfo.InvariantCulture));
                    }
                }

                cmd.CommandText = "SELECT TRIGGER_NAME FROM information_schema.triggers WHERE trigger_schema=DATABASE()";
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        objects[SH.Trigger].Add(Convert.ToString(dr[0], CultureInfo.InvariantCulture));
                    }
                }

                cmd.CommandText = "SELECT EVENT_NAME FROM information_schema.events WHERE event_schema=DATABASE()";
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        objects[SH.Evt].Add(Convert.ToString(dr[0], CultureInfo.InvariantCulture));
                    }
                }
            }

            return objects;
        }

        /// <summary>
        /// The schema manifest an export appends to every dump: per-shape
        /// object counts, so a restore can be checked for completeness.
        /// </summary>
        public static Dictionary<string, long> ReadSchemaManifest(string sqlFilePath)
        {
            // Returns an empty dictionary when the file is missing or the marker is absent;
            // VerifyImportedSchema then skips the count check.
            if (string.IsNullOrWhiteSpace(sqlFilePath) || !File.Exists(sqlFilePath))
            {
                return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }

            string tail = ReadTail(sqlFilePath, 8192);
            Dictionary<string, long> result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            int at = tail.LastIndexOf(SchemaManifestMarker, StringComparison.Ordinal);
            if (at < 0)
            {
                return result;
            }

            int eol = tail.IndexOf('\n', at);
            string line = eol < 0 ? tail.Substring(at) : tail.Substring(at, eol - at);
            // Example: " tables=40 views=2 routines=0 triggers=1 events=0" yields five entries
            // keyed by those lower-case names; malformed tokens are skipped.
            foreach (string tok in line.Substring(SchemaManifestMarker.Length).Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = tok.IndexOf('=');
                long n;
                if (eq > 0 && eq != tok.Length - 1 && long.TryParse(tok.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                {
                    result[tok.Substring(0, eq)] = n;
                }
            }

            return result;
        }

        /// <summary>
        /// Cross-checks a finished restore against what the SQL itself said
        /// it created. Every table, view, routine, trigger, and event the
        /// script introduced must exist afterwards, and the database must hold
        /// at least as many objects of each shape as the dump's recorded
        /// manifest.
        /// </summary>
        public static void VerifyImportedSchema(MySqlConnection con, ScriptObjectSet expected, Dictionary<string, long> manifest)
        {
            // The live catalog is read once and then compared shape by shape.
            Dictionary<string, HashSet<string>> live = LiveSchemaObjects(con);
            List<string> problems = new List<string>();

            foreach (string shape in new[] { SH.Table, SH.View, SH.Routine, SH.Trigger, SH.Evt })
            {
                // A null expected set is treated as empty, which leaves only the manifest count
                // check.
                HashSet<string> want = expected == null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : expected.Of(shape);
                HashSet<string> got = live[shape];
                // Collects names the script created but the database lacks, sorted
                // case-insensitively. At most ten are listed; with 13 missing, ten names are
                // followed by a note of 3 more.
                List<string> missing = want.Where(n => !got.Contains(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                if (missing.Count > 0)
                {
                    problems.Add(ObjectKindPluralLabel(shape) + " المفقودة (" + want.Count.ToString("N0", CultureInfo.InvariantCulture) + " في الملف، " + (want.Count - missing.Count).ToString("N0", CultureInfo.InvariantCulture) + " غائباً بعد الاستيراد): "
                        + string.Join("، ", missing.Take(10)) + (missing.Count > 10 ? " …و" + (missing.Count - 10).ToString(CultureInfo.InvariantCulture) + " غيرها" : string.Empty) + ".");
                    // A shape with missing names skips the count check, so it yields a single
                    // problem line.
                    continue;
                }

                long needed;
                // The manifest sets a minimum: more live objects than recorded pass, fewer fail.
                // Example: views=5 in the file against 4 live views is reported.
                if (manifest != null && manifest.TryGetValue(ManifestKey(shape), out needed) && got.Count < needed)
                {
                    problems.Add(ObjectKindPluralLabel(shape) + " (عدد " + needed.ToString("N0", CultureInfo.InvariantCulture) + " مسجلاً في ملف النسخة الاحتياطية، بينما عدد " + got.Count.ToString("N0", CultureInfo.InvariantCulture) + " موجوداً بعد الاستيراد).");
                }
            }

            if (problems.Count == 0)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("فشل التحقق من سلامة الهيكيل المستورد. لم يُكمل معالجة:");
            foreach (string p in problems)
            {
                sb.Append(Environment.NewLine).Append("• ").Append(p);
            }

            // Every problem is collected before throwing, so one exception reports all shapes at
            // once.
            throw new InvalidOperationException(sb.ToString());
        }

        /// <summary>
        /// Captures a COUNT(*) snapshot of the integrity tables so the caller
        /// can diff it against a backup's trailer or against another snapshot
        /// taken after a restore.
        /// </summary>
        public static Dictionary<string, long> LiveTableRowCounts(string connectionString)
        {
            // Uses the same base-table list and IntegrityTables filter as AppendIntegrityManifest,
            // so the keys line up with a trailer's RowCounts. A table absent here is reported as
            // missing by DescribeCompletionMismatch.
            Dictionary<string, long> counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            using (MySqlConnection con = new MySqlConnection(EnsureUtf8(connectionString)))
            using (MySqlCommand cmd = new MySqlCommand())
            {
                con.Open();
                cmd.Connection = con;
                cmd.CommandTimeout = 0;

                List<string> tableList = new List<string>();
                cmd.CommandText = "SELECT TABLE_NAME FROM information_schema.tables WHERE table_schema=DATABASE() AND table_type='BASE TABLE'";
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        tableList.Add(Convert.ToString(dr[0]));
                    }
                }

                foreach (string tbl in IntegrityTables)
                {
                    if (tableList.Contains(tbl, StringComparer.OrdinalIgnoreCase))
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM `" + tbl.Replace("`", "``") + "`";
                        counts[tbl] = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                }
            }

            return counts;
        }

        /// <summary>
        /// Lists the tables of the first snapshot whose row counts differ in the
        /// second one or that are missing from it. Returns null when nothing differs.
        /// </summary>
        public static string DescribeRowCountDifferences(Dictionary<string, long> before, Dictionary<string, long> after)
        {
            if (before == null || after == null)
            {
                return null;
            }

            List<string> problems = new List<string>();

            // Only tables in the first snapshot are checked; a table that exists only in the
            // second is not reported. Either snapshot being null returns null.
            foreach (KeyValuePair<string, long> kv in before)
            {
                long now;
                if (!after.TryGetValue(kv.Key, out now))
                {
                    problems.Add(kv.Key + ": كان عدد صفوفه " + kv.Value.ToString("N0") + " قبل الاستيراد ثم غاب الجدول بعده.");
                }
                else if (now != kv.Value)
                {
                    problems.Add(kv.Key + ": عدد الصفوف قبل الاستيراد " + kv.Value.ToString("N0") + " وبعده " + now.ToString("N0") + ".");
                }
            }

            if (problems.Count == 0)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            foreach (string p in problems)
            {
                if (sb.Length > 0)
                {
                    sb.Append(Environment.NewLine);
                }

                sb.Append("• ").Append(p);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Clears the pooled connections and the cached schema snapshot so
        /// readers see the restored catalog.
        /// </summary>
        public static void InvalidateSessionSchemaCache()
        {
            try
            {
                // Clearing the pools makes later opens start fresh connections; failures here are
                // ignored.
                MySqlConnection.ClearAllPools();
            }
            catch (MySqlException) { }
            catch (InvalidOperationException) { }

            try
            {
                // A failed cache refresh is logged rather than thrown, so the restore itself is
                // not reported as failed.
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    DaqiqSchemaProbeCache.InvalidateSnapshot(db);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Database,
                    "فشل تحديث ذاكرة مخطط قاعدة البيانات بعد استعادة النسخة الاحتياطية",
                    null,
                    string.Empty,
                    "المخطط قد يبقى على اللقطة قبل الاستعادة حتى إعادة تشغيل البرنامج.",
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
        }

        /// <summary>
        /// Parsed result of ReadCompletion; a new instance has both flags false, TableCount zero
        /// and an empty, case-insensitive RowCounts.
        /// </summary>
        public sealed class BackupCompletion
        {
            /// <summary>True when the file carries the completion marker our exporter writes after the dump finishes.</summary>
            public bool HasDaqiqTrailer;

            /// <summary>True when the file carries the exporter's own trailer.</summary>
            public bool HasExporterTrailer;

            /// <summary>
            /// Holds the value of the "tables=" token, the base-table count at export; it stays
            /// zero when the token is absent.
            /// </summary>
            public long TableCount;
            public Dictionary<string, long> RowCounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// True when either trailer is present; CreateVerifiedPreClosingBackup also requires
            /// HasDaqiqTrailer.
            /// </summary>
            public bool IsComplete { get { return HasDaqiqTrailer || HasExporterTrailer; } }
        }

        /// <summary>Tables whose row counts are recorded in and checked against the backup trailer.</summary>
        public static readonly string[] IntegrityTables = { "auth", "companies", "accounts", "journal", "journal_lines", "account_balances", "costcenters", "costcenters_balances", "currencies", "currency_rates", "segmentation", "segmentation_balances" };

        /// <summary>
        /// Tracks, per object kind, the names a script leaves behind: a create adds the name, and a
        /// classified statement with isCreate false removes it. Example: CREATE TABLE t followed by
        /// DROP TABLE t leaves t out of the expected set.
        /// </summary>
        public sealed class ScriptObjectSet
        {
            public void Apply(string kind, string name, bool isCreate)
            {
                HashSet<string> set;
                // Kinds are added on first use, and both kinds and names compare
                // case-insensitively.
                if (!Names.TryGetValue(kind, out set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    Names[kind] = set;
                }

                if (isCreate)
                {
                    set.Add(name);
                }
                else
                {
                    set.Remove(name);
                }
            }

            public HashSet<string> Of(string kind)
            {
                HashSet<string> set;
                // An unknown kind returns a fresh empty set that is not stored, so changing it
                // doesn't affect the tracker.
                return Names.TryGetValue(kind, out set) ? set : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            public readonly Dictionary<string, HashSet<string>> Names = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Keys of the schema object shapes.</summary>
        private static class SH
        {
            /// <summary>
            /// These are the shape keys used throughout the class. The label methods compare them
            /// exactly, so a classifier kind gets a specific label only in this same casing.
            /// </summary>
            public const string Table = "TABLE";
            public const string View = "VIEW";
            public const string Routine = "ROUTINE";
            public const string Trigger = "TRIGGER";
            public const string Evt = "EVENT";
        }
    }
}
