/*
 * Loads, normalizes and saves the application's JSON settings: two database profiles, the runtime
 * and workspace modes, and the sync options. It also turns a profile into a MySQL connection
 * string. LoadSafe reads the file under ProgramData through GetAppSettingsPath, fills gaps with
 * ApplyDefaults, applies ApplyBuildPolicy and decrypts stored passwords, so callers hold plaintext
 * in memory. SaveSafe repeats that normalization, writes an encrypted copy built by
 * CreatePersistedConfig through an atomic temp-file swap, and refreshes the static caches. The
 * workspace mode and the create-database tile decision are cached in static fields shared by every
 * caller, and a session-only workspace override takes precedence over both.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppSettings
{
    public static class AppConfigService
    {
        /// <summary>The notice shown when the workspace settings hide a screen (hidden-style: its own name).</summary>
        public const string WorkspaceConfigurationUserMessage = nameof(WorkspaceConfigurationUserMessage);

        /// <summary>
        /// Workspace mode as last read from the file or last saved; null or blank means
        /// GetWorkspaceMode must reload it through LoadSafe.
        /// </summary>
        private static string _workspaceModeCache;
        /// <summary>
        /// Session-only workspace mode set by SetWorkspaceModeOverride; when not blank it wins over
        /// the cached and stored mode, and SaveSafe and InvalidateRuntimeScopeCache leave it
        /// untouched.
        /// </summary>
        private static string _workspaceModeOverride;
        /// <summary>
        /// Cached result of CanShowCreateDatabaseTile; null means not computed yet, and SaveSafe
        /// and InvalidateRuntimeScopeCache reset it to null.
        /// </summary>
        private static bool? _canShowCreateDbCache;
        /// <summary>
        /// Limits decryption-failure logging in SanitizePassword to one entry until the next
        /// successful SaveSafe clears the flag.
        /// </summary>
        private static bool _decryptFailureLogged;

        /// <summary>
        /// ثابت build برای اجازهٔ استفاده از چند پایگاه داده.
        /// </summary>
        public const bool BUILD_ALLOW_MULTI_DB = false;

        // Written from their callers. The profile names are the two GetProfile/GetDefaultProfile tell
        // apart (qM() = Local, ql() = Remote); the charset/collation pair is DbProvisioner.CreateDatabase's
        // own default; the server user is the root login FrmMainNew's new-database branch uses, with an
        // empty password (MySQL's own default).
        public static string LocalProfileName => global::Localization2.UiStrings.qM();
        public static string CloudProfileName => global::Localization2.UiStrings.ql();
        /// <summary>
        /// Resolves to the same string as CloudProfileName, so the remote profile is the default.
        /// </summary>
        public static string DefaultProfileName => global::Localization2.UiStrings.ql();
        public static readonly string EmptyDatabaseName = string.Empty;
        public const string LegacyCharacterSet = "utf8mb4";
        public const string LocalLaneFileAdminCsvMask = "utf8mb4_unicode_ci";
        public const string DefaultServerUserId = "root";
        public static readonly string DefaultServerPassword = string.Empty;

        /// <summary>
        /// Reset at the start of every LoadSafe call and set only in its catch. Callers read it
        /// right after LoadSafe to tell a real config from the blank fallback object.
        /// </summary>
        public static bool LastLoadFailed { get; private set; }
        public static string LastLoadErrorMessage { get; private set; } = string.Empty;

        /// <summary>
        /// مسیر فایل تنظیمات در ProgramData؛ اگر آنجا نباشد و کنار برنامه موجود باشد، کپی می‌شود.
        /// </summary>
        public static string GetAppSettingsPath()
        {
            // The folder path is built from three UiStrings parts under the machine-wide common
            // application data folder. No attempt is made to create that folder here;
            // EnsureParentDirectory does it only when seeding.
            string programDataPath = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), global::Localization2.UiStrings.PW(), global::Localization2.UiStrings.Pw()), global::Localization2.UiStrings.ur());

            string installedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, global::Localization2.UiStrings.ur());

            try
            {
                // Seeds the ProgramData copy from the file installed next to the executable, and
                // only when ProgramData has none, so a user's saved settings are never replaced by
                // the installed file.
                if (!File.Exists(programDataPath) && File.Exists(installedPath))
                {
                    EnsureParentDirectory(programDataPath);
                    File.Copy(installedPath, programDataPath, overwrite: true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // IO and permission errors are swallowed, so the ProgramData path is returned even
            // when seeding failed. LoadSafe then finds no file and writes defaults there.
            return programDataPath;
        }

        public static void EnsureParentDirectory(string filePath)
        {
            // A bare file name has no directory part, so nothing is created for it.
            string dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
        }

        public static AppConfigRoot LoadSafe()
        {
            // Cleared first, so a failure from an earlier call does not stick to this one.
            LastLoadFailed = false;
            LastLoadErrorMessage = string.Empty;
            try
            {
                string path = GetAppSettingsPath();
                if (!File.Exists(path))
                {
                    // First run with no file: multi-database use and the startup database picker
                    // both follow the BUILD_ALLOW_MULTI_DB constant. The defaults are written to
                    // disk at once, so the next load reads a real file.
                    var defaults = new AppConfigRoot { DatabaseProfiles = { AllowMultiDatabase = BUILD_ALLOW_MULTI_DB, ShowSelectDatabaseOnStartup = BUILD_ALLOW_MULTI_DB, SingleDatabaseName = global::Localization2.UiStrings.EmptyValueText() } };
                    ApplyDefaults(defaults);
                    ApplyBuildPolicy(defaults);
                    SaveSafe(defaults);
                    return defaults;
                }

                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                var serializer = new JavaScriptSerializer();
                // A JSON literal null deserializes to null, and that case falls back to a fresh
                // root; ApplyDefaults then repairs any sub-objects left null by the JSON.
                var cfg = serializer.Deserialize<AppConfigRoot>(json) ?? new AppConfigRoot();
                ApplyDefaults(cfg);
                ApplyBuildPolicy(cfg);

                // Evaluated on the stored password forms before SanitizePasswords replaces them
                // with plaintext. Plain passwords (RequiresMigration) and ones flagged by
                // HasCorruptedPassword trigger a save, so the file is rewritten with the encrypted
                // form CreatePersistedConfig produces.
                bool shouldPersist = RequiresMigration(cfg.DatabaseProfiles.Local) ||
                                     RequiresMigration(cfg.DatabaseProfiles.Remote) ||
                                     HasCorruptedPassword(cfg.DatabaseProfiles.Local) ||
                                     HasCorruptedPassword(cfg.DatabaseProfiles.Remote);

                SanitizePasswords(cfg);
                if (shouldPersist) SaveSafe(cfg);
                return cfg;
            }
            catch (Exception ex)
            {
                // The returned blank root carries only property-initializer defaults. Callers that
                // would save must check LastLoadFailed first, or they would overwrite the real
                // file with these defaults.
                LastLoadFailed = true;
                LastLoadErrorMessage = global::Localization2.UiStrings.uS();
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, global::Localization2.UiStrings.us(), null, global::Localization2.UiStrings.uT(), global::Localization2.UiStrings.ut(), null, null, null, MelroliaErrorSeverity.Error);
                return new AppConfigRoot();
            }
        }

        /// <summary>
        /// Mutates the caller's cfg through ApplyDefaults and ApplyBuildPolicy, but serializes a
        /// separate copy, so the caller keeps plaintext passwords. A null cfg fails inside
        /// CreatePersistedConfig, is logged, and yields false.
        /// </summary>
        public static bool SaveSafe(AppConfigRoot cfg)
        {
            try
            {
                ApplyDefaults(cfg);
                ApplyBuildPolicy(cfg);

                var persistedCfg = CreatePersistedConfig(cfg);
                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(persistedCfg);
                WriteAtomicUtf8(GetAppSettingsPath(), json);

                // نمای جاری را با مقدار ذخیره‌شده هماهنگ می‌کنیم.
                _workspaceModeCache = NormalizeWorkspaceMode(cfg.DatabaseProfiles.WorkspaceMode);
                // Cleared rather than recomputed, so the next CanShowCreateDatabaseTile call
                // reloads from the file just written.
                _canShowCreateDbCache = null;
                // Re-arms decryption-failure logging for the next load.
                _decryptFailureLogged = false;
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, global::Localization2.UiStrings.uU(), null, global::Localization2.UiStrings.uT(), global::Localization2.UiStrings.uu(), null, null, null, MelroliaErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// نوشتن اتمیک فایل تنظیمات با فایل موقت؛ خطاها به SaveSafe می‌رسند و آنجا لاگ می‌شوند.
        /// </summary>
        private static void WriteAtomicUtf8(string path, string content)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // The temp file sits next to the target with a GUID-based suffix, so File.Replace
            // stays on one volume and concurrent writers do not collide.
            string tempPath = path + global::Localization2.UiStrings.uV() + Guid.NewGuid().ToString(global::Localization2.UiStrings.Pv());
            string backupPath = path + global::Localization2.UiStrings.uv();

            try
            {
                // Written without a byte-order mark, while LoadSafe reads the file as UTF-8.
                File.WriteAllText(tempPath, content, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                // Reopens the temp file and flushes it to disk before the swap, so the replace
                // never publishes data that is still only buffered.
                using (var fs = new FileStream(tempPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    fs.Flush(true);

                // File.Replace needs an existing target and keeps the previous file at backupPath.
                // On first save the temp file is simply moved into place.
                if (File.Exists(path))
                    File.Replace(tempPath, path, backupPath, ignoreMetadataErrors: true);
                else
                    File.Move(tempPath, path);
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone. It remains only when a
                // step threw, and is then removed before the exception reaches SaveSafe.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        public static (string profileName, DbProfile profile) GetDefaultProfile(AppConfigRoot cfg)
        {
            // The stored name is trimmed and compared case-insensitively. Any value other than the
            // local profile name, including an unknown one, maps to the remote profile, and the
            // canonical name is returned rather than the stored spelling.
            string name = (cfg?.DatabaseProfiles?.DefaultProfile ?? global::Localization2.UiStrings.ql()).Trim();
            if (name.Equals(global::Localization2.UiStrings.qM(), StringComparison.OrdinalIgnoreCase))
                return (global::Localization2.UiStrings.qM(), cfg.DatabaseProfiles.Local);

            return (global::Localization2.UiStrings.ql(), cfg.DatabaseProfiles.Remote);
        }

        public static DbProfile GetProfile(AppConfigRoot cfg, string profileName)
        {
            // A null or unrecognized name selects the remote profile.
            if (profileName != null && profileName.Equals(global::Localization2.UiStrings.qM(), StringComparison.OrdinalIgnoreCase))
                return cfg.DatabaseProfiles.Local;
            return cfg.DatabaseProfiles.Remote;
        }

        private static void ApplyDefaults(AppConfigRoot cfg)
        {
            if (cfg == null) cfg = new AppConfigRoot();
            if (cfg.DatabaseProfiles == null) cfg.DatabaseProfiles = new DbProfiles();
            if (cfg.DatabaseProfiles.Local == null) cfg.DatabaseProfiles.Local = new DbProfile();
            if (cfg.DatabaseProfiles.Remote == null) cfg.DatabaseProfiles.Remote = new DbProfile();
            if (cfg.Sync == null) cfg.Sync = new SyncRuntimeSettings();

            if (cfg.DatabaseProfiles.RuntimeMode == null) cfg.DatabaseProfiles.RuntimeMode = global::Localization2.UiStrings.uW();
            cfg.DatabaseProfiles.WorkspaceMode = NormalizeWorkspaceMode(cfg.DatabaseProfiles.WorkspaceMode);
            if (cfg.DatabaseProfiles.DefaultProfile == null) cfg.DatabaseProfiles.DefaultProfile = global::Localization2.UiStrings.ql();
            if (cfg.DatabaseProfiles.SingleDatabaseName == null) cfg.DatabaseProfiles.SingleDatabaseName = global::Localization2.UiStrings.EmptyValueText();
            if (cfg.DatabaseProfiles.PreferredBackupFolder == null) cfg.DatabaseProfiles.PreferredBackupFolder = global::Localization2.UiStrings.EmptyValueText();
            if (cfg.DatabaseProfiles.Local.LastDatabase == null) cfg.DatabaseProfiles.Local.LastDatabase = global::Localization2.UiStrings.EmptyValueText();
            if (cfg.DatabaseProfiles.Remote.LastDatabase == null) cfg.DatabaseProfiles.Remote.LastDatabase = global::Localization2.UiStrings.EmptyValueText();
            if (cfg.DatabaseProfiles.Local.Password == null) cfg.DatabaseProfiles.Local.Password = global::Localization2.UiStrings.EmptyValueText();
            if (cfg.DatabaseProfiles.Remote.Password == null) cfg.DatabaseProfiles.Remote.Password = global::Localization2.UiStrings.EmptyValueText();
            if (cfg.Sync.CloudSyncBaseUrl == null) cfg.Sync.CloudSyncBaseUrl = global::Localization2.UiStrings.uw();
            if (cfg.Sync.StationId == null) cfg.Sync.StationId = global::Localization2.UiStrings.uX();
            // Sync.Mode is kept in the range 0 to 3; anything outside it becomes 0. A non-positive
            // auto-sync interval becomes 5 minutes.
            if (cfg.Sync.Mode < 0 || cfg.Sync.Mode > 3) cfg.Sync.Mode = 0;
            if (cfg.Sync.AutoSyncIntervalMinutes <= 0) cfg.Sync.AutoSyncIntervalMinutes = 5;

            // The global timeout is fixed before the per-profile values inherit from it, so a
            // profile never inherits an out-of-range value. For example, global 45 becomes 30, and
            // a local timeout of 0 then becomes 30. A profile's own 40 is separately capped to 30.
            if (cfg.DatabaseProfiles.ConnectionTimeoutSeconds == 0) cfg.DatabaseProfiles.ConnectionTimeoutSeconds = 5;
            if (cfg.DatabaseProfiles.ConnectionTimeoutSeconds > 30) cfg.DatabaseProfiles.ConnectionTimeoutSeconds = 30;
            if (cfg.DatabaseProfiles.Local.ConnectionTimeoutSeconds == 0)
                cfg.DatabaseProfiles.Local.ConnectionTimeoutSeconds = cfg.DatabaseProfiles.ConnectionTimeoutSeconds;
            if (cfg.DatabaseProfiles.Remote.ConnectionTimeoutSeconds == 0)
                cfg.DatabaseProfiles.Remote.ConnectionTimeoutSeconds = cfg.DatabaseProfiles.ConnectionTimeoutSeconds;
            if (cfg.DatabaseProfiles.Local.ConnectionTimeoutSeconds > 30) cfg.DatabaseProfiles.Local.ConnectionTimeoutSeconds = 30;
            if (cfg.DatabaseProfiles.Remote.ConnectionTimeoutSeconds > 30) cfg.DatabaseProfiles.Remote.ConnectionTimeoutSeconds = 30;
        }

        /// <summary>
        /// Starts from a fresh root and copies fields one by one. A property added to the model but
        /// not copied here is silently dropped on every save.
        /// </summary>
        private static AppConfigRoot CreatePersistedConfig(AppConfigRoot source)
        {
            var persistedCfg = new AppConfigRoot();
            persistedCfg.DatabaseProfiles.RuntimeMode = source.DatabaseProfiles.RuntimeMode;
            persistedCfg.DatabaseProfiles.WorkspaceMode = NormalizeWorkspaceMode(source.DatabaseProfiles.WorkspaceMode);
            persistedCfg.DatabaseProfiles.DefaultProfile = source.DatabaseProfiles.DefaultProfile;
            persistedCfg.DatabaseProfiles.AllowMultiDatabase = source.DatabaseProfiles.AllowMultiDatabase;
            persistedCfg.DatabaseProfiles.CreateIfMissing = source.DatabaseProfiles.CreateIfMissing;
            persistedCfg.DatabaseProfiles.SingleDatabaseName = source.DatabaseProfiles.SingleDatabaseName;
            persistedCfg.DatabaseProfiles.ShowSelectDatabaseOnStartup = source.DatabaseProfiles.ShowSelectDatabaseOnStartup;
            persistedCfg.DatabaseProfiles.ConnectionTimeoutSeconds = source.DatabaseProfiles.ConnectionTimeoutSeconds;
            persistedCfg.DatabaseProfiles.PreferredBackupFolder = source.DatabaseProfiles.PreferredBackupFolder ?? global::Localization2.UiStrings.EmptyValueText();
            persistedCfg.Sync.Mode = source.Sync.Mode;
            persistedCfg.Sync.CloudSyncBaseUrl = source.Sync.CloudSyncBaseUrl;
            persistedCfg.Sync.StationId = source.Sync.StationId;
            persistedCfg.Sync.AutoSyncIntervalMinutes = source.Sync.AutoSyncIntervalMinutes;

            // Passwords are encrypted only in this copy; the source profiles keep their plaintext
            // values.
            CopyProfileEncrypted(source.DatabaseProfiles.Local, persistedCfg.DatabaseProfiles.Local);
            CopyProfileEncrypted(source.DatabaseProfiles.Remote, persistedCfg.DatabaseProfiles.Remote);
            return persistedCfg;
        }

        private static void SanitizePasswords(AppConfigRoot cfg)
        {
            cfg.DatabaseProfiles.Local.Password = SanitizePassword(cfg.DatabaseProfiles.Local.Password);
            cfg.DatabaseProfiles.Remote.Password = SanitizePassword(cfg.DatabaseProfiles.Remote.Password);
        }

        private static bool RequiresMigration(DbProfile profile)
        {
            string password = profile?.Password ?? string.Empty;
            // True for a non-empty password without the encrypted-value prefix, which is a value
            // still stored in plain form. For example, a stored plain password returns true, while
            // an empty one returns false.
            return password.Length > 0 && !password.StartsWith(global::Localization2.UiStrings.ux(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasCorruptedPassword(DbProfile profile)
        {
            string password = profile?.Password ?? string.Empty;
            // Flags a value that carries the encrypted prefix but not the longer uY() form, so
            // LoadSafe rewrites it.
            return password.StartsWith(global::Localization2.UiStrings.ux(), StringComparison.OrdinalIgnoreCase) &&
                   !password.StartsWith(global::Localization2.UiStrings.uY(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsClientRuntime(AppConfigRoot cfg)
        {
            // DbProfiles.RuntimeMode defaults to this same uW() value. A default config therefore
            // counts as client runtime, and CanCreateDatabases returns false for it.
            return string.Equals(cfg?.DatabaseProfiles?.RuntimeMode, global::Localization2.UiStrings.uW(), StringComparison.OrdinalIgnoreCase);
        }

        public static string GetWorkspaceMode()
        {
            // Lookup order: session override, then cached mode, then a file load, which is cached
            // for later calls.
            if (!string.IsNullOrWhiteSpace(_workspaceModeOverride))
                return _workspaceModeOverride;

            if (!string.IsNullOrWhiteSpace(_workspaceModeCache))
                return _workspaceModeCache;

            _workspaceModeCache = NormalizeWorkspaceMode(LoadSafe()?.DatabaseProfiles?.WorkspaceMode);
            return _workspaceModeCache;
        }

        /// <summary>
        /// تنظیم نمای فعال فقط در حافظهٔ نشست جاری — فایل تنظیمات و بقیهٔ نشست‌ها تغییر نمی‌کنند.
        /// </summary>
        public static void SetWorkspaceModeOverride(string mode)
        {
            _workspaceModeOverride = NormalizeWorkspaceMode(mode);
        }

        public static bool IsWorkspaceNavItemAllowed(string navItemName)
        {
            string mode = GetWorkspaceMode();
            // Compared with ==, which works because the override and the cache both hold canonical
            // strings from NormalizeWorkspaceMode. The uy() mode allows every item; the uZ() mode
            // allows only VA(); the only other normalized mode allows only uz().
            if (mode == global::Localization2.UiStrings.uy())
                return true;
            if (string.IsNullOrWhiteSpace(navItemName))
                return false;
            if (mode == global::Localization2.UiStrings.uZ())
                return string.Equals(navItemName, global::Localization2.UiStrings.VA(), StringComparison.OrdinalIgnoreCase);

            return string.Equals(navItemName, global::Localization2.UiStrings.uz(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// آیا کاشی تعریف پایگاه جدید در صفحهٔ شروع باید دیده شود:
        /// استفاده از چند پایگاه داده مجاز باشد و ساخت پایگاه داده هم مجاز باشد. نتیجه کش می‌شود.
        /// </summary>
        public static bool CanShowCreateDatabaseTile()
        {
            // After the first call the answer stays fixed until SaveSafe or
            // InvalidateRuntimeScopeCache clears it, even if the file is edited elsewhere.
            if (_canShowCreateDbCache.HasValue)
                return _canShowCreateDbCache.Value;

            var cfg = LoadSafe();
            // Both the license check on AllowMultiDatabase and CanCreateDatabases must pass.
            bool show = cfg?.DatabaseProfiles != null
                && global::App.LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase)
                && CanCreateDatabases(cfg);

            _canShowCreateDbCache = show;
            return show;
        }

        /// <summary>
        /// هر دو کش را باطل می‌کند تا فراخوان بعدی دوباره از فایل بخواند.
        /// </summary>
        public static void InvalidateRuntimeScopeCache()
        {
            _workspaceModeCache = null;
            _canShowCreateDbCache = null;
        }

        // مسیر آخرین انتخاب کاربر برای ذخیرهٔ بکاپ دیتابیس.
        // GetPreferredBackupFolder امن است (خطا را نادیده می‌گیرد) چون فقط جایگزین پیشنهاد اولیه است.
        public static string GetPreferredBackupFolder()
        {
            try
            {
                string path = GetAppSettingsPath();
                // Checked first because LoadSafe would otherwise write a defaults file just to
                // answer this read.
                if (!File.Exists(path)) return string.Empty;

                var cfg = LoadSafe();
                return (cfg?.DatabaseProfiles?.PreferredBackupFolder ?? string.Empty).Trim();
            }
            catch { return string.Empty; }
        }

        // ذخیره فقط در صورت وجود تغییر؛ خطا را می‌بلعد چون تنظیم راحتی است نه حیاتی.
        public static void SetPreferredBackupFolder(string folderPath)
        {
            try
            {
                var cfg = LoadSafe();
                // Bails out after a failed load, so the blank fallback config is never saved over
                // the existing file.
                if (cfg?.DatabaseProfiles == null || LastLoadFailed) return;

                string normalized = (folderPath ?? string.Empty).Trim();
                // Compared case-insensitively after trimming, so a path that differs only in
                // letter case or surrounding spaces is not saved.
                if (string.Equals(cfg.DatabaseProfiles.PreferredBackupFolder ?? string.Empty, normalized, StringComparison.OrdinalIgnoreCase))
                    return;

                cfg.DatabaseProfiles.PreferredBackupFolder = normalized;
                SaveSafe(cfg);
            }
            catch { }
        }

        private static string NormalizeWorkspaceMode(string mode)
        {
            // Trims the mode and matches it case-insensitively against the two named modes,
            // returning the canonical spelling. Null, blank or any other value becomes uy().
            mode = (mode ?? string.Empty).Trim();
            if (mode.Equals(global::Localization2.UiStrings.uZ(), StringComparison.OrdinalIgnoreCase)) return global::Localization2.UiStrings.uZ();
            if (mode.Equals(global::Localization2.UiStrings.Va(), StringComparison.OrdinalIgnoreCase)) return global::Localization2.UiStrings.Va();
            return global::Localization2.UiStrings.uy();
        }

        public static bool CanCreateDatabases(AppConfigRoot cfg)
        {
            // Needs a non-client runtime mode and CreateIfMissing to be true.
            return cfg?.DatabaseProfiles != null
                && !IsClientRuntime(cfg)
                && cfg.DatabaseProfiles.CreateIfMissing;
        }

        public static bool IsLoopbackServer(string server)
        {
            // A null server counts as an empty string. The trimmed value is compared
            // case-insensitively against four fixed names.
            server = (server ?? string.Empty).Trim();
            return server.Equals(global::Localization2.UiStrings.qY(), StringComparison.OrdinalIgnoreCase)
                   || server.Equals(global::Localization2.UiStrings.qy(), StringComparison.OrdinalIgnoreCase)
                   || server.Equals(global::Localization2.UiStrings.qZ(), StringComparison.OrdinalIgnoreCase)
                   || server.Equals(global::Localization2.UiStrings.El(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// اگر پروفایل پیش‌فرض remote باشد ولی سرور آن loopback است، محتوای آن به
        /// پروفایل local کپی و پروفایل پیش‌فرض local می‌شود.
        /// </summary>
        private static void ApplyBuildPolicy(AppConfigRoot cfg)
        {
            if (cfg?.DatabaseProfiles == null)
                return;

            // Runs on every load and save. It acts only when the default profile is the remote one
            // and its server is a loopback name. The whole remote profile then overwrites the
            // local one, including its password, and the local profile becomes the default.
            if (!string.Equals(cfg.DatabaseProfiles.DefaultProfile, global::Localization2.UiStrings.ql(), StringComparison.OrdinalIgnoreCase))
                return;

            var remote = cfg.DatabaseProfiles.Remote;
            if (remote == null || !IsLoopbackServer(remote.Server))
                return;

            CopyProfileContents(remote, cfg.DatabaseProfiles.Local);
            cfg.DatabaseProfiles.DefaultProfile = global::Localization2.UiStrings.qM();
        }

        private static void CopyProfileContents(DbProfile from, DbProfile to)
        {
            if (from == null || to == null) return;
            to.Server = from.Server;
            to.Port = from.Port;
            to.Database = from.Database;
            to.UserID = from.UserID;
            to.Password = from.Password;
            to.UseSsl = from.UseSsl;
            to.CharacterSet = from.CharacterSet;
            to.LastDatabase = from.LastDatabase;
            to.ConnectionTimeoutSeconds = from.ConnectionTimeoutSeconds;
        }

        private static string SanitizePassword(string password)
        {
            // Null and empty both become EmptyValueText().
            if (string.IsNullOrEmpty(password))
                return global::Localization2.UiStrings.EmptyValueText();

            if (password.StartsWith(global::Localization2.UiStrings.ux(), StringComparison.OrdinalIgnoreCase))
            {
                // Drops the first four characters and unprotects the remainder. Any failure yields
                // EmptyValueText() instead of an exception, so one unreadable password does not
                // fail the whole load.
                string encrypted = password.Substring(4);
                try
                {
                    return global::App.DataProtector.Unprotect(encrypted);
                }
                catch (Exception ex)
                {
                    if (!_decryptFailureLogged)
                    {
                        _decryptFailureLogged = true;
                        MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, global::Localization2.UiStrings.VB(), null, global::Localization2.UiStrings.uT(), global::Localization2.UiStrings.Vb(), null, null, null, MelroliaErrorSeverity.Error);
                    }
                    return global::Localization2.UiStrings.EmptyValueText();
                }
            }

            // Values without the prefix are returned unchanged, as plaintext.
            return password;
        }

        /// <summary>
        /// Unlike CopyProfileContents this has no null checks, so both profiles must be non-null.
        /// </summary>
        internal static void CopyProfileEncrypted(DbProfile from, DbProfile to)
        {
            to.Server = from.Server;
            to.Port = from.Port;
            to.Database = from.Database;
            to.UserID = from.UserID;
            to.CharacterSet = from.CharacterSet;
            to.UseSsl = from.UseSsl;
            to.LastDatabase = from.LastDatabase;
            to.ConnectionTimeoutSeconds = from.ConnectionTimeoutSeconds;
            // A value that already carries the prefix is kept as is, so it is never encrypted
            // twice. An empty password is stored as EmptyValueText().
            to.Password = string.IsNullOrEmpty(from.Password)
                ? global::Localization2.UiStrings.EmptyValueText()
                : from.Password.StartsWith(global::Localization2.UiStrings.ux(), StringComparison.OrdinalIgnoreCase)
                    ? from.Password
                    : global::Localization2.UiStrings.ux() + global::App.DataProtector.Protect(from.Password);
        }

        public class AppConfigRoot
        {
            /// <summary>
            /// Sub-objects start non-null so a fresh root is usable at once; JSON input can still
            /// set them to null, which ApplyDefaults repairs.
            /// </summary>
            public DbProfiles DatabaseProfiles { get; set; } = new DbProfiles();
            public SyncRuntimeSettings Sync { get; set; } = new SyncRuntimeSettings();
        }

        public class SyncRuntimeSettings
        {
            public int Mode { get; set; }
            public string CloudSyncBaseUrl { get; set; } = global::Localization2.UiStrings.uw();
            public string StationId { get; set; } = global::Localization2.UiStrings.uX();
            public int AutoSyncIntervalMinutes { get; set; } = 5;
        }

        public class DbProfiles
        {
            /// <summary>
            /// اجازهٔ استفاده از چند پایگاه داده.
            /// </summary>
            public bool AllowMultiDatabase { get; set; } = false;

            public DbProfile Local { get; set; } = new DbProfile();
            public DbProfile Remote { get; set; } = new DbProfile();
            public string RuntimeMode { get; set; } = global::Localization2.UiStrings.uW();
            public string WorkspaceMode { get; set; } = global::Localization2.UiStrings.uy();

            public string DefaultProfile { get; set; } = global::Localization2.UiStrings.ql();
            public bool CreateIfMissing { get; set; } = true;
            public string SingleDatabaseName { get; set; } = global::Localization2.UiStrings.EmptyValueText();
            public bool ShowSelectDatabaseOnStartup { get; set; } = true;
            /// <summary>
            /// A value of 0 is treated as unset by ApplyDefaults and ToConnectionString, and
            /// becomes 5.
            /// </summary>
            public uint ConnectionTimeoutSeconds { get; set; } = 5u;
            public string PreferredBackupFolder { get; set; } = global::Localization2.UiStrings.EmptyValueText();
        }

        public class DbProfile
        {
            public string Server { get; set; } = global::Localization2.UiStrings.qy();
            public uint Port { get; set; } = 3307u;
            public string Database { get; set; } = global::Localization2.UiStrings.Bhm();
            public string UserID { get; set; } = global::Localization2.UiStrings.EzV();
            public string Password { get; set; } = global::Localization2.UiStrings.EmptyValueText();
            public string CharacterSet { get; set; } = global::Localization2.UiStrings.EkB();
            public bool UseSsl { get; set; }
            public string LastDatabase { get; set; } = global::Localization2.UiStrings.EmptyValueText();
            public uint ConnectionTimeoutSeconds { get; set; } = 5u;

            public string ToConnectionString(string database)
            {
                // A database name that starts with REMOTE_PREFIX and matches the LQI() pattern has
                // qm().Length leading characters removed before use.
                string db = (database ?? string.Empty).Trim();
                if (db.StartsWith(RalveDor.Classes.DbNames.REMOTE_PREFIX, StringComparison.OrdinalIgnoreCase) &&
                    System.Text.RegularExpressions.Regex.IsMatch(db, global::Localization2.UiStrings.LQI(), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    db = db.Substring(global::Localization2.UiStrings.qm().Length);
                }

                // Non-loopback servers get a timeout of at least 20 seconds; every server is
                // capped at 30. For example, a remote profile set to 5 connects with 20, a
                // loopback profile set to 0 uses 5, and 40 becomes 30.
                bool isRemote = !AppConfigService.IsLoopbackServer(Server);
                bool isLan = isRemote && !RalveDor.Classes.MelroliaDbConnectionTuner.IsPrivateLanHost(Server);
                uint timeout = ConnectionTimeoutSeconds == 0 ? (uint)5 : ConnectionTimeoutSeconds;
                if (isRemote && timeout < 20) timeout = 20;
                if (timeout > 30) timeout = 30;

                var builder = new MySqlConnectionStringBuilder
                {
                    Server = Server,
                    Port = Port,
                    Database = db,
                    UserID = UserID,
                    Password = Password,
                    CharacterSet = string.IsNullOrWhiteSpace(CharacterSet) ? global::Localization2.UiStrings.EkB() : CharacterSet,
                    SslMode = (UseSsl || isLan) ? MySqlSslMode.Preferred : MySqlSslMode.Disabled,
                    Pooling = true,
                    MinimumPoolSize = (uint)(isRemote ? 0 : 2)
                };
                // Three more options are set through the builder indexer by their string keys.
                builder[global::Localization2.UiStrings.hbI()] = timeout;
                builder[global::Localization2.UiStrings.bNt()] = true;
                builder[global::Localization2.UiStrings.LQi()] = true;
                return builder.ConnectionString;
            }

            public string ToAdminConnectionString()
            {
                // Applies every ToConnectionString rule, passing EmptyValueText() as the database.
                return ToConnectionString(global::Localization2.UiStrings.EmptyValueText());
            }
        }
    }
}
