/*
 * Runs policy-driven backups and restores of the configured MySQL database. The policy and a
 * history list are kept as JSON files in the settings directory and read anew on each use, and
 * writes to them go through a static lock shared by all instances. CreateBackup dumps through
 * DaqiqBackupEngine, checks the completion trailer, hashes the file and appends a history entry
 * only on success. The daily automatic backup, the restore safety backup and the retention cleanup
 * all build on it and on the policy folder. The global alias lets the Melrolia name refer to this
 * class across the project.
 */
global using MelroliaBackupPolicyService = RalveDor.AppForms.SystemTools.DaqiqBackupPolicyService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppSettings;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// Backups of the current database by policy: the policy and the history are kept as JSON
    /// beside the program's settings file; every backup is a verified dump of
    /// <see cref="DaqiqBackupEngine"/> and every restore goes through its import, after a safety
    /// backup when the policy asks for one.
    /// </summary>
    public sealed class DaqiqBackupPolicyService
    {
        private const string PolicyFileName = "backup-policy.json";
        private const string HistoryFileName = "backup-history.json";
        /// <summary>
        /// Static, so every instance in the process waits on the same lock around the JSON
        /// read-modify-write steps.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Reset to empty after each restore; nothing in this class sets any other value.
        /// </summary>
        public string LastRestoreVersionNotice { get; private set; } = string.Empty;

        /// <summary>
        /// Uses the folder of the settings file, or the program's base folder when that path has no
        /// directory part. The folder is created if missing, so the JSON files have somewhere to be
        /// written.
        /// </summary>
        private static string SettingsDirectory()
        {
            string dir = Path.GetDirectoryName(AppConfigService.GetAppSettingsPath());
            if (string.IsNullOrWhiteSpace(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The configured connection string, with null turned into empty so callers can test it
        /// with IsNullOrWhiteSpace.
        /// </summary>
        private static string CurrentConnectionString() => global::App.AppSettingsStore.Default.DbPath ?? string.Empty;

        /// <summary>Refuses the backup center's operation when the signed-in user lacks the action on it.</summary>
        public static void EnsureBackupCenterPermission(PermAction action, string operation)
        {
            // Permission is checked against the backup center form's name. The exception is marked
            // user-facing so its message can be shown as it is.
            if (!PermissionService.Has(nameof(FrmDatabaseBackupRestoreCenter), action))
                throw DaqiqErrorHandling.MarkUserFacing(new UnauthorizedAccessException("لا تملك صلاحية: " + operation));
        }

        /// <summary>The folder of the verified pre-closing backups, under the default backup folder.</summary>
        public static string ResolveSafePreClosingDirectory()
        {
            // Uses the default folder under Documents, not a folder set in the policy.
            string dir = Path.Combine(new DaqiqBackupPolicyService().GetDefaultBackupFolder(), "PreClosing");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string GetDefaultBackupFolder()
        {
            // Personal is the user's Documents folder. This method only builds the path and does
            // not create it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RalveDor", "DatabaseBackups");
        }

        public DaqiqBackupPolicy LoadPolicy()
        {
            lock (Gate)
            {
                string path = Path.Combine(SettingsDirectory(), PolicyFileName);
                // No policy file yet means default policy values.
                if (!File.Exists(path)) return new DaqiqBackupPolicy();
                // A file that deserializes to null also falls back to the defaults.
                return new JavaScriptSerializer().Deserialize<DaqiqBackupPolicy>(File.ReadAllText(path)) ?? new DaqiqBackupPolicy();
            }
        }

        public void SavePolicy(DaqiqBackupPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException(nameof(policy));
            lock (Gate)
            {
                File.WriteAllText(Path.Combine(SettingsDirectory(), PolicyFileName), new JavaScriptSerializer().Serialize(policy));
            }
        }

        private string PolicyFolder()
        {
            DaqiqBackupPolicy policy = LoadPolicy();
            // A blank policy folder falls back to the default folder. The chosen folder is created
            // on every call, and the policy file is read again each time.
            string folder = string.IsNullOrWhiteSpace(policy.BackupFolder) ? GetDefaultBackupFolder() : policy.BackupFolder;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A new file name in the policy folder: database, reason and time, e.g. RalveDor_Backup_melrolia_Manual_20261213_101500.sql.</summary>
        public string BuildDefaultBackupFilePath(DaqiqBackupReason reason, bool useSshTunnel = false, bool autoOpenRepairMode = false, bool includeSshCredentials = false)
        {
            string db;
            // A connection string the builder cannot parse throws ArgumentException, which is
            // treated like a missing database name.
            try { db = new MySqlConnectionStringBuilder(CurrentConnectionString()).Database; }
            catch (ArgumentException) { db = null; }
            if (string.IsNullOrWhiteSpace(db)) db = "db";
            // Characters not allowed in file names become underscores; for example, a:b becomes
            // a_b.
            foreach (char c in Path.GetInvalidFileNameChars()) db = db.Replace(c, '_');
            // Local time to the second in invariant culture keeps names sortable and free of
            // culture-specific digits.
            return Path.Combine(PolicyFolder(), "RalveDor_Backup_" + db + "_" + reason + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".sql");
        }

        /// <summary>Dumps the current database to the file (or a new default file), checks its completion trailer and records it in the history.</summary>
        public DaqiqBackupResult CreateBackup(DaqiqBackupReason reason, string filePath = null, string encryptionPassword = null)
        {
            string connectionString = CurrentConnectionString();
            // Without a configured database the call fails before any path or folder is created.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("لا توجد قاعدة بيانات مكوّنة لإنشاء نسخة احتياطية."));
            string path = string.IsNullOrWhiteSpace(filePath) ? BuildDefaultBackupFilePath(reason) : filePath;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // The target's folder is created, so an explicit path into a new folder also works.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            DaqiqBackupEngine.ExportToFile(connectionString, path);

            var info = new FileInfo(path);
            // Completeness is decided by the trailer the engine writes, together with the file
            // being present and non-empty.
            DaqiqBackupEngine.BackupCompletion completion = DaqiqBackupEngine.ReadCompletion(path);
            // SizeMB is the byte count divided by 1024 twice and rounded to three places, so
            // 1,572,864 bytes gives 1.5. Details joins the reason and the table count, so
            // DailyAuto with 42 tables gives "DailyAuto / 42".
            var result = new DaqiqBackupResult
            {
                FilePath = info.FullName,
                Success = info.Exists && info.Length > 0 && completion.IsComplete,
                SizeMB = info.Exists ? Math.Round((decimal)info.Length / 1024 / 1024, 3) : 0m,
                Sha256 = info.Exists ? Sha256Of(info.FullName) : string.Empty,
                Details = reason + " / " + completion.TableCount.ToString(CultureInfo.InvariantCulture)
            };
            // Failed dumps are returned but never recorded, so the history holds only complete
            // backups.
            if (result.Success)
                AppendHistory(new HistoryEntry { CreatedAt = DateTime.Now, Reason = reason.ToString(), Path = result.FilePath, Sha256 = result.Sha256, SizeMB = result.SizeMB });
            return result;
        }

        public bool CreateDailyAutomaticBackupIfDue()
        {
            // Same check with the failure message discarded.
            return CreateDailyAutomaticBackupIfDue(out _);
        }

        /// <summary>Makes the day's automatic backup once, when the policy has it on and the day has none yet.</summary>
        public bool CreateDailyAutomaticBackupIfDue(out string failureMessage)
        {
            failureMessage = null;
            // Does nothing while the policy has the daily backup switched off.
            if (!LoadPolicy().DailyAutoEnabled) return false;
            string daily = DaqiqBackupReason.DailyAuto.ToString();
            // A DailyAuto history entry dated today means the day's backup already exists. Only
            // successes are recorded, so a failed attempt leaves the day open for another try.
            if (ReadHistory().Any(h => h.Reason == daily && h.CreatedAt.Date == DateTime.Today)) return false;
            try
            {
                DaqiqBackupResult result = CreateBackup(DaqiqBackupReason.DailyAuto);
                // A dump without a complete trailer reports the result's details as the failure
                // text.
                if (!result.Success) failureMessage = result.Details;
                return result.Success;
            }
            catch (Exception ex)
            {
                // Any exception, including the user-facing one for a missing database, becomes the
                // message and a false result.
                failureMessage = ex.Message;
                return false;
            }
        }

        /// <summary>True when the file exists and ends with a completion trailer.</summary>
        public bool VerifyBackupFile(string backupFilePath, string encryptionPassword = null)
        {
            // A blank path or a missing file returns false without opening anything; otherwise the
            // engine's completion trailer decides.
            return !string.IsNullOrWhiteSpace(backupFilePath) && File.Exists(backupFilePath)
                && DaqiqBackupEngine.ReadCompletion(backupFilePath).IsComplete;
        }

        /// <summary>Restores a verified file into the current database, after a safety backup when the policy asks for one.</summary>
        public void RestoreBackupWithTrial(string backupFilePath, string encryptionPassword, string safetyBackupEncryptionPassword)
        {
            // Verification comes first, so a bad file stops the restore before any safety backup
            // or import.
            if (!VerifyBackupFile(backupFilePath, encryptionPassword))
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("ملف النسخة الاحتياطية غير موجود أو غير مكتمل."));
            if (LoadPolicy().BackupBeforeRestoreEnabled)
            {
                // Made with reason BeforeRestore into a new default file, which captures the
                // current data before it is replaced. If it fails, the import never starts.
                DaqiqBackupResult safety = CreateBackup(DaqiqBackupReason.BeforeRestore, null, safetyBackupEncryptionPassword);
                if (!safety.Success)
                    throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException("تعذّر إنشاء نسخة الأمان قبل الاستعادة."));
            }
            DaqiqBackupEngine.ImportFromFile(CurrentConnectionString(), backupFilePath);
            // The session's cached schema is invalidated after the import, so later reads see the
            // restored structure.
            DaqiqBackupEngine.InvalidateSessionSchemaCache();
            LastRestoreVersionNotice = string.Empty;
        }

        public int CleanupOldBackups()
        {
            // Uses the retention days from the current policy.
            return CleanupOldBackups(LoadPolicy().RetentionDays);
        }

        /// <summary>Deletes the backup files of the policy folder older than the given days; returns how many went.</summary>
        public int CleanupOldBackups(int retentionDays)
        {
            // Zero or negative retention turns cleanup off.
            if (retentionDays < 1) return 0;
            DateTime limit = DateTime.Now.AddDays(-retentionDays);
            int removed = 0;
            // Only files in the policy folder with the RalveDor_Backup_ prefix are considered,
            // which matches the names BuildDefaultBackupFilePath makes.
            foreach (string file in Directory.GetFiles(PolicyFolder(), "RalveDor_Backup_*"))
            {
                // Age is judged by the file's creation time, not the time in its name. With 30
                // days, a file created 31 days ago is deleted and one created 29 days ago stays.
                if (File.GetCreationTime(file) >= limit) continue;
                File.Delete(file);
                removed++;
            }
            return removed;
        }

        /// <summary>The newest history rows; the path column is named as in DatabaseMaintenanceService.LoadBackupFiles.</summary>
        public DataTable LoadBackupHistory(int top)
        {
            var dt = new DataTable();
            dt.Columns.Add("التاريخ", typeof(DateTime));
            dt.Columns.Add("السبب", typeof(string));
            dt.Columns.Add("المسار", typeof(string));
            dt.Columns.Add("الحجم_ميجابايت", typeof(decimal));
            dt.Columns.Add("SHA256", typeof(string));
            // Holds the Drive file id set by MarkHistoryUploadedToDrive, with no value before
            // that.
            dt.Columns.Add("Drive", typeof(string));
            // Newest first. A top of zero or less takes 100 rows.
            foreach (HistoryEntry h in ReadHistory().OrderByDescending(h => h.CreatedAt).Take(top <= 0 ? 100 : top))
                dt.Rows.Add(h.CreatedAt, h.Reason, h.Path, h.SizeMB, h.Sha256, h.DriveFileId);
            return dt;
        }

        public void MarkHistoryUploadedToDrive(string backupFilePath, string gdriveFileId)
        {
            lock (Gate)
            {
                List<HistoryEntry> history = ReadHistory();
                // Paths match ignoring case, and every matching entry gets the id. With no match,
                // the history is rewritten unchanged.
                foreach (HistoryEntry h in history.Where(h => string.Equals(h.Path, backupFilePath, StringComparison.OrdinalIgnoreCase)))
                    h.DriveFileId = gdriveFileId;
                WriteHistory(history);
            }
        }

        /// <summary>
        /// One JSON history record. Its property names are the keys in the history file, so
        /// renaming one leaves that value empty when older files are read.
        /// </summary>
        public sealed class HistoryEntry
        {
            public DateTime CreatedAt { get; set; }
            public string Reason { get; set; }
            public string Path { get; set; }
            public string Sha256 { get; set; }
            public decimal SizeMB { get; set; }
            public string DriveFileId { get; set; }
        }

        /// <summary>
        /// A missing file or a null result gives an empty list. This read takes no lock itself; the
        /// methods that write around it hold Gate.
        /// </summary>
        private static List<HistoryEntry> ReadHistory()
        {
            string path = Path.Combine(SettingsDirectory(), HistoryFileName);
            if (!File.Exists(path)) return new List<HistoryEntry>();
            return new JavaScriptSerializer().Deserialize<List<HistoryEntry>>(File.ReadAllText(path)) ?? new List<HistoryEntry>();
        }

        /// <summary>
        /// Rewrites the whole history file from the list.
        /// </summary>
        private static void WriteHistory(List<HistoryEntry> history)
        {
            File.WriteAllText(Path.Combine(SettingsDirectory(), HistoryFileName), new JavaScriptSerializer().Serialize(history));
        }

        /// <summary>
        /// The read, add and write all happen under the lock, so two appends in this process cannot
        /// drop each other's entry.
        /// </summary>
        private static void AppendHistory(HistoryEntry entry)
        {
            lock (Gate)
            {
                List<HistoryEntry> history = ReadHistory();
                history.Add(entry);
                WriteHistory(history);
            }
        }

        private static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
