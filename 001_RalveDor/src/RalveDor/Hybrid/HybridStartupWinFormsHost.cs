/*
 * Drives application startup from a hidden WinForms form. Once the form is shown, it posts
 * StartAuthentication, which asks for a database, may run an initial setup wizard, and then runs
 * the WPF sign-in window owned by this form's handle. After sign-in it checks the user's access to
 * the chosen database in multi-database mode, runs the startup gate, shows the main window and
 * queues background services. An exception escaping the hybrid path is logged and reported, and
 * the classic FrmLogin is shown instead. The host closes itself when any path ends, either
 * directly or through the FormClosed handler of the main or classic login form.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Interop;
using App;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppSettings;
using RalveDor.Classes;
using RalveDor.Hybrid.Services;
using RalveDor.Hybrid.Windows;
using RalveDor.AppForms.SystemTools;
using RalveDor.Models;

namespace RalveDor.Hybrid
{
    public sealed class HybridStartupWinFormsHost : Form
    {
        /// <summary>
        /// Shared by every step: Measure blocks time named phases, and Error records failures
        /// before the user is told.
        /// </summary>
        private readonly HybridPerformanceLogger _logger;
        /// <summary>
        /// Guards the startup sequence so it is posted once, even if OnShown runs again.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Makes the form effectively invisible (minimized, transparent, 1x1, not in the taskbar)
        /// while it still has a real Handle, which serves as owner for the dialogs, the wizard and
        /// the WPF window.
        /// </summary>
        public HybridStartupWinFormsHost()
        {
            _logger = new HybridPerformanceLogger();
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Opacity = 0;
            Width = 1;
            Height = 1;
            Text = "Melrolia;Start";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Hide runs before the guard, so every Shown event keeps the form hidden.
            Hide();
            if (_started)
            {
                return;
            }

            _started = true;
            // BeginInvoke defers the sequence until OnShown has returned, so the dialogs run from
            // the message loop rather than inside the Shown event.
            BeginInvoke(new Action(StartAuthentication));
        }

        private void StartAuthentication()
        {
            try
            {
                // RunHybridSignIn runs inside this using, so the measurement covers the whole
                // sign-in and the hand-off to the main window.
                using (_logger.Measure("InitializeHybridAuthenticationServices"))
                {
                    HybridAuthenticationService authenticationService = new HybridAuthenticationService();
                    HybridDatabaseDialogService databaseDialogService = new HybridDatabaseDialogService();

                    // Declining the database choice ends startup; the splash is dismissed before
                    // Close so it does not stay on screen with nothing behind it.
                    if (!databaseDialogService.TrySelectDatabaseBeforeLogin(new Win32WindowHandle(Handle), false))
                    {
                        global::ItemEditor.StartupSplash.Dismiss();
                        Close();
                        return;
                    }

                    // The wizard runs only when the first-run service asks for it; any outcome
                    // other than ExitRequested continues to sign-in.
                    if (global::RalveDor.AppClasses.SystemTools.MelroliaFirstRunService.ShouldShow()
                        && FrmFirstRunWizard.RunInitialSetupBeforeLogin(Handle)
                            == SetupGateOutcome.ExitRequested)
                    {
                        global::ItemEditor.StartupSplash.Dismiss();
                        Close();
                        return;
                    }

                    RunHybridSignIn(authenticationService, databaseDialogService);
                }
            }
            catch (Exception ex)
            {
                // The splash goes first so the message box below is not hidden behind it.
                global::ItemEditor.StartupSplash.Dismiss();
                _logger.Error("Failed to start hybrid UI", ex);
                global::RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "Hybrid/HybridStartupWinFormsHost.cs",
                    null,
                    "StartAuthentication",
                    "Не удалось запустить только что созданный главный интерфейс.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    "رابط کاربری ساخته شده جدید در دسترس نیست.",
                    "خطا در راه‌اندازی",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // From here the classic login owns the end of startup, since its FormClosed
                // handler closes this host.
                ShowLegacyLogin();
            }
        }

        /// <summary>
        /// The WPF sign-in has a method of its own: where WPF cannot load (Mono), a method that names
        /// a WPF type fails as a whole before its own try runs, so the failure reaches the catch of
        /// StartAuthentication, which opens the classic sign-in.
        /// </summary>
        private void RunHybridSignIn(HybridAuthenticationService authenticationService, HybridDatabaseDialogService databaseDialogService)
        {
            // Declared outside the try so the catch can end the hand-off of a window that was
            // already created.
            HybridLoginWindow login = null;
            try
            {
                login = new HybridLoginWindow(authenticationService, databaseDialogService, _logger);
                WindowInteropHelper loginHelper = new WindowInteropHelper(login);
                loginHelper.Owner = Handle;
                // When sign-in does not complete, the host closes without EndHandoff; only the
                // later exits call it.
                if (!login.RunUntilSignedIn())
                {
                    Close();
                    return;
                }

                // After a successful sign-in, every early exit ends the login hand-off before
                // closing the host.
                if (!EnforceDatabaseUserAccess())
                {
                    login.EndHandoff();
                    Close();
                    return;
                }

                if (FrmFirstRunWizard.RunStartupGate(Handle)
                    == SetupGateOutcome.ExitRequested)
                {
                    login.EndHandoff();
                    Close();
                    return;
                }

                // On success the login window is not ended here; ShowMelroliaRibbonBubble passes
                // EndHandoff to ApplyOwnership as a callback.
                ShowMelroliaRibbonBubble(login);
            }
            catch
            {
                // Rethrowing sends the failure to StartAuthentication's catch, which logs it and
                // opens the classic login.
                login?.EndHandoff();
                throw;
            }
        }

        /// <summary>
        /// Returns true when startup may go on. The check applies only when multi-database mode is
        /// on and the central directory is enforced. Every failure returns false, which closes
        /// startup.
        /// </summary>
        private bool EnforceDatabaseUserAccess()
        {
            try
            {
                if (!IsMultiDatabaseModeEnabled()
                    || !MasterDirectoryService.ShouldEnforceCentralDirectory(null))
                {
                    return true;
                }

                // A null user name becomes an empty string before the directory check.
                string effectiveUser = AppSettings2.Default.CurrUserName ?? string.Empty;
                string dbName;
                try
                {
                    // The database name is the Database key of the stored connection string, so
                    // "Server=x;Database=shop" gives "shop". A string the builder cannot parse
                    // lands in the catch and blocks sign-in.
                    dbName = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(AppSettingsStore.Default.DbPath ?? string.Empty).Database ?? string.Empty;
                }
                catch (Exception idEx)
                {
                    MelroliaErrorHandling.TryLogException(idEx, MelroliaErrorCategory.Security, "Hybrid/HybridStartupWinFormsHost.cs", "EnforceDatabaseUserAccess", null, "Не удалось прочитать данные базы для сверки доступа.", null, null, null, MelroliaErrorSeverity.Error);
                    MessageBox.Show("برنامه نمی تواند پایگاه داده فعال را بخواند." + Environment.NewLine + "اتصال به پایگاه داده در این رایانه درست تنظیم نشده است.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                MasterDirectoryService.AuthzResult result = MasterDirectoryService.CheckUserDatabaseAccess(
                    effectiveUser,
                    dbName);
                // Any result other than Allowed blocks startup; Denied gets its own message and
                // every other result shares the second one.
                if (result != MasterDirectoryService.AuthzResult.Allowed)
                {
                    // Default display name, kept when the cache throws, is null, or has no
                    // non-blank entry for dbName.
                    string companyName = "برنامه";
                    try
                    {
                        Dictionary<string, string> companyCache = DbCompanyNameService.LoadCache();
                        string cached;
                        if (companyCache != null && companyCache.TryGetValue(dbName, out cached)
                            && !string.IsNullOrWhiteSpace(cached))
                        {
                            companyName = cached.Trim();
                        }
                    }
                    catch
                    {
                        // non-fatal
                    }

                    // The message is chosen by the result, and only the Denied text names the user
                    // and the company.
                    MessageBox.Show(
                        result == MasterDirectoryService.AuthzResult.Denied
                            ? "فعال نیز هستند '" + effectiveUser + "' '" + companyName + "' امکان دسترسی کاربر از پایگاه داده تعریف نشده برنامه است." + Environment.NewLine + "کاربر تا زمان دریافت دسترسی را نکنید. مدیر سیستم بدست آورید را بدست آورید و قبل از وارد شدن به برنامه نیز لپ آپ دارید کنید"
                            : "برنامه قدیمی ایا نه." + Environment.NewLine + "کاربر پس از دریافت پیام کارشناس را بدست آورید",
                        "خطا",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }

                return true;
            }
            catch (Exception root)
            {
                // An unexpected failure is logged and blocks startup without a message box.
                MelroliaErrorHandling.TryLogException(root, MelroliaErrorCategory.Security, "Hybrid/HybridStartupWinFormsHost.cs", null, "EnforceDatabaseUserAccess", "Проверка пользовательского доступа к выбранной базе в режиме входа.", null, null, null, MelroliaErrorSeverity.Error);
                return false;
            }
        }

        private void ShowMelroliaRibbonBubble(HybridLoginWindow login)
        {
            // Compliance validation is queued to run in the background before the main window is
            // built.
            ChartComplianceValidator.RunInBackground("MelroliaStartup");
            System.Windows.Forms.Form mainForm = null;
            try
            {
                using (_logger.Measure("CreateMelroliaMainWindow"))
                {
                    mainForm = MelroliaMainWindow.CreateForSession("HybridStartup");
                }

                // Closing the main window closes the hidden host, which ends the startup form's
                // life with it.
                mainForm.FormClosed += delegate { Close(); };

                // ApplyOwnership gets a callback that ends the login hand-off; the null check
                // covers a missing login window.
                global::ItemEditor.NativeWindowHelper.ApplyOwnership(mainForm, () => login?.EndHandoff());
                using (_logger.Measure("OpenMelroliaMainWindow"))
                {
                    mainForm.Show();
                }
                // Background services start only once Show has returned without an exception.
                StartBackgroundServices();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to transfer control to the replacement ribbon window", ex);
                global::RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "Hybrid/HybridStartupWinFormsHost.cs",
                    null,
                    "ShowMelroliaRibbonBubble",
                    "Не удалось передать управление новому пузырю главного окна.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    "پوسته کاربری جدید در دسترس نیست. نماد ساین آف انتخاب شده است تا نقطه مشکل به وجود نیاید.",
                    "خطا در انتقال کنترل",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // A main window that was created before the failure is disposed so no orphan form
                // remains, then the hand-off ends and the host closes.
                if (mainForm != null && !mainForm.IsDisposed)
                {
                    mainForm.Dispose();
                }
                login?.EndHandoff();
                Close();
            }
        }

        /// <summary>
        /// Startup configuration gate for multiple-database mode. Fails closed to
        /// single-database semantics on any failure.
        /// </summary>
        private static bool IsMultiDatabaseModeEnabled()
        {
            try
            {
                // A null config or missing profiles means single-database mode; otherwise the
                // license decides, given the config's AllowMultiDatabase flag.
                AppConfigService.AppConfigRoot config = AppConfigService.LoadSafe();
                return config?.DatabaseProfiles != null
                    && LicenseManager2.IsMultiDatabaseAllowed(config.DatabaseProfiles.AllowMultiDatabase);
            }
            catch (Exception)
            {
                // Any exception counts as single-database mode, which also skips the access check
                // in EnforceDatabaseUserAccess.
                return false;
            }
        }

        private static void StartBackgroundServices()
        {
            // User and database are read on the UI thread before queuing, so each worker receives
            // fixed values.
            string userName = AppSettings2.Default.CurrUserName ?? string.Empty;
            string dbName = string.Empty;
            try
            {
                // Only ArgumentException and MySqlException are caught here; in both cases the
                // name becomes empty and the services still start.
                dbName = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(AppSettingsStore.Default.DbPath ?? string.Empty).Database ?? string.Empty;
            }
            catch (ArgumentException)
            {
                dbName = string.Empty;
            }
            catch (MySql.Data.MySqlClient.MySqlException)
            {
                dbName = string.Empty;
            }

            // Both services start on thread-pool threads, so their startup does not hold up the
            // main window.
            ThreadPool.QueueUserWorkItem(delegate { MelroliaSessionTracker.Start(userName, dbName); });
            ThreadPool.QueueUserWorkItem(delegate { InstallmentReminderScheduler.Start(); });
        }

        private void ShowLegacyLogin()
        {
            try
            {
                // The classic login is centered, and closing it closes this host.
                FrmLogin legacyLogin = new FrmLogin { StartPosition = FormStartPosition.CenterScreen };
                legacyLogin.FormClosed += delegate { Close(); };
                legacyLogin.Show();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to display the reserve login", ex);
                global::RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    "Hybrid/HybridStartupWinFormsHost.cs",
                    null,
                    "ShowLegacyLogin",
                    "Не удалось показать резервное окно входа после неудачи нового пути.",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                MessageBox.Show(
                    "ورود جایگزین در دسترس نیست.",
                    "خطا در ورود",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // When even the classic login cannot be shown, the host closes after the message,
                // which ends startup.
                Close();
            }
        }
    }
}
