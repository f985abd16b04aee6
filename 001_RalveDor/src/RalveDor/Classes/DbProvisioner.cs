/*
 * Creates, drops, lists and upgrades MySQL databases, and loads SQL template scripts into them. An
 * import reads the script and puts in the target database name. It then splits the script into
 * statements on the active DELIMITER, ignoring delimiters inside quotes and comments, and runs
 * each statement in order on one admin connection. Afterwards it recreates the schema's views and
 * triggers and fails if the definer checks still find matches. Progress goes to an optional
 * callback, with a running count that covers procedures, functions and triggers only. An upgrade
 * picks a template by whether the target already holds certificate rows, imports it through a new
 * instance built on the target's connection string, and then stamps the version row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>
    /// كلاس خدمات لإدارة قواعد البيانات في MySQL.
    /// يوفر وظائف لإنشاء قواعد بيانات جديدة واستيراد قوالب SQL.
    /// </summary>
    public class DbProvisioner
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string FileMelroliaDaqSql = nameof(FileMelroliaDaqSql);
        public const string FileSynDaqDaqSqlDump = nameof(FileSynDaqDaqSqlDump);
        // Official schema file names the hybrid station names; their text was not shipped: each is its own name.

        private const int MetadataCommandTimeoutSeconds = 60;
        /// <summary>
        /// The import timeout is also used as the connection timeout and default command timeout in
        /// the admin connection string. The view timeout covers the DDL that recreates views and
        /// triggers and the DROP TRIGGER statements.
        /// </summary>
        private const int ImportCommandTimeoutSeconds = 600;
        private const int ViewCommandTimeoutSeconds = 300;

        /// <summary>
        /// Built once in the constructor and used by every instance method. It carries the raised
        /// timeouts and AllowUserVariables only when the builder could parse the string given.
        /// </summary>
        private readonly string _adminConnStr;

        /// <summary>
        /// A null string throws before any tuning. Any other string is accepted, even one the
        /// builder rejects.
        /// </summary>
        public DbProvisioner(string adminConnStr)
        {
            _adminConnStr = EnsureAdminImportConnectionString(adminConnStr ?? throw new ArgumentNullException(nameof(adminConnStr)));
        }

        /// <summary>
        /// يضيف خصائص اتصال الإدارة اللازمة لاستيراد ملفات التثبيت الكبيرة:
        /// AllowUserVariables لعرض الـ views، وزمن مهلة اتصال/أوامر أكبر من الافتراضي.
        /// </summary>
        private static string EnsureAdminImportConnectionString(string adminConnStr)
        {
            // If the builder rejects the string or a key, the caller's string is returned
            // unchanged. The instance then runs with the driver's defaults instead of the longer
            // timeouts, and no exception reaches the constructor.
            try
            {
                var b = new MySqlConnectionStringBuilder(adminConnStr);
                b["AllowUserVariables"] = true;
                b["DefaultCommandTimeout"] = ImportCommandTimeoutSeconds;
                // ConnectionTimeout is unsigned, so the 600-second constant is cast. A connection
                // attempt may therefore wait up to ten minutes before failing.
                b.ConnectionTimeout = (uint)ImportCommandTimeoutSeconds;
                return b.ConnectionString;
            }
            catch (ArgumentException) { return adminConnStr; }
            catch (FormatException) { return adminConnStr; }
            catch (MySqlException) { return adminConnStr; }
        }

        /// <summary>
        /// Blank names count as system schemas, so ListDatabases drops them. The four built-in
        /// MySQL schemas are matched case-insensitively, so "MySQL" is excluded as well.
        /// </summary>
        internal static bool IsSystemSchemaName(string dbName)
        {
            if (string.IsNullOrWhiteSpace(dbName)) return true;
            return dbName.Equals("mysql", StringComparison.OrdinalIgnoreCase)
                   || dbName.Equals("information_schema", StringComparison.OrdinalIgnoreCase)
                   || dbName.Equals("performance_schema", StringComparison.OrdinalIgnoreCase)
                   || dbName.Equals("sys", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// شركات عداد حقيقية: {شهر رقم}_{سنة}_{شركة عداد}، مثل 1_2026_qu.
        /// قوالب من نوع 2026_1 (سنة_شهر بالترتيب المعكوس) لا تُعاد كأن كل منها شركة عداد مستقلة.
        /// </summary>
        internal static bool IsManagedDatabaseName(string dbName)
        {
            // Null is trimmed to empty and rejected. Accepted forms are month_year_aq/qu with
            // month 1–12, an optional leading zero and a four-digit year (e.g. "1_2026_qu",
            // "01_2026_AQ"), or aq/qu_year_month (e.g. "qu_2026_3"). "13_2026_qu" fails because
            // neither month branch matches "13", and "2026_1" matches neither form.
            string name = (dbName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
                return false;

            return System.Text.RegularExpressions.Regex.IsMatch(
                       name,
                       @"^(0?[1-9]|1[0-2])_\d{4}_(aq|qu)$",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                   || System.Text.RegularExpressions.Regex.IsMatch(
                       name,
                       @"^(aq|qu)_\d{4}_\d{1,2}$",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>يرجع قائمة قواعد البيانات الموجودة في السيرفر</summary>
        public List<string> ListDatabases(string nameLike = null)
        {
            // Three selection modes. A nameLike equal to PrefixAll keeps every non-system schema.
            // Any other non-blank nameLike is used as a case-insensitive prefix. Null or blank
            // keeps names that start with PrefixAq or that pass IsManagedDatabaseName.
            var result = new List<string>();
            bool includeAll = string.Equals(
                (nameLike ?? string.Empty).Trim(),
                RalveDor.Models.MelroliaDatabaseNaming.PrefixAll,
                StringComparison.Ordinal);
            // Trailing '%' wildcards are stripped, so a LIKE-style "qu_%" becomes the plain prefix
            // "qu_". StartsWith then treats '_' literally rather than as a single-character
            // wildcard.
            string prefixFilter = (!string.IsNullOrWhiteSpace(nameLike) && !includeAll)
                ? nameLike.Trim().TrimEnd('%')
                : null;

            using (var conn = new MySqlConnection(_adminConnStr))
            {
                // The connection is opened through the tuner with up to 20 retries. A server that
                // is still starting does not make the listing fail at once.
                MelroliaDbConnectionTuner.OpenSafe(conn, maxRetries: 20);
                using (var cmd = new MySqlCommand("SHOW DATABASES", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string name = r.GetString(0);
                        if (string.IsNullOrWhiteSpace(name) || IsSystemSchemaName(name))
                            continue;

                        bool matches;
                        if (includeAll)
                            matches = true;
                        else if (prefixFilter != null)
                            matches = name.StartsWith(prefixFilter, StringComparison.OrdinalIgnoreCase);
                        else
                            matches = name.StartsWith(
                                        RalveDor.Models.MelroliaDatabaseNaming.PrefixAq,
                                        StringComparison.OrdinalIgnoreCase)
                                  || IsManagedDatabaseName(name);

                        // Duplicates that differ only in case are kept once, and the first
                        // spelling wins. The linear Exists scan keeps this quadratic in the number
                        // of schemas.
                        if (matches && !result.Exists(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)))
                            result.Add(name);
                    }
                }
                // Sorted case-insensitively, so callers get a stable order whatever order SHOW
                // DATABASES returned.
                result.Sort(StringComparer.OrdinalIgnoreCase);
                return result;
            }
        }

        /// <summary>
        /// Blocks a new company database once the licence limit is reached. If the limit cannot be
        /// read, the error is logged and creation proceeds.
        /// </summary>
        private void EnsureCompanyDatabaseQuotaAvailable(string dbName)
        {
            int max;
            try
            {
                max = global::App.LicenseManager2.GetMaxDatabases();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Security,
                    "DbProvisioner.EnsureCompanyDatabaseQuotaAvailable",
                    null,
                    "DbProvisioner",
                    "read_quota",
                    null,
                    "license_limit",
                    dbName,
                    MelroliaErrorSeverity.Error);
                return;
            }

            // A limit of zero or below means no limit is enforced.
            if (max <= 0)
                return;

            int businessCount;
            string countError;
            // If the count cannot be taken, the check is skipped and creation proceeds. countError
            // is not surfaced.
            if (!MasterDirectoryService.TryCountBusinessDatabases(_adminConnStr, out businessCount, out countError))
                return;

            // Example: max 3 with businessCount 2 returns here. With businessCount 3 the code goes
            // on to the existence check.
            if (businessCount < max)
                return;

            // At or over the limit, a name that already exists on the server is still allowed,
            // because CREATE DATABASE IF NOT EXISTS then adds nothing. With max 3, count 3 and a
            // new name, the exception below is thrown.
            var existingDbs = ListDatabases();
            if (existingDbs != null)
            {
                for (int i = 0; i < existingDbs.Count; i++)
                {
                    if (string.Equals(existingDbs[i], dbName, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }

            throw new InvalidOperationException(
                "حدّ قواعد شركات العدادات في رقم السيرفر مكتمل (" + max + ") وعدد القواعد الحالية: " + businessCount + ". ولا يمكن إضافة قاعدة جديدة." +
                Environment.NewLine +
                "للتغيير والإضافة تواصل مع الدعم الفني.");
        }

        /// <summary>
        /// إنشاء قاعدة بيانات فارغة إذا لم تكن موجودة مسبقًا.
        /// </summary>
        public void CreateDatabase(string dbName, string charset = "utf8mb4", string collate = "utf8mb4_unicode_ci", Action<DbProvisionProgressInfo> progress = null)
        {
            if (string.IsNullOrWhiteSpace(dbName)) throw new ArgumentException("اسم قاعدة البيانات فارغ");
            ValidateDatabaseName(dbName);
            // Charset and collation are interpolated directly into the CREATE statement, so only
            // letters, digits and underscores are accepted. Null becomes empty and fails the
            // pattern.
            if (!System.Text.RegularExpressions.Regex.IsMatch(charset ?? string.Empty, @"^[A-Za-z0-9_]+$")
                || !System.Text.RegularExpressions.Regex.IsMatch(collate ?? string.Empty, @"^[A-Za-z0-9_]+$"))
                throw new ArgumentException("ترميز أو ترتيب قاعدة البيانات غير صالح");
            // The quota check runs before the Preparing callback. A rejected request never reports
            // that creation started.
            EnsureCompanyDatabaseQuotaAvailable(dbName);

            if (progress != null)
            {
                progress(new DbProvisionProgressInfo
                {
                    Stage = DbProvisionProgressStage.Preparing,
                    DatabaseName = dbName,
                    Message = "جاري إنشاء قاعدة بيانات: " + dbName + " ..."
                });
            }

            using (var conn = new MySqlConnection(_adminConnStr))
            {
                // استخدام الاتصال الآمن مع إعادة المحاولة
                MelroliaDbConnectionTuner.OpenSafe(conn, maxRetries: 20);
                // IF NOT EXISTS makes a repeat call a no-op. An existing database keeps its own
                // charset and collation even when different ones are passed.
                using (var cmd = new MySqlCommand($"CREATE DATABASE IF NOT EXISTS `{dbName}` CHARACTER SET {charset} COLLATE {collate};", conn))
                {
                    cmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                    cmd.ExecuteNonQuery();

                    if (progress != null)
                    {
                        progress(new DbProvisionProgressInfo
                        {
                            Stage = DbProvisionProgressStage.DatabaseCreated,
                            DatabaseName = dbName,
                            Message = "تم إنشاء قاعدة البيانات: " + dbName + "."
                        });
                    }
                }
            }
        }

        /// <summary>
        /// حذف قاعدة بيانات إن كانت موجودة (لاستخدامها عند فشل الاستيراد).
        /// </summary>
        public void DropDatabaseIfExists(string dbName)
        {
            ValidateDatabaseName(dbName);

            using (var conn = new MySqlConnection(_adminConnStr))
            {
                MelroliaDbConnectionTuner.OpenSafe(conn, maxRetries: 20);
                // The name has passed ValidateDatabaseName before it is placed between backticks.
                // A missing database is not an error.
                using (var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{dbName}`;", conn))
                {
                    cmd.CommandTimeout = 120;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Gathers candidate locations for a template file and returns the one with the newest
        /// write time, or null if none exists. Null or blank input returns null straight away.
        /// </summary>
        public static string ResolveOfficialSqlPath(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;

            // BaseDirectory falls back to empty, so Path.Combine then yields paths relative to the
            // working directory.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string dataDir = Path.Combine(programData, LocalServerConfig.AppDataFolderName, LocalServerConfig.AppDataOfficialTemplatesSource);

            var candidates = new List<string>
            {
                Path.Combine(exeDir, fileName),
                Path.Combine(exeDir, LocalServerConfig.LegacyTemplateSqlFolder, fileName),
                Path.Combine(dataDir, fileName)
            };

            // The default template name gets one more candidate under the legacy folder. With the
            // same name that path equals the second candidate, so it is only checked twice.
            if (string.Equals(fileName, MelroliaDbSource.TemplateFileName, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(Path.Combine(exeDir, LocalServerConfig.LegacyTemplateSqlFolder, MelroliaDbSource.TemplateFileName));
            }

            try
            {
                var dir = new DirectoryInfo(exeDir);
                // Walks the executable directory and up to four parents, five levels in all,
                // adding a nested legacy-folder path and a backup-folder path at each level.
                // Errors while walking are swallowed, and the candidates gathered so far are kept.
                for (int i = 0; i < 5 && dir != null; i++, dir = dir.Parent)
                {
                    candidates.Add(Path.Combine(dir.FullName, LocalServerConfig.LegacyTemplateSqlFolder, LocalServerConfig.LegacyTemplateSqlFolder, fileName));
                    candidates.Add(Path.Combine(dir.FullName, LocalServerConfig.BackupSqlFolderName, fileName));
                }
            }
            catch { }

            string best = null;
            DateTime bestTime = DateTime.MinValue;

            foreach (var path in candidates)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        continue;

                    var t = File.GetLastWriteTimeUtc(path);
                    // The strict comparison means that on equal timestamps the earlier candidate
                    // in the list wins. Files that throw while being checked are skipped.
                    if (best == null || t > bestTime)
                    {
                        best = path;
                        bestTime = t;
                    }
                }
                catch
                {
                }
            }

            return best;
        }

        public static bool UpgradeDatabaseToCurrentRelease(
            string targetConnectionString,
            string dbName,
            Action<DbProvisionProgressInfo> progress = null)
        {
            // Blank arguments return false without touching the server. A name that fails
            // validation throws instead.
            if (string.IsNullOrWhiteSpace(targetConnectionString) || string.IsNullOrWhiteSpace(dbName))
                return false;

            ValidateDatabaseName(dbName);

            // Use the same connection settings as the import operation for compatibility on migrated systems.
            // The conversion views are user-variable views, so allow user variables while upgrading.
            var upgradeCsb = new MySqlConnectionStringBuilder(targetConnectionString)
            {
                Database = dbName,
                AllowUserVariables = true,
                DefaultCommandTimeout = (uint)ImportCommandTimeoutSeconds,
                ConnectionTimeout = (uint)ImportCommandTimeoutSeconds
            };

            // hasExistingData decides the template. It is true only when certificatemain exists in
            // the target schema and holds at least one row with RecordId > 0. The table check
            // comes first so an empty schema does not raise a missing-table error.
            bool hasExistingData = false;
            using (var detectConn = new MySqlConnection(upgradeCsb.ConnectionString))
            {
                MelroliaDbConnectionTuner.OpenSafe(detectConn, maxRetries: 20);
                using (var detectCmd = new MySqlCommand(
                    @"SELECT COUNT(*) FROM information_schema.TABLES
                      WHERE TABLE_SCHEMA=DATABASE()
                        AND TABLE_NAME='certificatemain'", detectConn))
                {
                    detectCmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                    long tableExists = Convert.ToInt64(detectCmd.ExecuteScalar() ?? 0L);
                    if (tableExists > 0)
                    {
                        using (var dataCmd = new MySqlCommand(
                            "SELECT COUNT(*) FROM `certificatemain` WHERE `RecordId` > 0",
                            detectConn))
                        {
                            dataCmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                            hasExistingData = Convert.ToInt64(dataCmd.ExecuteScalar() ?? 0L) > 0L;
                        }
                    }
                }
            }

            // Example: a fresh schema without certificatemain gets TemplateFileName. A schema with
            // certificate rows gets ProductionTemplateFileName. The chosen name is also written to
            // InputName below.
            string prodName = hasExistingData
                ? MelroliaDbSource.ProductionTemplateFileName
                : MelroliaDbSource.TemplateFileName;

            string sqlPath = ResolveOfficialSqlPath(prodName);
            // With no template file found, the upgrade returns false before anything on the server
            // is changed.
            if (string.IsNullOrWhiteSpace(sqlPath) || !File.Exists(sqlPath))
                return false;

            if (!hasExistingData)
            {
                // Only a schema without data has its default charset reset. The four listed MySQL
                // error numbers are ignored so the import can go on; any other MySqlException
                // propagates.
                try
                {
                    using (var setConn = new MySqlConnection(upgradeCsb.ConnectionString))
                    {
                        MelroliaDbConnectionTuner.OpenSafe(setConn, maxRetries: 20);
                        using (var setCmd = new MySqlCommand(
                            "ALTER DATABASE `" + dbName + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;", setConn))
                        {
                            setCmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                            setCmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (MySqlException ex) when (ex.Number == 1044 || ex.Number == 1045 || ex.Number == 1142 || ex.Number == 1227)
                {
                }
            }

            // PrepareTemplateForImport may return a different file. Only such a different file is
            // deleted in the finally block, so the official template on disk is never removed.
            string upgradeSqlPath = MelroliaSqlViewDefinerCleaner.PrepareTemplateForImport(sqlPath);
            try
            {
                // A new instance is built on the target string, which already selects dbName and
                // allows user variables. The import's unqualified statements then run against that
                // database, and the constructor tunes the string again.
                var provisioner = new DbProvisioner(upgradeCsb.ConnectionString);
                provisioner.ImportTemplateSqlInto(dbName, upgradeSqlPath, progress);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(upgradeSqlPath)
                    && !string.Equals(upgradeSqlPath, sqlPath, StringComparison.OrdinalIgnoreCase))
                {
                    try { if (File.Exists(upgradeSqlPath)) File.Delete(upgradeSqlPath); } catch { }
                }
            }

            // A blank version skips the stamp but still reports success. The UPDATE touches at
            // most the row with Id = 1, and does nothing if that row is absent.
            var version = RalveDor.AppClasses.SystemTools.AppVersionInfo.Version;
            if (!string.IsNullOrWhiteSpace(version))
            {
                // استخدام الاتصال الآمن مع إعادة المحاولة
                using (var conn = new MySqlConnection(upgradeCsb.ConnectionString))
                {
                    MelroliaDbConnectionTuner.OpenSafe(conn, maxRetries: 20);
                    using (var cmd = new MySqlCommand("UPDATE DatabaseMain SET NotesS=@NotesS, InputTimeS=@InputTimeS, InputName=@InputName WHERE Id=1 LIMIT 1", conn))
                    {
                        cmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                        cmd.Parameters.AddWithValue("@NotesS", LocalServerConfig.MySqlDbUpgradeNotesPrefix + version);
                        cmd.Parameters.AddWithValue("@InputTimeS", version);
                        cmd.Parameters.AddWithValue("@InputName", prodName);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// استيراد قالب SQL كامل إلى قاعدة بيانات مُنشأة حديثًا.
        /// مناسب لملف يحتوي: Schema + Tables + Views + بيانات.
        /// </summary>
        public void ImportTemplateSqlInto(string dbName, string templateSqlPath, Action<DbProvisionProgressInfo> progress = null)
        {
            // Order matters: validate, read, substitute names, split, count, report, ensure the
            // database exists, run every statement, then rebuild views and triggers. The first
            // failing statement stops the import and throws, leaving the statements already run in
            // place.
            ValidateDatabaseName(dbName);

            if (!File.Exists(templateSqlPath))
                throw new FileNotFoundException("ملف قالب SQL غير موجود", templateSqlPath);

            // The whole file is read into memory as UTF-8. Large dumps therefore need memory about
            // the size of the file, plus the split copies.
            var sqlText = File.ReadAllText(templateSqlPath, Encoding.UTF8);

            // تجهيز نص القالب لاسم القاعدة المطلوبة
            sqlText = ReplaceTemplateTokenWithDbName(sqlText, dbName);

            // تجهيز قائمة الأوامر
            var commands = SplitSqlToCommands(sqlText);
            // Only procedure, function and trigger statements are counted. TotalCount therefore
            // counts those objects, not every statement in the script.
            int commandCount = CountProvisionObjects(commands);
            if (progress != null)
            {
                progress(new DbProvisionProgressInfo
                {
                    Stage = DbProvisionProgressStage.ImportStarted,
                    DatabaseName = dbName,
                    TotalCount = commandCount,
                    Message = commandCount > 0
                        ? string.Format("جاري تنفيذ {0} أمر/قاعدة/جدول/عرض.", commandCount)
                        : "جاري تجهيز قاعدة البيانات."
                });
            }

            // نعيد الاتصال بالـ admin بدون بيانات القاعدة
            using (var adminConn = new MySqlConnection(_adminConnStr))
            {
                // استخدام الاتصال الآمن مع إعادة المحاولة
                MelroliaDbConnectionTuner.OpenSafe(adminConn, maxRetries: 20);

                // تأكد أن القاعدة موجودة
                using (var create = new MySqlCommand($"CREATE DATABASE IF NOT EXISTS `{dbName}`;", adminConn))
                {
                    // Runs on the admin connection before the statements. Scripts that do not
                    // create their own database still have a target.
                    create.CommandTimeout = MetadataCommandTimeoutSeconds;
                    create.ExecuteNonQuery();
                }

                // cmdIndex advances only after a counted object runs successfully. Example: a
                // script with 50 statements of which 3 are triggers reports 1/3, 2/3 and 3/3.
                int cmdIndex = 0;
                foreach (var cmdText in commands)
                {
                    if (string.IsNullOrWhiteSpace(cmdText)) continue;

                    bool isProvisionObject = TryGetProvisionObjectInfo(cmdText, out var objectType, out var objectName);
                    // objectIndex is the number this object will get. It is committed to cmdIndex
                    // only after ExecuteNonQuery succeeds, so a failure never reports a higher
                    // count than was actually created.
                    int objectIndex = isProvisionObject ? cmdIndex + 1 : cmdIndex;

                    if (isProvisionObject && progress != null)
                    {
                        progress(new DbProvisionProgressInfo
                        {
                            Stage = DbProvisionProgressStage.ImportStarted,
                            DatabaseName = dbName,
                            ObjectType = objectType,
                            ObjectName = objectName,
                            CurrentIndex = objectIndex,
                            TotalCount = commandCount,
                            Message = BuildCurrentObjectMessage(objectType, objectName, objectIndex, commandCount)
                        });
                    }

                    using (var c = new MySqlCommand(cmdText, adminConn))
                    {
                        c.CommandTimeout = ImportCommandTimeoutSeconds;
                        try
                        {
                            c.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // Every execution error is wrapped with the database name, the object
                            // it was creating and a shortened copy of the statement. The original
                            // stays as the InnerException.
                            throw BuildImportFailureException(ex, dbName, cmdText);
                        }

                        if (isProvisionObject)
                        {
                            cmdIndex = objectIndex;

                            if (progress != null)
                            {
                                progress(new DbProvisionProgressInfo
                                {
                                    Stage = DbProvisionProgressStage.ObjectCreated,
                                    DatabaseName = dbName,
                                    ObjectType = objectType,
                                    ObjectName = objectName,
                                    CurrentIndex = cmdIndex,
                                    TotalCount = commandCount,
                                    Message = BuildCompletedObjectMessage(objectType, objectName, cmdIndex, commandCount)
                                });
                            }
                        }
                    }
                }

                // Views are rebuilt before triggers. Both run on the same connection after the
                // whole script, so they see every object the script created.
                int createdViewsCount = TryCreateViewsFromTemplateIfAvailable(adminConn);
                int createdTriggersCount = EnsureTriggersExistFromTemplate(adminConn);

                if (progress != null)
                {
                    // The summary names the view and trigger counts only when at least one was
                    // recreated. Otherwise it gives a plain success message.
                    string summary = createdViewsCount > 0 || createdTriggersCount > 0
                        ? string.Format("تم تنفيذ جميع أوامر القالب الاساسي على قاعدة: {0} وإنشاء {1} عرض (View) / {2} مشغل (Trigger).", dbName, createdViewsCount, createdTriggersCount)
                        : "تم تنفيذ جميع أوامر القالب بنجاح على قاعدة: " + dbName + ".";

                    progress(new DbProvisionProgressInfo
                    {
                        Stage = DbProvisionProgressStage.ScriptCompleted,
                        DatabaseName = dbName,
                        CurrentIndex = cmdIndex,
                        TotalCount = commandCount,
                        Message = summary
                    });
                }
            }
        }

        /// <summary>
        /// Uses the same detection as the import loop, so the total matches the number of
        /// ObjectCreated events on a full run. Null input counts zero.
        /// </summary>
        private static int CountProvisionObjects(List<string> commands)
        {
            int count = 0;
            if (commands == null) return 0;
            foreach (var c in commands)
            {
                string objectType;
                string objectName;
                if (TryGetProvisionObjectInfo(c, out objectType, out objectName))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// With a known total the message includes "current/total". With a total of zero it falls
        /// back to just the label and name.
        /// </summary>
        private static string BuildCurrentObjectMessage(string objectType, string objectName, int current, int total)
        {
            string label = NormalizeObjectTypeLabel(objectType);
            if (total > 0)
                return string.Format("جاري إنشاء {0} ({1}/{2}): {3}", label, current, total, objectName);

            return "جاري إنشاء " + label + ": " + objectName;
        }

        private static string BuildCompletedObjectMessage(string objectType, string objectName, int current, int total)
        {
            string label = NormalizeObjectTypeLabel(objectType);
            if (total > 0)
                return string.Format("تم إنشاء {0} ({1}/{2}): {3}", label, current, total, objectName);

            return "تم إنشاء " + label + ": " + objectName;
        }

        /// <summary>
        /// Any type other than procedure, function or trigger gets the generic label.
        /// </summary>
        private static string NormalizeObjectTypeLabel(string objectType)
        {
            if (string.Equals(objectType, "PROCEDURE", StringComparison.OrdinalIgnoreCase)) return "الإجراء";
            if (string.Equals(objectType, "FUNCTION", StringComparison.OrdinalIgnoreCase)) return "الدالة";
            if (string.Equals(objectType, "TRIGGER", StringComparison.OrdinalIgnoreCase)) return "المشغل";
            return "العملية";
        }

        /// <summary>
        /// Checks for procedure, then function, then trigger; the first match wins. The patterns
        /// are not anchored, so text before CREATE such as a comment does not prevent a match.
        /// Example: "CREATE DEFINER=`root`@`%` PROCEDURE `p1`()" yields PROCEDURE and p1.
        /// </summary>
        private static bool TryGetProvisionObjectInfo(string commandText, out string objectType, out string objectName)
        {
            objectType = null;
            objectName = null;

            if (string.IsNullOrWhiteSpace(commandText)) return false;

            string text = commandText.Trim();

            // The optional DEFINER value must contain no whitespace. A definer written with spaces
            // around '@' leaves the statement unmatched and uncounted.
            var procMatch = System.Text.RegularExpressions.Regex.Match(
                text,
                @"CREATE\s+(?:DEFINER\s*=\s*[^\s]+\s+)?PROCEDURE\s+(?:`(?<name>[^`]+)`|(?<name>[a-zA-Z0-9_$]+))",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (procMatch.Success)
            {
                objectType = "PROCEDURE";
                objectName = procMatch.Groups["name"].Value.Trim();
                return !string.IsNullOrWhiteSpace(objectName);
            }

            var funcMatch = System.Text.RegularExpressions.Regex.Match(
                text,
                @"CREATE\s+(?:DEFINER\s*=\s*[^\s]+\s+)?FUNCTION\s+(?:`(?<name>[^`]+)`|(?<name>[a-zA-Z0-9_$]+))",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (funcMatch.Success)
            {
                objectType = "FUNCTION";
                objectName = funcMatch.Groups["name"].Value.Trim();
                return !string.IsNullOrWhiteSpace(objectName);
            }

            // Triggers may carry IF NOT EXISTS before the name. Names may be backtick-quoted or
            // bare letters, digits, '_' and '$'.
            var triggerMatch = System.Text.RegularExpressions.Regex.Match(
                text,
                @"CREATE\s+(?:DEFINER\s*=\s*[^\s]+\s+)?TRIGGER\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:`(?<name>[^`]+)`|(?<name>[a-zA-Z0-9_$]+))",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (triggerMatch.Success)
            {
                objectType = "TRIGGER";
                objectName = triggerMatch.Groups["name"].Value.Trim();
                return !string.IsNullOrWhiteSpace(objectName);
            }

            return false;
        }

        /// <summary>
        /// تقسيم السكربت لأوامر مع دعم DELIMITER.
        /// لا تحذف كل أسطر التفسير غصبًا، لأن بعض القوالب قديمة تأتي مبعثرة.
        /// نتجاهل فقط الأسطر التي لا تحتوي أي SQL حقيقي.
        /// </summary>
        private static List<string> SplitSqlToCommands(string sql)
        {
            // Blank input gives an empty list, so the import runs no statements but still ensures
            // the database and rebuilds views and triggers.
            var commands = new List<string>();
            if (string.IsNullOrWhiteSpace(sql)) return commands;

            // Windows and old Mac line endings become '\n', so line reading and the later
            // whitespace checks behave the same for any source file.
            sql = sql.Replace("\r\n", "\n")
                     .Replace("\r", "\n");

            string delimiter = ";";
            var buffer = new StringBuilder();

            using (var reader = new StringReader(sql))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    string trimmed = raw.Trim();

                    if (buffer.Length == 0 && IsBlankOrCommentLine(trimmed))
                        continue;

                    string newDelim;
                    // A DELIMITER line is a client directive, so it is consumed and never sent. If
                    // unfinished SQL is still buffered, the split fails instead of running that
                    // SQL under the wrong delimiter.
                    if (TryParseDelimiterLine(trimmed, out newDelim))
                    {
                        // قبل تغيير الفاصل يجب ألا يبقى في الـ buffer أمر غير منفذ
                        if (!HoldsOnlyBlankOrCommentLines(buffer))
                            throw new InvalidOperationException("فشل تجهيز قاعدة البيانات بسبب أمر SQL ناقص أو غير قابل للتنفيذ: " + trimmed);

                        buffer.Clear();
                        delimiter = newDelim;
                        continue;
                    }

                    // The raw line, not the trimmed one, is kept so indentation and string
                    // contents reach the server unchanged.
                    buffer.AppendLine(raw);

                    // Statements are cut only when the buffer ends with the active delimiter. A
                    // blank cut is skipped, and the loop stops once no delimiter closes the
                    // buffer.
                    while (TryExtractExecutableStatement(buffer, delimiter, out var stmt))
                    {
                        if (string.IsNullOrWhiteSpace(stmt)) continue;
                        commands.Add(stmt);
                    }
                }

                // بقية أمر بدون فاصل
                string leftover = buffer.ToString().Trim();
                // Text left after the last delimiter is still run as a final statement. A script
                // whose last statement lacks ';' is not lost.
                if (!string.IsNullOrWhiteSpace(leftover))
                    commands.Add(leftover);

                return commands;
            }
        }

        /// <summary>
        /// Accepts "DELIMITER x" in any case. A trailing ';' on the line is dropped, so "DELIMITER
        /// $$;" sets "$$" and "DELIMITER ;" sets ";".
        /// </summary>
        private static bool TryParseDelimiterLine(string line, out string value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(line)) return false;

            var m = System.Text.RegularExpressions.Regex.Match(
                line,
                @"^DELIMITER\s+(?<d>.+?)\s*;?\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant
            );
            if (!m.Success) return false;

            value = m.Groups["d"].Value.Trim();
            // An empty capture falls back to the standard ';' delimiter.
            if (string.IsNullOrWhiteSpace(value)) value = ";";
            return true;
        }

        private static bool IsBlankOrCommentLine(string trimmedLine)
        {
            if (string.IsNullOrWhiteSpace(trimmedLine)) return true;

            if (trimmedLine.StartsWith("--", StringComparison.Ordinal)) return true;

            if (trimmedLine.StartsWith("/*!", StringComparison.Ordinal)) return true;

            return false;
        }

        /// <summary>
        /// A null or empty buffer counts as holding nothing. Any line that is not blank or a
        /// comment makes the buffer unfinished SQL.
        /// </summary>
        private static bool HoldsOnlyBlankOrCommentLines(StringBuilder buffer)
        {
            if (buffer == null || buffer.Length == 0) return true;

            using (var r = new StringReader(buffer.ToString()))
            {
                string l;
                while ((l = r.ReadLine()) != null)
                {
                    var t = l.Trim();
                    if (!IsBlankOrCommentLine(t))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// On success the statement is the trimmed text before the delimiter, and the buffer keeps
        /// only what follows it. Because FindDelimiterBoundary accepts only a delimiter followed by
        /// whitespace, the buffer is left empty.
        /// </summary>
        private static bool TryExtractExecutableStatement(StringBuilder buffer, string delimiter, out string statement)
        {
            statement = null;
            if (buffer == null || buffer.Length == 0) return false;

            string buffered = buffer.ToString();
            int boundary = FindDelimiterBoundary(buffered, delimiter);
            if (boundary < 0) return false;

            // The delimiter itself is not part of the statement, which matters for custom
            // delimiters such as "$$" that the server would reject.
            statement = buffered.Substring(0, boundary).Trim();

            string remain = buffered.Substring(boundary + delimiter.Length)
                                    .TrimStart(new[] { '\n', '\r', ' ', '\t' });

            buffer.Clear();
            buffer.Append(remain);
            return true;
        }

        /// <summary>
        /// Scans with flags for single, double and backtick quotes and for line and block comments,
        /// remembering the last delimiter found outside all of them. Quoted text such as 'a;b'
        /// never ends a statement.
        /// </summary>
        private static int FindDelimiterBoundary(string text, string delimiter)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(delimiter)) return -1;

            bool inSingle = false;
            bool inDouble = false;
            bool inBacktick = false;
            bool inLineComment = false;
            bool inBlockComment = false;
            int lastBoundary = -1;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                char next = (i + 1 < text.Length) ? text[i + 1] : '\0';
                char prev = (i > 0) ? text[i - 1] : '\0';

                if (inLineComment)
                {
                    if (c == '\n') inLineComment = false;
                    continue;
                }

                if (inBlockComment)
                {
                    if (c == '*' && next == '/')
                    {
                        inBlockComment = false;
                        i++;
                        continue;
                    }
                    continue;
                }

                if (!inSingle && !inDouble && !inBacktick)
                {
                    // "--" opens a comment only when followed by whitespace or the end of the
                    // text, so an expression like "a--b" is still read as code.
                    if (c == '-' && next == '-')
                    {
                        char following = (i + 2 < text.Length) ? text[i + 2] : '\0';
                        if (char.IsWhiteSpace(following) || following == '\0')
                        {
                            inLineComment = true;
                            i++;
                            continue;
                        }
                    }

                    // '#' outside quotes starts a line comment that lasts until the next '\n'.
                    if (c == '#')
                    {
                        inLineComment = true;
                        continue;
                    }

                    if (c == '/' && next == '*')
                    {
                        inBlockComment = true;
                        i++;
                        continue;
                    }
                }

                // A quote preceded by a backslash does not toggle the state. A doubled '' toggles
                // twice and leaves it unchanged, so both escape styles keep the scan inside the
                // string.
                if (!inDouble && !inBacktick && c == '\'' && prev != '\\')
                {
                    inSingle = !inSingle;
                    continue;
                }

                if (!inSingle && !inBacktick && c == '"' && prev != '\\')
                {
                    inDouble = !inDouble;
                    continue;
                }

                if (!inSingle && !inDouble && c == '`')
                {
                    inBacktick = !inBacktick;
                    continue;
                }

                // Each match overwrites lastBoundary, so only the final delimiter in the buffer
                // counts. Example: "SET @a=1; SET @b=2;" ends at the second ';' and both
                // statements form one command text.
                if (!inSingle && !inDouble && !inBacktick && MatchesAt(text, i, delimiter))
                {
                    lastBoundary = i;
                }
            }

            // The last delimiter is accepted only with nothing but whitespace after it. A trailing
            // "-- note" after ';' keeps the statement buffered until a later line ends with the
            // delimiter.
            if (lastBoundary < 0) return -1;

            // الفاصل مقبول فقط إذا لم يأت بعده إلا فراغات
            for (int k = lastBoundary + delimiter.Length; k < text.Length; k++)
            {
                if (!char.IsWhiteSpace(text[k])) return -1;
            }

            return lastBoundary;
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison. A delimiter that would run past the end of the text
        /// does not match.
        /// </summary>
        private static bool MatchesAt(string text, int index, string value)
        {
            if (index < 0 || string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value)) return false;
            if (index + value.Length > text.Length) return false;

            for (int i = 0; i < value.Length; i++)
            {
                if (text[index + i] != value[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns zero at once when no trigger's definer matches 'root@%'. Otherwise it may
        /// recreate triggers and throws if any still match afterwards.
        /// </summary>
        private static int EnsureTriggersExistFromTemplate(MySqlConnection conn)
        {
            if (CountRootDefinedTriggers(conn) == 0)
                return 0;

            // The value from DbSelectCurrentDatabase decides the mode. When it starts with
            // DbDefinerRoot, CanCreateTriggers must succeed, the current database is re-selected,
            // and DbDefinerSecurityDefiner is placed before TRIGGER.
            string currentName = GetCurrentDatabaseNameRaw(conn);
            bool mustDropDefiner = !string.IsNullOrWhiteSpace(currentName)
                && currentName.StartsWith(LocalServerConfig.DbDefinerRoot, StringComparison.OrdinalIgnoreCase);

            string definerPart = string.Empty;
            if (mustDropDefiner)
            {
                if (!CanCreateTriggers(conn))
                {
                    throw new InvalidOperationException(
                        "قاعدة AQ تحتاج امتياز TRIGGER لإنشاء الـ triggers القياسية بدون DEFINER تيميم. " +
                        "حقق من المستخدم admin: SHOW GRANTS FOR 'admin'@'localhost'، ثم نفذ GRANT مناسب/أعد أمر Setup_SQL_Server للسيرفر.");
                }

                EnsureCurrentDatabaseSelected(conn);
                definerPart = LocalServerConfig.DbDefinerSecurityDefiner + " ";
            }

            // Definitions are captured before anything is dropped. Once a trigger is dropped, its
            // body is gone from information_schema.
            var triggerDefinitions = CaptureTriggerDefinitions(conn);

            // Triggers are grouped by table, timing and event. Example: all BEFORE INSERT triggers
            // on one table form one group, because their relative order must be rebuilt together.
            var groups = new Dictionary<string, List<TriggerInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (var trigger in triggerDefinitions)
            {
                string key = trigger.Table + "|" + trigger.Timing + "|" + trigger.Event;
                List<TriggerInfo> group;
                if (!groups.TryGetValue(key, out group))
                {
                    group = new List<TriggerInfo>();
                    groups[key] = group;
                }
                group.Add(trigger);
            }

            int provisioned = 0;
            foreach (var pair in groups)
            {
                List<TriggerInfo> group = pair.Value;
                bool hasRootDefined = false;
                foreach (var candidate in group)
                {
                    if (candidate.IsRootDefined)
                    {
                        hasRootDefined = true;
                        break;
                    }
                }

                // Groups without any root-defined trigger are left untouched.
                if (!hasRootDefined)
                    continue;

                // Sorting by ACTION_ORDER and creating in that order keeps the firing sequence.
                // Each new trigger for the same table, timing and event is placed after those
                // already created.
                group.Sort((x, y) => x.Order.CompareTo(y.Order));

                // The whole group is dropped first so recreated names cannot collide with existing
                // ones.
                foreach (var existingTrigger in group)
                {
                    ExecuteStorageObjectCommand(conn,
                        "DROP TRIGGER IF EXISTS " + QuoteIdentifier(existingTrigger.Name) + ";");
                }

                foreach (var trigger in group)
                {
                    string createStatement =
                        "CREATE " + definerPart + "TRIGGER " + QuoteIdentifier(trigger.Name) + " " +
                        trigger.Timing + " " + trigger.Event + " ON " + QuoteIdentifier(trigger.Table) +
                        " FOR EACH ROW " + trigger.Statement;

                    ExecuteStorageObjectCommand(conn, createStatement);
                    // Only triggers that were root-defined are counted. Other triggers recreated
                    // to keep the order are not.
                    if (trigger.IsRootDefined)
                        provisioned++;
                }
            }

            // The recount after recreation is the success check; any trigger still matching
            // 'root@%' makes the import fail.
            int remainingDefinerTriggers = CountRootDefinedTriggers(conn);
            if (remainingDefinerTriggers > 0)
            {
                throw new InvalidOperationException(
                    "تمت مزامنة triggers لكن ما زال عدد الـ triggers التي تحتوي DEFINER: " + remainingDefinerTriggers.ToString());
            }

            return provisioned;
        }

        /// <summary>
        /// Reads every trigger of the connection's current schema. A null DEFINER becomes empty and
        /// so is never marked as root-defined.
        /// </summary>
        private static List<TriggerInfo> CaptureTriggerDefinitions(MySqlConnection conn)
        {
            var triggers = new List<TriggerInfo>();

            string sql = @"
SELECT t.TRIGGER_NAME, t.EVENT_MANIPULATION, t.EVENT_OBJECT_TABLE, t.ACTION_STATEMENT,
       t.ACTION_TIMING, t.ACTION_ORDER, COALESCE(t.DEFINER,'') AS DEFINER
  FROM information_schema.TRIGGERS t
 WHERE t.TRIGGER_SCHEMA = DATABASE();";

            using (var cmd = new MySqlCommand(sql, conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    string definer = Convert.ToString(rdr["DEFINER"]) ?? string.Empty;
                    triggers.Add(new TriggerInfo
                    {
                        Name = Convert.ToString(rdr["TRIGGER_NAME"]),
                        Event = Convert.ToString(rdr["EVENT_MANIPULATION"]),
                        Table = Convert.ToString(rdr["EVENT_OBJECT_TABLE"]),
                        Statement = Convert.ToString(rdr["ACTION_STATEMENT"]),
                        Timing = Convert.ToString(rdr["ACTION_TIMING"]),
                        Order = Convert.ToInt64(rdr["ACTION_ORDER"]),
                        IsRootDefined = definer.StartsWith(LocalServerConfig.DbDefinerRoot, StringComparison.OrdinalIgnoreCase)
                    });
                }
            }

            return triggers;
        }

        /// <summary>
        /// The LIKE pattern checks the definer text directly, separately from the DbDefinerRoot
        /// prefix used when capturing triggers.
        /// </summary>
        private static int CountRootDefinedTriggers(MySqlConnection conn)
        {
            using (var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND DEFINER LIKE 'root@%';",
                conn))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// A connection with no current schema makes DATABASE() return NULL. It converts to empty
        /// here and throws before USE is sent.
        /// </summary>
        private static void EnsureCurrentDatabaseSelected(MySqlConnection conn)
        {
            string databaseName = Convert.ToString(new MySqlCommand("SELECT DATABASE();", conn).ExecuteScalar());
            if (string.IsNullOrWhiteSpace(databaseName))
                throw new InvalidOperationException("Current database could not be determined.");

            // The schema is re-selected through the same quoting used elsewhere, then confirmed in
            // SCHEMATA. A missing schema fails here rather than in later CREATE statements.
            ExecuteStorageObjectCommand(conn, "USE " + QuoteIdentifier(databaseName) + ";");

            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @db;", conn))
            {
                cmd.Parameters.AddWithValue("@db", databaseName);
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    throw new InvalidOperationException("Database " + databaseName + " is not available.");
            }
        }

        /// <summary>
        /// Used for DROP and CREATE TRIGGER and for USE, all with the view timeout.
        /// </summary>
        private static void ExecuteStorageObjectCommand(MySqlConnection conn, string commandText)
        {
            using (var cmd = new MySqlCommand(commandText, conn))
            {
                cmd.CommandTimeout = ViewCommandTimeoutSeconds;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Recreates every view of the current schema from its stored definition and returns how
        /// many statements ran. It throws if definer rights cannot be obtained or if views with the
        /// definer marker remain.
        /// </summary>
        private static int TryCreateViewsFromTemplateIfAvailable(MySqlConnection conn)
        {
            List<ViewDefinition> viewDefinitions = CaptureViewDefinitions(conn);
            if (viewDefinitions.Count == 0)
                return 0;

            // Uses the same test as the trigger pass. When it applies, the marker probe must
            // succeed or the import stops with DbRequiredDefinerNotRootAq.
            string currentName = GetCurrentDatabaseNameRaw(conn);
            bool mustCleanDefiner = !string.IsNullOrWhiteSpace(currentName)
                && currentName.StartsWith(LocalServerConfig.DbDefinerRoot, StringComparison.OrdinalIgnoreCase);

            bool canUseDefinerSecurity = false;
            if (mustCleanDefiner)
            {
                canUseDefinerSecurity = CanCreateTriggers(conn);
                if (!canUseDefinerSecurity)
                {
                    throw new InvalidOperationException(LocalServerConfig.DbRequiredDefinerNotRootAq);
                }
            }

            int createdCount = 0;
            foreach (var view in viewDefinitions)
            {
                // Rows without a name or a definition are skipped and not counted.
                if (string.IsNullOrWhiteSpace(view.Name) || string.IsNullOrWhiteSpace(view.Definition))
                    continue;

                // The statement is built as DbCreateViewPrefix, the optional security part,
                // DbViewAs, the quoted name and the stored definition. createdCount grows only
                // after the statement runs.
                string sqlSecurityPart = canUseDefinerSecurity ? LocalServerConfig.DbDefinerSecurityDefiner + " " : string.Empty;
                string createSql = LocalServerConfig.DbCreateViewPrefix + sqlSecurityPart + LocalServerConfig.DbViewAs + QuoteIdentifier(view.Name) + " " + view.Definition;

                // استخدام ViewCommandTimeoutSeconds لعمليات الـ view
                using (var createCmd = new MySqlCommand(createSql, conn)) { createCmd.CommandTimeout = ViewCommandTimeoutSeconds; createCmd.ExecuteNonQuery(); createdCount++; }
            }

            int remainingBadViews = CountViewsWithDefiner(conn);
            if (remainingBadViews > 0)
                throw new InvalidOperationException("تمت مزامنة العرض لكن ما زالت بعض العروض تحتاج DEFINER: " + remainingBadViews.ToString());

            return createdCount;
        }

        /// <summary>
        /// VIEW_DEFINITION holds only the query body, which is why the CREATE wrapper is rebuilt
        /// around it.
        /// </summary>
        private static List<ViewDefinition> CaptureViewDefinitions(MySqlConnection conn)
        {
            var views = new List<ViewDefinition>();

            string sql = @"
SELECT TABLE_NAME, VIEW_DEFINITION
  FROM information_schema.VIEWS
 WHERE TABLE_SCHEMA = DATABASE()";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        views.Add(new ViewDefinition
                        {
                            Name = Convert.ToString(rdr["TABLE_NAME"]),
                            Definition = Convert.ToString(rdr["VIEW_DEFINITION"])
                        });
                    }
                }
            }

            return views;
        }

        private static int CountViewsWithDefiner(MySqlConnection conn)
        {
            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE() AND VIEW_DEFINITION LIKE '/* DEFINER */%';", conn))
            {
                cmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns true whenever the marker command runs without error. The follow-up probe's MySQL
        /// and invalid-operation errors are ignored, so the probe cannot change the result.
        /// </summary>
        private static bool CanCreateTriggers(MySqlConnection conn)
        {
            try
            {
                // The marker adds two dash-free GUIDs, 64 hex characters, to DbTempTriggerPrefix,
                // so repeated probes do not collide. Single quotes are doubled before the marker
                // is placed in the SQL text.
                string marker = LocalServerConfig.DbTempTriggerPrefix + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

                using (var cmd = new MySqlCommand(LocalServerConfig.DbInsertMarkerPrefix + marker.Replace("'", "''") + LocalServerConfig.DbInsertMarkerSuffix, conn))
                {
                    cmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                    cmd.ExecuteNonQuery();
                }

                try
                {
                    using (var probe = new MySqlCommand(LocalServerConfig.DbScriptProbe, conn))
                    {
                        probe.CommandTimeout = MetadataCommandTimeoutSeconds;
                        probe.ExecuteNonQuery();
                    }
                }
                catch (MySqlException)
                {
                }
                catch (InvalidOperationException)
                {
                }

                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Database,
                    "CanCreateTriggers",
                    null,
                    "DbProvisioner",
                    "probe_definer",
                    "definer_account",
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // Any failure of the marker step is logged under the database category and
                // reported as false. Callers then throw their own error.
                return false;
            }
        }


        /// <summary>
        /// A NULL result becomes an empty string, which the definer checks treat as not matching.
        /// </summary>
        private static string GetCurrentDatabaseNameRaw(MySqlConnection conn)
        {
            using (var cmd = new MySqlCommand(LocalServerConfig.DbSelectCurrentDatabase, conn))
            {
                cmd.CommandTimeout = MetadataCommandTimeoutSeconds;
                return Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
            }
        }

        /// <summary>
        /// Blank identifiers throw. Otherwise each DbBacktickQuoteChar inside the name is replaced
        /// with DbBacktickDoubleChar and the result is wrapped in DbBacktickQuoteChar.
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                throw new ArgumentException("Missing MySQL identifier.", "identifier");

            return LocalServerConfig.DbBacktickQuoteChar + identifier.Replace(LocalServerConfig.DbBacktickQuoteChar, LocalServerConfig.DbBacktickDoubleChar) + LocalServerConfig.DbBacktickQuoteChar;
        }

        /// <summary>
        /// The message names the object type and name when the statement is a procedure, function
        /// or trigger, and a generic operation otherwise.
        /// </summary>
        private static Exception BuildImportFailureException(Exception inner, string dbName, string commandText)
        {
            string type;
            string name;
            string objectInfo = TryGetProvisionObjectInfo(commandText, out type, out name)
                ? type + ": " + name
                : LocalServerConfig.DbImportFailureGenericOperation;

            // The statement preview is capped at 900 characters so the error message stays
            // readable for large INSERT batches.
            string preview = BuildStatementPreview(commandText, 900);
            return new InvalidOperationException(
                LocalServerConfig.DbImportFailurePrefix + dbName + LocalServerConfig.DbImportFailureFailedOperation +
                objectInfo + LocalServerConfig.DbImportFailureReasonSeparator +
                MelroliaErrorHandling.ToUserFriendlyMessage(inner, LocalServerConfig.DbImportFailureFallbackOperation, MelroliaErrorCategory.Database) +
                LocalServerConfig.DbImportFailureCommandPrefix + preview,
                inner);
        }

        /// <summary>
        /// Whitespace runs are replaced as set by DbSqlWhitespaceRegex. Example: a normalised
        /// statement of 1,200 characters keeps its first 900, followed by the truncation suffix.
        /// </summary>
        private static string BuildStatementPreview(string commandText, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(commandText)) return string.Empty;

            string normalized = System.Text.RegularExpressions.Regex.Replace(commandText.Trim(), LocalServerConfig.DbSqlWhitespaceRegex, LocalServerConfig.DbSqlWhitespaceSeparator);
            if (normalized.Length <= maxLength)
                return normalized;

            return normalized.Substring(0, maxLength) + LocalServerConfig.DbSqlPreviewTruncationSuffix;
        }

        /// <summary>
        /// يمنع تحويل الاسم إلى سلسلة SQL عندما يأتي من واجهة خارجية.
        /// المسموح: الأسماء الشائعة في قوالب MySQL. داخل الاستيراد لا نضع الاسم كنص بل ندمجه بحذر كمعرّف موثق.
        /// </summary>
        private static void ValidateDatabaseName(string dbName)
        {
            // Blank names raise ArgumentException, but a pattern mismatch raises a plain
            // Exception. A caller catching only ArgumentException will not catch the second case.
            if (string.IsNullOrWhiteSpace(dbName))
                throw new ArgumentException(LocalServerConfig.DbInvalidNameEmpty);

            if (!System.Text.RegularExpressions.Regex.IsMatch(dbName, LocalServerConfig.DbNameAllowedPattern))
                throw new Exception(LocalServerConfig.DbInvalidNameMessage);
        }

        /// <summary>
        /// Order matters. The backtick-wrapped token is replaced first, so its quotes are replaced
        /// together with it; replacing the bare token first would leave those backticks around the
        /// result.
        /// </summary>
        private static string ReplaceTemplateTokenWithDbName(string sqlText, string dbName)
        {
            // إزالة رموز القالب، ثم وضع اسم القاعدة مكان رمز القاعدة المؤقتة في القوالب القديمة.
            sqlText = System.Text.RegularExpressions.Regex.Replace(
                sqlText,
                @"`TEMPLATE_TOKEN`",
                LocalServerConfig.DbBacktickChar,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
            // Word boundaries stop the bare token from matching inside longer identifiers that
            // merely contain it.
            sqlText = System.Text.RegularExpressions.Regex.Replace(
                sqlText,
                @"\bTEMPLATE_TOKEN\b",
                LocalServerConfig.DbBacktickChar,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
            // The legacy database token is replaced after NormalizeSql, by the quoted target name,
            // so it takes effect in whatever text normalisation leaves.
            sqlText = MelroliaSqlViewDefinerCleaner.NormalizeSql(sqlText);
            sqlText = sqlText.Replace(LocalServerConfig.DbLegacyTempDbToken,
                                     QuoteIdentifier(dbName));
            return sqlText;
        }

        /// <summary>
        /// One row of information_schema.TRIGGERS, holding what is needed to drop a trigger and
        /// recreate it in its original order.
        /// </summary>
        private sealed class TriggerInfo
        {
            public string Name { get; set; }
            public string Event { get; set; }
            public string Table { get; set; }
            public string Statement { get; set; }
            public string Timing { get; set; }
            public long Order { get; set; }
            public bool IsRootDefined { get; set; }
        }

        /// <summary>
        /// Name and stored body of one view, read from information_schema.VIEWS before the view is
        /// recreated.
        /// </summary>
        private sealed class ViewDefinition
        {
            public string Name { get; set; }
            public string Definition { get; set; }
        }
    }
}
