/*
 * The form hides its designer-built DevExpress layout and fills PnlMain with an ElementHost that
 * hosts a WPF MaintenanceDashboard. The dashboard's close, migrations and backup events go to
 * Close or OpenForm, and so do the keyboard shortcuts F5, Ctrl+M, Ctrl+B and Esc. OpenForm checks
 * view permission and the internal-tool guard first. Under an MDI parent it reuses an open screen
 * of the same type; otherwise it shows the screen modally. Errors are logged and shown to the user
 * with a log number, and the host is released when the form closes.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System.Drawing;
using App.Transfers.Views;

namespace RalveDor.AppForms.SystemTools
{
    public class FrmDatabaseMaintenanceCenter : FrmTmp
    {
        /// <summary>
        /// Set only outside design mode; both OpenForm's guard check and ShowUiError pass it on.
        /// </summary>
        private readonly ClsMain xClsMain;
        private ElementHost _wpfHost;
        private MaintenanceDashboard _surface;

        public FrmDatabaseMaintenanceCenter() : base()
        {
            InitializeComponent();
            // In the designer the constructor stops after building the layout, so xClsMain, the
            // WPF surface and the key handler are never set up.
            if (IsInDesignModeSafe()) return;

            xClsMain = ClsMain.Instance;
            InitializeForm();
        }

        private void InitializeForm()
        {
            Text = "مركز صيانة قاعدة البيانات";
            // KeyPreview lets the form's KeyDown handler see keys before the focused control does.
            KeyPreview = true;

            MainMenuBar.Visible = false;
            StatusStripBar.Visible = false;

            BuildWpfSurface();
            KeyDown += FrmDatabaseMaintenanceCenter_KeyDown;
        }

        private void BuildWpfSurface()
        {
            try
            {
                // layoutMain and its grids and buttons stay in PnlMain but are hidden; the hosted
                // dashboard takes their place.
                layoutMain.Visible = false;
                _surface = new MaintenanceDashboard();
                // Close is subscribed as a method group, so the dashboard asks the form to close
                // through the normal Close path.
                _surface.CloseRequested += Close;
                _surface.MigrationsRequested += MigrationsRequested;
                _surface.BackupCenterRequested += BackupRequested;
                _wpfHost = new ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = _surface
                };
                PnlMain.Controls.Add(_wpfHost);
                _wpfHost.BringToFront();
                // The cleanup handler is attached only once the host has been added to PnlMain.
                FormClosed += FrmDatabaseMaintenanceCenter_FormClosed;
            }
            catch (Exception ex)
            {
                ShowUiError(ex, "بناء واجهة مركز صيانة قاعدة البيانات", "تعذر تحميل واجهة WPF الجديدة.");
            }
        }

        private void FrmDatabaseMaintenanceCenter_KeyDown(object sender, KeyEventArgs e)
        {
            // With no surface (design mode or a failed build), every shortcut is ignored and the
            // key passes through.
            if (_surface == null) return;
            if (e.KeyCode == Keys.F5)
            {
                // Handled stops further processing, so each shortcut runs only once.
                _surface.Refresh();
                e.Handled = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.M)
            {
                // A new form is built on each press; OpenForm disposes it if access is denied or
                // an instance is already open.
                OpenForm(new FrmDbMigrations());
                e.Handled = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.B)
            {
                OpenForm(new FrmDatabaseBackupRestoreCenter());
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The form may already be disposed by the time Shown fires; touching cursors then
            // would be pointless.
            if (IsDisposed || Disposing) return;
            try
            {
                UseWaitCursor = false;
                // Mouse.OverrideCursor is a WPF setting for the whole application, so clearing it
                // ends any wait cursor left by earlier work; a failure here is ignored so the form
                // still shows.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void OpenForm(Form form)
        {
            try
            {
                if (form == null) return;
                var typeName = form.GetType().Name;
                // Both checks use the runtime type name, for example "FrmDbMigrations". Because ||
                // short-circuits, the internal-tool guard is consulted only when viewing is
                // allowed. If either check refuses, the unused form is disposed.
                if (!PermissionUI.EnsureCanView(typeName, this) || !InternalToolGuard.EnsureAllowed(this, xClsMain, typeName)
)
                {
                    form.Dispose();
                    return;
                }

                var parent = MdiParent;
                if (parent != null)
                {
                    // A duplicate is found by exact type. The first match is raised and activated,
                    // and the new instance is discarded.
                    foreach (Form child in parent.MdiChildren)
                    {
                        if (child.GetType() == form.GetType())
                        {
                            form.Dispose();
                            child.BringToFront();
                            child.Activate();
                            return;
                        }
                    }

                    // As an MDI child the form shows modelessly and the parent owns it from then
                    // on.
                    form.MdiParent = parent;
                    form.Show();
                    return;
                }

                // Without an MDI parent, the form runs as a modal dialog owned by this form.
                // ShowDialog does not dispose the form on close, so using disposes it.
                using (form)
                {
                    form.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // Dispose only if it isn't already disposed, since the failure may come after the
                // form was disposed above.
                if (form != null && !form.IsDisposed) form.Dispose();
                ShowUiError(ex, "فتح شاشة الصيانة", "تعذر فتح الشاشة المطلوبة.");
            }
        }

        private void ShowUiError(Exception ex, string operation, string message)
        {
            // LogException returns a log number, which PresentToUser shows so the user can quote
            // it. The operation text names the step that failed, and Name identifies this form in
            // the log.
            string logNumber = MelroliaErrorHandling.LogException(
                ex, MelroliaErrorCategory.Ui, operation, Name, null, message,
                "راجع المسؤول الفني وأرفق رقم الخطأ.", null, null, MelroliaErrorSeverity.Error);
            MelroliaErrorHandling.PresentToUser(xClsMain, message, logNumber,
                MelroliaErrorSeverity.Error, true);
        }

        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components; the base class disposes the rest.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private DevExpress.XtraLayout.LayoutControl layoutMain;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraEditors.PanelControl panelHeader;
        private DevExpress.XtraEditors.LabelControl lblConnection;
        private DevExpress.XtraEditors.LabelControl lblSubtitle;
        private DevExpress.XtraEditors.LabelControl lblTitle;
        private DevExpress.XtraEditors.PanelControl panelActions;
        private DevExpress.XtraEditors.SimpleButton btnRunHealth;
        private DevExpress.XtraEditors.SimpleButton btnApplySafeRepairs;
        private DevExpress.XtraEditors.SimpleButton btnOpenMigrations;
        private DevExpress.XtraEditors.SimpleButton btnOpenBackupCenter;
        private DevExpress.XtraEditors.SimpleButton btnSaveReport;
        private DevExpress.XtraEditors.SimpleButton btnClose;
        private DevExpress.XtraEditors.PanelControl panelSummary;
        private DevExpress.XtraWaitForm.ProgressPanel progressPanel;
        private DevExpress.XtraEditors.LabelControl lblTotalCount;
        private DevExpress.XtraEditors.LabelControl lblTotalCaption;
        private DevExpress.XtraEditors.LabelControl lblOkCaption;
        private DevExpress.XtraEditors.LabelControl lblOkCount;
        private DevExpress.XtraEditors.LabelControl lblWarnCaption;
        private DevExpress.XtraEditors.LabelControl lblWarnCount;
        private DevExpress.XtraEditors.LabelControl lblDangerCaption;
        private DevExpress.XtraEditors.LabelControl lblDangerCount;
        private DevExpress.XtraEditors.LabelControl lblErrorCaption;
        private DevExpress.XtraEditors.LabelControl lblErrorCount;
        private DevExpress.XtraEditors.LabelControl lblLastRun;
        private DevExpress.XtraEditors.LabelControl lblFinalStatus;
        private DevExpress.XtraEditors.SplitContainerControl splitMain;
        private DevExpress.XtraEditors.GroupControl groupHealth;
        private DevExpress.XtraGrid.GridControl gcHealth;
        private DevExpress.XtraGrid.Views.Grid.GridView gvHealth;
        private DevExpress.XtraEditors.SplitContainerControl splitBottom;
        private DevExpress.XtraEditors.GroupControl groupDetails;
        private DevExpress.XtraEditors.MemoEdit memoDetails;
        private DevExpress.XtraEditors.GroupControl groupOperations;
        private DevExpress.XtraGrid.GridControl gcOperations;
        private DevExpress.XtraGrid.Views.Grid.GridView gvOperations;
        private DevExpress.XtraLayout.LayoutControlItem itemHeader;
        private DevExpress.XtraLayout.LayoutControlItem itemActions;
        private DevExpress.XtraLayout.LayoutControlItem itemSummary;
        private DevExpress.XtraLayout.LayoutControlItem itemSplit;
        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.layoutMain = new DevExpress.XtraLayout.LayoutControl();
            this.panelHeader = new DevExpress.XtraEditors.PanelControl();
            this.lblConnection = new DevExpress.XtraEditors.LabelControl();
            this.lblSubtitle = new DevExpress.XtraEditors.LabelControl();
            this.lblTitle = new DevExpress.XtraEditors.LabelControl();
            this.panelActions = new DevExpress.XtraEditors.PanelControl();
            this.btnClose = new DevExpress.XtraEditors.SimpleButton();
            this.btnSaveReport = new DevExpress.XtraEditors.SimpleButton();
            this.btnOpenBackupCenter = new DevExpress.XtraEditors.SimpleButton();
            this.btnOpenMigrations = new DevExpress.XtraEditors.SimpleButton();
            this.btnApplySafeRepairs = new DevExpress.XtraEditors.SimpleButton();
            this.btnRunHealth = new DevExpress.XtraEditors.SimpleButton();
            this.panelSummary = new DevExpress.XtraEditors.PanelControl();
            this.lblFinalStatus = new DevExpress.XtraEditors.LabelControl();
            this.lblLastRun = new DevExpress.XtraEditors.LabelControl();
            this.lblErrorCaption = new DevExpress.XtraEditors.LabelControl();
            this.lblErrorCount = new DevExpress.XtraEditors.LabelControl();
            this.lblDangerCaption = new DevExpress.XtraEditors.LabelControl();
            this.lblDangerCount = new DevExpress.XtraEditors.LabelControl();
            this.lblWarnCaption = new DevExpress.XtraEditors.LabelControl();
            this.lblWarnCount = new DevExpress.XtraEditors.LabelControl();
            this.lblOkCaption = new DevExpress.XtraEditors.LabelControl();
            this.lblOkCount = new DevExpress.XtraEditors.LabelControl();
            this.lblTotalCaption = new DevExpress.XtraEditors.LabelControl();
            this.lblTotalCount = new DevExpress.XtraEditors.LabelControl();
            this.progressPanel = new DevExpress.XtraWaitForm.ProgressPanel();
            this.splitMain = new DevExpress.XtraEditors.SplitContainerControl();
            this.groupHealth = new DevExpress.XtraEditors.GroupControl();
            this.gcHealth = new DevExpress.XtraGrid.GridControl();
            this.gvHealth = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.splitBottom = new DevExpress.XtraEditors.SplitContainerControl();
            this.groupDetails = new DevExpress.XtraEditors.GroupControl();
            this.memoDetails = new DevExpress.XtraEditors.MemoEdit();
            this.groupOperations = new DevExpress.XtraEditors.GroupControl();
            this.gcOperations = new DevExpress.XtraGrid.GridControl();
            this.gvOperations = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.itemHeader = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemActions = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemSummary = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemSplit = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            this.PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutMain)).BeginInit();
            this.layoutMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelHeader)).BeginInit();
            this.panelHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelActions)).BeginInit();
            this.panelActions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelSummary)).BeginInit();
            this.panelSummary.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).BeginInit();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.groupHealth)).BeginInit();
            this.groupHealth.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcHealth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvHealth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel1)).BeginInit();
            this.splitBottom.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel2)).BeginInit();
            this.splitBottom.Panel2.SuspendLayout();
            this.splitBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.groupDetails)).BeginInit();
            this.groupDetails.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.memoDetails.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupOperations)).BeginInit();
            this.groupOperations.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcOperations)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvOperations)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemHeader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActions)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSummary)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSplit)).BeginInit();
            this.SuspendLayout();
            // 
            // PnlMain
            // 
            this.PnlMain.Controls.Add(this.layoutMain);
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Size = new System.Drawing.Size(1280, 710);
            // 
            // layoutMain
            // 
            this.layoutMain.AllowCustomization = false;
            this.layoutMain.Controls.Add(this.panelHeader);
            this.layoutMain.Controls.Add(this.panelActions);
            this.layoutMain.Controls.Add(this.panelSummary);
            this.layoutMain.Controls.Add(this.splitMain);
            this.layoutMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutMain.Location = new System.Drawing.Point(2, 2);
            this.layoutMain.Name = "layoutMain";
            this.layoutMain.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutMain.Root = this.Root;
            this.layoutMain.Size = new System.Drawing.Size(1276, 706);
            this.layoutMain.TabIndex = 0;
            // 
            // panelHeader
            // 
            this.panelHeader.Appearance.BackColor = Color.FromArgb(22, 36, 59);
            this.panelHeader.Appearance.Options.UseBackColor = true;
            this.panelHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelHeader.Controls.Add(this.lblConnection);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Location = new System.Drawing.Point(16, 16);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1244, 55);
            this.panelHeader.TabIndex = 4;
            // 
            // lblConnection
            // 
            this.lblConnection.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.75F, FontStyle.Bold);
            this.lblConnection.Appearance.ForeColor = Color.FromArgb(226, 232, 240);
            this.lblConnection.Appearance.Options.UseFont = true;
            this.lblConnection.Appearance.Options.UseForeColor = true;
            this.lblConnection.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblConnection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblConnection.Location = new System.Drawing.Point(0, 0);
            this.lblConnection.Name = "lblConnection";
            this.lblConnection.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.lblConnection.Size = new System.Drawing.Size(412, 55);
            this.lblConnection.TabIndex = 2;
            this.lblConnection.Text = "قاعدة بيانات تشغيلية";
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.lblSubtitle.Appearance.ForeColor = Color.FromArgb(203, 213, 225);
            this.lblSubtitle.Appearance.Options.UseFont = true;
            this.lblSubtitle.Appearance.Options.UseForeColor = true;
            this.lblSubtitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSubtitle.Dock = System.Windows.Forms.DockStyle.Right;
            this.lblSubtitle.Location = new System.Drawing.Point(412, 0);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(496, 55);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Text = "فحص صحة قاعدة البيانات والإصلاح الآمن والترقيات";
            // 
            // lblTitle
            // 
            this.lblTitle.Appearance.Font = new System.Drawing.Font("Segoe UI", 15.5F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = Color.White;
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Right;
            this.lblTitle.Location = new System.Drawing.Point(908, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Padding = new System.Windows.Forms.Padding(0, 0, 16, 0);
            this.lblTitle.Size = new System.Drawing.Size(336, 55);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "مركز صيانة قاعدة البيانات";
            // 
            // panelActions
            // 
            this.panelActions.Appearance.BackColor = Color.White;
            this.panelActions.Appearance.Options.UseBackColor = true;
            this.panelActions.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.panelActions.Controls.Add(this.btnClose);
            this.panelActions.Controls.Add(this.btnSaveReport);
            this.panelActions.Controls.Add(this.btnOpenBackupCenter);
            this.panelActions.Controls.Add(this.btnOpenMigrations);
            this.panelActions.Controls.Add(this.btnApplySafeRepairs);
            this.panelActions.Controls.Add(this.btnRunHealth);
            this.panelActions.Location = new System.Drawing.Point(16, 77);
            this.panelActions.Name = "panelActions";
            this.panelActions.Size = new System.Drawing.Size(1244, 58);
            this.panelActions.TabIndex = 5;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnClose.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnClose.Appearance.Options.UseFont = true;
            this.btnClose.Location = new System.Drawing.Point(12, 10);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(96, 38);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "إغلاق";
            // 
            // btnSaveReport
            // 
            this.btnSaveReport.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnSaveReport.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnSaveReport.Appearance.Options.UseFont = true;
            this.btnSaveReport.Location = new System.Drawing.Point(114, 10);
            this.btnSaveReport.Name = "btnSaveReport";
            this.btnSaveReport.Size = new System.Drawing.Size(126, 38);
            this.btnSaveReport.TabIndex = 4;
            this.btnSaveReport.Text = "حفظ التقرير";
            // 
            // btnOpenBackupCenter
            // 
            this.btnOpenBackupCenter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnOpenBackupCenter.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnOpenBackupCenter.Appearance.Options.UseFont = true;
            this.btnOpenBackupCenter.Location = new System.Drawing.Point(246, 10);
            this.btnOpenBackupCenter.Name = "btnOpenBackupCenter";
            this.btnOpenBackupCenter.Size = new System.Drawing.Size(178, 38);
            this.btnOpenBackupCenter.TabIndex = 3;
            this.btnOpenBackupCenter.Text = "مركز النسخ والاستعادة";
            // 
            // btnOpenMigrations
            // 
            this.btnOpenMigrations.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnOpenMigrations.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnOpenMigrations.Appearance.Options.UseFont = true;
            this.btnOpenMigrations.Location = new System.Drawing.Point(430, 10);
            this.btnOpenMigrations.Name = "btnOpenMigrations";
            this.btnOpenMigrations.Size = new System.Drawing.Size(150, 38);
            this.btnOpenMigrations.TabIndex = 2;
            this.btnOpenMigrations.Text = "ترقيات قاعدة البيانات";
            // 
            // btnApplySafeRepairs
            // 
            this.btnApplySafeRepairs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnApplySafeRepairs.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnApplySafeRepairs.Appearance.Options.UseFont = true;
            this.btnApplySafeRepairs.Location = new System.Drawing.Point(586, 10);
            this.btnApplySafeRepairs.Name = "btnApplySafeRepairs";
            this.btnApplySafeRepairs.Size = new System.Drawing.Size(160, 38);
            this.btnApplySafeRepairs.TabIndex = 1;
            this.btnApplySafeRepairs.Text = "إصلاح آمن";
            // 
            // btnRunHealth
            // 
            this.btnRunHealth.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRunHealth.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnRunHealth.Appearance.Options.UseFont = true;
            this.btnRunHealth.Location = new System.Drawing.Point(1082, 10);
            this.btnRunHealth.Name = "btnRunHealth";
            this.btnRunHealth.Size = new System.Drawing.Size(150, 38);
            this.btnRunHealth.TabIndex = 0;
            this.btnRunHealth.Text = "تشغيل فحص شامل";
            // 
            // panelSummary
            // 
            this.panelSummary.Appearance.BackColor = Color.FromArgb(248, 250, 252);
            this.panelSummary.Appearance.Options.UseBackColor = true;
            this.panelSummary.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.panelSummary.Controls.Add(this.lblFinalStatus);
            this.panelSummary.Controls.Add(this.lblLastRun);
            this.panelSummary.Controls.Add(this.lblErrorCaption);
            this.panelSummary.Controls.Add(this.lblErrorCount);
            this.panelSummary.Controls.Add(this.lblDangerCaption);
            this.panelSummary.Controls.Add(this.lblDangerCount);
            this.panelSummary.Controls.Add(this.lblWarnCaption);
            this.panelSummary.Controls.Add(this.lblWarnCount);
            this.panelSummary.Controls.Add(this.lblOkCaption);
            this.panelSummary.Controls.Add(this.lblOkCount);
            this.panelSummary.Controls.Add(this.lblTotalCaption);
            this.panelSummary.Controls.Add(this.lblTotalCount);
            this.panelSummary.Controls.Add(this.progressPanel);
            this.panelSummary.Location = new System.Drawing.Point(16, 141);
            this.panelSummary.Name = "panelSummary";
            this.panelSummary.Size = new System.Drawing.Size(1244, 76);
            this.panelSummary.TabIndex = 6;
            // 
            // lblFinalStatus
            // 
            this.lblFinalStatus.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblFinalStatus.Appearance.ForeColor = Color.FromArgb(52, 64, 84);
            this.lblFinalStatus.Appearance.Options.UseFont = true;
            this.lblFinalStatus.Appearance.Options.UseForeColor = true;
            this.lblFinalStatus.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblFinalStatus.Location = new System.Drawing.Point(18, 42);
            this.lblFinalStatus.Name = "lblFinalStatus";
            this.lblFinalStatus.Size = new System.Drawing.Size(560, 26);
            this.lblFinalStatus.TabIndex = 12;
            this.lblFinalStatus.Text = "لم يبدأ الفحص بعد.";
            // 
            // lblLastRun
            // 
            this.lblLastRun.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.lblLastRun.Appearance.ForeColor = Color.FromArgb(100, 116, 139);
            this.lblLastRun.Appearance.Options.UseFont = true;
            this.lblLastRun.Appearance.Options.UseForeColor = true;
            this.lblLastRun.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblLastRun.Location = new System.Drawing.Point(18, 12);
            this.lblLastRun.Name = "lblLastRun";
            this.lblLastRun.Size = new System.Drawing.Size(560, 26);
            this.lblLastRun.TabIndex = 11;
            this.lblLastRun.Text = "آخر تشغيل: لم يتم بعد.";
            // 
            // lblErrorCaption
            // 
            this.lblErrorCaption.Appearance.Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Bold);
            this.lblErrorCaption.Appearance.ForeColor = Color.FromArgb(145, 42, 36);
            this.lblErrorCaption.Appearance.Options.UseFont = true;
            this.lblErrorCaption.Appearance.Options.UseForeColor = true;
            this.lblErrorCaption.Location = new System.Drawing.Point(638, 48);
            this.lblErrorCaption.Name = "lblErrorCaption";
            this.lblErrorCaption.Size = new System.Drawing.Size(18, 20);
            this.lblErrorCaption.TabIndex = 10;
            this.lblErrorCaption.Text = "خطأ";
            // 
            // lblErrorCount
            // 
            this.lblErrorCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            this.lblErrorCount.Appearance.ForeColor = Color.FromArgb(145, 42, 36);
            this.lblErrorCount.Appearance.Options.UseFont = true;
            this.lblErrorCount.Appearance.Options.UseForeColor = true;
            this.lblErrorCount.Appearance.Options.UseTextOptions = true;
            this.lblErrorCount.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblErrorCount.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblErrorCount.Location = new System.Drawing.Point(612, 8);
            this.lblErrorCount.Name = "lblErrorCount";
            this.lblErrorCount.Size = new System.Drawing.Size(70, 40);
            this.lblErrorCount.TabIndex = 9;
            this.lblErrorCount.Text = "0";
            // 
            // lblDangerCaption
            // 
            this.lblDangerCaption.Appearance.Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Bold);
            this.lblDangerCaption.Appearance.ForeColor = Color.FromArgb(196, 75, 55);
            this.lblDangerCaption.Appearance.Options.UseFont = true;
            this.lblDangerCaption.Appearance.Options.UseForeColor = true;
            this.lblDangerCaption.Location = new System.Drawing.Point(728, 48);
            this.lblDangerCaption.Name = "lblDangerCaption";
            this.lblDangerCaption.Size = new System.Drawing.Size(20, 20);
            this.lblDangerCaption.TabIndex = 8;
            this.lblDangerCaption.Text = "حرج";
            // 
            // lblDangerCount
            // 
            this.lblDangerCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            this.lblDangerCount.Appearance.ForeColor = Color.FromArgb(196, 75, 55);
            this.lblDangerCount.Appearance.Options.UseFont = true;
            this.lblDangerCount.Appearance.Options.UseForeColor = true;
            this.lblDangerCount.Appearance.Options.UseTextOptions = true;
            this.lblDangerCount.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblDangerCount.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblDangerCount.Location = new System.Drawing.Point(704, 8);
            this.lblDangerCount.Name = "lblDangerCount";
            this.lblDangerCount.Size = new System.Drawing.Size(70, 40);
            this.lblDangerCount.TabIndex = 7;
            this.lblDangerCount.Text = "0";
            // 
            // lblWarnCaption
            // 
            this.lblWarnCaption.Appearance.Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Bold);
            this.lblWarnCaption.Appearance.ForeColor = Color.FromArgb(130, 84, 0);
            this.lblWarnCaption.Appearance.Options.UseFont = true;
            this.lblWarnCaption.Appearance.Options.UseForeColor = true;
            this.lblWarnCaption.Location = new System.Drawing.Point(815, 48);
            this.lblWarnCaption.Name = "lblWarnCaption";
            this.lblWarnCaption.Size = new System.Drawing.Size(27, 20);
            this.lblWarnCaption.TabIndex = 6;
            this.lblWarnCaption.Text = "تنبيه";
            // 
            // lblWarnCount
            // 
            this.lblWarnCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            this.lblWarnCount.Appearance.ForeColor = Color.FromArgb(130, 84, 0);
            this.lblWarnCount.Appearance.Options.UseFont = true;
            this.lblWarnCount.Appearance.Options.UseForeColor = true;
            this.lblWarnCount.Appearance.Options.UseTextOptions = true;
            this.lblWarnCount.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblWarnCount.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblWarnCount.Location = new System.Drawing.Point(798, 8);
            this.lblWarnCount.Name = "lblWarnCount";
            this.lblWarnCount.Size = new System.Drawing.Size(70, 40);
            this.lblWarnCount.TabIndex = 5;
            this.lblWarnCount.Text = "0";
            // 
            // lblOkCaption
            // 
            this.lblOkCaption.Appearance.Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Bold);
            this.lblOkCaption.Appearance.ForeColor = Color.FromArgb(28, 126, 82);
            this.lblOkCaption.Appearance.Options.UseFont = true;
            this.lblOkCaption.Appearance.Options.UseForeColor = true;
            this.lblOkCaption.Location = new System.Drawing.Point(916, 48);
            this.lblOkCaption.Name = "lblOkCaption";
            this.lblOkCaption.Size = new System.Drawing.Size(26, 20);
            this.lblOkCaption.TabIndex = 4;
            this.lblOkCaption.Text = "سليم";
            // 
            // lblOkCount
            // 
            this.lblOkCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            this.lblOkCount.Appearance.ForeColor = Color.FromArgb(28, 126, 82);
            this.lblOkCount.Appearance.Options.UseFont = true;
            this.lblOkCount.Appearance.Options.UseForeColor = true;
            this.lblOkCount.Appearance.Options.UseTextOptions = true;
            this.lblOkCount.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblOkCount.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblOkCount.Location = new System.Drawing.Point(892, 8);
            this.lblOkCount.Name = "lblOkCount";
            this.lblOkCount.Size = new System.Drawing.Size(70, 40);
            this.lblOkCount.TabIndex = 3;
            this.lblOkCount.Text = "0";
            // 
            // lblTotalCaption
            // 
            this.lblTotalCaption.Appearance.Font = new System.Drawing.Font("Segoe UI", 8F, FontStyle.Bold);
            this.lblTotalCaption.Appearance.ForeColor = Color.FromArgb(52, 64, 84);
            this.lblTotalCaption.Appearance.Options.UseFont = true;
            this.lblTotalCaption.Appearance.Options.UseForeColor = true;
            this.lblTotalCaption.Location = new System.Drawing.Point(1005, 48);
            this.lblTotalCaption.Name = "lblTotalCaption";
            this.lblTotalCaption.Size = new System.Drawing.Size(41, 20);
            this.lblTotalCaption.TabIndex = 2;
            this.lblTotalCaption.Text = "إجمالي";
            // 
            // lblTotalCount
            // 
            this.lblTotalCount.Appearance.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            this.lblTotalCount.Appearance.ForeColor = Color.FromArgb(52, 64, 84);
            this.lblTotalCount.Appearance.Options.UseFont = true;
            this.lblTotalCount.Appearance.Options.UseForeColor = true;
            this.lblTotalCount.Appearance.Options.UseTextOptions = true;
            this.lblTotalCount.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lblTotalCount.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTotalCount.Location = new System.Drawing.Point(986, 8);
            this.lblTotalCount.Name = "lblTotalCount";
            this.lblTotalCount.Size = new System.Drawing.Size(80, 40);
            this.lblTotalCount.TabIndex = 1;
            this.lblTotalCount.Text = "0";
            // 
            // progressPanel
            // 
            this.progressPanel.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.progressPanel.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.progressPanel.Appearance.Options.UseBackColor = true;
            this.progressPanel.Appearance.Options.UseFont = true;
            this.progressPanel.AppearanceCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.progressPanel.AppearanceCaption.Options.UseFont = true;
            this.progressPanel.AppearanceDescription.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.progressPanel.AppearanceDescription.Options.UseFont = true;
            this.progressPanel.Caption = "جاري الفحص";
            this.progressPanel.Description = "يرجى الانتظار";
            this.progressPanel.Location = new System.Drawing.Point(1070, 9);
            this.progressPanel.Name = "progressPanel";
            this.progressPanel.Size = new System.Drawing.Size(170, 58);
            this.progressPanel.TabIndex = 0;
            this.progressPanel.Visible = false;
            // 
            // splitMain
            // 
            this.splitMain.Horizontal = false;
            this.splitMain.Location = new System.Drawing.Point(16, 223);
            this.splitMain.Name = "splitMain";
            this.splitMain.Panel1.Controls.Add(this.groupHealth);
            this.splitMain.Panel1.Text = "Panel1";
            this.splitMain.Panel2.Controls.Add(this.splitBottom);
            this.splitMain.Panel2.Text = "Panel2";
            this.splitMain.Size = new System.Drawing.Size(1244, 467);
            this.splitMain.SplitterPosition = 260;
            this.splitMain.TabIndex = 7;
            // 
            // groupHealth
            // 
            this.groupHealth.AppearanceCaption.Font = new System.Drawing.Font("Segoe UI", 9.5F, FontStyle.Bold);
            this.groupHealth.AppearanceCaption.Options.UseFont = true;
            this.groupHealth.Controls.Add(this.gcHealth);
            this.groupHealth.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupHealth.Location = new System.Drawing.Point(0, 0);
            this.groupHealth.Name = "groupHealth";
            this.groupHealth.Size = new System.Drawing.Size(1244, 260);
            this.groupHealth.TabIndex = 0;
            this.groupHealth.Text = "نتائج فحوصات الصحة";
            // 
            // gcHealth
            // 
            this.gcHealth.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcHealth.Location = new System.Drawing.Point(2, 29);
            this.gcHealth.MainView = this.gvHealth;
            this.gcHealth.Name = "gcHealth";
            this.gcHealth.Size = new System.Drawing.Size(1240, 229);
            this.gcHealth.TabIndex = 0;
            this.gcHealth.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvHealth});
            // 
            // gvHealth
            // 
            this.gvHealth.GridControl = this.gcHealth;
            this.gvHealth.Name = "gvHealth";
            this.gvHealth.OptionsView.ShowGroupPanel = false;
            // 
            // splitBottom
            // 
            this.splitBottom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitBottom.Location = new System.Drawing.Point(0, 0);
            this.splitBottom.Name = "splitBottom";
            this.splitBottom.Panel1.Controls.Add(this.groupDetails);
            this.splitBottom.Panel1.Text = "Panel1";
            this.splitBottom.Panel2.Controls.Add(this.groupOperations);
            this.splitBottom.Panel2.Text = "Panel2";
            this.splitBottom.Size = new System.Drawing.Size(1244, 191);
            this.splitBottom.SplitterPosition = 486;
            this.splitBottom.TabIndex = 0;
            // 
            // groupDetails
            // 
            this.groupDetails.AppearanceCaption.Font = new System.Drawing.Font("Segoe UI", 9.5F, FontStyle.Bold);
            this.groupDetails.AppearanceCaption.Options.UseFont = true;
            this.groupDetails.Controls.Add(this.memoDetails);
            this.groupDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupDetails.Location = new System.Drawing.Point(0, 0);
            this.groupDetails.Name = "groupDetails";
            this.groupDetails.Size = new System.Drawing.Size(486, 191);
            this.groupDetails.TabIndex = 0;
            this.groupDetails.Text = "تفاصيل الفحص المحدد";
            // 
            // memoDetails
            // 
            this.memoDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.memoDetails.Location = new System.Drawing.Point(2, 29);
            this.memoDetails.Name = "memoDetails";
            this.memoDetails.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.memoDetails.Properties.Appearance.Options.UseFont = true;
            this.memoDetails.Properties.ReadOnly = true;
            this.memoDetails.Size = new System.Drawing.Size(482, 160);
            this.memoDetails.TabIndex = 0;
            // 
            // groupOperations
            // 
            this.groupOperations.AppearanceCaption.Font = new System.Drawing.Font("Segoe UI", 9.5F, FontStyle.Bold);
            this.groupOperations.AppearanceCaption.Options.UseFont = true;
            this.groupOperations.Controls.Add(this.gcOperations);
            this.groupOperations.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupOperations.Location = new System.Drawing.Point(0, 0);
            this.groupOperations.Name = "groupOperations";
            this.groupOperations.Size = new System.Drawing.Size(742, 191);
            this.groupOperations.TabIndex = 1;
            this.groupOperations.Text = "سجل العمليات والتغييرات";
            // 
            // gcOperations
            // 
            this.gcOperations.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcOperations.Location = new System.Drawing.Point(2, 29);
            this.gcOperations.MainView = this.gvOperations;
            this.gcOperations.Name = "gcOperations";
            this.gcOperations.Size = new System.Drawing.Size(738, 160);
            this.gcOperations.TabIndex = 0;
            this.gcOperations.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvOperations});
            // 
            // gvOperations
            // 
            this.gvOperations.GridControl = this.gcOperations;
            this.gvOperations.Name = "gvOperations";
            this.gvOperations.OptionsBehavior.Editable = false;
            this.gvOperations.OptionsBehavior.ReadOnly = true;
            this.gvOperations.OptionsClipboard.AllowCopy = DefaultBoolean.True;
            this.gvOperations.OptionsClipboard.CopyColumnHeaders = DefaultBoolean.False;
            this.gvOperations.OptionsSelection.MultiSelect = true;
            this.gvOperations.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CellSelect;
            this.gvOperations.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.itemHeader,
            this.itemActions,
            this.itemSummary,
            this.itemSplit});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1276, 706);
            this.Root.TextVisible = false;
            // 
            // itemHeader
            // 
            this.itemHeader.Control = this.panelHeader;
            this.itemHeader.Location = new System.Drawing.Point(0, 0);
            this.itemHeader.MaxSize = new System.Drawing.Size(0, 61);
            this.itemHeader.MinSize = new System.Drawing.Size(7, 61);
            this.itemHeader.Name = "itemHeader";
            this.itemHeader.Size = new System.Drawing.Size(1250, 61);
            this.itemHeader.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.itemHeader.TextSize = new System.Drawing.Size(0, 0);
            this.itemHeader.TextVisible = false;
            // 
            // itemActions
            // 
            this.itemActions.Control = this.panelActions;
            this.itemActions.Location = new System.Drawing.Point(0, 61);
            this.itemActions.MaxSize = new System.Drawing.Size(0, 64);
            this.itemActions.MinSize = new System.Drawing.Size(104, 64);
            this.itemActions.Name = "itemActions";
            this.itemActions.Size = new System.Drawing.Size(1250, 64);
            this.itemActions.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.itemActions.TextSize = new System.Drawing.Size(0, 0);
            this.itemActions.TextVisible = false;
            // 
            // itemSummary
            // 
            this.itemSummary.Control = this.panelSummary;
            this.itemSummary.Location = new System.Drawing.Point(0, 125);
            this.itemSummary.MaxSize = new System.Drawing.Size(0, 82);
            this.itemSummary.MinSize = new System.Drawing.Size(104, 82);
            this.itemSummary.Name = "itemSummary";
            this.itemSummary.Size = new System.Drawing.Size(1250, 82);
            this.itemSummary.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.itemSummary.TextSize = new System.Drawing.Size(0, 0);
            this.itemSummary.TextVisible = false;
            // 
            // itemSplit
            // 
            this.itemSplit.Control = this.splitMain;
            this.itemSplit.Location = new System.Drawing.Point(0, 207);
            this.itemSplit.Name = "itemSplit";
            this.itemSplit.Size = new System.Drawing.Size(1250, 473);
            this.itemSplit.TextSize = new System.Drawing.Size(0, 0);
            this.itemSplit.TextVisible = false;
            // 
            // FrmDatabaseMaintenanceCenter
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1280, 800);
            this.Name = "FrmDatabaseMaintenanceCenter";
            this.Text = "مركز صيانة قاعدة البيانات";
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutMain)).EndInit();
            this.layoutMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelHeader)).EndInit();
            this.panelHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelActions)).EndInit();
            this.panelActions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelSummary)).EndInit();
            this.panelSummary.ResumeLayout(false);
            this.panelSummary.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).EndInit();
            this.splitMain.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).EndInit();
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.groupHealth)).EndInit();
            this.groupHealth.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcHealth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvHealth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel1)).EndInit();
            this.splitBottom.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel2)).EndInit();
            this.splitBottom.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom)).EndInit();
            this.splitBottom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.groupDetails)).EndInit();
            this.groupDetails.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.memoDetails.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupOperations)).EndInit();
            this.groupOperations.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcOperations)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvOperations)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemHeader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActions)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSummary)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSplit)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        private void MigrationsRequested()
        {
            OpenForm(new FrmDbMigrations());
        }

        private void BackupRequested()
        {
            OpenForm(new FrmDatabaseBackupRestoreCenter());
        }
        private void FrmDatabaseMaintenanceCenter_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_wpfHost != null)
            {
                // The dashboard is detached from the host before the host is disposed, and the
                // field is cleared so a second close call does nothing.
                _wpfHost.Child = null;
                _wpfHost.Dispose();
                _wpfHost = null;
            }
        }
    }
}
