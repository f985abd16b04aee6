/*
 * Hosts a WPF company-portfolio surface inside a DevExpress form and handles the surface's two
 * requests: switching to another company database, and adding or opening one. The surface and its
 * ElementHost are built once, by whichever of PrepareForShellHosting or OnLoad runs first. The
 * surface is initialised only in OnShown, after the view-permission check passes. Both requests
 * can end in RestartIntoCompany, which stores the pending target through CompanyPortfolioService
 * and then restarts the application. Closing the form detaches and disposes the host.
 */
using DevExpress.XtraEditors;
using RalveDor.AppSettings;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.AppForms.Home;
using RalveDor.Models;
using RalveDor.Permission;
using App;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RalveDor.AppForms.Settings
{
    public sealed class FrmCompanyPortfolio : XtraForm, IDaqiqShellHostedForm
    {
        /// <summary>
        /// Null until EnsureSurface runs. Its nullness is the guard that stops the surface being
        /// built twice, and FormClosed sets it back to null.
        /// </summary>
        private ElementHost _host;
        private CompanyPortfolioWpfSurface _surface;

        public FrmCompanyPortfolio()
        {
            Name = "FrmCompanyPortfolio";
            Text = "محفظة الشركات";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            WindowState = FormWindowState.Maximized;
            BackColor = DaqiqScreenHostPolicy.PageColor;
        }

        public void PrepareForShellHosting()
        {
            EnsureSurface();
        }

        private void EnsureSurface()
        {
            // PrepareForShellHosting and OnLoad both call this, so the second caller returns here
            // and the event handlers stay attached only once.
            if (_host != null)
            {
                return;
            }

            _surface = new CompanyPortfolioWpfSurface();
            _surface.SwitchToCompanyRequested += Surface_SwitchToCompanyRequested;
            _surface.AddOrOpenCompanyDialogRequested += Surface_AddOrOpenCompanyDialogRequested;

            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                BackColor = DaqiqScreenHostPolicy.PageColor,
                Child = _surface
            };

            Controls.Add(_host);
            FormClosed += FrmCompanyPortfolio_FormClosed;
        }

        protected override void OnLoad(EventArgs e)
        {
            EnsureSurface();
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // On denial, Close is posted to the message loop with BeginInvoke, so it runs after
            // OnShown returns rather than inside the Shown handling.
            if (!PermissionUI.EnsureCanView("FrmCompanyPortfolio", this))
            {
                BeginInvoke((Action)(() => Close()));
                return;
            }

            try
            {
                // Clears both the WinForms and WPF wait cursors before initialising. An
                // initialisation exception is logged, not rethrown, so the form stays open.
                UseWaitCursor = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _surface?.InitializeSurface();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    "تحميل محفظة الشركات",
                    Name);
            }
        }

        private void Surface_AddOrOpenCompanyDialogRequested()
        {
            AppConfigService.AppConfigRoot cfg = AppConfigService.LoadSafe();
            // Multi-database mode needs the DatabaseProfiles section to exist and the license
            // check to accept its flag. A null config counts as not allowed.
            bool allowMulti = cfg?.DatabaseProfiles != null && LicenseManager2.IsMultiDatabaseAllowed(cfg.DatabaseProfiles.AllowMultiDatabase);
            if (!allowMulti)
            {
                MessageBox.Show(
                    this,
                    "الخاصية معطلة لأن ملف الإعدادات يسمح بقاعدة بيانات واحدة فقط.\rلتفعيلها عدّل ملف DaqiqConfig.xml واجعل إعداد قواعد البيانات المتعددة مسموحاً.",
                    "غير مفعّل",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!AppConfigService.CanCreateDatabases(cfg))
            {
                // When creation is disabled, only users who pass the portfolio-access check see
                // the explanation. Otherwise the handler just returns.
                if (!PermissionUI.EnsureCanView(RalveDor.Permission.PermissionNames.PortfolioAccess, this))
                {
                    return;
                }

                MessageBox.Show(
                    this,
                    "إنشاء قواعد البيانات الجديدة غير مسموح حالياً في ملف الإعدادات.\rإذا أردت من الآن فعّل خيار السماح في ملف DaqiqConfig.xml ثم أعد فتح هذه النافذة.",
                    "غير مفعّل",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (!PermissionUI.EnsureCanView(RalveDor.Permission.PermissionNames.PortfolioCreateDatabase, this))
            {
                return;
            }

            string host;
            try
            {
                // If resolving the path throws, host falls back to an empty string and the dialog
                // still opens.
                host = FrmDbSettings.ResolveLocalFilePath(AppSettingsStore.Default.DBServer);
            }
            catch
            {
                host = string.Empty;
            }

            // Item2 of the returned pair is the profile. When it is null, the DbPath setting is
            // passed in place of the admin connection string.
            AppConfigService.DbProfile defaultProfile = AppConfigService.GetDefaultProfile(cfg).Item2;
            string port = defaultProfile != null
                ? defaultProfile.ToAdminConnectionString()
                : AppSettingsStore.Default.DbPath;
            // Example: a blank UserID, or one equal to DefaultServerUserId ignoring case, gives
            // DefaultServerUserId and DefaultServerPassword. A UserID of " sa2 " gives login "sa2"
            // and the profile's Password, or an empty string.
            string login = string.IsNullOrWhiteSpace(defaultProfile?.UserID) ||
                           string.Equals(defaultProfile.UserID, AppConfigService.DefaultServerUserId, StringComparison.OrdinalIgnoreCase)
                ? AppConfigService.DefaultServerUserId
                : defaultProfile.UserID.Trim();
            string adminPassword = string.Equals(login, AppConfigService.DefaultServerUserId, StringComparison.OrdinalIgnoreCase)
                ? AppConfigService.DefaultServerPassword
                : (defaultProfile?.Password ?? string.Empty);
            string createdBy = (AppSettings2.Default.CurrUserName ?? string.Empty).Trim();

            using (var dialog = new FrmCreateDatabase(port, host, login, adminPassword, createdBy))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // A chosen existing database wins. A newly created one is opened only when
                // OpenImmediately is set. Example: no selection and OpenImmediately false gives
                // null, so control falls through to the reload.
                string targetDb = !string.IsNullOrWhiteSpace(dialog.SelectedExistingDbName)
                    ? dialog.SelectedExistingDbName
                    : (dialog.OpenImmediately ? dialog.CreatedDbName : null);

                if (!string.IsNullOrWhiteSpace(targetDb))
                {
                    RestartIntoCompany(targetDb, null);
                    return;
                }
            }

            // Reached only after an OK result with nothing to open, so the portfolio list is
            // refreshed to show any database just created.
            _surface?.ReloadPortfolio();
        }

        private void Surface_SwitchToCompanyRequested(string dbName, string displayName)
        {
            if (string.IsNullOrWhiteSpace(dbName))
            {
                return;
            }

            if (!PermissionUI.EnsureCanView(RalveDor.Permission.PermissionNames.PortfolioAccess, this))
            {
                return;
            }

            // Example: displayName "Main" and dbName "db1" give "Main (db1)". A blank displayName
            // gives just "db1".
            string label = string.IsNullOrWhiteSpace(displayName) ? dbName : displayName + " (" + dbName + ")";
            DialogResult result = MessageBox.Show(
                this,
                "سيتم إغلاق قاعدة البيانات الحالية والانتقال إلى:\r" + label + "\r\rهل تريد المتابعة؟",
                "تبديل الشركة",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
            {
                return;
            }

            RestartIntoCompany(dbName, displayName);
        }

        /// <summary>
        /// Session tracking is stopped and the pending target is stored before either restart path
        /// runs, so both are done before the process goes down.
        /// </summary>
        internal static void RestartIntoCompany(string dbName, string displayName)
        {
            DaqiqSessionTracker.Stop();
            CompanyPortfolioService.SetPendingSwitchTarget(dbName);

            IDaqiqMainWindow mainWindow = DaqiqMainWindow.Current;
            // The main window's own restart is preferred whenever its form exists and is not
            // disposed. The cmd relaunch below is the fallback.
            if (mainWindow != null && mainWindow.MainForm != null && !mainWindow.MainForm.IsDisposed)
            {
                mainWindow.RestartApplication();
                return;
            }

            try
            {
                int pid = Process.GetCurrentProcess().Id;
                string exePath = System.Windows.Forms.Application.ExecutablePath.Replace(".vshost", "");
                // cmd waits one second with output suppressed, then starts the executable as a new
                // process while this one exits through Application.Exit.
                Process.Start(new ProcessStartInfo(
                    "cmd.exe",
                    string.Format("/c timeout /t 1 /nobreak >nul & start \"\" \"{1}\"", pid, exePath))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                System.Windows.Forms.Application.Exit();
            }
            catch
            {
                // ignore
            }
        }

        private void FrmCompanyPortfolio_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // The child is detached before disposal, and _host is reset so a later
                // EnsureSurface would build a fresh host.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
    }
}
