/*
 * Chooses which MySQL database the app connects to, at three points around login.
 * TrySelectDatabaseBeforeLogin may apply a pending switch target, skip the picker, or show it and
 * save the choice to the default profile. The consumed pending target is kept in an instance
 * field, so TrySelectDatabaseForUserAfterLogin on the same instance can apply it once the user's
 * allowed databases are read from the master directory.
 * TryHandleAuthorizedDatabaseSelectionBeforeMain lets a permitted user pick again, and restarts
 * the process when the database changed. Each returns early as success when config is missing or
 * multi-database use is not allowed, and each catches exceptions by logging and showing a message.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using App;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.AppForms.Activation;
using RalveDor.AppForms.Settings;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.Hybrid.Services
{
    public sealed class HybridDatabaseDialogService
    {
        /// <summary>
        /// Written by the pre-login pass when it consumes a pending switch target, then read and
        /// cleared by the post-login pass. Both calls must therefore use the same instance, and a
        /// target is acted on at most once.
        /// </summary>
        private string _consumedPendingSwitchDb;

        public void OpenConnectionSettings(IWin32Window owner)
        {
            try
            {
                // Shown modally; any exception is logged and reported to the user instead of being
                // rethrown.
                using (var frm = new FrmDbSettings(true))
                    frm.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, Classes.DaqiqStrings.Msg("Hybrid.OpenDbSettings.Failed", "فشل فتح إعدادات قاعدة البيانات"), null, DaqiqStrings.Msg("Hybrid.ErrorSource", "خدمة اختيار قواعد البيانات"), DaqiqStrings.Msg("Hybrid.OpenDbSettings.Detail", "تحقق من ملف الإعدادات ثم أعد المحاولة."), null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show(owner, DaqiqStrings.Msg("Hybrid.OpenDbSettings.Body", "تعذر فتح نافذة الاتصال."), DaqiqStrings.Title("Hybrid.DbTitle", "إعدادات الاتصال"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void OpenActivation(IWin32Window owner)
        {
            try
            {
                using (var frm = new FrmActivation())
                    frm.ShowDialog(owner);

                // Runs after the dialog closes whatever its result, so any license change made
                // there is checked before the caller continues.
                LicenseManager2.ValidateStoredLicense();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Security, Classes.DaqiqStrings.Msg("Hybrid.OpenActivation.Failed", "فشل فتح نافذة التفعيل"), null, DaqiqStrings.Msg("Hybrid.ErrorSource", "خدمة اختيار قواعد البيانات"), DaqiqStrings.Msg("Hybrid.OpenActivation.Body", "تعذر فتح شاشة التفعيل."), null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show(owner, DaqiqStrings.Msg("Hybrid.OpenActivation.Body", "تعذر فتح شاشة التفعيل."), DaqiqStrings.Title("Hybrid.ActivationTitle", "التفعيل"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns true when the caller may go on to login. Returns false when the user cancels the
        /// picker or loading the profile fails.
        /// </summary>
        public bool TrySelectDatabaseBeforeLogin(IWin32Window owner, bool forceShowPicker = false)
        {
            // Read before any change, so the fallbacks below can check whether the current
            // connection already names a database.
            var originalDatabase = GetCurrentConnectionDatabase();
            try
            {
                var cfg = AppConfigService.LoadSafe();
                if (cfg == null || cfg.DatabaseProfiles == null || !LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase))
                    return true;

                var (defaultProfileName, profile) = AppConfigService.GetDefaultProfile(cfg);
                // With no default profile, login may proceed only if the current connection
                // already has a database.
                if (profile == null)
                    return !string.IsNullOrWhiteSpace(originalDatabase);

                // The result of both master setup attempts is ignored here; the flow continues
                // either way.
                if (!MasterDirectoryService.TryEnsureMaster(profile.ToAdminConnectionString()))
                    MasterDirectoryService.TryEnsureMasterLazy();

                string pendingSwitch;
                // A pending switch target is applied at once and remembered for the post-login
                // filter. It takes priority even when forceShowPicker is true.
                if (CompanyPortfolioService.TryConsumePendingSwitchTarget(out pendingSwitch) && !string.IsNullOrWhiteSpace(pendingSwitch))
                {
                    _consumedPendingSwitchDb = pendingSwitch.Trim();
                    ApplySpecificDatabase(cfg, defaultProfileName, profile, _consumedPendingSwitchDb);
                    return true;
                }

                // The picker is skipped only when it is not forced, not requested at startup, and
                // a current database exists. Even then, it is skipped only if central users exist
                // or the central directory is not enforced; otherwise control falls through to the
                // picker.
                if (!forceShowPicker && !cfg.DatabaseProfiles.ShowSelectDatabaseOnStartup && !string.IsNullOrWhiteSpace(originalDatabase))
                {
                    if (MasterDirectoryService.IsAvailable && MasterDirectoryService.HasCentralUsers())
                        return true;

                    if (!MasterDirectoryService.ShouldEnforceCentralDirectory(cfg))
                        return true;
                }

                var dbSettingsPath = ProgramDataManager.TryEnsureOptionalFile(StorageFileCatalog.DbSettingsFile) ?? string.Empty;
                using (var frm = new FrmSelectDatabase(profile.ToAdminConnectionString(), dbSettingsPath, defaultProfileName))
                {
                    // Cancelling the picker blocks login.
                    if (frm.ShowDialog(owner) != DialogResult.OK)
                        return false;

                    var selected = (frm.SelectedDatabase ?? string.Empty).Trim();
                    // OK with an empty selection still lets login proceed, but only if a database
                    // was already set.
                    if (string.IsNullOrWhiteSpace(selected))
                        return !string.IsNullOrWhiteSpace(originalDatabase);

                    // This path only saves the profile and does not switch the live connection
                    // context as ApplySpecificDatabase does. A failed save throws into the catch
                    // below, which returns false.
                    profile.LastDatabase = selected;
                    profile.Database = selected;
                    cfg.DatabaseProfiles.DefaultProfile = defaultProfileName;
                    if (!AppConfigService.SaveSafe(cfg))
                        throw new IOException(DaqiqStrings.Runtime("Hybrid.DbSelection.ProfileSaveFailed", "تعذر حفظ اختيار قاعدة البيانات في إعدادات التطبيق."));
                }

                return true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, Classes.DaqiqStrings.Msg("Hybrid.LoadProfile.Failed", "فشل تحميل ملف الاتصال قبل تسجيل الدخول"), null, DaqiqStrings.Msg("Hybrid.ErrorSource", "خدمة اختيار قواعد البيانات"), DaqiqStrings.Msg("Hybrid.LoadProfile.Detail", "تحقق من ملف الاتصال وإعدادات قاعدة البيانات."), null, null, null, DaqiqErrorSeverity.Error);
                // Answering Yes opens connection settings, but the method still returns false.
                if (MessageBox.Show(owner, DaqiqStrings.Msg("Hybrid.DbSelection.ProfileOpenAsk", "لم يتم تحميل ملف الاتصال. هل تريد فتح إعدادات قاعدة البيانات؟"), DaqiqStrings.Title("Hybrid.DbTitle", "إعدادات الاتصال"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    OpenConnectionSettings(owner);
                return false;
            }
        }

        // Post-login selection (user-bound). This is evaluated AFTER login so we can filter databases by
        // the databases the central master directory allows for the user.
        public DatabaseSelectionOutcome TrySelectDatabaseForUserAfterLogin(IWin32Window owner, string userName, bool forceShowPicker = false)
        {
            // Maps every path to Applied, CancelledByUser or Unavailable. A license or config that
            // disallows multiple databases counts as Applied with no selection.
            try
            {
                var cfg = AppConfigService.LoadSafe();
                if (cfg == null || cfg.DatabaseProfiles == null || !LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase))
                    return DatabaseSelectionOutcome.Applied;

                if (string.IsNullOrWhiteSpace(userName))
                    return DatabaseSelectionOutcome.Unavailable;

                var (defaultProfileName, profile) = AppConfigService.GetDefaultProfile(cfg);
                if (profile == null)
                    return DatabaseSelectionOutcome.Unavailable;

                // Compatibility path, used when the central directory is not enforced.
                if (!MasterDirectoryService.ShouldEnforceCentralDirectory(cfg))
                {
                    // Compatibility mode:
                    // New installs that do not configure MasterDB should not show an empty blocking dialog
                    // such as "no databases are allocated". If the current connection is already valid,
                    // simply continue using it. Only show the picker when the user explicitly asks for it
                    // or when there is no valid current database.
                    var compatibilityCurrentDb = GetCurrentConnectionDatabase();
                    if (!forceShowPicker && !string.IsNullOrWhiteSpace(compatibilityCurrentDb))
                        return DatabaseSelectionOutcome.Applied;

                    // Delegates to the pre-login method with the picker forced. That method's true
                    // or false becomes Applied or CancelledByUser, and a still-pending switch
                    // target is applied there first.
                    return TrySelectDatabaseBeforeLogin(owner, true) ? DatabaseSelectionOutcome.Applied : DatabaseSelectionOutcome.CancelledByUser;
                }

                var masterCs = profile.ToAdminConnectionString();
                // An unreachable master, or a user the directory does not know, yields Unavailable
                // without showing a picker.
                if (!MasterDirectoryService.TryEnsureMaster(masterCs))
                    return DatabaseSelectionOutcome.Unavailable;

                if (!MasterDirectoryService.IsUserRegistered(userName))
                    return DatabaseSelectionOutcome.Unavailable;
                var allowedDbs = MasterDirectoryService.GetAllowedDatabasesFor(userName);
                // A null or empty allowed list warns the user and stops with Unavailable.
                if (allowedDbs == null || allowedDbs.Count == 0)
                {
                    MessageBox.Show(
                        owner,
                        "لا توجد قواعد بيانات مخصصة للمستخدم [" + userName + "] حتى الآن." + Environment.NewLine +
                        "يرجى من مدير النظام استخدام نافذة [إدارة الصلاحيات] لتخصيص قاعدة بيانات واحدة على الأقل لهذا المستخدم.",
                        "تنبيه",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return DatabaseSelectionOutcome.Unavailable;
                }

                // Pending DB switch handling (company portfolio):
                // A target consumed before login is applied without forcing the picker,
                // but only when it is in allowedDbs (case-insensitive).
                var pendingTarget = _consumedPendingSwitchDb;
                // Cleared before it is checked, so a target not in the allowed list, or one
                // bypassed by a forced picker, is dropped and never retried.
                _consumedPendingSwitchDb = null;

                if (!forceShowPicker && !string.IsNullOrWhiteSpace(pendingTarget) && allowedDbs.Any(x => string.Equals(x, pendingTarget, StringComparison.OrdinalIgnoreCase)))
                {
                    // The directory's own entry is applied, so its casing wins. For example,
                    // pending "SALES" with allowed "Sales" applies "Sales".
                    var matchedPending = allowedDbs.First(x => string.Equals(x, pendingTarget, StringComparison.OrdinalIgnoreCase));
                    ApplySpecificDatabase(cfg, defaultProfileName, profile, matchedPending);
                    return DatabaseSelectionOutcome.Applied;
                }

                // Important rule (User <-> Database):
                // If this user is mapped to only one database, do NOT ask the user every login.
                // Automatically switch the application's default database to that user's database
                // and continue silently to the Main form (same UX as legacy single-database users).
                if (!forceShowPicker && allowedDbs.Count == 1)
                {
                    // With exactly one allowed database and no forced picker, it is applied
                    // without asking.
                    ApplySpecificDatabase(cfg, defaultProfileName, profile, allowedDbs[0]);
                    return DatabaseSelectionOutcome.Applied;
                }
                var dbSettingsPath = ProgramDataManager.TryEnsureOptionalFile(StorageFileCatalog.DbSettingsFile) ?? string.Empty;
                // Unlike the pre-login picker, this one is passed the user name along with the
                // master connection string.
                using (var frm = new FrmSelectDatabase(masterCs, dbSettingsPath, defaultProfileName, userName))
                {
                    // Cancel gives CancelledByUser, while OK with an empty selection gives
                    // Unavailable.
                    if (frm.ShowDialog(owner) != DialogResult.OK)
                        return DatabaseSelectionOutcome.CancelledByUser;

                    var selected = (frm.SelectedDatabase ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(selected))
                        return DatabaseSelectionOutcome.Unavailable;

                    ApplySpecificDatabase(cfg, defaultProfileName, profile, selected);
                    return DatabaseSelectionOutcome.Applied;
                }
            }
            catch (Exception ex)
            {
                // Any exception in this method is logged and shown, and the result is Unavailable.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, Classes.DaqiqStrings.Msg("Hybrid.LoadDatabases.Failed", "فشل تحميل قواعد البيانات"), null, DaqiqStrings.Msg("Hybrid.ErrorSource", "خدمة اختيار قواعد البيانات"), DaqiqStrings.Msg("Hybrid.Databases.LoadFailed", "تعذر تحميل قواعد البيانات."), null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show(owner, DaqiqStrings.Msg("Hybrid.Databases.LoadFailed", "تعذر تحميل قواعد البيانات."), "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return DatabaseSelectionOutcome.Unavailable;
            }
        }

        /// <summary>
        /// Optional second stage that returns true to continue to the main form. Cancel, an empty
        /// selection, missing permission or a missing profile all keep the current database.
        /// </summary>
        public bool TryHandleAuthorizedDatabaseSelectionBeforeMain(IWin32Window owner)
        {
            try
            {
                var cfg = AppConfigService.LoadSafe();
                if (cfg == null || cfg.DatabaseProfiles == null || !LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase))
                    return true;
                // Second stage: available only when the user has permission.
                if (!PermissionService.Has(PermForms.SelectDatabase, PermAction.View))
                    return true;

                var (defaultProfileName, profile) = AppConfigService.GetDefaultProfile(cfg);
                if (profile == null)
                    return true;

                // Captured before the picker so a change can be detected afterwards.
                var beforeDb = GetCurrentConnectionDatabase();
                var dbSettingsPath = ProgramDataManager.TryEnsureOptionalFile(StorageFileCatalog.DbSettingsFile) ?? string.Empty;

                using (var frm = new FrmSelectDatabase(profile.ToAdminConnectionString(), dbSettingsPath, defaultProfileName, AppSettings2.Default.CurrUserName))
                {
                    if (frm.ShowDialog(owner) != DialogResult.OK)
                        return true;

                    var selected = (frm.SelectedDatabase ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(selected))
                        return true;

                    profile.LastDatabase = selected;
                    profile.Database = selected;
                    cfg.DatabaseProfiles.DefaultProfile = defaultProfileName;
                    // The save result is ignored here, unlike the pre-login method, which throws
                    // on failure.
                    AppConfigService.SaveSafe(cfg);

                    // The comparison ignores case, so choosing the same name in different casing
                    // does not restart. Otherwise the app restarts and this process exits with
                    // code 0, sending the user back through login.
                    if (!string.Equals(beforeDb, selected, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(owner, Classes.DaqiqStrings.Msg("DbSelection.Restart.Body", "تم تغيير قاعدة البيانات. سيتم إعادة تحميل النظام ثم تسجيل الدخول مرة أخرى."), Classes.DaqiqStrings.Msg("DbSelection.Restart.Title", "تغيير قاعدة البيانات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Application.Restart();
                        Environment.Exit(0);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, Classes.DaqiqStrings.Msg("Hybrid.SelectDbSelection.Failed", "تعذر اختيار قاعدة البيانات بعد الدخول"), null, DaqiqStrings.Msg("Hybrid.ErrorSource", "خدمة اختيار قواعد البيانات"), DaqiqStrings.Msg("Hybrid.DbSelection.Detail", "تعذر عرض قائمة قواعد البيانات المتاحة."), null, null, null, DaqiqErrorSeverity.Error);
                var beforePl = Classes.DaqiqStrings.Msg("DbSelection.Restart.Title", "تغيير قاعدة البيانات");
                MessageBox.Show(owner, DaqiqStrings.Msg("Hybrid.DbSelection.OpenFailed", "تعذر فتح نافذة اختيار قاعدة البيانات."), beforePl, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Failures here return true so this optional stage never blocks the main form.
                return true;
            }
        }

        /// <summary>
        /// Reads the Database value from the stored connection string, trimmed; for example,
        /// "Server=h;Database=acct" gives "acct". A blank or unparsable string gives an empty
        /// result, which callers treat as having no current database.
        /// </summary>
        private static string GetCurrentConnectionDatabase()
        {
            var cs = AppSettingsStore.Default?.DbPath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(cs))
                return string.Empty;

            try
            {
                var b = new MySqlConnectionStringBuilder(cs);
                return (b.Database ?? string.Empty).Trim();
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Persists the choice to the default profile, then switches the live database context. A
        /// blank selection does nothing, and the save result is not checked.
        /// </summary>
        private static void ApplySpecificDatabase(AppConfigService.AppConfigRoot cfg, string defaultProfileName, AppConfigService.DbProfile profile, string selectedDb)
        {
            var db = (selectedDb ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(db))
                return;
            profile.LastDatabase = db;
            profile.Database = db;
            cfg.DatabaseProfiles.DefaultProfile = defaultProfileName;
            AppConfigService.SaveSafe(cfg);

            // Starts from the profile's admin connection string with only Database replaced by the
            // chosen name.
            var builder = new MySqlConnectionStringBuilder(profile.ToAdminConnectionString()) { Database = db };
            DaqiqDatabaseContext.Apply(builder.ConnectionString, DaqiqStrings.Runtime("Hybrid.DbSelection.Context", "تحديد قاعدة البيانات"));
            // Any non-empty stale-settings description produced after the switch is shown as a
            // warning, with no owner window.
            var staleWarning = DaqiqDatabaseContext.DescribeStaleMemoryWarning();
            if (!string.IsNullOrEmpty(staleWarning))
            {
                MessageBox.Show(staleWarning, Classes.DaqiqStrings.Msg("DbSelection.StaleSharedSettings.Title", "إعدادات مشتركة قديمة"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
