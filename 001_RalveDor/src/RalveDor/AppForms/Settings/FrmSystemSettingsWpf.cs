/*
 * Hosts a WPF settings surface inside a WinForms form through an ElementHost and routes the
 * surface's requests back to this form. The constructor builds the surface with permission flags
 * and with callbacks for child visibility, navigation, supervisor PIN, pre-save backup and save
 * confirmation. The surface's own initialization waits until the first view-permission check
 * passes, on load or on show. Navigation looks a screen key up in three case-insensitive maps in
 * order (router actions, router-created screens, local factories). The resulting form opens as an
 * existing tab, a shell tab, an MDI child or a modal dialog. Closing asks the surface to confirm
 * leaving, and after close the host is detached and disposed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using App;
using q = RalveDor.AppForms.Settings.UiText;
namespace RalveDor.AppForms.Settings
{
    /// <summary>
    /// حاوية تنظيم إعدادات النظام باستخدام WPF المضمّن.
    /// </summary>
    public class FrmSystemSettingsWpf : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Owns the embedded surface; FormClosed clears its Child before disposing it and sets it
        /// to null, so a repeated close event does nothing.
        /// </summary>
        private ElementHost _host;
        private SystemSettingsWpfSurface _surface;
        /// <summary>
        /// Backing field for PR; it stays null until PR first resolves a record.
        /// </summary>
        private PermissionRecord _pr;
        private const string PermissionKey = "FrmSystemSettings";
        /// <summary>
        /// Set before the surface's InitializeSurface call so that call runs once, even though
        /// EnsureViewPermission is reached from both OnLoad and OnShown.
        /// </summary>
        private bool _surfaceInitialized;

        /// <summary>
        /// Lazy lookup with ??. A null result is not cached, so PermissionService.For is called
        /// again on every access until it returns a record.
        /// </summary>
        private PermissionRecord PR => _pr
            ?? (_pr = PermissionService.For(q.aiI()));

        public FrmSystemSettingsWpf()
        {
            Name = q.aiI();
            Text = q.aiJ();
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1180, 700);
            WindowState = FormWindowState.Normal;
            KeyPreview = true;
            DaqiqAppIcon.Apply(this);

            // Builds the surface and host now, while the view check and the surface's own
            // initialization wait until OnLoad/OnShown.
            InitializeSurface();
            FormClosed += FrmSystemSettingsWpf_FormClosed;
        }

        private void InitializeSurface()
        {
            // With no permission record, both flags are false. The second flag needs only CanEdit.
            // The third is true when either CanApprove or CanClosePeriod is set. The five method
            // groups bind the surface's callbacks to this form's instance.
            _surface = new SystemSettingsWpfSurface(
                global::App.AppSettings2.Default.CurrentUserID,
                PR != null && PR.CanEdit,
                PR != null && (PR.CanApprove || PR.CanClosePeriod),
                CanShowSectionChild,
                NavigateSectionChild,
                RequireSectionSupervisorPin,
                RunSectionBackupBeforeSave,
                ConfirmSectionSave);

            _host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _surface,
            };
            Controls.Add(_host);
            DaqiqUnsavedMark.Bind(this, _surface.Tracker);
        }

        /// <summary>
        /// Returns false after warning the user and calling Close when there is no record or no
        /// view right. Otherwise it initializes the surface at most once and returns true.
        /// </summary>
        private bool EnsureViewPermission()
        {
            if (PR == null || !PR.CanView)
            {
                DaqiqDialogs.Warn(
                    this,
                    q.GW(),
                    q.hmr()
                        + Environment.NewLine
                        + q.fLY());
                Close();
                return false;
            }

            if (!_surfaceInitialized)
            {
                _surfaceInitialized = true;
                _surface.InitializeSurface();
            }

            return true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // The result is ignored here; a denial has already closed the form. Any exception
                // is logged and not rethrown, so loading continues.
                EnsureViewPermission();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    q.hmS(),
                    Name,
                    userMessage: q.hms());
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Cursor reset is skipped when the view check fails.
                if (!EnsureViewPermission()) return;

                UseWaitCursor = false;
                // Clears the WPF-wide override cursor as well as the form's wait cursor, since the
                // embedded WPF content is not governed by UseWaitCursor alone.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    q.hmT(),
                    Name,
                    userMessage: q.hms());
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                // نمنح المشاهد فرصة سؤال المستخدم قبل خروج النافذة فقط عند الإغلاق الطبيعي.
                if (e != null
                    && !e.Cancel
                    && e.CloseReason != CloseReason.WindowsShutDown
                    && _surface != null
                    && !_surface.ConfirmLeave())
                {
                    // Returning here also skips base.OnFormClosing, so FormClosing subscribers are
                    // not raised for a cancelled close. If ConfirmLeave throws, the exception is
                    // logged and the close goes ahead.
                    e.Cancel = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    q.hmt(),
                    Name,
                    userMessage: q.hmU());
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Returns false for a blank key or on any exception. Otherwise it returns true when the
        /// key's own record grants view; a single key is also allowed through this form's own view
        /// right.
        /// </summary>
        private bool CanShowSectionChild(string screenKey)
        {
            if (string.IsNullOrWhiteSpace(screenKey)) return false;
            try
            {
                PermissionRecord r = PermissionService.For(screenKey);
                if (r != null && r.CanView) return true;

                // يُسمح بها إذا كان المستخدم يملك شاشة المجموعة الأصلية.
                if (string.Equals(screenKey, q.aif(), StringComparison.OrdinalIgnoreCase))
                    return PR != null && PR.CanView;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lookup order decides which path handles a key: NavigationActions first, then
        /// NavigationScreens, then ScreenFactories. A key found in an earlier map never reaches a
        /// later one, and only the factory path calls PermissionUI.EnsureCanView.
        /// </summary>
        private void NavigateSectionChild(string screenKey)
        {
            try
            {
                string rootAction;
                if (NavigationActions.TryGetValue(screenKey, out rootAction))
                {
                    NavigationRouter.TryRunAction(rootAction, this);
                    return;
                }

                string rootScreen;
                if (NavigationScreens.TryGetValue(screenKey, out rootScreen))
                {
                    // These four keys open only while the developer session is unlocked. Otherwise
                    // the method returns silently, with no message.
                    if (string.Equals(screenKey, q.aic(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(screenKey, q.aie(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(screenKey, q.aig(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(screenKey, q.air(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (!RalveDor.AppClasses.SystemTools.MelroliaDeveloperGate.IsSessionUnlocked)
                            return;
                    }

                    Form rootForm = NavigationRouter.CreateScreen(rootScreen);
                    // A null screen from the router ends navigation with no message.
                    if (rootForm == null) return;
                    ActivateOrShowSettingsChild(rootForm, screenKey);
                    return;
                }

                Func<Form> resolver;
                if (!ScreenFactories.TryGetValue(screenKey, out resolver))
                {
                    // A key in none of the three maps is logged as an error and reported to the
                    // user.
                    ShowMissingChildErrorLog(screenKey);
                    return;
                }

                // Mirrors CanShowSectionChild: that key skips its own view check when this form's
                // view right holds, so a user who could see it listed can also open it.
                bool suppressViewCheck = string.Equals(screenKey, q.aif(), StringComparison.OrdinalIgnoreCase)
                    && PR != null
                    && PR.CanView;

                if (!suppressViewCheck && !PermissionUI.EnsureCanView(screenKey, this))
                    return;

                ActivateOrShowSettingsChild(resolver(), screenKey);
            }
            catch (Exception ex)
            {
                // Logs the failure with the screen key appended to the user message, then shows an
                // error dialog built from the same exception.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    q.hmu(),
                    Name,
                    userMessage: q.hmV() + screenKey);
                DaqiqDialogs.ErrorFromException(
                    this,
                    q.aiJ(),
                    q.hmv(),
                    q.hmW(),
                    ex);
            }
        }

        /// <summary>
        /// Tries each hosting route in turn and stops at the first that succeeds. When an existing
        /// tab or MDI child already shows the key, the freshly created form is disposed unused.
        /// </summary>
        private void ActivateOrShowSettingsChild(Form f, string screenKey)
        {
            if (f == null) return;

            if (DaqiqScreenHostPolicy.TryActivateExistingTab(screenKey))
            {
                f.Dispose();
                return;
            }

            if (DaqiqScreenHostPolicy.TryOpenInShell(f, this, screenKey))
                return;

            Form mdiParent = MdiParent;
            if (mdiParent != null && !mdiParent.IsDisposed)
            {
                foreach (Form existingForm in mdiParent.MdiChildren)
                {
                    if (existingForm == null || existingForm.IsDisposed) continue;
                    // A child matches when either its Name or its type name equals the key,
                    // ignoring case.
                    if (string.Equals(existingForm.Name, screenKey, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(existingForm.GetType().Name, screenKey, StringComparison.OrdinalIgnoreCase))
                    {
                        f.Dispose();
                        existingForm.BringToFront();
                        existingForm.Activate();
                        return;
                    }
                }

                DaqiqScreenHostPolicy.HostAsMdiChild(f, mdiParent, screenKey);
                return;
            }

            // With no usable MDI parent, the form opens modally and is disposed when the dialog
            // closes.
            using (f)
            {
                f.ShowDialog(this);
            }
        }

        private void ShowMissingChildErrorLog(string screenKey)
        {
            string loggedPath = DaqiqErrorHandling.LogError(
                q.hmw() + screenKey,
                DaqiqErrorCategory.Ui,
                q.hmX(),
                Name,
                userMessage: q.hmx());

            // The log path is added to the message only when LogError returned a non-blank path;
            // otherwise fallback text is used.
            DaqiqDialogs.Warn(
                this,
                q.aiJ(),
                q.hmY()
                    + Environment.NewLine
                    + (string.IsNullOrWhiteSpace(loggedPath)
                        ? q.hmZ()
                        : q.hmy() + loggedPath),
                q.hmz() + screenKey);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Alt+D is always reported as handled, by returning true below. So the base class
            // never sees it, even when the prompt is declined or throws.
            if (keyData == (Keys.Control | Keys.Alt | Keys.D))
            {
                try
                {
                    if (RalveDor.AppClasses.SystemTools.MelroliaDeveloperGate.IsSessionUnlocked)
                    {
                        // Already unlocked: only an information message, with no prompt.
                        DaqiqDialogs.Info(
                            this,
                            q.gCF(),
                            q.hNA());
                    }
                    else if (RalveDor.AppForms.SystemTools.FrmDeveloperCodePrompt.Require(this))
                    {
                        DaqiqDialogs.Info(
                            this,
                            q.gCF(),
                            q.hNa()
                                + Environment.NewLine
                                + q.hNB());
                    }
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.Security,
                        q.hNb(),
                        q.hNC(),
                        userMessage: q.hNc());

                    DaqiqDialogs.ErrorFromException(
                        this,
                        q.gCF(),
                        q.hND(),
                        q.hNd(),
                        ex);
                }

                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns true only when CreateBackup returns a non-null result with Success set. A null
        /// result, a failed result or an exception each log an error and return false. The wait
        /// cursor is reset in finally on every path.
        /// </summary>
        private bool RunSectionBackupBeforeSave()
        {
            try
            {
                UseWaitCursor = true;
                var backup = new RalveDor.AppForms.SystemTools.DaqiqBackupPolicyService();
                var result = backup.CreateBackup(RalveDor.AppForms.SystemTools.DaqiqBackupReason.Manual);
                if (result == null || !result.Success)
                {
                    // When the result is null, a fallback text takes the place of its Details in
                    // the log entry.
                    DaqiqErrorHandling.LogError(
                        q.hNE() + (result?.Details ?? q.Bco()),
                        DaqiqErrorCategory.Database,
                        q.hNe(),
                        Name,
                        userMessage: q.BcQ());
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Database,
                    q.hNe(),
                    Name,
                    userMessage: q.BcQ());
                return false;
            }
            finally { UseWaitCursor = false; }
        }

        #region خرائط التنقل
        /// <summary>
        /// Collection initializers with indexers assign rather than add, so a repeated key would
        /// replace the earlier entry instead of throwing. The comparer makes every lookup ignore
        /// case.
        /// </summary>
        private static readonly Dictionary<string, string> NavigationActions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [q.aIz()] = q.aTn(),
            [q.aiB()] = q.aTp(),
            [q.aiq()] = q.aTL(),
            [q.Uw()] = q.aTY(),
        };

        private static readonly Dictionary<string, string> NavigationScreens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [q.aIm()] = q.aTa(),
            [q.aIp()] = q.aTd(),
            [q.aIL()] = q.asZ(),
            [q.aIo()] = q.aTC(),
            [q.aec()] = q.amv(),
            [q.aic()] = q.aTJ(),
            [q.aie()] = q.aTj(),
            [q.aig()] = q.aTK(),
            [q.air()] = q.aTk(),
        };

        /// <summary>
        /// Each entry is a factory, so a new form is created per navigation, and disposed again if
        /// an existing tab or child is activated instead.
        /// </summary>
        private static readonly Dictionary<string, Func<Form>> ScreenFactories = new Dictionary<string, Func<Form>>(StringComparer.OrdinalIgnoreCase)
        {
            [q.It()] = () => new FrmComInFo(),
            [q.aex()] = () => new FrmPostingRulesWpfHost(),
            [q.ahd()] = () => new FrmCashFlowRulesWpfHost(),
            [q.aif()] = () => new RalveDor.AppForms.Sync.FrmHybridStationWpfHost(),
            [q.hCW()] = () => new FrmMobileGatewayLinkWpfHost(),
            [q.aio()] = () => new FrmSettingInvoice(),
            [q.agi()] = () => new FrmPosTerminalsWpfHost(),
            [q.agq()] = () => new FrmPaymentCardsWpfHost(),
            [q.aip()] = () => new FrmSystemPrintAppearanceSettings(),
            [q.aIn()] = () => new RalveDor.AppForms.Permission.FrmRolePermissionsWpfHost(),
            [q.aid()] = () => new RalveDor.AppForms.SystemTools.FrmDatabaseBackupRestoreCenter(),
            [q.aie()] = () => new RalveDor.AppForms.SystemTools.FrmDbMigrations(),
            [q.aFi()] = () => new RalveDor.AppForms.Accounts.FrmDeferredTax(),
        };

        private void FrmSystemSettingsWpf_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_host != null)
            {
                // Clears the child first, so the WPF surface is detached from the host before the
                // host itself is disposed.
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }
        #endregion

        private bool RequireSectionSupervisorPin(string screenKey)
        {
            // The surface receives the result of the supervisor PIN prompt for the given key
            // directly.
            return RalveDor.AppForms.UserAndLogin.FrmSupervisorPin.Require(screenKey, this);
        }

        private bool ConfirmSectionSave(string title, string details)
        {
            // The confirmation result is returned unchanged to the surface, which decides whether
            // the save proceeds.
            return DaqiqDialogs.Confirm(this, title, details,
                q.aj(), q.aK(), false, false);
        }
    }
}
