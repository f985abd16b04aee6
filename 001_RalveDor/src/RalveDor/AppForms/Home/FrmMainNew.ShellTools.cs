/*
 * Partial piece of the main MDI shell form. It works out fiscal-year end dates for disclosure
 * reports, saves and applies the global DevExpress skin, and hosts child forms in the MDI area
 * with single- or multi-instance handling. It also gates features behind settings checks and
 * routes guarded maintenance tools and keyboard shortcuts. Further duties are refreshing the
 * header and sync-status labels and wiring form-level events. State shared across methods includes
 * dbAccess, lookUpFiscalYear, AppSettings2.Default, the lazily built _duties, _clockTimer and the
 * once-created _lblSyncStatus. ShowMdiChild always decides reuse before ShowChildForm displays
 * anything.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using DevExpress.LookAndFeel;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using ItemEditor;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.AppClasses.Sync;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.SystemTools;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReports.Accounts;

namespace RalveDor.AppForms.Home
{
    /// <summary>
    /// Main desktop shell: MDI hosting, navigation, header labels and maintenance tool routing.
    /// </summary>
    public partial class FrmMainNew : DevExpress.XtraEditors.XtraForm, IMelroliaMainWindow, IMainNavigationHost
    {
        #region Fiscal years

        /// <summary>Reads the date stored for a fiscal year; <c>null</c> when none is set.</summary>
        private DateTime? LoadFiscalYearDate(int fiscalYearId)
        {
            // Any failure from the query or the conversion is rethrown as
            // InvalidOperationException with the original as inner exception, so callers only need
            // to handle one exception type.
            try
            {
                var value = dbAccess.ExecuteScalar(UiStrings.Ctu(), new[]
                {
                    new MySqlParameter(UiStrings.NL(), MySqlDbType.Int32) { Value = fiscalYearId }
                });
                // A null result means no row came back and DBNull means the row's column is empty;
                // both fall through to return null.
                if (value != null && value != DBNull.Value)
                {
                    // The time part is dropped so that later comparisons with DateTime.Now.Date in
                    // OpenDisclosureReport work on whole days.
                    return Convert.ToDateTime(value).Date;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(MessageTexts.er(), ex);
            }

            return null;
        }

        /// <summary>Finds the latest fiscal year that ends before the given one.</summary>
        private int? FindPriorFiscalYearId(int currentFiscalYearId)
        {
            try
            {
                // All fiscal years are loaded with no parameters, and the prior-year choice is
                // then made in memory.
                var fiscalYears = new DataTable();
                dbAccess.GetData(UiStrings.GKQ(), null, fiscalYears);
                if (fiscalYears.Rows.Count == 0)
                {
                    return null;
                }

                // The current year is matched by its id column; if it is absent or has no end
                // value, no prior year can be chosen.
                var currentYear = fiscalYears.AsEnumerable()
                    .FirstOrDefault(row => Convert.ToInt32(row[UiStrings.gC()]) == currentFiscalYearId);
                if (currentYear == null || currentYear[UiStrings.gY()] == DBNull.Value)
                {
                    return null;
                }

                // This end value is the cut-off, and only rows ending strictly before it qualify,
                // so a year with an equal end is not counted as prior.
                var currentEnd = Convert.ToDateTime(currentYear[UiStrings.gY()]).Date;
                // Rows without an end value are skipped, and the latest remaining end wins.
                // Example: for years ending at the close of years 1, 2 and 3 with year 3 current,
                // years 1 and 2 qualify and descending order picks year 2.
                var priorYear = fiscalYears.AsEnumerable()
                    .Where(row => row[UiStrings.gY()] != DBNull.Value
                                  && Convert.ToDateTime(row[UiStrings.gY()]).Date < currentEnd)
                    .OrderByDescending(row => Convert.ToDateTime(row[UiStrings.gY()]))
                    .FirstOrDefault();
                if (priorYear == null)
                {
                    return null;
                }

                return Convert.ToInt32(priorYear[UiStrings.gC()]);
            }
            catch (Exception ex)
            {
                // Query and conversion failures alike surface as one InvalidOperationException
                // carrying the original.
                throw new InvalidOperationException(MessageTexts.eS(), ex);
            }
        }

        /// <summary>Opens a disclosure report for the selected fiscal year and its predecessor.</summary>
        private void OpenDisclosureReport(string code)
        {
            try
            {
                // If view permission is denied, the method returns without opening anything.
                if (!PermissionUI.EnsureCanView(UiStrings.ahh(), this))
                {
                    return;
                }

                // Report definitions are looked up by code; an unknown code stops here with a
                // validation message.
                var definition = DisclosureCatalogHelper.GetByCode(code);
                if (definition == null)
                {
                    ShowValidationMessage(UiStrings.GKn());
                    return;
                }

                // The fiscal year picked in the header lookup takes precedence over the active
                // fiscal year stored in settings.
                var fiscalYearId = lookUpFiscalYear.EditValue != null
                    ? Convert.ToInt32(lookUpFiscalYear.EditValue)
                    : AppSettings2.Default.ActiveFiscalYearID;
                // Zero or a negative id means no fiscal year is available, so the report is not
                // opened.
                if (fiscalYearId <= 0)
                {
                    ShowValidationMessage(UiStrings.GKO());
                    return;
                }

                // priorYearId may be null when no earlier year exists; priorEnd then stays null as
                // well.
                var priorYearId = FindPriorFiscalYearId(fiscalYearId);
                // When the current year has no stored date, today is used as its end.
                var currentEnd = LoadFiscalYearDate(fiscalYearId)?.Date ?? DateTime.Now.Date;
                DateTime? priorEnd = priorYearId.HasValue
                    ? LoadFiscalYearDate(priorYearId.Value)?.Date
                    : null;

                // Both end dates are clamped to today, so a report for an unfinished year never
                // reaches into the future. Example: a current year ending months ahead is cut to
                // today, while a prior year already ended stays unchanged.
                if (currentEnd > DateTime.Now.Date)
                {
                    currentEnd = DateTime.Now.Date;
                }

                if (priorEnd.HasValue && priorEnd.Value > DateTime.Now.Date)
                {
                    priorEnd = DateTime.Now.Date;
                }

                DisclosureReportLauncher.OpenDisclosure(definition, fiscalYearId, priorYearId, currentEnd, priorEnd, false, this);
            }
            catch (Exception ex)
            {
                // Exceptions from the helpers above, including the wrapped ones, end here and are
                // reported as an error through HandleException rather than propagated.
                HandleException(ex, MelroliaErrorCategory.Ui, MessageTexts.es(), MessageTexts.eT(), false, MelroliaErrorSeverity.Error, null);
            }
        }

        #endregion

        #region Look and feel

        /// <summary>
        /// Copies the current global skin and palette names into settings, storing null as an empty
        /// string, then saves. Any failure is reported, not thrown.
        /// </summary>
        private void SaveUiThemeSettings()
        {
            try
            {
                var lookAndFeel = UserLookAndFeel.Default;
                AppSettings2.Default.UiSkinName = lookAndFeel.SkinName ?? "";
                AppSettings2.Default.UiPalette = lookAndFeel.ActiveSvgPaletteName ?? "";
                AppSettings2.Default.Save();
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MessageTexts.et(), MessageTexts.eU(), false, MelroliaErrorSeverity.Error, null);
            }
        }

        /// <summary>
        /// Returns an empty string rather than null when no skin name is set.
        /// </summary>
        private string GetCurrentSkinName()
        {
            return UserLookAndFeel.Default.SkinName ?? "";
        }

        /// <summary>
        /// Empty or whitespace skin names are ignored.
        /// </summary>
        private void ApplySkin(string skinName, string paletteName = null)
        {
            if (string.IsNullOrWhiteSpace(skinName))
            {
                return;
            }

            try
            {
                // SetSkinStyle is tried first; if it throws, the name is assigned to SkinName
                // directly, and only a failure of that second attempt is reported.
                UserLookAndFeel.Default.SetSkinStyle(skinName);
            }
            catch (Exception)
            {
                try
                {
                    UserLookAndFeel.Default.SkinName = skinName;
                }
                catch (Exception ex)
                {
                    HandleException(ex, MelroliaErrorCategory.Ui, MessageTexts.eu(), MessageTexts.eV(), false, MelroliaErrorSeverity.Error, null);
                }
            }
        }

        #endregion

        #region MDI children

        /// <summary>Shows a child form in the MDI area, reusing an open instance for single-instance screens.</summary>
        private void ShowMdiChild(Form form)
        {
            // A null form is ignored.
            if (form == null)
            {
                return;
            }

            var formName = form.GetType().Name;
            // The performance scope spans the whole reuse decision, tagged with the form's type
            // name and given a threshold of 500.
            using (MelroliaPerformanceScope.Begin(MessageTexts.ev() + formName, 500))
            {
                // Types that allow several instances always get a new window, then their titles
                // are numbered.
                if (MelroliaMultiInstanceDocs.AllowsMultiInstance(form.GetType()))
                {
                    ShowChildForm(form, formName);
                    UpdateTitleWithInstanceCount(form);
                    return;
                }

                // For single-instance screens, the first open child with exactly the same runtime
                // type is activated instead. A subclass counts as a different type.
                foreach (var openChild in MdiChildren)
                {
                    if (openChild.GetType() != form.GetType())
                    {
                        continue;
                    }

                    openChild.BringToFront();
                    openChild.Activate();
                    // The passed form is disposed when another instance is reused, so a freshly
                    // constructed but never shown form is not left behind; it is kept when it is
                    // itself the open child.
                    if (!ReferenceEquals(openChild, form))
                    {
                        form.Dispose();
                    }

                    MelroliaPerformanceScope.LogPoint(MessageTexts.eW(), MessageTexts.ew() + openChild.GetType().Name);
                    return;
                }

                // No matching child is open, so the passed form is shown normally.
                ShowChildForm(form, formName);
            }
        }

        private void ShowChildForm(Form form, string formName)
        {
            // Disposed forms are skipped, since showing them would throw.
            if (form == null || form.IsDisposed)
            {
                return;
            }

            // The child loses its own caption buttons, icon and border and opens in normal state
            // at a manual position, so the shell controls how it is placed.
            form.ControlBox = false;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowIcon = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.WindowState = FormWindowState.Normal;
            form.StartPosition = FormStartPosition.Manual;

            // Template forms have their bar manager set never to merge menus into the shell's
            // menus.
            if (form is FrmTmp templateForm && templateForm.BarManagerControl != null)
            {
                templateForm.BarManagerControl.MdiMenuMergeStyle = BarMdiMenuMergeStyle.Never;
            }

            // Handle tracking is registered before Show, which creates the window handle.
            TrackHandleCreated(form, formName);

            try
            {
                // A non-public Control property, named by UiStrings.Op(), is set to true by
                // reflection. Any failure is swallowed so that showing the form still proceeds.
                typeof(Control)
                    .GetProperty(UiStrings.Op(), BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(form, true, null);
            }
            catch
            {
            }

            using (MelroliaPerformanceScope.Begin(MessageTexts.eX() + formName, 250))
            {
                // MdiParent is set before Show so that the form opens inside the shell rather than
                // as a top-level window.
                form.MdiParent = this;
            }

            using (MelroliaPerformanceScope.Begin(MessageTexts.ex() + formName, 300))
            {
                form.Show();
            }

            // The performance profile is applied after a delay of 450, once the form has been
            // shown.
            MelroliaUiPerformanceHelper.ApplyFormPerformanceProfileDelayed(form, formName + UiStrings.GLJ(), 450);
        }

        /// <summary>Numbers the title of a form when several instances of its type are open.</summary>
        private void UpdateTitleWithInstanceCount(Form form)
        {
            try
            {
                if (form == null || form.IsDisposed)
                {
                    return;
                }

                // The count includes the form being updated, because it is already an open MDI
                // child at this point.
                var instanceCount = 0;
                foreach (var child in MdiChildren)
                {
                    if (child.GetType() == form.GetType() && !child.IsDisposed)
                    {
                        instanceCount++;
                    }
                }

                // A lone instance keeps its title unchanged.
                if (instanceCount <= 1)
                {
                    return;
                }

                var title = form.Text ?? string.Empty;
                // An existing suffix is stripped only when the opening marker appears after
                // position 0 and the title ends with the closing marker, so repeated numbering
                // does not stack. Example: a title already ending in the markers around 2 becomes
                // the same title with 3 when a third instance opens.
                var suffixStart = title.LastIndexOf(UiStrings.Er(), StringComparison.Ordinal);
                if (suffixStart > 0 && title.EndsWith(UiStrings.EU(), StringComparison.Ordinal))
                {
                    title = title.Substring(0, suffixStart);
                }

                form.Text = title + UiStrings.Er() + instanceCount + UiStrings.EU();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        #endregion

        #region Feature checks

        /// <summary>
        /// Each check here returns true when its feature is enabled; otherwise it shows an
        /// information box and returns false, and callers continue only on true.
        /// </summary>
        private bool CheckSectorGroupVisible()
        {
            if (MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.aQY()))
            {
                return true;
            }

            MessageBox.Show(this, UiStrings.Gkh() + Environment.NewLine + UiStrings.GKL(), UiStrings.agb(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private bool CheckSettingsFlagEnabled()
        {
            // This setting counts as off when it is missing, because the default is false.
            if (MelroliaSettingsService.GetBool(UiStrings.amY(), false))
            {
                return true;
            }

            MessageBox.Show(this, UiStrings.GkF() + Environment.NewLine + MessageTexts.eY(), UiStrings.apv(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private bool CheckWarrantyOrSettingEnabled()
        {
            // Either the settings flag or an enabled warranty policy is enough; the setting is
            // checked first.
            if (MelroliaSettingsService.GetBool(UiStrings.amY(), false))
            {
                return true;
            }

            if (WarrantyPolicyService.IsEnabled())
            {
                return true;
            }

            MessageBox.Show(this, UiStrings.GkG() + Environment.NewLine + UiStrings.Gkg(), UiStrings.afr(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private bool CheckDefaultEnabledSetting()
        {
            // Unlike the checks above, this setting counts as on when it is missing, because the
            // default is true.
            if (MelroliaSettingsService.GetBool(UiStrings.amX(), true))
            {
                return true;
            }

            MessageBox.Show(this, UiStrings.GKm(), UiStrings.GKN(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        #endregion

        #region Database initialization and maintenance tools

        /// <summary>
        /// Re-initializes the database (demo data cleanup) after safety, developer, permission and supervisor checks.
        /// </summary>
        private void RunDatabaseInitialization()
        {
            // Gates run in order, and each one returns early: the block reason, developer unlock,
            // delete permission, supervisor PIN and finally a Yes confirmation. The
            // non-interactive block check comes first, so the user is never prompted for a step
            // that cannot run.
            var firstRunCompleted = MelroliaFirstRunService.GetStatus().Completed;
            var blockReason = MelroliaDemoCleanupService.GetInitializationBlockReason(false, firstRunCompleted);
            if (blockReason != null)
            {
                ConfirmAction(blockReason, "ایمنی", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The developer code is asked for only when the session is not already unlocked.
            if (!MelroliaDeveloperGate.IsSessionUnlocked && !FrmDeveloperCodePrompt.Require(this))
            {
                return;
            }

            var demoCleanupRecord = PermissionService.For("ResetDemoData");
            // The ResetDemoData permission record must grant CanDelete.
            if (!PermissionUI.EnsureAllowed(
                demoCleanupRecord,
                r => r.CanDelete,
                null,
                "اجازه حذف داده‌های نمایشی را ندارید.",
                null,
                this))
            {
                return;
            }

            if (
                !FrmSupervisorPin.Require("حذف داده‌های نمایشی", this))
            {
                return;
            }

            if (
                    ConfirmAction("آیا اطمینان دارید که می‌خواهید داده‌های نمایشی را پاک کنید؟",
                        "", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) !=
                DialogResult.Yes)
            {
                return;
            }

            // The dialog receives the stored database path and the first-run flag. The application
            // restarts only when the dialog returns OK and also requests a restart.
            using (var dlg = new FrmDbInitialize(AppSettingsStore.Default.DbPath, firstRunCompleted))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.RestartAfterFinish)
                {
                    RestartApplication();
                }
            }
        }

        /// <summary>Restarts the desktop process.</summary>
        public void RestartApplication()
        {
            RestartApplicationCore();
        }

        private void RestartApplicationCore()
        {
            // Restart work is delegated to the lazily created Duties helper.
            Duties.RestartApplication();
        }

        /// <summary>Open routing, backup, demo cleanup, logoff/exit, dialog guards.</summary>
        private MelroliaMainWindowDuties Duties
        {
            get
            {
                // Built on first access with the shell's message and error callbacks. Because the
                // FormClosed handler is attached only in this branch, it is registered once.
                if (_duties == null)
                {
                    _duties = new MelroliaMainWindowDuties(this, ShowInfoMessage, ShowValidationMessage, ReportDatabaseError);
                    FormClosed += DisposeDutiesOnClosed;
                }

                return _duties;
            }
        }

        private void RunDailyBackup()
        {
            Duties.RunDailyBackupIfDue();
        }

        private void HandleMainFormClosing(object sender, FormClosingEventArgs e)
        {
            // The finally block adjusts the clock timer even when Duties throws during the closing
            // logic.
            try
            {
                Duties.OnMainFormClosing(e);
            }
            finally
            {
                // If closing was cancelled, the clock resumes when its label is visible and the
                // timer is stopped; otherwise the timer is stopped because the shell is closing.
                if (e.Cancel)
                {
                    if (lblClock != null && lblClock.Visible && !_clockTimer.Enabled)
                    {
                        _clockTimer.Start();
                    }
                }
                else
                {
                    _clockTimer.Stop();
                }
            }
        }

        private void OpenDbMigrations()
        {
            try
            {
                // Developer tools need a developer unlock first, then the internal tool guard with
                // this tool's key.
                if (!EnsureDeveloperToolsUnlocked())
                {
                    return;
                }

                if (!InternalToolGuard.EnsureAllowed(this, xClsMain, UiStrings.aie()))
                {
                    return;
                }

                // A factory is passed so the form is constructed only after both gates pass.
                OpenChildForm<FrmDbMigrations>(() => new FrmDbMigrations());
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MessageTexts.ey(), MessageTexts.eZ(), true, MelroliaErrorSeverity.Error, MessageTexts.ez());
            }
        }

        private void OpenDatabaseMaintenance()
        {
            try
            {
                if (!EnsureDeveloperToolsUnlocked())
                {
                    return;
                }

                if (!InternalToolGuard.EnsureAllowed(this, xClsMain, UiStrings.aic()))
                {
                    return;
                }

                OpenChildForm<FrmDatabaseMaintenanceCenter>(() => new FrmDatabaseMaintenanceCenter());
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MessageTexts.FA(), MessageTexts.Fa(), true, MelroliaErrorSeverity.Error, MessageTexts.FB());
            }
        }

        private void OpenBackupRestoreCenter()
        {
            try
            {
                // The backup center uses view permission instead of developer unlock, with the
                // same key for both the permission and the tool guard.
                if (!PermissionUI.EnsureCanView(UiStrings.aid(), this))
                {
                    return;
                }

                if (!InternalToolGuard.EnsureAllowed(this, xClsMain, UiStrings.aid()))
                {
                    return;
                }

                OpenChildForm<FrmDatabaseBackupRestoreCenter>(() => new FrmDatabaseBackupRestoreCenter());
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MessageTexts.Fb(), MessageTexts.FC(), true, MelroliaErrorSeverity.Error, MessageTexts.Fc());
            }
        }

        private void OpenInvoiceTestSuite()
        {
            try
            {
                if (!EnsureDeveloperToolsUnlocked())
                {
                    return;
                }

                if (!InternalToolGuard.EnsureAllowed(this, xClsMain, UiStrings.aig()))
                {
                    return;
                }

                OpenChildForm<FrmInvoiceAccountingTestSuite>(() => new FrmInvoiceAccountingTestSuite());
            }
            catch (Exception ex)
            {
                HandleException(ex, MelroliaErrorCategory.Ui, MessageTexts.FD(), MessageTexts.Fd(), true, MelroliaErrorSeverity.Error, MessageTexts.FE());
            }
        }

        #endregion

        #region Shortcut keys

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Alt+Home always opens the home screen. Plain Home does so only when the active child
            // lacks focus, so Home still moves the caret inside child editors.
            if (keyData == (Keys.Home | Keys.Alt) || (keyData == Keys.Home && !IsActiveChildFocused()))
            {
                OpenHomeWelcomeCore();
                return true;
            }

            // Each handled key returns true so it is not passed on; the tool shortcuts rely on the
            // opened methods' own gates.
            if (keyData == Keys.F1)
            {
                ShowReportGuide(null);
                return true;
            }

            if (keyData == (Keys.L | Keys.Shift | Keys.Control))
            {
                RunActivation();
                return true;
            }

            if (keyData == (Keys.M | Keys.Shift | Keys.Control))
            {
                OpenDbMigrations();
                return true;
            }

            if (keyData == (Keys.R | Keys.Shift | Keys.Control))
            {
                OpenDatabaseMaintenance();
                return true;
            }

            if (keyData == (Keys.B | Keys.Shift | Keys.Control))
            {
                OpenBackupRestoreCenter();
                return true;
            }

            if (keyData == (Keys.T | Keys.Shift | Keys.Control))
            {
                OpenInvoiceTestSuite();
                return true;
            }

            if (keyData == (Keys.Q | Keys.Shift | Keys.Control))
            {
                MelroliaLockScreen.ShowLock();
                return true;
            }

            // Unhandled keys go to the base implementation.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region Accordion elements

        /// <summary>
        /// Handles the manual balances navigation visibility.
        /// </summary>
        private void UpdateOpeningBalanceItemsVisibility()
        {
            // Skipped when the navigation item is absent or the form is being torn down.
            if (navBarItemManualBalances == null || IsDisposed || Disposing)
            {
                return;
            }

            // One permission, keyed by the manual opening balances form's name, governs both
            // items; the journal item is optional.
            var hasPermission =
                PermissionUI.CheckUserPermission(nameof(AppForms.Accounts.FrmManualOpeningBalances));

            navBarItemManualBalances.Visible = hasPermission;
            navBarItemManualBalances.Enabled = hasPermission;
            if (navBarItemOpeningBalancesJournal != null)
            {
                navBarItemOpeningBalancesJournal.Visible = hasPermission;
                navBarItemOpeningBalancesJournal.Enabled = hasPermission;
            }
        }

        #endregion
        /// <summary>
        /// True only when there is an active child that is not disposed and holds the focus.
        /// </summary>
        private bool IsActiveChildFocused()
            => ActiveMdiChild is { IsDisposed: false, ContainsFocus: true };

        private void OpenInvoiceForm(string type, string offerSale)
        {
            // Without view permission on the invoice form, nothing is created.
            if (!PermissionUI.EnsureCanView(nameof(AppForms.Invoice.FrmInvoicePro), this))
                return;

            // Type and offer values are passed both to the constructor and to the properties.
            // ShowMdiChild then decides whether this new instance is shown or disposed in favour
            // of an open one.
            var frmInvoicePro = new AppForms.Invoice.FrmInvoicePro(type, offerSale)
            {
                InvType = type,
                InvOfferSale = offerSale
            };

            ShowMdiChild(frmInvoicePro);
        }

        /// <summary>
        /// Sets which labels of the top bar are visible.
        /// </summary>
        private void UpdateTopBarVisibility()
        {
            // The clock, user and company labels are hidden, while the database, branch,
            // fiscal-year label and lookup are shown.
            if (lblClock != null) lblClock.Visible = false;
            if (lblUser != null) lblUser.Visible = false;
            if (lblCompany != null) lblCompany.Visible = false;

            if (lblDBName != null) lblDBName.Visible = true;
            if (lblBranch != null) lblBranch.Visible = true;
            if (labelControl1 != null) labelControl1.Visible = true;
            if (lookUpFiscalYear != null) lookUpFiscalYear.Visible = true;
        }


        /// <summary>
        /// Updates session header labels (database, user, company, cost centre).
        /// </summary>
        private void RefreshHeaderLabels()
        {
            // Nothing is updated once the form is disposed or disposing.
            if (IsDisposed || Disposing)
            {
                return;
            }

            // The stored database path is parsed as a MySQL connection string.
            var dbPath = AppSettingsStore.Default?.DbPath ?? "";
            var dbLabel = "دیتابیس: نامشخص";
            string dbTip = null;
            if (!string.IsNullOrWhiteSpace(dbPath))
            {
                try
                {
                    // A malformed string makes the builder throw ArgumentException, which is
                    // caught, leaving the database label at its fallback and no tooltip.
                    var conn = new MySqlConnectionStringBuilder(dbPath);
                    var name = conn.Database ?? "";
                    // The label shows the display name resolved from the database name; the
                    // tooltip is set only when that name is non-empty.
                    dbLabel = "دیتابیس: " + DbCompanyNameService.ResolveDisplayName(name);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        dbTip = "مسیر دیتابیس: " + name;
                    }
                }
                catch (ArgumentException)
                {
                    /* مسیر نامعتبر */
                }
            }

            if (lblDBName != null && !lblDBName.IsDisposed)
            {
                lblDBName.Text = dbLabel;
                lblDBName.ToolTip = dbTip;
            }

            // The full name is preferred, then the login name, then the fallback text.
            var user = AppSettings2.Default.CurrUserFullName ?? AppSettings2.Default.CurrUserName ?? "نامشخص";
            if (lblUser != null && !lblUser.IsDisposed)
            {
                lblUser.Text = "کاربر: " + user;
            }

            var company = AppSettings2.Default.ComName ?? "نامشخص";
            if (lblCompany != null && !lblCompany.IsDisposed)
            {
                lblCompany.Text = "شرکت: " + company;
            }

            var branch = "نامشخص";
            // The branch name is looked up only when a database is applied and the cost-centre id
            // is positive. Connection, timeout and database errors leave the fallback text.
            if (DatabaseAccess.IsDatabaseApplied && AppSettings2.Default.CurrentCostCenterID > 0)
            {
                try
                {
                    branch = xCostCenter.GetCostCenterNameById(AppSettings2.Default.CurrentCostCenterID);
                    if (string.IsNullOrWhiteSpace(branch)) branch = "نامشخص";
                }
                catch (MySqlException) { /* شاخه قابل دسترس نیست یا خطای DB — برچسب نامشخص */ }
                catch (InvalidOperationException) { /* اتصال/تنظیمات نامعتبر */ }
                catch (System.IO.IOException) { }
                catch (System.Net.Sockets.SocketException) { /* سرور قابل دسترس نیست */ }
                catch (TimeoutException) { /* اتصال به موقع برقرار نشد */ }
            }

            if (lblBranch != null && !lblBranch.IsDisposed)
            {
                lblBranch.Text = "شاخه: " + branch;
            }

            // The sync status label is created or refreshed on every header refresh.
            EnsureSyncStatusLabel();
        }

        /// <summary>
        /// Creates the sync status label on first use and refreshes its text.
        /// </summary>
        private void EnsureSyncStatusLabel()
        {
            if (IsDisposed || Disposing) return;
            try
            {
                // The label is created once, and only when panelTop exists.
                if (_lblSyncStatus == null && panelTop != null)
                {
                    _lblSyncStatus = new LabelControl
                    {
                        Name = "lblSyncStatus",
                        AutoSizeMode = LabelAutoSizeMode.None,
                        Width = 340,
                        Height = 24,
                        Dock = DockStyle.Left,
                        Padding = new Padding(12, 4, 12, 4),
                        ToolTip = "مدیریت ارتباط و همگام‌سازی اینترنتی بانک و حافظه فایل\nدبل کلیک برای باز کردن داشبورد فنی",
                        Cursor = Cursors.Hand,
                        Text = MelroliaSyncSettings.GetStatusSummary(),
                        Visible = true
                    };
                    _lblSyncStatus.Appearance.Font = new Font("B Yekan", 9f, FontStyle.Bold);
                    _lblSyncStatus.Appearance.ForeColor = Color.FromArgb(37, 99, 235);
                    _lblSyncStatus.Appearance.Options.UseFont = true;
                    _lblSyncStatus.Appearance.Options.UseForeColor = true;
                    _lblSyncStatus.Click += OnAccordionHandleCreated;
                    panelTop.Controls.Add(_lblSyncStatus);
                    // Sending it to the back makes it dock first, so it takes the outermost left
                    // position of the panel.
                    _lblSyncStatus.SendToBack();

                    // Removing before adding ensures the status handler is registered only once.
                    MelroliaSyncSettings.SyncStatusUpdated -= OnSyncStatusUpdated;
                    MelroliaSyncSettings.SyncStatusUpdated += OnSyncStatusUpdated;
                }

                if (_lblSyncStatus != null)
                {
                    // Live refresh outbox counter on the main toolbar
                    if (MelroliaSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync)
                    {
                        // The pending outbox count is queried only in hybrid sync mode and is zero
                        // otherwise. It is written to a shared static before the summary text is
                        // built from it.
                        MelroliaSyncSettings.PendingOutboxCount = MelroliaSyncOutboxService.GetPendingCount();
                    }
                    else
                    {
                        MelroliaSyncSettings.PendingOutboxCount = 0;
                    }

                    _lblSyncStatus.Text = MelroliaSyncSettings.GetStatusSummary();
                }
            }
            catch (ObjectDisposedException) { /* فرم یا کنترل‌ها در حال بسته‌شدن — بی‌صدا */ }
            catch (InvalidOperationException) { /* بازسازی اسکین یا دسترسی به کنترل در نادرست — بی‌صدا */ }
        }
        #region Timers
        private void InitializeClockTimer()
        {
            // The timer ticks every 1000 units and starts only when the clock label is visible;
            // HandleMainFormClosing uses the same condition to restart it.
            _clockTimer.Interval = 1000;
            _clockTimer.Tick += OnClockTimerTick;
            if (lblClock != null && lblClock.Visible)
            {
                _clockTimer.Start();
            }
        }
        #endregion

        #region Event Handlers
        private void WireEvents()
        {
            // These two subscriptions are added directly, while the handlers below are removed
            // before being added so repeated calls leave one of each.
            lookUpFiscalYear.EditValueChanged += OnFiscalYearChanged;
            xtraTabbedMdiManager.PageAdded += ConfigureMdiTabPage;

            // Connect hotkeys and shortcuts
            KeyDown -= OnKeyDown;
            KeyDown += OnKeyDown;

            // Connect Navigation Tree Item Clicks
            accordionControl1.ElementClick -= OnElementClick;
            accordionControl1.ElementClick += OnElementClick;
            accordionControl1.ExpandStateChanged -= OnExpandStateChanged;
            accordionControl1.ExpandStateChanged += OnExpandStateChanged;

            AppSettings.AppEvents.ConnectionChanged -= OnConnectionChanged;
            AppSettings.AppEvents.ConnectionChanged += OnConnectionChanged;
            AppSettings.AppEvents.ContextChanged -= OnContextChanged;
            AppSettings.AppEvents.ContextChanged += OnContextChanged;

            FrmComInFo.CompanyInfoSaved -= OnCompanyInfoSaved;
            FrmComInFo.CompanyInfoSaved += OnCompanyInfoSaved;

            FormClosed -= OnFormClosed;
            FormClosed += OnFormClosed;
        }

        private void OnCompanyInfoSaved()
        {
            // The navigation refresh is routed through InvokeOnUiThread so it runs on the UI
            // thread.
            InvokeOnUiThread(RefreshNavigation, MessageTexts.FG());
        }

        #endregion
    }
}
