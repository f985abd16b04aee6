/*
 * Runs the main window's shell and its notification badge. InitializeComponent builds the top
 * header panel, the hamburger accordion and the tabbed MDI manager, and the rest of the code
 * reacts to timers, form events and a static app event. The notification path starts in
 * CreateNotificationButton, which adds the button to panelTop and so must run after
 * InitializeComponent; it also wires Shown and FormClosed. Shown subscribes to
 * OperationalStateChanged and starts a five-minute timer. That event is marshalled through
 * BeginInvoke into RefreshNotificationsAsync, which reads the health service's cached snapshot and
 * sets the button's visibility, colors and count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraEditors;
using MySql.Data.MySqlClient;
using RalveDor.Models;
using RalveDor.Permission;
using RalveDor.AppForms.SystemTools;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppMessages;
using RalveDor.AppClasses.Sync;
using RalveDor.AppClasses.Integrations.LightweightCore;
using RalveDor.Theme;
using DevExpress.LookAndFeel;

namespace RalveDor.AppForms.Home
{
    public partial class FrmMainNew : XtraForm, IDaqiqMainWindow, ItemEditor.IMainNavigationHost
    {
        /// <summary>
        /// Static fonts shared by every instance of the form, both from the preferred family: 11pt
        /// bold for accordion group headers and 9.5pt bold for items.
        /// </summary>
        private static readonly Font AccordionMenuGroupFont = new Font(
            DaqiqFontHelper.PreferredFamilyName,
            11F, FontStyle.Bold, GraphicsUnit.Point);

        private static readonly Font AccordionMenuItemFont = new Font(
            DaqiqFontHelper.PreferredFamilyName,
            9.5F, FontStyle.Bold, GraphicsUnit.Point);

        /// <summary>
        /// Builds the header panel, accordion and MDI tab manager, taking layout, text and fonts
        /// from the form's localized resources; the BeginInit and SuspendLayout calls defer layout
        /// until EndInit and ResumeLayout at the end, so the property settings land as one batch.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMainNew));
            this.panelTop = new System.Windows.Forms.Panel();
            this.lblClock = new DevExpress.XtraEditors.LabelControl();
            this.lblBranch = new DevExpress.XtraEditors.LabelControl();
            this.lblCompany = new DevExpress.XtraEditors.LabelControl();
            this.lblUser = new DevExpress.XtraEditors.LabelControl();
            this.lookUpFiscalYear = new DevExpress.XtraEditors.LookUpEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.lblDBName = new DevExpress.XtraEditors.LabelControl();
            this.accordionControl1 = new DevExpress.XtraBars.Navigation.AccordionControl();
            this.xtraTabbedMdiManager = new DevExpress.XtraTabbedMdi.XtraTabbedMdiManager(this.components);
            this.panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lookUpFiscalYear.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.accordionControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.xtraTabbedMdiManager)).BeginInit();
            this.SuspendLayout();

            resources.ApplyResources(this.panelTop, "panelTop");
            this.panelTop.BackColor = System.Drawing.Color.White;
            this.panelTop.Controls.Add(this.lblClock);
            this.panelTop.Controls.Add(this.lblBranch);
            this.panelTop.Controls.Add(this.lblCompany);
            this.panelTop.Controls.Add(this.lblUser);
            this.panelTop.Controls.Add(this.lookUpFiscalYear);
            this.panelTop.Controls.Add(this.labelControl1);
            this.panelTop.Controls.Add(this.lblDBName);
            this.panelTop.Name = "panelTop";

            resources.ApplyResources(this.lblClock, "lblClock");
            this.lblClock.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("lblClock.Appearance.Font")));
            this.lblClock.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this.lblClock.Appearance.Options.UseFont = true;
            this.lblClock.Appearance.Options.UseForeColor = true;
            this.lblClock.Name = "lblClock";

            resources.ApplyResources(this.lblBranch, "lblBranch");
            this.lblBranch.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("lblBranch.Appearance.Font")));
            this.lblBranch.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this.lblBranch.Appearance.Options.UseFont = true;
            this.lblBranch.Appearance.Options.UseForeColor = true;
            this.lblBranch.Name = "lblBranch";

            resources.ApplyResources(this.lblCompany, "lblCompany");
            this.lblCompany.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("lblCompany.Appearance.Font")));
            this.lblCompany.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this.lblCompany.Appearance.Options.UseFont = true;
            this.lblCompany.Appearance.Options.UseForeColor = true;
            this.lblCompany.Name = "lblCompany";

            resources.ApplyResources(this.lblUser, "lblUser");
            this.lblUser.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("lblUser.Appearance.Font")));
            this.lblUser.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this.lblUser.Appearance.Options.UseFont = true;
            this.lblUser.Appearance.Options.UseForeColor = true;
            this.lblUser.Name = "lblUser";

            resources.ApplyResources(this.lookUpFiscalYear, "lookUpFiscalYear");
            this.lookUpFiscalYear.Name = "lookUpFiscalYear";
            this.lookUpFiscalYear.Properties.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("lookUpFiscalYear.Properties.Appearance.Font")));
            this.lookUpFiscalYear.Properties.Appearance.Options.UseFont = true;
            this.lookUpFiscalYear.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(((DevExpress.XtraEditors.Controls.ButtonPredefines)(resources.GetObject("lookUpFiscalYear.Properties.Buttons")))) });
            this.lookUpFiscalYear.Properties.NullText = resources.GetString("lookUpFiscalYear.Properties.NullText");

            resources.ApplyResources(this.labelControl1, "labelControl1");
            this.labelControl1.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("labelControl1.Appearance.Font")));
            this.labelControl1.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this.labelControl1.Appearance.Options.UseFont = true;
            this.labelControl1.Appearance.Options.UseForeColor = true;
            this.labelControl1.Name = "labelControl1";

            resources.ApplyResources(this.lblDBName, "lblDBName");
            this.lblDBName.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("lblDBName.Appearance.Font")));
            this.lblDBName.Appearance.ForeColor = System.Drawing.Color.DimGray;
            this.lblDBName.Appearance.Options.UseFont = true;
            this.lblDBName.Appearance.Options.UseForeColor = true;
            this.lblDBName.Name = "lblDBName";

            resources.ApplyResources(this.accordionControl1, "accordionControl1");
            this.accordionControl1.Cursor = System.Windows.Forms.Cursors.Hand;
            this.accordionControl1.ExpandElementMode = DevExpress.XtraBars.Navigation.ExpandElementMode.Single;
            this.accordionControl1.Name = "accordionControl1";
            this.accordionControl1.OptionsMinimizing.AllowMinimizeMode = DevExpress.Utils.DefaultBoolean.True;
            this.accordionControl1.OptionsMinimizing.MinimizedWidth = 50;
            this.accordionControl1.OptionsMinimizing.NormalWidth = 280;
            this.accordionControl1.OptionsMinimizing.PopupFormAutoHeightMode = DevExpress.XtraBars.Navigation.AccordionPopupFormAutoHeightMode.FitContent;
            this.accordionControl1.ScrollBarMode = DevExpress.XtraBars.Navigation.ScrollBarMode.Hidden;
            this.accordionControl1.ShowFilterControl = DevExpress.XtraBars.Navigation.ShowFilterControl.Never;
            this.accordionControl1.ViewType = DevExpress.XtraBars.Navigation.AccordionControlViewType.HamburgerMenu;

            resources.ApplyResources(this.xtraTabbedMdiManager, "xtraTabbedMdiManager");
            this.xtraTabbedMdiManager.Appearance.Font = ((System.Drawing.Font)(resources.GetObject("xtraTabbedMdiManager.Appearance.Font")));
            this.xtraTabbedMdiManager.Appearance.Options.UseFont = true;
            this.xtraTabbedMdiManager.AppearancePage.Header.Font = ((System.Drawing.Font)(resources.GetObject("xtraTabbedMdiManager.AppearancePage.Header.Font")));
            this.xtraTabbedMdiManager.AppearancePage.Header.Options.UseFont = true;
            this.xtraTabbedMdiManager.AppearancePage.HeaderActive.Font = ((System.Drawing.Font)(resources.GetObject("xtraTabbedMdiManager.AppearancePage.HeaderActive.Font")));
            this.xtraTabbedMdiManager.AppearancePage.HeaderActive.Options.UseFont = true;
            this.xtraTabbedMdiManager.AppearancePage.PageClient.Font = ((System.Drawing.Font)(resources.GetObject("xtraTabbedMdiManager.AppearancePage.PageClient.Font")));
            this.xtraTabbedMdiManager.AppearancePage.PageClient.Options.UseFont = true;
            this.xtraTabbedMdiManager.ClosePageButtonShowMode = DevExpress.XtraTab.ClosePageButtonShowMode.InAllTabPagesAndTabControlHeader;
            this.xtraTabbedMdiManager.MdiParent = this;
            this.xtraTabbedMdiManager.RightToLeftLayout = DevExpress.Utils.DefaultBoolean.True;

            resources.ApplyResources(this, "$this");
            this.Appearance.Options.UseFont = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelTop);
            this.Controls.Add(this.accordionControl1);
            this.IsMdiContainer = true;
            this.Name = "FrmMainNew";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HandleMainFormClosing);
            this.Load += new System.EventHandler(this.OnMainFormLoad);

            this.panelTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lookUpFiscalYear.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.accordionControl1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.xtraTabbedMdiManager)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Fixes the category to Database and the severity to Error and passes the caller's title,
        /// operation and id through unchanged, so database failures are all reported the same way.
        /// </summary>
        private void ReportDatabaseError(Exception ex, string title, string operation, string id)
        {
            HandleException(ex, DaqiqErrorCategory.Database, title, operation, true, DaqiqErrorSeverity.Error, id);
        }

        /// <summary>
        /// The null-conditional lets the form close even when _duties was never created.
        /// </summary>
        private void DisposeDutiesOnClosed(object sender, FormClosedEventArgs e)
        {
            _duties?.Dispose();
        }

        /// <summary>
        /// Sends the settings flow to the UI thread through InvokeOnUiThread, with the Arabic label
        /// passed as the operation name.
        /// </summary>
        private void OnConnectionSettingsRequested(object sender, EventArgs e)
        {
            InvokeOnUiThread(RunSyncOrDbSettings, "إعدادات الاتصال");
        }

        /// <summary>
        /// Picks the settings screen. Hybrid mode, or a configured hybrid engine even outside that
        /// mode, opens the hybrid sync screen through the host policy with EnsureSyncStatusLabel as
        /// its callback; any other case opens the modal database dialog. Each branch checks view
        /// permission first and just returns when it is denied.
        /// </summary>
        private void RunSyncOrDbSettings()
        {
            try
            {
                if (DaqiqSyncSettings.CurrentSyncMode == SystemSyncMode.HybridSync || DaqiqSyncSettings.IsHybridEngineConfigured)
                {
                    if (!PermissionUI.EnsureCanView(nameof(RalveDor.AppForms.ConectionSetting.FrmHybridSyncSettings), this))
                        return;

                    DaqiqScreenHostPolicy.OpenByPolicy(
                        nameof(RalveDor.AppForms.ConectionSetting.FrmHybridSyncSettings),
                        () => new RalveDor.AppForms.ConectionSetting.FrmHybridSyncSettings(),
                        this,
                        EnsureSyncStatusLabel);
                    return;
                }

                if (!PermissionUI.EnsureCanView(nameof(RalveDor.AppForms.ConectionSetting.FrmDbSettings), this))
                    return;

                using (var frm = new RalveDor.AppForms.ConectionSetting.FrmDbSettings())
                {
                    // Restarts only when the dialog returned OK and also asked for a restart; the
                    // return skips the label refresh, while a cancel or a plain OK still refreshes
                    // the sync label.
                    if (frm.ShowDialog(this) == DialogResult.OK && frm.RestartRequested)
                    {
                        RestartApplication();
                        return;
                    }

                    EnsureSyncStatusLabel();
                }
            }
            catch (Exception ex)
            {
                // Failures here are reported in the UI category with no id, unlike the database
                // wrapper above.
                HandleException(ex, DaqiqErrorCategory.Ui, AppMessages.AppMessages.AppTitle, "إعدادات الاتصال", false, DaqiqErrorSeverity.Error, null);
            }
        }

        private void OnClockTimerTick(object sender, EventArgs e)
        {
            UpdateClock();
        }

        /// <summary>
        /// The label may not exist yet or may already be disposed, so the text is set only on a
        /// live control.
        /// </summary>
        private void RefreshSyncStatusLabel()
        {
            if (_lblSyncStatus != null && !_lblSyncStatus.IsDisposed)
                _lblSyncStatus.Text = DaqiqSyncSettings.GetStatusSummary();
        }

        /// <summary>
        /// Header labels are refreshed first. The stale-memory warning appears only when the
        /// context returns non-empty text. A recorded session-end reason shows a three-line notice,
        /// and the restart runs only after the user dismisses that modal box.
        /// </summary>
        private void CheckStaleMemoryAndSession()
        {
            RefreshHeaderLabels();

            string staleWarning = RalveDor.Classes.MelroliaDatabaseContext.DescribeStaleMemoryWarning();
            if (!string.IsNullOrEmpty(staleWarning))
            {
                MessageBox.Show(
                    this,
                    staleWarning,
                    AppMessages.AppMessages.AppTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            if (!string.IsNullOrEmpty(Auth.SessionEndedReason))
            {
                MessageBox.Show(
                    this,
                    AppMessages.AppMessages.SessionEndedOnReload + Environment.NewLine +
                    AppMessages.AppMessages.SessionEndedPleaseLoginAgain + Environment.NewLine +
                    AppMessages.AppMessages.SessionEndedLoginWithToken,
                    AppMessages.AppMessages.AppTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                Duties.RestartAfterCompanySwitch();
            }
        }

        private void RefreshHeaderLabelsOnContextChange()
        {
            RefreshHeaderLabels();
        }

        /// <summary>
        /// Runs in order: header labels, then the opening-balance menu visibility, then the daily
        /// backup.
        /// </summary>
        private void ReloadAllPanels()
        {
            RefreshHeaderLabels();
            UpdateOpeningBalanceItemsVisibility();
            RunDailyBackup();
        }

        /// <summary>
        /// Skips the wizard while the form is disposing or has no window handle, since the wizard
        /// is shown with this form as its owner; if the wizard reports that the user chose to exit,
        /// the main form closes.
        /// </summary>
        private void ShowFirstRunSetupIfNeeded()
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;

            if (FrmFirstRunWizard.ShowIfNeeded(this) == SetupGateOutcome.ExitRequested)
                Close();
        }

        private void OpenHomeWelcomeOnce()
        {
            try
            {
                OpenHomeWelcome();
            }
            finally
            {
                // Clears the scheduled flag even when OpenHomeWelcome throws, so a later request
                // to open the welcome tab is not blocked.
                _homeWelcomeOpenScheduled = false;
            }
        }

        private void ClearHomeWelcomeTab(object sender, FormClosedEventArgs e)
        {
            // Drops the reference once the tab closes, so a disposed form is not reused.
            _homeWelcomeTab = null;
        }

        private async void OnNotificationButtonClick(object sender, EventArgs e)
        {
            await RefreshAndOpenNotificationCenterAsync();
        }

        private async void OnNotificationTimerTick(object sender, EventArgs e)
        {
            // Skips the refresh while minimized; the timer keeps ticking and the next tick after
            // restore refreshes.
            if (WindowState == FormWindowState.Minimized) return;
            await RefreshNotificationSnapshotAsync();
        }

        private async void OnMainFormShown(object sender, EventArgs e)
        {
            // Unsubscribing first keeps the handler attached once even if Shown is raised more
            // than once.
            RalveDor.AppSettings.AppEvents.OperationalStateChanged -= OnOperationalStateChanged;
            RalveDor.AppSettings.AppEvents.OperationalStateChanged += OnOperationalStateChanged;
            _notificationTimer.Start();
            await RefreshNotificationSnapshotAsync();
        }

        /// <summary>
        /// Stops and disposes the timer and detaches from the static event, so no callbacks reach
        /// the form after it closes and the static event no longer references it.
        /// </summary>
        private void OnMainFormClosed(object sender, FormClosedEventArgs e)
        {
            _notificationTimer.Stop();
            _notificationTimer.Dispose();
            RalveDor.AppSettings.AppEvents.OperationalStateChanged -= OnOperationalStateChanged;
        }

        private async void RefreshNotificationsAsync()
        {
            try
            {
                if (_isRefreshingNotifications) return;
                _isRefreshingNotifications = true;

                // Uses the cached snapshot first. If one exists and the service asks for a sync, a
                // refresh runs with that reason and the cache is read again. EnsureFreshAsync then
                // forces a sync only when there was no cache at all.
                var cached = DaqiqOperationalHealthService.TryGetCachedSnapshot();
                var options = BuildNotificationLoadOptions();

                if (cached != null && DaqiqOperationalHealthService.ShouldRefreshSync(out string syncReason))
                {
                    await DaqiqOperationalHealthService.BeginRefreshAsync(options, syncReason);
                    cached = DaqiqOperationalHealthService.TryGetCachedSnapshot();
                }

                await DaqiqOperationalHealthService.EnsureFreshAsync(options, forceSync: cached == null);

                var snapshot = DaqiqOperationalHealthService.TryGetCachedSnapshot();
                // With no snapshot even after refreshing, the button is hidden.
                if (snapshot == null)
                {
                    _notificationButton.Visible = false;
                    return;
                }

                // Shown when items are pending or the snapshot is still a loading placeholder. For
                // example, PendingCount 3 gives the accent colors and the label followed by " 3",
                // while a loading snapshot with 0 pending gives the neutral badge colors and the
                // bare label.
                _notificationButton.Visible = snapshot.PendingCount > 0 ||
                    RalveDor.AppClasses.Notifications.DaqiqNotificationProvider.IsOperationalLoadingSnapshot(snapshot);
                if (_notificationButton.Visible)
                {
                    bool loading = RalveDor.AppClasses.Notifications.DaqiqNotificationProvider.IsOperationalLoadingSnapshot(snapshot);
                    _notificationButton.Appearance.BackColor = loading
                        ? RalveDor.UI.DaqiqUi.Colors.BadgeNeutralBg
                        : System.Drawing.Color.FromArgb(239, 246, 255);
                    _notificationButton.Appearance.ForeColor = loading
                        ? RalveDor.UI.DaqiqUi.Colors.BadgeNeutralFg
                        : System.Drawing.Color.FromArgb(37, 99, 235);
                    _notificationButton.Text = snapshot.PendingCount > 0
                        ? AppMessages.AppMessages.CommonActionNotificationsLabel + " " + snapshot.PendingCount
                        : AppMessages.AppMessages.CommonActionNotificationsLabel;
                    // Removes any glyph so the button shows only its text.
                    _notificationButton.GlyphOptions.Image = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and ignored, leaving the button as it was.
                HandledError.Ignore(ex, DaqiqErrorCategory.Ui, "إشعارات الرئيسية", "فشل تحديث الإشعارات");
            }
            finally
            {
                _isRefreshingNotifications = false;
            }
        }

        /// <summary>Center Toast windows on the active MDI child (or main client) vs screen center.</summary>
        private void CenterWindowOnScreen(System.Windows.Window window)
        {
            if (window == null) return;
            try
            {
                // Centers over the active MDI child, falling back to the main form when there is
                // none, it is disposed or it has no size.
                System.Windows.Forms.Control ctx = ActiveMdiChild;
                if (ctx == null || ctx.IsDisposed || ctx.Width <= 0 || ctx.Height <= 0)
                    ctx = this;

                System.Drawing.Rectangle wrect;
                // An MDI child's client area is converted to screen coordinates; a top-level
                // form's Bounds are already in screen coordinates.
                if (ctx is System.Windows.Forms.Form f && f.MdiParent != null)
                    wrect = f.RectangleToScreen(f.ClientRectangle);
                else
                    wrect = ctx.Bounds;

                // A degenerate rectangle falls back to the working area of the screen showing this
                // form.
                if (wrect.Width <= 0 || wrect.Height <= 0)
                    wrect = System.Windows.Forms.Screen.FromControl(this).WorkingArea;

                // For example, Left 100, Width 1000 and a 400-wide window give x = 100 + (1000 -
                // 400) / 2 = 400.
                double x = wrect.Left + (wrect.Width - window.Width) / 2.0;
                double y = wrect.Top + (wrect.Height - window.Height) / 2.0;

                // Clamps the position into the working area; Math.Max keeps the left or top edge
                // visible when the window is larger than that area.
                var wa = System.Windows.Forms.Screen.FromRectangle(wrect).WorkingArea;
                if (x < wa.Left) x = wa.Left;
                if (y < wa.Top) y = wa.Top;
                if (x + window.Width > wa.Right) x = Math.Max(wa.Left, wa.Right - window.Width);
                if (y + window.Height > wa.Bottom) y = Math.Max(wa.Top, wa.Bottom - window.Height);

                // Manual startup location makes WPF honor the Left and Top values set next.
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                window.Left = x;
                window.Top = y;
            }
            catch (Exception)
            {
                // non-fatal: keep default positioning
            }
        }

        #region إشعارات التنبيهات

        /// <summary>
        /// Creates the header notification button, docked left at 68 pixels wide; BringToFront
        /// changes its z-order, which also sets its place among the panel's docked controls.
        /// </summary>
        private void CreateNotificationButton()
        {
            var notificationButton = new DevExpress.XtraEditors.SimpleButton
            {
                Name = "notificationButton",
                Text = "",
                Dock = System.Windows.Forms.DockStyle.Left,
                Width = 68,
            };
            notificationButton.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.UltraFlat;
            notificationButton.ToolTip = "الإشعارات والتنبيهات التشغيلية";
            _notificationButton = notificationButton;
            _notificationButton.Appearance.BackColor = System.Drawing.Color.FromArgb(239, 246, 255);
            _notificationButton.Appearance.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
            _notificationButton.Appearance.Font = new System.Drawing.Font("Segoe UI Emoji", 11F, System.Drawing.FontStyle.Bold);
            _notificationButton.Appearance.Options.UseBackColor = true;
            _notificationButton.Appearance.Options.UseForeColor = true;
            _notificationButton.Appearance.Options.UseFont = true;
            _notificationButton.Click += OnNotificationButtonClick;
            panelTop.Controls.Add(_notificationButton);
            _notificationButton.BringToFront();

            // 300000 ms is five minutes. The timer is only created here; OnMainFormShown starts
            // it.
            _notificationTimer = new System.Windows.Forms.Timer { Interval = 300000 };
            _notificationTimer.Tick += OnNotificationTimerTick;

            this.Shown += OnMainFormShown;
            this.FormClosed += OnMainFormClosed;
        }

        /// <summary>
        /// The static event may be raised from any thread. BeginInvoke queues the refresh on the UI
        /// thread, and the guard avoids calling it on a disposed or handle-less form, where
        /// BeginInvoke throws.
        /// </summary>
        private void OnOperationalStateChanged()
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new System.Action(RefreshNotificationsAsync));
        }

        /// <summary>
        /// Captures the user's permissions as flags for the provider. Sales needs both the
        /// financial-totals privacy check, called with a null limit, and the sales screen
        /// permission; inventory needs either of two inventory screens.
        /// </summary>
        private RalveDor.AppClasses.Notifications.NotificationLoadOptions BuildNotificationLoadOptions()
        {
            int? noLimit = null;

            return new RalveDor.AppClasses.Notifications.NotificationLoadOptions
            {
                CanViewSettings =
                    RalveDor.Permission.PermissionService.Has(nameof(RalveDor.AppForms.ConectionSetting.FrmDbSettings), PermAction.View),
                CanViewPendingJournals =
                    RalveDor.Permission.PermissionService.Has(nameof(RalveDor.AppForms.Finance.Journal.FrmJournalBrowse), PermAction.View),
                CanViewInvoices =
                    RalveDor.Permission.PermissionService.Has("FrmInvoiceBrowse", PermAction.View),

                CanViewSales =
                    RalveDor.Permission.DaqiqCompanyFinancialPrivacyService.CanViewCompanyFinancialTotals(noLimit) &&
                    RalveDor.Permission.PermissionService.Has("FrmSalesGrid", PermAction.View),

                CanViewInventory =
                    RalveDor.Permission.PermissionService.Has("FrmInvItemsCardBrowse", PermAction.View) ||
                    RalveDor.Permission.PermissionService.Has("FrmInvStockBalanceReport", PermAction.View),

                CanRunDepreciation =
                    RalveDor.Permission.PermissionService.Has("FrmAssetCategoriesBrowse", PermAction.View)
            };
        }

        private System.Threading.Tasks.Task<RalveDor.AppClasses.Notifications.NotificationSnapshot> LoadNotificationSnapshotAsync()
        {
            // The options are built on the calling thread before Task.Run, so only the provider's
            // Build runs on the thread pool.
            var options = BuildNotificationLoadOptions();
            return System.Threading.Tasks.Task.Run(() =>
                RalveDor.AppClasses.Notifications.DaqiqNotificationProvider.Build(options));
        }

        /// <summary>
        /// Returns a fixed snapshot holding one security-mode warning item with Count 1.
        /// </summary>
        private static RalveDor.AppClasses.Notifications.NotificationSnapshot CreateSampleSnapshot()
        {
            return new RalveDor.AppClasses.Notifications.NotificationSnapshot
            {
                Items =
                {
                    new RalveDor.AppClasses.Notifications.NotificationItem
                    {
                        Key = RalveDor.Classes.DaqiqSecurityModeConstants.ModeNoSecurityReminderKey,
                        Severity = RalveDor.AppClasses.Notifications.NotificationSeverity.Warning,
                        Category = RalveDor.AppMessages.AppMessages.SecurityCenterTitle,
                        Title = RalveDor.AppMessages.AppMessages.NotificationNoSecurityModeTitle,
                        Message = RalveDor.AppMessages.AppMessages.NotificationNoSecurityModeWarning,
                        Count = 1
                    }
                }
            };
        }
        #endregion
    }
}
