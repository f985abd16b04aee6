/*
 * Gathers the maintenance screen's database work behind one service: connection info read from the
 * stored connection string, health checks, backup policy, backup creation and restore,
 * verification, cleanup, a structure inspection and a listing of backup files. Most backup work
 * goes to a policy service that each instance creates for itself. Create, restore and inspection
 * turn unexpected exceptions into InvalidOperationException carrying a logged error number. The
 * file also holds the backup policy settings with their defaults, two helpers that count
 * root-defined views and triggers, and a global alias for the policy type.
 */
global using MelroliaBackupPolicy = RalveDor.AppForms.SystemTools.DaqiqBackupPolicy;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// Each instance builds its own DatabaseAccess, health service and policy service in the
    /// constructor, so nothing is shared between two instances of this class.
    /// </summary>
    public sealed class DatabaseMaintenanceService
    {
        /// <summary>
        /// Passed as the source name to every log call in this class, so logged errors can be
        /// traced back to it.
        /// </summary>
        private const string ServiceName = "DatabaseMaintenanceService";

        private readonly DatabaseAccess _db;
        private readonly SystemHealthCheckService _healthService;
        private readonly DaqiqBackupPolicyService _backupPolicyService;

        public DatabaseMaintenanceService()
        {
            _db = new DatabaseAccess();
            _healthService = new SystemHealthCheckService();
            _backupPolicyService = new DaqiqBackupPolicyService();
        }

        /// <summary>
        /// Chooses the folder from the saved policy, or from the policy service's default when the
        /// policy folder is blank, and creates it if needed. Any exception on that path is logged
        /// and the Documents-based fallback is used. The fallback's CreateDirectory is not guarded,
        /// so a failure there reaches the caller.
        /// </summary>
        public string GetDefaultBackupFolder()
        {
            try
            {
                var policy = _backupPolicyService.LoadPolicy();
                var folder = string.IsNullOrWhiteSpace(policy.BackupFolder)
                    ? _backupPolicyService.GetDefaultBackupFolder()
                    : policy.BackupFolder;

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                return folder;
            }
            catch (Exception ex)
            {
                // TryLogException is used rather than LogException, so no error number is produced
                // and the method still returns a usable folder.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Database,
                    "GetDefaultBackupFolder",
                    null,
                    ServiceName,
                    "التحقق من إعدادات مجلد النسخ الاحتياطي");

                // Fallback is the user's Documents folder plus RalveDor\DatabaseBackups.
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "RalveDor",
                    "DatabaseBackups");

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                return folder;
            }
        }

        /// <summary>
        /// The free-text key is first mapped to a reason by ParseBackupReason, so null or an
        /// unrecognised key builds a Manual path, and "before-restore" builds a BeforeRestore path.
        /// </summary>
        public string BuildDefaultBackupFilePath(string reasonKey = null)
        {
            return _backupPolicyService.BuildDefaultBackupFilePath(ParseBackupReason(reasonKey));
        }

        /// <summary>
        /// Treats the DbPath setting as a MySQL connection string. A blank setting, a string the
        /// builder rejects (ArgumentException or FormatException), or a missing Database key all
        /// return the same placeholder text, so callers never receive null or empty.
        /// </summary>
        public string GetCurrentDatabaseName()
        {
            var connectionString = App.AppSettingsStore.Default.DbPath;

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return "غير معروفة";
            }

            try
            {
                var builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connectionString);
                return string.IsNullOrWhiteSpace(builder.Database)
                    ? "غير معروفة"
                    : builder.Database;
            }
            catch (ArgumentException)
            {
                return "غير معروفة";
            }
            catch (FormatException)
            {
                return "غير معروفة";
            }
        }

        /// <summary>
        /// Unlike GetCurrentDatabaseName, a parsable string with no Database key still returns the
        /// label with nothing after it. Parse failures get their own message. ExportHealthReport
        /// writes this text into the report header.
        /// </summary>
        public string GetConnectionSummary()
        {
            var connectionString = App.AppSettingsStore.Default.DbPath;

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return "الاتصال غير مضبوط";
            }

            try
            {
                var builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(connectionString);
                return "قاعدة البيانات: " + builder.Database;
            }
            catch (ArgumentException)
            {
                return "تعذر قراءة إعدادات الاتصال";
            }
            catch (FormatException)
            {
                return "تعذر قراءة إعدادات الاتصال";
            }
        }

        public bool CheckConnection()
        {
            return _db.CheckConn();
        }

        public List<DaqiqHealthCheckResult> RunHealthCheck()
        {
            return _healthService.RunAllChecks();
        }

        /// <summary>
        /// A null sequence is treated as empty. The five counts are copied field by field from the
        /// health service's summary into the maintenance summary type.
        /// </summary>
        public DaqiqMaintenanceHealthSummary BuildHealthSummary(IEnumerable<DaqiqHealthCheckResult> rows)
        {
            var summary = _healthService.BuildSummary(rows ?? Enumerable.Empty<DaqiqHealthCheckResult>());

            return new DaqiqMaintenanceHealthSummary
            {
                Total = summary.Total,
                Success = summary.Success,
                Warning = summary.Warning,
                Danger = summary.Danger,
                Error = summary.Error
            };
        }

        /// <summary>
        /// Goes through the Manual path, so the backup-center permission check applies, and the
        /// returned result is discarded.
        /// </summary>
        public void CreateBackup(string backupFilePath)
        {
            // توافق مع الشاشة القديمة: نستخدم التدفق الاحترافي.
            CreateProfessionalBackup(DaqiqBackupReason.Manual, backupFilePath);
        }

        /// <summary>
        /// Runs the trial restore with no encryption password for either the backup or the safety
        /// backup.
        /// </summary>
        public void RestoreBackup(string backupFilePath)
        {
            // توافق مع الشاشة القديمة: نستخدم الاستعادة الآمنة مع التجربة المؤقتة.
            RestoreBackupWithTrial(backupFilePath);
        }

        // ── واجهات النسخ الاحترافية (Wrappers فوق DaqiqBackupPolicyService) ───

        public DaqiqBackupPolicy LoadBackupPolicy()
        {
            // Each call reads the policy afresh from the policy service; this class keeps no
            // cached copy.
            return _backupPolicyService.LoadPolicy();
        }

        public void SaveBackupPolicy(DaqiqBackupPolicy policy)
        {
            _backupPolicyService.SavePolicy(policy);
        }

        // رفع ناجح → علّم النسخة برقم Drive
        public void MarkBackupUploadedToDrive(string backupFilePath, string gdriveFileId)
        {
            // Passes the path and the Drive file id through unchanged; how the matching history
            // entry is found is up to the policy service.
            _backupPolicyService.MarkHistoryUploadedToDrive(backupFilePath, gdriveFileId);
        }

        public bool CreateDailyAutomaticBackupIfDue()
        {
            return _backupPolicyService.CreateDailyAutomaticBackupIfDue();
        }

        public bool CreateDailyAutomaticBackupIfDue(out string failureMessage)
        {
            return _backupPolicyService.CreateDailyAutomaticBackupIfDue(out failureMessage);
        }

        /// <summary>
        /// For Manual only, the permission check runs before the try block. A refusal therefore
        /// reaches the caller unwrapped and is not logged here. Other reasons skip the check
        /// entirely.
        /// </summary>
        public DaqiqBackupResult CreateProfessionalBackup(
            DaqiqBackupReason reason,
            string filePath = null,
            string encryptionPassword = null)
        {
            // الزر اليدوي : نفحص الصلاحية قبل بدء العملية.
            if (reason == DaqiqBackupReason.Manual)
                DaqiqBackupPolicyService.EnsureBackupCenterPermission(
                    PermAction.Add, "إنشاء نسخة احتياطية");

            // Exceptions accepted by IsUserFacingValidation skip the catch through the when filter
            // and arrive unchanged. All others are logged with the reason and target path, then
            // rethrown as InvalidOperationException whose message carries the log id and whose
            // inner exception is the original.
            try
            {
                return _backupPolicyService.CreateBackup(reason, filePath, encryptionPassword);
            }
            catch (Exception ex) when (!RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                var id = RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Database,
                    nameof(CreateProfessionalBackup),
                    null,
                    ServiceName,
                    "إنشاء نسخة احتياطية احترافية",
                    reason.ToString(),
                    null,
                    filePath);
                throw new InvalidOperationException("تعذر إنشاء النسخة الاحتياطية. رقم خطأ النظام: " + id, ex);
            }
        }

        /// <summary>طبيعي + تجربة مؤقتة معزولة (نسخة أمان لحالة هذا الجهاز قبل عملية تطبيقية لا يمكن التراجع عنها).</summary>
        public void RestoreBackupWithTrial(string backupFilePath, string encryptionPassword = null)
        {
            // The short overload passes null for the safety-backup password.
            RestoreBackupWithTrial(backupFilePath, encryptionPassword, null);
        }

        public void RestoreBackupWithTrial(
            string backupFilePath,
            string encryptionPassword,
            string safetyBackupEncryptionPassword)
        {
            // Same wrapping as CreateProfessionalBackup: validation exceptions pass through
            // unchanged, and anything else is logged with the backup path and rethrown with its
            // error number.
            try
            {
                _backupPolicyService.RestoreBackupWithTrial(backupFilePath, encryptionPassword, safetyBackupEncryptionPassword);
            }
            catch (Exception ex) when (!RalveDor.Models.DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                var id = RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Database,
                    nameof(RestoreBackupWithTrial),
                    null,
                    ServiceName,
                    "استعادة النسخة الاحتياطية",
                    null,
                    null,
                    backupFilePath);
                throw new InvalidOperationException("تعذر استعادة النسخة الاحتياطية. رقم خطأ النظام: " + id, ex);
            }
        }

        /// <summary>
        /// ملاحظة إصدار النسخة (pre-restore) للنسخة التي تمت استعادتها مؤخراً، إن
        /// وُجدت (فارغة إن لم تُستعد نسخة بعد أو لم يتوفر البيان).
        /// </summary>
        public string LastRestoreVersionNotice
        {
            // Read straight from the policy service this instance created; nothing is stored here.
            get { return _backupPolicyService.LastRestoreVersionNotice; }
        }

        public bool VerifyBackupFile(string backupFilePath, string encryptionPassword = null)
        {
            return _backupPolicyService.VerifyBackupFile(backupFilePath, encryptionPassword);
        }

        public int CleanupOldBackups()
        {
            return _backupPolicyService.CleanupOldBackups();
        }

        public int CleanupOldBackups(int retentionDays)
        {
            return _backupPolicyService.CleanupOldBackups(retentionDays);
        }

        /// <summary>
        /// The row count limit defaults to 100 here; LoadBackupFiles asks for 200.
        /// </summary>
        public DataTable LoadBackupHistory(int top = 100)
        {
            return _backupPolicyService.LoadBackupHistory(top);
        }

        /// <summary>
        /// Runs the checks in a fixed order and only then builds the classification. Any exception
        /// along the way, including from the SQL counts, is logged and rethrown wrapped, so the
        /// caller never receives a partially filled result.
        /// </summary>
        public DaqiqMaintenanceStructureInspectionResult RunStructureInspection()
        {
            try
            {
                var result = new DaqiqMaintenanceStructureInspectionResult();

                // 1) فحص البيانات (نفس فحص الصحة المعتاد).
                result.HealthRows = RunHealthCheck();
                // The summary is built from the same rows just fetched, so both always describe
                // one run.
                result.HealthSummary = BuildHealthSummary(result.HealthRows);

                // 2) إصدار البنية في قاعدة البيانات مقابل إصدار التطبيق.
                string databaseVersion;
                string appVersion;
                // Evaluate returns the comparison state and fills both version strings through out
                // parameters. They are copied onto the result and reused below in messages.
                result.VersionState = DaqiqDatabaseVersion.Evaluate(_db, out databaseVersion, out appVersion);
                result.DatabaseVersion = databaseVersion;
                result.AppVersion = appVersion;

                // 3) وجود الجداول/الأعمدة المطلوبة.
                result.SchemaObjects = DaqiqDatabaseVersion.ProbeSchemaObjects(_db);

                // 4) VIEW/TRIGGER معرفة بمُنشئ خاص بقاعدة بيانات واحدة.
                var viewRepair = new DaqiqViewDefinerRepairService();
                // Each repair helper opens its own DatabaseAccess rather than reusing this
                // service's _db.
                result.RootDefinedViewsCount = viewRepair.CountRootDefinedViews();
                result.InvoiceDetailsViewIncomplete = viewRepair.InvoiceDetailsViewNeedsRepair();

                result.RootDefinedTriggersCount = new DaqiqTriggerDefinerRepairService().CountRootDefinedTriggers();

                // 5) بناء التصنيف المجمّع.
                var reasons = new List<string>();

                // DatabaseOlder and Unknown share the refusal message, DatabaseNewer gets its own
                // line, and any other state adds no reason.
                if (result.VersionState == DaqiqDatabaseVersionState.DatabaseOlder
                    || result.VersionState == DaqiqDatabaseVersionState.Unknown)
                {
                    reasons.Add(DaqiqDatabaseVersion.BuildStructureRefusalMessage(
                        databaseVersion, appVersion, null));
                }
                else if (result.VersionState == DaqiqDatabaseVersionState.DatabaseNewer)
                {
                    reasons.Add("نسخة قاعدة البيانات (" + databaseVersion + ") أحدث من نسخة البرنامج ("
                                + appVersion + ").");
                }

                // A null description counts as no problem with the required tables and columns.
                var objectProblem = result.SchemaObjects.DescribeProblem();
                if (objectProblem != null)
                {
                    reasons.Add(objectProblem + " تحتاج فحص البنية قبل بعض الطلبات.");
                }

                // Views and triggers are reported as one total, so 2 views and 1 trigger produce a
                // single reason line naming 3.
                var definerProblemCount = result.RootDefinedViewsCount + result.RootDefinedTriggersCount;
                if (definerProblemCount > 0)
                {
                    reasons.Add("يوجد " + definerProblemCount.ToString() + " VIEW/TRIGGER مُعرَّفة بمُنشئ خاص بقاعدة بيانات واحدة، ما يمنع الاستفسارات عن بعد.");
                }
                if (result.InvoiceDetailsViewIncomplete)
                {
                    reasons.Add("VIEW بيانات تفاصيل الفواتير (v_Br_InvoiceDetails) غير مكتملة، وقد تظهر عمليات بلا أصناف صحيحة.");
                }

                // NeedsAction is true exactly when at least one reason line was collected above.
                result.NeedsAction = reasons.Count > 0;

                // A blank database version is shown as a placeholder, while the app version is
                // printed as returned. The health summary is appended through its ToString.
                result.Details = "إصدار قاعدة البيانات: " + (string.IsNullOrWhiteSpace(databaseVersion) ? "غير معروف" : databaseVersion)
                               + "\nإصدار البرنامج: " + appVersion
                               + "\nالجداول/الأعمدة المطلوبة: " + result.SchemaObjects.Describe()
                               + "\nVIEW/TRIGGER بمُنشئ محلي: " + definerProblemCount.ToString()
                               + "\nVIEW تفاصيل الفواتير: " + (result.InvoiceDetailsViewIncomplete ? "تحتاج معالجة" : "لا")
                               + "\n" + result.HealthSummary;
                result.TechnicalDetails =
                    "أسباب التصنيف المجمّعة:" + Environment.NewLine
                    + "- VIEW معرّفة بمُنشئ خاص بقاعدة بيانات واحدة: " + result.RootDefinedViewsCount.ToString() + Environment.NewLine
                    + "- TRIGGER معرّفة بمُنشئ خاص بقاعدة بيانات واحدة: " + result.RootDefinedTriggersCount.ToString() + Environment.NewLine
                    + "- VIEW تفاصيل الفواتير ناقصة/غير مكتملة: " + (result.InvoiceDetailsViewIncomplete ? "نعم" : "لا") + Environment.NewLine
                    + "- نتائج فحص صحة البيانات: ";

                // Reasons are joined one per line, so two reasons give a two-line message. With
                // none, the message is null rather than empty.
                result.ReferralMessage = result.NeedsAction
                    ? string.Join(Environment.NewLine, reasons)
                    : null;

                return result;
            }
            catch (Exception ex)
            {
                var logId = RalveDor.Models.DaqiqErrorHandling.LogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Database,
                    nameof(RunStructureInspection),
                    null,
                    ServiceName,
                    "فحص بنية النظام");

                throw new InvalidOperationException("تعذر فحص بنية النظام. رقم خطأ النظام: " + logId, ex);
            }
        }

        /// <summary>
        /// Rejects a blank path, creates the parent folder when one is named, and overwrites any
        /// existing file. Null rows produce a header-only report, and a null summary prints a
        /// placeholder. The input path is returned as given.
        /// </summary>
        public string ExportHealthReport(string filePath, IEnumerable<DaqiqHealthCheckResult> rows, DaqiqMaintenanceHealthSummary summary)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("مسار ملف التقرير غير صحيح.", nameof(filePath));
            }

            // GetDirectoryName gives an empty string for a bare file name such as "report.txt", so
            // no folder is created and the file lands in the current directory.
            var folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var sb = new StringBuilder();

            sb.AppendLine("تقرير صحة بيانات النظام");
            // Uses local time in a fixed 24-hour format that does not depend on the culture.
            sb.AppendLine("تاريخ الفحص: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("الاتصال: " + GetConnectionSummary());
            sb.AppendLine("ملخص الحالة: " + (summary?.ToString() ?? "لا يوجد"));
            sb.AppendLine(new string('-', 90));

            if (rows != null)
            {
                foreach (var item in rows)
                {
                    // One line per row; the details, suggested-fix and extra-info lines appear
                    // only when their text is not blank, and each row ends with a 90-dash
                    // separator.
                    sb.AppendLine(string.Format("[{0}] {1} - {2} - العدد/القيمة: {3}",
                        item.StatusText,
                        item.GroupName,
                        item.CheckName,
                        item.CountValue));

                    if (!string.IsNullOrWhiteSpace(item.Details))
                    {
                        sb.AppendLine("التفاصيل: " + item.Details);
                    }

                    if (!string.IsNullOrWhiteSpace(item.SuggestedFix))
                    {
                        sb.AppendLine("الحل المقترح: " + item.SuggestedFix);
                    }

                    if (!string.IsNullOrWhiteSpace(item.TechnicalDetails))
                    {
                        sb.AppendLine("معلومات إضافية: " + item.TechnicalDetails);
                    }

                    sb.AppendLine(new string('-', 90));
                }
            }

            // Encoding.UTF8 makes WriteAllText emit a byte-order mark before the text.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);

            return filePath;
        }

        /// <summary>
        /// Merges three sources into one table: files in the backup folder, files in the
        /// pre-closing backup folder, and history entries whose files still exist. No path appears
        /// twice. The last column tells folder-scan rows from history rows.
        /// </summary>
        public DataTable LoadBackupFiles()
        {
            var dt = new DataTable();
            dt.Columns.Add("الملف", typeof(string));
            dt.Columns.Add("المسار", typeof(string));
            dt.Columns.Add("الحجم_ميجابايت", typeof(decimal));
            dt.Columns.Add("تاريخ_الإنشاء", typeof(DateTime));
            dt.Columns.Add("النوع", typeof(string));

            // GetDefaultBackupFolder creates the folder, so the existence check below normally
            // passes.
            var folder = GetDefaultBackupFolder();
            var patterns = new[] { "RalveDor_Backup_*.sql", "RalveDor_Backup_*.sql.encrypted", "RalveDor_Backup_*.daqiq.zip", "RalveDor_Backup_*.daqiq.aes", "RalveDor_Backup_*.sqlz", "RalveDor_MakePriceWithOldTax_*.sql" };
            var dirs = new List<string>();

            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                dirs.Add(folder);
            }
            // Any failure while locating the pre-closing folder is swallowed, and that folder is
            // simply left out.
            try
            {
                var preClosingDir = RalveDor.AppClasses.SystemTools.DaqiqBackupEngine.GetPreClosingBackupDirectory();
                // Skipped when it resolves to the backup folder itself, comparing full paths
                // without case and without trailing slashes, so "C:\B\" and "c:\b" count as one
                // folder.
                if (!string.IsNullOrWhiteSpace(preClosingDir) && Directory.Exists(preClosingDir)
                    && !dirs.Any(d => string.Equals(Path.GetFullPath(d).TrimEnd('\\', '/'), Path.GetFullPath(preClosingDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
                {
                    dirs.Add(preClosingDir);
                }
            }
            catch { }

            foreach (var dir in dirs)
            {
                // Distinct removes files matched by more than one pattern; on Windows, for
                // example, "*.sql" can also match a .sqlz file. Files are listed newest first
                // within each folder, and the backup folder's files come before the pre-closing
                // folder's.
                foreach (var file in patterns.SelectMany(p => Directory.GetFiles(dir, p, SearchOption.TopDirectoryOnly))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(File.GetCreationTime))
                {
                    // Compares against every row already added, so a file reached through both
                    // folders is listed once.
                    if (dt.AsEnumerable().Any(r => string.Equals(Convert.ToString(r["المسار"]), file, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    var info = new FileInfo(file);
                    // Size is bytes divided by 1024 twice and rounded to three decimals, e.g.
                    // 1,500,000 bytes gives 1.431.
                    dt.Rows.Add(info.Name, info.FullName, Math.Round((decimal)info.Length / 1024 / 1024, 3), info.CreationTime, "نسخة ملف");
                }
            }

            // Any failure while reading history is logged, and the rows gathered so far are still
            // returned.
            try
            {
                foreach (DataRow historyRow in LoadBackupHistory(200).Rows)
                {
                    var path = Convert.ToString(historyRow["المسار"]);
                    // Skips history entries with a blank path, a file that no longer exists, or a
                    // path already listed by the folder scan.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                        || dt.AsEnumerable().Any(r => string.Equals(Convert.ToString(r["المسار"]), path, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    var info = new FileInfo(path);
                    dt.Rows.Add(info.Name, info.FullName, Math.Round((decimal)info.Length / 1024 / 1024, 3), info.CreationTime, "سجل نسخ محفوظة");
                }
            }
            catch (Exception ex) { RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.Database, nameof(LoadBackupFiles), null, ServiceName, "قراءة سجل النسخ الاحتياطي"); }

            return dt;
        }

        /// <summary>
        /// Lowercases the trimmed key and tests substrings in a fixed order, and the first match
        /// wins. "restore_after_migration" therefore gives BeforeMigration, because migration is
        /// tested before restore. A blank or unmatched key gives Manual.
        /// </summary>
        private static DaqiqBackupReason ParseBackupReason(string reasonKey)
        {
            if (string.IsNullOrWhiteSpace(reasonKey))
            {
                return DaqiqBackupReason.Manual;
            }

            var key = reasonKey.Trim().ToLowerInvariant();

            if (key.Contains("migration"))
            {
                return DaqiqBackupReason.BeforeMigration;
            }

            if (key.Contains("restore"))
            {
                return DaqiqBackupReason.BeforeRestore;
            }

            if (key.Contains("repair"))
            {
                return DaqiqBackupReason.BeforeRepair;
            }

            if (key.Contains("exit"))
            {
                return DaqiqBackupReason.BeforeExit;
            }

            if (key.Contains("daily"))
            {
                return DaqiqBackupReason.DailyAuto;
            }

            return DaqiqBackupReason.Manual;
        }
    }

    /// <summary>
    /// Holds the saved backup settings. Property initialisers supply the defaults, and BackupFolder
    /// starts null, which makes GetDefaultBackupFolder fall back to the policy service's default
    /// folder.
    /// </summary>
    public sealed class DaqiqBackupPolicy
    {
        public bool DailyAutoEnabled { get; set; } = true;

        /// <summary>
        /// Kept as plain text; nothing in this class parses or validates it.
        /// </summary>
        public string DailyTime { get; set; } = "02:00";

        public bool BackupOnExitEnabled { get; set; } = true;

        public bool BackupBeforeMigrationEnabled { get; set; } = true;

        public bool BackupBeforeRestoreEnabled { get; set; } = true;

        public bool CleanPermanentRestoreEnabled { get; set; } = true;

        public bool CompressEnabled { get; set; } = true;

        public bool EncryptEnabled { get; set; } = false;

        public string BackupFolder { get; set; }

        public int RetentionDays { get; set; } = 30;

        /// <summary>
        /// The default of 600 seconds equals ten minutes.
        /// </summary>
        public int TrialRestoreTimeoutSeconds { get; set; } = 600;

        public bool GDriveUploadEnabled { get; set; } = false;

        /// <summary>
        /// ما الذي تتضمنه النسخة الاحتياطية بخصوص المرفقات المحلية:
        /// 0 = لا شيء (نسخة قاعدة البيانات وحدها)،
        /// 1 = دائماً (عدا التجربة المؤقتة)،
        /// 2 = الكاملة فقط، وهو الوضع الافتراضي.
        /// </summary>
        public int AttachmentsMode { get; set; } = AttachmentsModeFullBackupsOnly;

        /// <summary>
        /// Allowed values for AttachmentsMode. The property itself accepts any int, and the methods
        /// below treat unknown values like FullBackupsOnly.
        /// </summary>
        public const int AttachmentsModeNever = 0;
        public const int AttachmentsModeAlways = 1;
        public const int AttachmentsModeFullBackupsOnly = 2;

        /// <summary>
        /// Any value other than 0 or 1, including out-of-range ones, gets the full-only label.
        /// </summary>
        public static string AttachmentsModeName(int mode)
        {
            if (mode == AttachmentsModeNever) return "لا تضمين";
            if (mode == AttachmentsModeAlways) return "دائماً";
            return "الكاملة فقط (يومية/خروج/ترحيل/استعادة/صيانة)";
        }

        /// <summary>هل يُضمَّن بند المرفقات في هذا النوع من النسخ وفق الإعداد المحفوظ؟</summary>
        public bool ShouldIncludeAttachments(DaqiqBackupReason reason)
        {
            // Checks run in order. Never wins over everything, TrialRestore is refused even in
            // Always mode, and only then does Always return true.
            if (AttachmentsMode == AttachmentsModeNever) return false;
            if (reason == DaqiqBackupReason.TrialRestore) return false;
            // In full-only mode, or with any unknown value, only Manual, BeforeRestore,
            // BeforeMigration and BeforeRepair return true, so DailyAuto and BeforeExit return
            // false.
            if (AttachmentsMode == AttachmentsModeAlways) return true;
            // الكاملة فقط: النسخة اليدوية + نسخ الأمان قبل الاستعادة/الترحيل/الإصلاح.
            switch (reason)
            {
                case DaqiqBackupReason.Manual:
                case DaqiqBackupReason.BeforeRestore:
                case DaqiqBackupReason.BeforeMigration:
                case DaqiqBackupReason.BeforeRepair:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>Counts views of this database whose definer is root, which break when the database moves to another server.</summary>
    internal sealed class DaqiqViewDefinerRepairService
    {
        /// <summary>
        /// Each helper instance creates its own DatabaseAccess.
        /// </summary>
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public int CountRootDefinedViews()
        {
            // DATABASE() limits the count to the connection's current schema. In LIKE, '%' makes
            // "root@%" match a root definer on any host.
            object count = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE() AND DEFINER LIKE @definer",
                new MySqlParameter("@definer", "root@%"));
            // A null or DBNull scalar counts as zero, so an empty result never throws here.
            return count == null || count == DBNull.Value ? 0 : Convert.ToInt32(count);
        }

        /// <summary>The invoice-details view is not named in the shipped code, so none is reported as needing repair.</summary>
        public bool InvoiceDetailsViewNeedsRepair()
        {
            return false;
        }
    }

    /// <summary>Counts triggers of this database whose definer is root.</summary>
    internal sealed class DaqiqTriggerDefinerRepairService
    {
        private readonly DatabaseAccess _db = new DatabaseAccess();

        public int CountRootDefinedTriggers()
        {
            // Same pattern as the view count, but over information_schema.TRIGGERS, filtered by
            // TRIGGER_SCHEMA.
            object count = _db.ExecuteScalar(
                "SELECT COUNT(*) FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND DEFINER LIKE @definer",
                new MySqlParameter("@definer", "root@%"));
            return count == null || count == DBNull.Value ? 0 : Convert.ToInt32(count);
        }
    }
}
