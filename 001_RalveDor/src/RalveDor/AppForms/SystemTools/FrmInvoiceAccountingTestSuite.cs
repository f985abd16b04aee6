/*
 * Hosts a WPF test panel inside an ElementHost that covers the designer-built DevExpress layout,
 * and turns the panel's close, maintenance and open-document requests into actions on this form.
 * F5, Ctrl+S and Esc are forwarded to the panel or the form through KeyPreview. Opening a flagged
 * record checks view permission, then opens a journal editor or an invoice editor with the record
 * id loaded. If that cannot happen, the record's key goes to the clipboard and an alert is shown.
 * Child tools open as MDI children, reusing an open instance of the same type, or open modally
 * when there is no MDI parent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using App.Transfers.Views;
using RalveDor.AppForms.SystemTools;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraWaitForm;

namespace RalveDor.AppForms.SystemTools
{
    /// <summary>
    /// PnlMain, MainMenuBar and StatusStripBar come from the FrmTmp base and are reused here as the
    /// host area and the hidden chrome.
    /// </summary>
    public class FrmInvoiceAccountingTestSuite : FrmTmp
    {
        /// <summary>
        /// Stays null in design mode because the constructor returns before assigning it.
        /// ShowAlert, ShowError and the tool guard in OpenChildForm all depend on it.
        /// </summary>
        private readonly ClsMain xClsMain;
        private System.Windows.Forms.Integration.ElementHost _wpfHost;
        /// <summary>
        /// The key handler checks this for null, which covers design mode and the case where the
        /// surface was never created.
        /// </summary>
        private InvoiceAccountingTestPanel _surface;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// These controls are built by InitializeComponent, but pnlRoot is hidden at runtime, so
        /// the WPF surface is what the user actually sees.
        /// </summary>
        private DevExpress.XtraEditors.PanelControl pnlRoot;
        private DevExpress.XtraEditors.PanelControl pnlHeader;
        private DevExpress.XtraEditors.LabelControl lblTitle;
        private DevExpress.XtraEditors.LabelControl lblSubTitle;
        private DevExpress.XtraEditors.PanelControl pnlButtons;
        private DevExpress.XtraEditors.SimpleButton btnRunTests;
        private DevExpress.XtraEditors.SimpleButton btnSaveReport;
        private DevExpress.XtraEditors.SimpleButton btnOpenMaintenance;
        private DevExpress.XtraEditors.SimpleButton btnOpenHealth;
        private DevExpress.XtraEditors.SimpleButton btnClose;
        private DevExpress.XtraWaitForm.ProgressPanel progressPanel;
        private DevExpress.XtraEditors.PanelControl pnlSummary;
        private DevExpress.XtraEditors.LabelControl lblTotalCount;
        private DevExpress.XtraEditors.LabelControl lblOkCount;
        private DevExpress.XtraEditors.LabelControl lblWarnCount;
        private DevExpress.XtraEditors.LabelControl lblDangerCount;
        private DevExpress.XtraEditors.LabelControl lblErrorCount;
        private DevExpress.XtraEditors.LabelControl lblTotalTitle;
        private DevExpress.XtraEditors.LabelControl lblOkTitle;
        private DevExpress.XtraEditors.LabelControl lblWarnTitle;
        private DevExpress.XtraEditors.LabelControl lblDangerTitle;
        private DevExpress.XtraEditors.LabelControl lblErrorTitle;
        private DevExpress.XtraEditors.LabelControl lblLastRun;
        private DevExpress.XtraEditors.LabelControl lblFinalStatus;
        private DevExpress.XtraEditors.SplitContainerControl splitMain;
        private DevExpress.XtraGrid.GridControl gcTests;
        private DevExpress.XtraGrid.Views.Grid.GridView gvTests;
        private DevExpress.XtraEditors.PanelControl panelRight;
        private DevExpress.XtraEditors.LabelControl lblDetailsTitle;
        private DevExpress.XtraEditors.MemoEdit memoDetails;

        public FrmInvoiceAccountingTestSuite()
        {
            InitializeComponent();

            // Returning here keeps the designer away from ClsMain.Instance and the WPF surface, so
            // the form can render without runtime services.
            if (IsInDesignModeSafe())
            {
                return;
            }

            xClsMain = ClsMain.Instance;
            ConfigureForm();
        }

        private void ConfigureForm()
        {
            Text = "شاشة التحقق من محركات الفواتير والمحاسبة";
            // KeyPreview lets the form's KeyDown see keys before the focused child control gets
            // them, so the shortcuts work anywhere on the form.
            KeyPreview = true;

            MainMenuBar.Visible = false;
            StatusStripBar.Visible = false;

            ConfigureSurface();
            KeyDown += FrmInvoiceAccountingTestSuite_KeyDown;
        }

        private void ConfigureSurface()
        {
            try
            {
                // Hiding the DevExpress layout leaves the ElementHost as the only visible content
                // of PnlMain.
                pnlRoot.Visible = false;

                _surface = new InvoiceAccountingTestPanel();
                _surface.CloseRequested += Close;
                _surface.MaintenanceRequested += OpenDatabaseMaintenanceCenter;
                _surface.OpenDocumentRequested += OpenInvoiceForEdit;

                _wpfHost = new System.Windows.Forms.Integration.ElementHost
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Child = _surface
                };

                // BringToFront puts the host above pnlRoot in PnlMain's z-order, because both are
                // docked in the same panel.
                PnlMain.Controls.Add(_wpfHost);
                _wpfHost.BringToFront();
                // This is only subscribed once the host exists, so the cleanup handler never runs
                // for a surface that was not built.
                FormClosed += FrmInvoiceAccountingTestSuite_FormClosed;
            }
            catch (Exception ex)
            {
                // A failure is logged and shown with an incident code through ShowError, and the
                // form stays open.
                ShowError(ex, nameof(FrmInvoiceAccountingTestSuite) + ".ConfigureSurface", "Unable to initialize Test Suite");
            }
        }

        private void FrmInvoiceAccountingTestSuite_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (_surface == null)
            {
                return;
            }

            // Each handled shortcut returns early so that only one action runs per key press.
            if (e.KeyCode == System.Windows.Forms.Keys.F5)
            {
                _surface.RunTests();
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.S)
            {
                _surface.TriggerSaveReport();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Ensure the form no longer carries a leftover wait cursor.
            UseWaitCursor = false;
            // Mouse.OverrideCursor is a WPF-wide setting, so clearing it resets the cursor for
            // every WPF element, not just this form.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        #region Shared form launcher helpers

        /// <summary>
        /// Takes ownership of frm: on every path where the form is not shown (denied, duplicate or
        /// failed), it is disposed here.
        /// </summary>
        private void OpenChildForm(System.Windows.Forms.Form frm)
        {
            try
            {
                if (frm == null)
                {
                    return;
                }

                // The view key is the short type name, for example "FrmDatabaseMaintenanceCenter".
                // Both the permission check and InternalToolGuard must allow it.
                string viewKey = frm.GetType().Name;
                if (!RalveDor.Permission.PermissionUI.EnsureCanView(viewKey, this)
                    || !InternalToolGuard.EnsureAllowed(this, xClsMain, viewKey))
                {
                    frm.Dispose();
                    return;
                }

                var parent = MdiParent;
                if (parent != null)
                {
                    // Keeps one MDI child per form type: if one is already open it is brought
                    // forward and the new instance is thrown away.
                    foreach (System.Windows.Forms.Form child in parent.MdiChildren)
                    {
                        if (child.GetType() == frm.GetType())
                        {
                            frm.Dispose();
                            child.BringToFront();
                            child.Activate();
                            return;
                        }
                    }

                    frm.MdiParent = parent;
                    frm.Show();
                }
                else
                {
                    // Without an MDI parent the form is shown modally, and the using block
                    // disposes it after the dialog closes.
                    using (frm)
                    {
                        frm.ShowDialog(this);
                    }
                }
            }
            catch (Exception ex)
            {
                // The form may already be disposed if the exception came after the using block or
                // a duplicate check, so disposing it again is skipped.
                if (frm != null && !frm.IsDisposed)
                {
                    frm.Dispose();
                }

                ShowError(ex, nameof(FrmInvoiceAccountingTestSuite) + ".OpenChildForm", "Cannot open selected form");
            }
        }

        private void OpenInvoiceForEdit(MelroliaOffendingRecord record)
        {
            try
            {
                if (record == null)
                {
                    return;
                }

                var recordId = (int)record.RecordId;

                // A non-positive id cannot be opened, so the user gets the clipboard alert
                // instead.
                if (recordId <= 0)
                {
                    ShowAlert(record);
                    return;
                }

                // Journal records open in FrmRegsAddQuick after only the view permission check. No
                // existing instance is reused here, unlike OpenChildForm.
                if (record.IsJournal)
                {
                    if (!RalveDor.Permission.PermissionUI.EnsureCanView(typeof(FrmRegsAddQuick).Name, this))
                    {
                        return;
                    }

                    var frm = new FrmRegsAddQuick();

                    if (MdiParent != null)
                    {
                        frm.MdiParent = MdiParent;
                        frm.Show();
                    }
                    else
                    {
                        frm.Show(this);
                    }

                    // BeginInvoke queues the load on the new form's message loop, so it runs after
                    // Show has returned and the form's handle exists.
                    frm.BeginInvoke(new Action(() => frm.LoadRegForEdit(recordId)));
                    return;
                }

                if (!RalveDor.Permission.PermissionUI.EnsureCanView(typeof(FrmInvoicePro).Name, this))
                {
                    return;
                }

                var form = new FrmInvoicePro(null, null);
                // Tag carries the record id on the invoice form itself, alongside the Shown
                // callback below.
                form.Tag = recordId;

                if (MdiParent != null)
                {
                    form.MdiParent = MdiParent;
                    form.Show();
                }
                else
                {
                    form.Show(this);
                }

                // Shown is raised asynchronously after Show returns, so subscribing at this point
                // still catches the first display. The IsDisposed check skips forms that were
                // closed before then.
                form.Shown += (s, args) =>
                {
                    if (s is FrmInvoicePro f && !f.IsDisposed)
                    {
                        f.OpenForEdit(recordId);
                    }
                };
            }
            catch (Exception ex)
            {
                // Log the UI error and fall back to the offender alert.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Ui,
                    nameof(FrmInvoiceAccountingTestSuite) + ".OpenInvoiceForEdit",
                    nameof(FrmInvoiceAccountingTestSuite),
                    null,
                    "Open offending document",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                // Any failure while opening, including a denied cast or a constructor error, ends
                // in the same alert after logging.
                ShowAlert(record);
            }
        }

        /// <summary>
        /// Fallback path used when OpenInvoiceForEdit could not open the target form.
        /// Tries to copy the offender key to the clipboard and shows an alert.
        /// Does NOT throw on clipboard failures — falls through to the alert even if copy fails.
        /// </summary>
        private void ShowAlert(MelroliaOffendingRecord record)
        {
            // Code is preferred and Reference is the fallback. For example, Code "  " with
            // Reference "R-1" gives "R-1", and a null record gives an empty key with the invoice
            // wording.
            var keyToCopy = !string.IsNullOrWhiteSpace(record?.Code) ? record.Code : record?.Reference ?? string.Empty;
            var recordKind = record?.IsJournal == true
                ? "قيد اليومية"
                : "الفاتورة";

            // The alert text changes only in whether it mentions that the key was copied.
            var clipboardCopied = TryCopyOffenderToClipboard(keyToCopy);
            xClsMain.ShowAlert(clipboardCopied
                ? $"لم يتم فتح '{keyToCopy}' ({recordKind}) تلقائياً، وتم نسخ المفتاح إلى الحافظة."
                : $"لم يتم فتح '{keyToCopy}' ({recordKind}) تلقائياً.");
        }

        /// <summary>
        /// Copies the offender key to the system clipboard.
        /// Clipboard.SetDataObject can fail with an ExternalException when the clipboard is locked;
        /// in that case false is returned so the caller's alert still appears.
        /// </summary>
        private static bool TryCopyOffenderToClipboard(string key)
        {
            // Only a null or empty key is rejected here, so a whitespace-only Reference would
            // still be copied.
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            try
            {
                // copy: true keeps the text on the clipboard after the application exits. Five
                // retries 120 ms apart mean up to about 600 ms of waiting while the clipboard is
                // locked.
                System.Windows.Forms.Clipboard.SetDataObject(key, copy: true, retryTimes: 5, retryDelay: 120);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return false;
            }
        }

        /// <summary>
        /// Logs first to get an incident code, then shows the friendly message with that same code
        /// so the user's report can be matched to the log entry.
        /// </summary>
        private void ShowError(Exception ex, string source, string friendlyMessage)
        {
            var incidentCode = MelroliaErrorHandling.LogException(
                ex,
                MelroliaErrorCategory.Ui,
                source,
                nameof(FrmInvoiceAccountingTestSuite),
                null,
                friendlyMessage,
                null,
                null,
                null,
                MelroliaErrorSeverity.Error);

            MelroliaErrorHandling.PresentToUser(
                xClsMain,
                friendlyMessage,
                incidentCode,
                MelroliaErrorSeverity.Error,
                showDetails: true);
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the right-to-left DevExpress layout: a header, a button bar with a hidden
        /// progress panel, colored counter labels, and a split view with the test grid and a
        /// read-only details memo. The BeginInit/SuspendLayout calls are paired with
        /// EndInit/ResumeLayout at the end, so layout is calculated once.
        /// </summary>
        private void InitializeComponent()
        {
            pnlRoot = new DevExpress.XtraEditors.PanelControl();
            splitMain = new DevExpress.XtraEditors.SplitContainerControl();
            gcTests = new DevExpress.XtraGrid.GridControl();
            gvTests = new DevExpress.XtraGrid.Views.Grid.GridView();
            panelRight = new DevExpress.XtraEditors.PanelControl();
            memoDetails = new DevExpress.XtraEditors.MemoEdit();
            lblDetailsTitle = new DevExpress.XtraEditors.LabelControl();
            pnlSummary = new DevExpress.XtraEditors.PanelControl();
            lblFinalStatus = new DevExpress.XtraEditors.LabelControl();
            lblLastRun = new DevExpress.XtraEditors.LabelControl();
            lblTotalCount = new DevExpress.XtraEditors.LabelControl();
            lblTotalTitle = new DevExpress.XtraEditors.LabelControl();
            lblOkCount = new DevExpress.XtraEditors.LabelControl();
            lblOkTitle = new DevExpress.XtraEditors.LabelControl();
            lblWarnCount = new DevExpress.XtraEditors.LabelControl();
            lblWarnTitle = new DevExpress.XtraEditors.LabelControl();
            lblDangerCount = new DevExpress.XtraEditors.LabelControl();
            lblDangerTitle = new DevExpress.XtraEditors.LabelControl();
            lblErrorCount = new DevExpress.XtraEditors.LabelControl();
            lblErrorTitle = new DevExpress.XtraEditors.LabelControl();
            pnlButtons = new DevExpress.XtraEditors.PanelControl();
            progressPanel = new DevExpress.XtraWaitForm.ProgressPanel();
            btnClose = new DevExpress.XtraEditors.SimpleButton();
            btnOpenHealth = new DevExpress.XtraEditors.SimpleButton();
            btnOpenMaintenance = new DevExpress.XtraEditors.SimpleButton();
            btnSaveReport = new DevExpress.XtraEditors.SimpleButton();
            btnRunTests = new DevExpress.XtraEditors.SimpleButton();
            pnlHeader = new DevExpress.XtraEditors.PanelControl();
            lblSubTitle = new DevExpress.XtraEditors.LabelControl();
            lblTitle = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)PnlMain).BeginInit();
            PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlRoot).BeginInit();
            pnlRoot.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitMain).BeginInit();
            ((System.ComponentModel.ISupportInitialize)splitMain.Panel1).BeginInit();
            splitMain.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitMain.Panel2).BeginInit();
            splitMain.Panel2.SuspendLayout();
            splitMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gcTests).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvTests).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelRight).BeginInit();
            panelRight.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)memoDetails.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlSummary).BeginInit();
            pnlSummary.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlButtons).BeginInit();
            pnlButtons.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pnlHeader).BeginInit();
            pnlHeader.SuspendLayout();
            base.SuspendLayout();
            PnlMain.Controls.Add(pnlRoot);
            PnlMain.Location = new System.Drawing.Point(0, 45);
            PnlMain.Size = new System.Drawing.Size(1280, 675);
            pnlRoot.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlRoot.Controls.Add(splitMain);
            pnlRoot.Controls.Add(pnlSummary);
            pnlRoot.Controls.Add(pnlButtons);
            pnlRoot.Controls.Add(pnlHeader);
            pnlRoot.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlRoot.Location = new System.Drawing.Point(2, 2);
            pnlRoot.Name = "pnlRoot";
            pnlRoot.Padding = new System.Windows.Forms.Padding(12);
            pnlRoot.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            pnlRoot.Size = new System.Drawing.Size(1276, 671);
            pnlRoot.TabIndex = 0;
            splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
            splitMain.Location = new System.Drawing.Point(12, 175);
            splitMain.Name = "splitMain";
            splitMain.Panel1.Controls.Add(gcTests);
            splitMain.Panel1.Text = "Panel1";
            splitMain.Panel2.Controls.Add(panelRight);
            splitMain.Panel2.Text = "Panel2";
            splitMain.Size = new System.Drawing.Size(1252, 484);
            splitMain.SplitterPosition = 820;
            splitMain.TabIndex = 3;
            gcTests.Dock = System.Windows.Forms.DockStyle.Fill;
            gcTests.Location = new System.Drawing.Point(0, 0);
            gcTests.MainView = gvTests;
            gcTests.Name = "gcTests";
            gcTests.Size = new System.Drawing.Size(820, 484);
            gcTests.TabIndex = 0;
            gcTests.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvTests });
            gvTests.GridControl = gcTests;
            gvTests.Name = "gvTests";
            gvTests.OptionsView.ShowGroupPanel = false;
            panelRight.Controls.Add(memoDetails);
            panelRight.Controls.Add(lblDetailsTitle);
            panelRight.Dock = System.Windows.Forms.DockStyle.Fill;
            panelRight.Location = new System.Drawing.Point(0, 0);
            panelRight.Name = "panelRight";
            panelRight.Padding = new System.Windows.Forms.Padding(10);
            panelRight.Size = new System.Drawing.Size(416, 484);
            panelRight.TabIndex = 0;
            memoDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            memoDetails.Location = new System.Drawing.Point(12, 38);
            memoDetails.Name = "memoDetails";
            memoDetails.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            memoDetails.Properties.Appearance.Options.UseFont = true;
            memoDetails.Properties.ReadOnly = true;
            memoDetails.Size = new System.Drawing.Size(392, 434);
            memoDetails.TabIndex = 1;
            lblDetailsTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblDetailsTitle.Appearance.Options.UseFont = true;
            lblDetailsTitle.Dock = System.Windows.Forms.DockStyle.Top;
            lblDetailsTitle.Location = new System.Drawing.Point(12, 12);
            lblDetailsTitle.Name = "lblDetailsTitle";
            lblDetailsTitle.Size = new System.Drawing.Size(137, 26);
            lblDetailsTitle.TabIndex = 0;
            lblDetailsTitle.Text = "نتائج التحقق التفصيلية";
            pnlSummary.Controls.Add(lblFinalStatus);
            pnlSummary.Controls.Add(lblLastRun);
            pnlSummary.Controls.Add(lblTotalCount);
            pnlSummary.Controls.Add(lblTotalTitle);
            pnlSummary.Controls.Add(lblOkCount);
            pnlSummary.Controls.Add(lblOkTitle);
            pnlSummary.Controls.Add(lblWarnCount);
            pnlSummary.Controls.Add(lblWarnTitle);
            pnlSummary.Controls.Add(lblDangerCount);
            pnlSummary.Controls.Add(lblDangerTitle);
            pnlSummary.Controls.Add(lblErrorCount);
            pnlSummary.Controls.Add(lblErrorTitle);
            pnlSummary.Dock = System.Windows.Forms.DockStyle.Top;
            pnlSummary.Location = new System.Drawing.Point(12, 109);
            pnlSummary.Name = "pnlSummary";
            pnlSummary.Size = new System.Drawing.Size(1252, 66);
            pnlSummary.TabIndex = 2;
            lblFinalStatus.Appearance.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            lblFinalStatus.Appearance.Options.UseFont = true;
            lblFinalStatus.Location = new System.Drawing.Point(16, 18);
            lblFinalStatus.Name = "lblFinalStatus";
            lblFinalStatus.Size = new System.Drawing.Size(92, 29);
            lblFinalStatus.TabIndex = 11;
            lblFinalStatus.Text = "READY";
            lblLastRun.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            lblLastRun.Appearance.ForeColor = System.Drawing.Color.FromArgb(102, 112, 133);
            lblLastRun.Appearance.Options.UseFont = true;
            lblLastRun.Appearance.Options.UseForeColor = true;
            lblLastRun.Location = new System.Drawing.Point(372, 22);
            lblLastRun.Name = "lblLastRun";
            lblLastRun.Size = new System.Drawing.Size(54, 23);
            lblLastRun.TabIndex = 10;
            lblLastRun.Text = "لم يتم التشغيل";
            lblTotalCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            lblTotalCount.Appearance.Options.UseFont = true;
            lblTotalCount.Location = new System.Drawing.Point(1140, 9);
            lblTotalCount.Name = "lblTotalCount";
            lblTotalCount.Size = new System.Drawing.Size(11, 36);
            lblTotalCount.TabIndex = 21;
            lblTotalCount.Text = "-";
            lblTotalTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            lblTotalTitle.Appearance.Options.UseFont = true;
            lblTotalTitle.Location = new System.Drawing.Point(1130, 36);
            lblTotalTitle.Name = "lblTotalTitle";
            lblTotalTitle.Size = new System.Drawing.Size(47, 23);
            lblTotalTitle.TabIndex = 16;
            lblTotalTitle.Text = "الإجمالي";
            lblOkCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            lblOkCount.Appearance.ForeColor = System.Drawing.Color.FromArgb(28, 126, 82);
            lblOkCount.Appearance.Options.UseFont = true;
            lblOkCount.Appearance.Options.UseForeColor = true;
            lblOkCount.Location = new System.Drawing.Point(1045, 9);
            lblOkCount.Name = "lblOkCount";
            lblOkCount.Size = new System.Drawing.Size(11, 36);
            lblOkCount.TabIndex = 20;
            lblOkCount.Text = "-";
            lblOkTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            lblOkTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(28, 126, 82);
            lblOkTitle.Appearance.Options.UseFont = true;
            lblOkTitle.Appearance.Options.UseForeColor = true;
            lblOkTitle.Location = new System.Drawing.Point(1038, 36);
            lblOkTitle.Name = "lblOkTitle";
            lblOkTitle.Size = new System.Drawing.Size(28, 23);
            lblOkTitle.TabIndex = 15;
            lblOkTitle.Text = "ناجح";
            lblWarnCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            lblWarnCount.Appearance.ForeColor = System.Drawing.Color.FromArgb(151, 94, 18);
            lblWarnCount.Appearance.Options.UseFont = true;
            lblWarnCount.Appearance.Options.UseForeColor = true;
            lblWarnCount.Location = new System.Drawing.Point(950, 9);
            lblWarnCount.Name = "lblWarnCount";
            lblWarnCount.Size = new System.Drawing.Size(11, 36);
            lblWarnCount.TabIndex = 19;
            lblWarnCount.Text = "-";
            lblWarnTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            lblWarnTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(151, 94, 18);
            lblWarnTitle.Appearance.Options.UseFont = true;
            lblWarnTitle.Appearance.Options.UseForeColor = true;
            lblWarnTitle.Location = new System.Drawing.Point(940, 36);
            lblWarnTitle.Name = "lblWarnTitle";
            lblWarnTitle.Size = new System.Drawing.Size(27, 23);
            lblWarnTitle.TabIndex = 14;
            lblWarnTitle.Text = "تحذير";
            lblDangerCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            lblDangerCount.Appearance.ForeColor = System.Drawing.Color.FromArgb(196, 75, 55);
            lblDangerCount.Appearance.Options.UseFont = true;
            lblDangerCount.Appearance.Options.UseForeColor = true;
            lblDangerCount.Location = new System.Drawing.Point(855, 9);
            lblDangerCount.Name = "lblDangerCount";
            lblDangerCount.Size = new System.Drawing.Size(11, 36);
            lblDangerCount.TabIndex = 18;
            lblDangerCount.Text = "-";
            lblDangerTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            lblDangerTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(196, 75, 55);
            lblDangerTitle.Appearance.Options.UseFont = true;
            lblDangerTitle.Appearance.Options.UseForeColor = true;
            lblDangerTitle.Location = new System.Drawing.Point(848, 36);
            lblDangerTitle.Name = "lblDangerTitle";
            lblDangerTitle.Size = new System.Drawing.Size(22, 23);
            lblDangerTitle.TabIndex = 13;
            lblDangerTitle.Text = "خطر";
            lblErrorCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            lblErrorCount.Appearance.ForeColor = System.Drawing.Color.FromArgb(180, 35, 24);
            lblErrorCount.Appearance.Options.UseFont = true;
            lblErrorCount.Appearance.Options.UseForeColor = true;
            lblErrorCount.Location = new System.Drawing.Point(760, 9);
            lblErrorCount.Name = "lblErrorCount";
            lblErrorCount.Size = new System.Drawing.Size(11, 36);
            lblErrorCount.TabIndex = 17;
            lblErrorCount.Text = "-";
            lblErrorTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            lblErrorTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(180, 35, 24);
            lblErrorTitle.Appearance.Options.UseFont = true;
            lblErrorTitle.Appearance.Options.UseForeColor = true;
            lblErrorTitle.Location = new System.Drawing.Point(752, 36);
            lblErrorTitle.Name = "lblErrorTitle";
            lblErrorTitle.Size = new System.Drawing.Size(21, 23);
            lblErrorTitle.TabIndex = 12;
            lblErrorTitle.Text = "خطأ";
            pnlButtons.Controls.Add(progressPanel);
            pnlButtons.Controls.Add(btnClose);
            pnlButtons.Controls.Add(btnOpenHealth);
            pnlButtons.Controls.Add(btnOpenMaintenance);
            pnlButtons.Controls.Add(btnSaveReport);
            pnlButtons.Controls.Add(btnRunTests);
            pnlButtons.Dock = System.Windows.Forms.DockStyle.Top;
            pnlButtons.Location = new System.Drawing.Point(12, 59);
            pnlButtons.Name = "pnlButtons";
            pnlButtons.Size = new System.Drawing.Size(1252, 50);
            pnlButtons.TabIndex = 1;
            progressPanel.Appearance.BackColor = System.Drawing.Color.Transparent;
            progressPanel.Appearance.Options.UseBackColor = true;
            progressPanel.Caption = "Running checks";
            progressPanel.Description = "Please wait...";
            progressPanel.Location = new System.Drawing.Point(8, 6);
            progressPanel.Name = "progressPanel";
            progressPanel.Size = new System.Drawing.Size(180, 38);
            progressPanel.TabIndex = 5;
            progressPanel.Visible = false;
            btnClose.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnClose.Appearance.Options.UseFont = true;
            btnClose.Location = new System.Drawing.Point(545, 8);
            btnClose.Name = "btnClose";
            btnClose.Size = new System.Drawing.Size(120, 34);
            btnClose.TabIndex = 6;
            btnClose.Text = "إغلاق";
            btnOpenHealth.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnOpenHealth.Appearance.Options.UseFont = true;
            btnOpenHealth.Location = new System.Drawing.Point(675, 8);
            btnOpenHealth.Name = "btnOpenHealth";
            btnOpenHealth.Size = new System.Drawing.Size(130, 34);
            btnOpenHealth.TabIndex = 7;
            btnOpenHealth.Text = "فحص البيانات";
            btnOpenMaintenance.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnOpenMaintenance.Appearance.Options.UseFont = true;
            btnOpenMaintenance.Location = new System.Drawing.Point(815, 8);
            btnOpenMaintenance.Name = "btnOpenMaintenance";
            btnOpenMaintenance.Size = new System.Drawing.Size(155, 34);
            btnOpenMaintenance.TabIndex = 8;
            btnOpenMaintenance.Text = "إصلاح قاعدة البيانات";
            btnSaveReport.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnSaveReport.Appearance.Options.UseFont = true;
            btnSaveReport.Location = new System.Drawing.Point(980, 8);
            btnSaveReport.Name = "btnSaveReport";
            btnSaveReport.Size = new System.Drawing.Size(120, 34);
            btnSaveReport.TabIndex = 9;
            btnSaveReport.Text = "حفظ التقرير";
            btnRunTests.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnRunTests.Appearance.Options.UseFont = true;
            btnRunTests.Location = new System.Drawing.Point(1110, 8);
            btnRunTests.Name = "btnRunTests";
            btnRunTests.Size = new System.Drawing.Size(125, 34);
            btnRunTests.TabIndex = 10;
            btnRunTests.Text = "تشغيل التحقق";
            pnlHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(16, 35, 61);
            pnlHeader.Appearance.Options.UseBackColor = true;
            pnlHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlHeader.Controls.Add(lblSubTitle);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            pnlHeader.Location = new System.Drawing.Point(12, 12);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Size = new System.Drawing.Size(1252, 47);
            pnlHeader.TabIndex = 0;
            lblSubTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            lblSubTitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(220, 230, 242);
            lblSubTitle.Appearance.Options.UseFont = true;
            lblSubTitle.Appearance.Options.UseForeColor = true;
            lblSubTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblSubTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            lblSubTitle.Location = new System.Drawing.Point(0, 0);
            lblSubTitle.Name = "lblSubTitle";
            lblSubTitle.Padding = new System.Windows.Forms.Padding(0, 0, 50, 0);
            lblSubTitle.Size = new System.Drawing.Size(854, 47);
            lblSubTitle.TabIndex = 1;
            lblSubTitle.Text = "تحقق من محركات الفترات، أرصدة الحسابات، التشغيلية، الخزائن، المخازن، بطاقات الفواتير، بطاقات الحسابات التابعة، وأرقام مرجع محركات الفاتورة.";
            lblTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            lblTitle.Appearance.ForeColor = System.Drawing.Color.White;
            lblTitle.Appearance.Options.UseFont = true;
            lblTitle.Appearance.Options.UseForeColor = true;
            lblTitle.Dock = System.Windows.Forms.DockStyle.Right;
            lblTitle.Location = new System.Drawing.Point(854, 0);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new System.Drawing.Size(398, 45);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "شاشة التحقق من محركات الفواتير والمحاسبة";
            base.Appearance.Options.UseFont = true;
            base.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            base.ClientSize = new System.Drawing.Size(1280, 765);
            base.Name = "FrmInvoiceAccountingTestSuite";
            base.RightToLeftLayout = true;
            Text = "شاشة التحقق من محركات الفواتير والمحاسبة";
            ((System.ComponentModel.ISupportInitialize)PnlMain).EndInit();
            PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pnlRoot).EndInit();
            pnlRoot.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitMain.Panel1).EndInit();
            splitMain.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitMain.Panel2).EndInit();
            splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitMain).EndInit();
            splitMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gcTests).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvTests).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelRight).EndInit();
            panelRight.ResumeLayout(false);
            panelRight.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)memoDetails.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlSummary).EndInit();
            pnlSummary.ResumeLayout(false);
            pnlSummary.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlButtons).EndInit();
            pnlButtons.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pnlHeader).EndInit();
            pnlHeader.ResumeLayout(false);
            pnlHeader.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        #region Maintenance and document navigation

        private void OpenDatabaseMaintenanceCenter()
        {
            // This goes through OpenChildForm, so the permission checks, the tool guard and the
            // one-instance rule all apply to the maintenance center.
            OpenChildForm(new FrmDatabaseMaintenanceCenter());
        }

        private void FrmInvoiceAccountingTestSuite_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (_wpfHost != null)
            {
                // Clearing Child before Dispose detaches the WPF panel from the host. The field is
                // then nulled so a later close does not dispose the host twice.
                _wpfHost.Child = null;
                _wpfHost.Dispose();
                _wpfHost = null;
            }
        }

        #endregion
    }
}
