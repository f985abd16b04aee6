/*
 * Hosts a WPF surface for backup and restore inside an ElementHost that fills PnlMain, and hides
 * the DevExpress layout that InitializeComponent builds. The constructor builds the controls,
 * stops there in design mode, and otherwise takes ClsMain.Instance before creating the surface.
 * The surface's close and health-center events, and the form's keyboard shortcuts, are routed back
 * into surface triggers or into this form. ShowChildForm applies permission checks before it opens
 * another tool, and reuses an open MDI child of the same type. UI failures are logged through
 * DaqiqErrorHandling and shown to the user with the returned error id.
 */
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Windows.Forms.Integration;
using System.Windows.Input;

namespace RalveDor.AppForms.SystemTools
{
    public class FrmDatabaseBackupRestoreCenter : FrmTmp
    {
        /// <summary>
        /// Assigned only outside design mode, so it is null in the designer; ShowChildForm and
        /// HandleUiException pass it on.
        /// </summary>
        private readonly ClsMain xClsMain;
        private ElementHost _wpfHost;
        /// <summary>
        /// Stays null if InitializeWpfSurface throws before assigning it, which is why the key
        /// handler checks it first.
        /// </summary>
        private BackupRestoreCenterWpfSurface _surface;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// These designer-built controls are created in every run, but layoutMain is hidden once
        /// the WPF surface takes over.
        /// </summary>
        private DevExpress.XtraLayout.LayoutControl layoutMain;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraEditors.PanelControl panelHeader;
        private DevExpress.XtraEditors.LabelControl lblConnection;
        private DevExpress.XtraEditors.LabelControl lblSubtitle;
        private DevExpress.XtraEditors.LabelControl lblTitle;
        private DevExpress.XtraEditors.PanelControl panelActions;
        private DevExpress.XtraEditors.SimpleButton btnBackupNow;
        private DevExpress.XtraEditors.SimpleButton btnRestoreBackup;
        private DevExpress.XtraEditors.SimpleButton btnRestoreSelected;
        private DevExpress.XtraEditors.SimpleButton btnVerifySelected;
        private DevExpress.XtraEditors.SimpleButton btnRefreshBackups;
        private DevExpress.XtraEditors.SimpleButton btnOpenBackupFolder;
        private DevExpress.XtraEditors.SimpleButton btnOpenHealthCenter;
        private DevExpress.XtraEditors.SimpleButton btnClose;
        private DevExpress.XtraEditors.PanelControl panelInfo;
        private DevExpress.XtraWaitForm.ProgressPanel progressPanel;
        private DevExpress.XtraEditors.LabelControl lblBackupCount;
        private DevExpress.XtraEditors.LabelControl lblPolicySummary;
        private DevExpress.XtraEditors.TextEdit txtBackupFolder;
        private DevExpress.XtraEditors.LabelControl lblFolderCaption;
        private DevExpress.XtraEditors.PanelControl panelCleanup;
        private DevExpress.XtraEditors.LabelControl lblBackupCleanup;
        private DevExpress.XtraEditors.ComboBoxEdit cmbBackupCleanupPeriod;
        private DevExpress.XtraEditors.SimpleButton btnDeleteOldBackups;
        private DevExpress.XtraEditors.SplitContainerControl splitMain;
        private DevExpress.XtraEditors.GroupControl groupBackups;
        private DevExpress.XtraGrid.GridControl gcBackups;
        private DevExpress.XtraGrid.Views.Grid.GridView gvBackups;
        private DevExpress.XtraEditors.SplitContainerControl splitBottom;
        private DevExpress.XtraEditors.GroupControl groupDetails;
        private DevExpress.XtraEditors.MemoEdit memoBackupDetails;
        private DevExpress.XtraEditors.GroupControl groupHistory;
        private DevExpress.XtraGrid.GridControl gcHistory;
        private DevExpress.XtraGrid.Views.Grid.GridView gvHistory;
        private DevExpress.XtraEditors.GroupControl groupOperations;
        private DevExpress.XtraGrid.GridControl gcOperations;
        private DevExpress.XtraGrid.Views.Grid.GridView gvOperations;
        private DevExpress.XtraLayout.LayoutControlItem itemHeader;
        private DevExpress.XtraLayout.LayoutControlItem itemActions;
        private DevExpress.XtraLayout.LayoutControlItem itemInfo;
        private DevExpress.XtraLayout.LayoutControlItem itemCleanup;
        private DevExpress.XtraLayout.LayoutControlItem itemSplit;

        public FrmDatabaseBackupRestoreCenter()
        {
            InitializeComponent();
            // In the designer the method returns before touching ClsMain or the WPF surface, so
            // only the DevExpress layout renders.
            if (IsInDesignModeSafe())
            {
                return;
            }
            xClsMain = ClsMain.Instance;
            InitializeSurface();
        }

        private void InitializeSurface()
        {
            Text = "مركز النسخ الاحتياطي والاستعادة";
            // KeyPreview lets the form's KeyDown handler receive keys before the focused control
            // does.
            KeyPreview = true;
            MainMenuBar.Visible = false;
            StatusStripBar.Visible = false;
            InitializeWpfSurface();
            KeyDown += FrmDatabaseBackupRestoreCenter_KeyDown;
        }

        private void InitializeWpfSurface()
        {
            try
            {
                // Hiding the layout leaves the ElementHost as the only visible content of PnlMain.
                layoutMain.Visible = false;
                _surface = new BackupRestoreCenterWpfSurface();
                // Close and OpenHealthCenter are attached as method groups, so both surface events
                // must use parameterless void delegates.
                _surface.CloseRequested += Close;
                _surface.HealthCenterRequested += OpenHealthCenter;
                _wpfHost = new ElementHost
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Child = _surface
                };
                PnlMain.Controls.Add(_wpfHost);
                // BringToFront puts the host above any other control that is still in PnlMain.
                _wpfHost.BringToFront();
                // The cleanup handler is subscribed only when host creation gets this far.
                FormClosed += FrmDatabaseBackupRestoreCenter_FormClosed;
            }
            catch (Exception ex)
            {
                HandleUiException(ex, "FrmDatabaseBackupRestoreCenter.InitializeWpfSurface", "تعذر تهيئة مركز النسخ الاحتياطي بالواجهة الجديدة.");
            }
        }

        /// <summary>
        /// Maps Ctrl+B to backup, Ctrl+R to restore selected, F5 to refresh and Escape to close.
        /// When _surface is null every key is ignored, Escape included.
        /// </summary>
        private void FrmDatabaseBackupRestoreCenter_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (_surface == null)
            {
                return;
            }

            // Each match sets Handled and returns, so one key press fires at most one action.
            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.B)
            {
                _surface.TriggerBackupNow();
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.R)
            {
                _surface.TriggerRestoreSelected();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == System.Windows.Forms.Keys.F5)
            {
                _surface.TriggerRefresh();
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
            // Returns early if the form was disposed during Show; otherwise it clears both the
            // WinForms wait cursor and the WPF override cursor.
            if (IsDisposed || Disposing)
            {
                return;
            }

            UseWaitCursor = false;
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Takes ownership of f: on every path it is either shown, given to the MDI parent, or
        /// disposed.
        /// </summary>
        private void ShowChildForm(System.Windows.Forms.Form f)
        {
            try
            {
                if (f == null)
                {
                    return;
                }

                var typeName = f.GetType().Name;
                // Both checks use the runtime type name. Because of short-circuit evaluation, the
                // internal guard runs only when the view permission passes, and either refusal
                // disposes f.
                if (!RalveDor.Permission.PermissionUI.EnsureCanView(typeName, this)
                    || !InternalToolGuard.EnsureAllowed(this, xClsMain, typeName))
                {
                    f.Dispose();
                    return;
                }

                var mdiParent = MdiParent;
                if (mdiParent != null)
                {
                    // Type equality prevents duplicates. For example, a second request for an open
                    // maintenance center disposes the new instance and activates the existing one.
                    foreach (System.Windows.Forms.Form child in mdiParent.MdiChildren)
                    {
                        if (child.GetType() == f.GetType())
                        {
                            f.Dispose();
                            child.BringToFront();
                            child.Activate();
                            return;
                        }
                    }

                    f.MdiParent = mdiParent;
                    f.Show();
                    return;
                }

                // With no MDI parent the form opens modally, and using disposes it once the dialog
                // closes.
                using (f)
                {
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // Disposes only a form that is still live, such as one whose Show threw.
                if (f != null && !f.IsDisposed)
                {
                    f.Dispose();
                }

                HandleUiException(ex, "FrmDatabaseBackupRestoreCenter.ShowChildForm", "تعذر فتح النافذة المطلوبة من مركز النسخ الاحتياطي.");
            }
        }

        private void HandleUiException(Exception ex, string source, string userMessage)
        {
            // The id returned by the log call is passed to PresentToUser so the message shown can
            // be matched to the log entry.
            var errorId = DaqiqErrorHandling.LogException(
                ex,
                DaqiqErrorCategory.Ui,
                source,
                "FrmDatabaseBackupRestoreCenter",
                sourceService: null,
                userMessage: userMessage,
                handlingAction: "UI",
                entityName: null,
                entityRef: null,
                severity: DaqiqErrorSeverity.Error);

            DaqiqErrorHandling.PresentToUser(xClsMain, userMessage, errorId, DaqiqErrorSeverity.Error, true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rows stack by fixed heights, with Custom size constraints holding height: the header at
        /// 0 is 61 tall, actions at 61 are 64, info at 125 is 82, cleanup at 207 is 52, and the
        /// split starts at 259 and takes the remaining height.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutMain = new DevExpress.XtraLayout.LayoutControl();
            this.panelHeader = new DevExpress.XtraEditors.PanelControl();
            this.lblConnection = new DevExpress.XtraEditors.LabelControl();
            this.lblSubtitle = new DevExpress.XtraEditors.LabelControl();
            this.lblTitle = new DevExpress.XtraEditors.LabelControl();
            this.panelActions = new DevExpress.XtraEditors.PanelControl();
            this.btnClose = new DevExpress.XtraEditors.SimpleButton();
            this.btnOpenHealthCenter = new DevExpress.XtraEditors.SimpleButton();
            this.btnOpenBackupFolder = new DevExpress.XtraEditors.SimpleButton();
            this.btnRefreshBackups = new DevExpress.XtraEditors.SimpleButton();
            this.btnVerifySelected = new DevExpress.XtraEditors.SimpleButton();
            this.btnRestoreSelected = new DevExpress.XtraEditors.SimpleButton();
            this.btnRestoreBackup = new DevExpress.XtraEditors.SimpleButton();
            this.btnBackupNow = new DevExpress.XtraEditors.SimpleButton();
            this.panelInfo = new DevExpress.XtraEditors.PanelControl();
            this.progressPanel = new DevExpress.XtraWaitForm.ProgressPanel();
            this.lblBackupCount = new DevExpress.XtraEditors.LabelControl();
            this.lblPolicySummary = new DevExpress.XtraEditors.LabelControl();
            this.txtBackupFolder = new DevExpress.XtraEditors.TextEdit();
            this.lblFolderCaption = new DevExpress.XtraEditors.LabelControl();
            this.panelCleanup = new DevExpress.XtraEditors.PanelControl();
            this.lblBackupCleanup = new DevExpress.XtraEditors.LabelControl();
            this.cmbBackupCleanupPeriod = new DevExpress.XtraEditors.ComboBoxEdit();
            this.btnDeleteOldBackups = new DevExpress.XtraEditors.SimpleButton();
            this.splitMain = new DevExpress.XtraEditors.SplitContainerControl();
            this.groupBackups = new DevExpress.XtraEditors.GroupControl();
            this.gcBackups = new DevExpress.XtraGrid.GridControl();
            this.gvBackups = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.splitBottom = new DevExpress.XtraEditors.SplitContainerControl();
            this.groupDetails = new DevExpress.XtraEditors.GroupControl();
            this.memoBackupDetails = new DevExpress.XtraEditors.MemoEdit();
            this.groupHistory = new DevExpress.XtraEditors.GroupControl();
            this.gcHistory = new DevExpress.XtraGrid.GridControl();
            this.gvHistory = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.groupOperations = new DevExpress.XtraEditors.GroupControl();
            this.gcOperations = new DevExpress.XtraGrid.GridControl();
            this.gvOperations = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.itemHeader = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemActions = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemInfo = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemCleanup = new DevExpress.XtraLayout.LayoutControlItem();
            this.itemSplit = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            this.PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutMain)).BeginInit();
            this.layoutMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelHeader)).BeginInit();
            this.panelHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelActions)).BeginInit();
            this.panelActions.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelInfo)).BeginInit();
            this.panelInfo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtBackupFolder.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelCleanup)).BeginInit();
            this.panelCleanup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBackupCleanupPeriod.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).BeginInit();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.groupBackups)).BeginInit();
            this.groupBackups.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcBackups)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvBackups)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel1)).BeginInit();
            this.splitBottom.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel2)).BeginInit();
            this.splitBottom.Panel2.SuspendLayout();
            this.splitBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.groupDetails)).BeginInit();
            this.groupDetails.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.memoBackupDetails.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupHistory)).BeginInit();
            this.groupHistory.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcHistory)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvHistory)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupOperations)).BeginInit();
            this.groupOperations.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcOperations)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvOperations)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemHeader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActions)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemInfo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemCleanup)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSplit)).BeginInit();
            this.SuspendLayout();

            this.PnlMain.Controls.Add(this.layoutMain);
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Size = new System.Drawing.Size(1280, 710);

            this.layoutMain.AllowCustomization = false;
            this.layoutMain.Controls.Add(this.panelHeader);
            this.layoutMain.Controls.Add(this.panelActions);
            this.layoutMain.Controls.Add(this.panelInfo);
            this.layoutMain.Controls.Add(this.panelCleanup);
            this.layoutMain.Controls.Add(this.splitMain);
            this.layoutMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutMain.Location = new System.Drawing.Point(2, 2);
            this.layoutMain.Name = "layoutMain";
            this.layoutMain.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutMain.Root = this.Root;
            this.layoutMain.Size = new System.Drawing.Size(1276, 706);
            this.layoutMain.TabIndex = 0;
            this.panelHeader.Appearance.BackColor = System.Drawing.Color.FromArgb(22, 36, 59);
            this.panelHeader.Appearance.Options.UseBackColor = true;
            this.panelHeader.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelHeader.Controls.Add(this.lblConnection);
            this.panelHeader.Controls.Add(this.lblSubtitle);
            this.panelHeader.Controls.Add(this.lblTitle);
            this.panelHeader.Location = new System.Drawing.Point(16, 16);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(1244, 55);
            this.panelHeader.TabIndex = 4;
            this.lblConnection.Appearance.Font = new System.Drawing.Font("Cairo", 8.75F, System.Drawing.FontStyle.Bold);
            this.lblConnection.Appearance.ForeColor = System.Drawing.Color.FromArgb(226, 232, 240);
            this.lblConnection.Appearance.Options.UseFont = true;
            this.lblConnection.Appearance.Options.UseForeColor = true;
            this.lblConnection.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblConnection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblConnection.Location = new System.Drawing.Point(0, 0);
            this.lblConnection.Name = "lblConnection";
            this.lblConnection.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.lblConnection.Size = new System.Drawing.Size(412, 55);
            this.lblConnection.TabIndex = 2;
            this.lblConnection.Text = "جاري فحص حالة الاتصال";
            this.lblSubtitle.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.lblSubtitle.Appearance.ForeColor = System.Drawing.Color.FromArgb(203, 213, 225);
            this.lblSubtitle.Appearance.Options.UseFont = true;
            this.lblSubtitle.Appearance.Options.UseForeColor = true;
            this.lblSubtitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblSubtitle.Dock = System.Windows.Forms.DockStyle.Right;
            this.lblSubtitle.Location = new System.Drawing.Point(412, 0);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(496, 55);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Text = "إنشاء نسخ احتياطية للبيانات واستعادتها معالجة آمنة مع تعزيز قابلية الاسترجاع";
            this.lblTitle.Appearance.Font = new System.Drawing.Font("Cairo", 15.5F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Appearance.ForeColor = System.Drawing.Color.White;
            this.lblTitle.Appearance.Options.UseFont = true;
            this.lblTitle.Appearance.Options.UseForeColor = true;
            this.lblTitle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Right;
            this.lblTitle.Location = new System.Drawing.Point(908, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Padding = new System.Windows.Forms.Padding(0, 0, 16, 0);
            this.lblTitle.Size = new System.Drawing.Size(336, 55);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "مركز النسخ الاحتياطي والاستعادة";
            this.panelActions.Appearance.BackColor = System.Drawing.Color.White;
            this.panelActions.Appearance.Options.UseBackColor = true;
            this.panelActions.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.panelActions.Controls.Add(this.btnClose);
            this.panelActions.Controls.Add(this.btnOpenHealthCenter);
            this.panelActions.Controls.Add(this.btnOpenBackupFolder);
            this.panelActions.Controls.Add(this.btnRefreshBackups);
            this.panelActions.Controls.Add(this.btnVerifySelected);
            this.panelActions.Controls.Add(this.btnRestoreSelected);
            this.panelActions.Controls.Add(this.btnRestoreBackup);
            this.panelActions.Controls.Add(this.btnBackupNow);
            this.panelActions.Location = new System.Drawing.Point(16, 77);
            this.panelActions.Name = "panelActions";
            this.panelActions.Size = new System.Drawing.Size(1244, 58);
            this.panelActions.TabIndex = 5;
            this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnClose.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnClose.Appearance.Options.UseFont = true;
            this.btnClose.Location = new System.Drawing.Point(12, 10);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(86, 38);
            this.btnClose.TabIndex = 7;
            this.btnClose.Text = "إغلاق";
            this.btnOpenHealthCenter.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnOpenHealthCenter.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnOpenHealthCenter.Appearance.Options.UseFont = true;
            this.btnOpenHealthCenter.Location = new System.Drawing.Point(104, 10);
            this.btnOpenHealthCenter.Name = "btnOpenHealthCenter";
            this.btnOpenHealthCenter.Size = new System.Drawing.Size(150, 38);
            this.btnOpenHealthCenter.TabIndex = 6;
            this.btnOpenHealthCenter.Text = "فتح مركز الصيانة";
            this.btnOpenBackupFolder.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnOpenBackupFolder.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnOpenBackupFolder.Appearance.Options.UseFont = true;
            this.btnOpenBackupFolder.Location = new System.Drawing.Point(260, 10);
            this.btnOpenBackupFolder.Name = "btnOpenBackupFolder";
            this.btnOpenBackupFolder.Size = new System.Drawing.Size(132, 38);
            this.btnOpenBackupFolder.TabIndex = 5;
            this.btnOpenBackupFolder.Text = "فتح مجلد النسخ";
            this.btnRefreshBackups.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnRefreshBackups.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnRefreshBackups.Appearance.Options.UseFont = true;
            this.btnRefreshBackups.Location = new System.Drawing.Point(398, 10);
            this.btnRefreshBackups.Name = "btnRefreshBackups";
            this.btnRefreshBackups.Size = new System.Drawing.Size(132, 38);
            this.btnRefreshBackups.TabIndex = 4;
            this.btnRefreshBackups.Text = "تحديث الحالة";
            this.btnVerifySelected.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnVerifySelected.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnVerifySelected.Appearance.Options.UseFont = true;
            this.btnVerifySelected.Location = new System.Drawing.Point(536, 10);
            this.btnVerifySelected.Name = "btnVerifySelected";
            this.btnVerifySelected.Size = new System.Drawing.Size(146, 38);
            this.btnVerifySelected.TabIndex = 3;
            this.btnVerifySelected.Text = "التحقق من النسخة";
            this.btnRestoreSelected.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnRestoreSelected.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnRestoreSelected.Appearance.Options.UseFont = true;
            this.btnRestoreSelected.Location = new System.Drawing.Point(688, 10);
            this.btnRestoreSelected.Name = "btnRestoreSelected";
            this.btnRestoreSelected.Size = new System.Drawing.Size(156, 38);
            this.btnRestoreSelected.TabIndex = 2;
            this.btnRestoreSelected.Text = "استعادة المحدد";
            this.btnRestoreBackup.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnRestoreBackup.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnRestoreBackup.Appearance.Options.UseFont = true;
            this.btnRestoreBackup.Location = new System.Drawing.Point(850, 10);
            this.btnRestoreBackup.Name = "btnRestoreBackup";
            this.btnRestoreBackup.Size = new System.Drawing.Size(150, 38);
            this.btnRestoreBackup.TabIndex = 1;
            this.btnRestoreBackup.Text = "استعادة من ملف";
            this.btnBackupNow.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnBackupNow.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnBackupNow.Appearance.Options.UseFont = true;
            this.btnBackupNow.Location = new System.Drawing.Point(1082, 10);
            this.btnBackupNow.Name = "btnBackupNow";
            this.btnBackupNow.Size = new System.Drawing.Size(150, 38);
            this.btnBackupNow.TabIndex = 0;
            this.btnBackupNow.Text = "✦ نسخة احتياطية الآن";
            this.panelInfo.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.panelInfo.Appearance.Options.UseBackColor = true;
            this.panelInfo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.panelInfo.Controls.Add(this.progressPanel);
            this.panelInfo.Controls.Add(this.lblBackupCount);
            this.panelInfo.Controls.Add(this.lblPolicySummary);
            this.panelInfo.Controls.Add(this.txtBackupFolder);
            this.panelInfo.Controls.Add(this.lblFolderCaption);
            this.panelInfo.Location = new System.Drawing.Point(16, 141);
            this.panelInfo.Name = "panelInfo";
            this.panelInfo.Size = new System.Drawing.Size(1244, 76);
            this.panelInfo.TabIndex = 6;
            this.progressPanel.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.progressPanel.Appearance.Font = new System.Drawing.Font("Cairo", 9F, System.Drawing.FontStyle.Bold);
            this.progressPanel.Appearance.Options.UseBackColor = true;
            this.progressPanel.Appearance.Options.UseFont = true;
            this.progressPanel.AppearanceCaption.Font = new System.Drawing.Font("Cairo", 9F);
            this.progressPanel.AppearanceCaption.Options.UseFont = true;
            this.progressPanel.AppearanceDescription.Font = new System.Drawing.Font("Cairo", 9F);
            this.progressPanel.AppearanceDescription.Options.UseFont = true;
            this.progressPanel.Caption = "جاري المعالجة";
            this.progressPanel.Description = "يرجى الانتظار";
            this.progressPanel.Location = new System.Drawing.Point(1070, 9);
            this.progressPanel.Name = "progressPanel";
            this.progressPanel.Size = new System.Drawing.Size(170, 58);
            this.progressPanel.TabIndex = 4;
            this.progressPanel.Visible = false;
            this.lblBackupCount.Appearance.Font = new System.Drawing.Font("Cairo", 9F, System.Drawing.FontStyle.Bold);
            this.lblBackupCount.Appearance.ForeColor = System.Drawing.Color.FromArgb(52, 64, 84);
            this.lblBackupCount.Appearance.Options.UseFont = true;
            this.lblBackupCount.Appearance.Options.UseForeColor = true;
            this.lblBackupCount.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblBackupCount.Location = new System.Drawing.Point(18, 42);
            this.lblBackupCount.Name = "lblBackupCount";
            this.lblBackupCount.Size = new System.Drawing.Size(260, 26);
            this.lblBackupCount.TabIndex = 3;
            this.lblBackupCount.Text = "الملفات المتاحة: ٠";
            this.lblPolicySummary.Appearance.Font = new System.Drawing.Font("Cairo", 9F, System.Drawing.FontStyle.Bold);
            this.lblPolicySummary.Appearance.ForeColor = System.Drawing.Color.FromArgb(100, 116, 139);
            this.lblPolicySummary.Appearance.Options.UseFont = true;
            this.lblPolicySummary.Appearance.Options.UseForeColor = true;
            this.lblPolicySummary.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblPolicySummary.Location = new System.Drawing.Point(292, 42);
            this.lblPolicySummary.Name = "lblPolicySummary";
            this.lblPolicySummary.Size = new System.Drawing.Size(770, 26);
            this.lblPolicySummary.TabIndex = 2;
            this.lblPolicySummary.Text = "النسخ الاحتياطي: يومي في الساعة ٠٠:٠٠ | الاستعادة: خفيفة بدون نسخة أمان افتراضية";
            this.txtBackupFolder.Location = new System.Drawing.Point(18, 8);
            this.txtBackupFolder.Name = "txtBackupFolder";
            this.txtBackupFolder.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.txtBackupFolder.Properties.Appearance.Options.UseFont = true;
            this.txtBackupFolder.Properties.ReadOnly = true;
            this.txtBackupFolder.Size = new System.Drawing.Size(880, 34);
            this.txtBackupFolder.TabIndex = 1;
            this.lblFolderCaption.Appearance.Font = new System.Drawing.Font("Cairo", 9F, System.Drawing.FontStyle.Bold);
            this.lblFolderCaption.Appearance.ForeColor = System.Drawing.Color.FromArgb(52, 64, 84);
            this.lblFolderCaption.Appearance.Options.UseFont = true;
            this.lblFolderCaption.Appearance.Options.UseForeColor = true;
            this.lblFolderCaption.Location = new System.Drawing.Point(922, 14);
            this.lblFolderCaption.Name = "lblFolderCaption";
            this.lblFolderCaption.Size = new System.Drawing.Size(140, 23);
            this.lblFolderCaption.TabIndex = 0;
            this.lblFolderCaption.Text = "مجلد النسخ الاحتياطي:";
            this.panelCleanup.Appearance.BackColor = System.Drawing.Color.White;
            this.panelCleanup.Appearance.Options.UseBackColor = true;
            this.panelCleanup.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.panelCleanup.Controls.Add(this.lblBackupCleanup);
            this.panelCleanup.Controls.Add(this.cmbBackupCleanupPeriod);
            this.panelCleanup.Controls.Add(this.btnDeleteOldBackups);
            this.panelCleanup.Location = new System.Drawing.Point(16, 223);
            this.panelCleanup.Name = "panelCleanup";
            this.panelCleanup.Size = new System.Drawing.Size(1244, 46);
            this.panelCleanup.TabIndex = 7;
            this.lblBackupCleanup.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lblBackupCleanup.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblBackupCleanup.Appearance.Options.UseFont = true;
            this.lblBackupCleanup.Location = new System.Drawing.Point(1120, 12);
            this.lblBackupCleanup.Name = "lblBackupCleanup";
            this.lblBackupCleanup.Size = new System.Drawing.Size(85, 23);
            this.lblBackupCleanup.TabIndex = 0;
            this.lblBackupCleanup.Text = "عمر الحذف:";
            this.cmbBackupCleanupPeriod.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.cmbBackupCleanupPeriod.Location = new System.Drawing.Point(950, 6);
            this.cmbBackupCleanupPeriod.Name = "cmbBackupCleanupPeriod";
            this.cmbBackupCleanupPeriod.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F);
            this.cmbBackupCleanupPeriod.Properties.Appearance.Options.UseFont = true;
            this.cmbBackupCleanupPeriod.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.cmbBackupCleanupPeriod.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbBackupCleanupPeriod.Size = new System.Drawing.Size(160, 34);
            this.cmbBackupCleanupPeriod.TabIndex = 1;
            this.btnDeleteOldBackups.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnDeleteOldBackups.Appearance.Font = new System.Drawing.Font("Cairo", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnDeleteOldBackups.Appearance.Options.UseFont = true;
            this.btnDeleteOldBackups.Location = new System.Drawing.Point(806, 6);
            this.btnDeleteOldBackups.Name = "btnDeleteOldBackups";
            this.btnDeleteOldBackups.Size = new System.Drawing.Size(132, 34);
            this.btnDeleteOldBackups.TabIndex = 2;
            this.btnDeleteOldBackups.Text = "حذف القديم";
            this.splitMain.Horizontal = false;
            this.splitMain.Location = new System.Drawing.Point(16, 275);
            this.splitMain.Name = "splitMain";
            this.splitMain.Panel1.Controls.Add(this.groupBackups);
            this.splitMain.Panel1.Text = "Panel1";
            this.splitMain.Panel2.Controls.Add(this.splitBottom);
            this.splitMain.Panel2.Text = "Panel2";
            this.splitMain.Size = new System.Drawing.Size(1244, 415);
            this.splitMain.SplitterPosition = 210;
            this.splitMain.TabIndex = 8;
            this.groupBackups.AppearanceCaption.Font = new System.Drawing.Font("Cairo", 9.5F, System.Drawing.FontStyle.Bold);
            this.groupBackups.AppearanceCaption.Options.UseFont = true;
            this.groupBackups.Controls.Add(this.gcBackups);
            this.groupBackups.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBackups.Location = new System.Drawing.Point(0, 0);
            this.groupBackups.Name = "groupBackups";
            this.groupBackups.Size = new System.Drawing.Size(1244, 210);
            this.groupBackups.TabIndex = 0;
            this.groupBackups.Text = "نسخ احتياطية متاحة";
            this.gcBackups.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcBackups.Location = new System.Drawing.Point(2, 29);
            this.gcBackups.MainView = this.gvBackups;
            this.gcBackups.Name = "gcBackups";
            this.gcBackups.Size = new System.Drawing.Size(1240, 179);
            this.gcBackups.TabIndex = 0;
            this.gcBackups.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvBackups });
            this.gvBackups.GridControl = this.gcBackups;
            this.gvBackups.Name = "gvBackups";
            this.gvBackups.OptionsBehavior.Editable = false;
            this.gvBackups.OptionsBehavior.ReadOnly = true;
            this.gvBackups.OptionsClipboard.AllowCopy = DevExpress.Utils.DefaultBoolean.True;
            this.gvBackups.OptionsClipboard.CopyColumnHeaders = DevExpress.Utils.DefaultBoolean.False;
            this.gvBackups.OptionsSelection.MultiSelect = true;
            this.gvBackups.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CellSelect;
            this.gvBackups.OptionsView.ShowGroupPanel = false;
            this.splitBottom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitBottom.Location = new System.Drawing.Point(0, 0);
            this.splitBottom.Name = "splitBottom";
            this.splitBottom.Panel1.Controls.Add(this.groupDetails);
            this.splitBottom.Panel1.Controls.Add(this.groupOperations);
            this.splitBottom.Panel1.Text = "Panel1";
            this.splitBottom.Panel2.Controls.Add(this.groupHistory);
            this.splitBottom.Panel2.Text = "Panel2";
            this.splitBottom.Size = new System.Drawing.Size(1244, 189);
            this.splitBottom.SplitterPosition = 420;
            this.splitBottom.TabIndex = 0;
            this.groupDetails.AppearanceCaption.Font = new System.Drawing.Font("Cairo", 9.5F, System.Drawing.FontStyle.Bold);
            this.groupDetails.AppearanceCaption.Options.UseFont = true;
            this.groupDetails.Controls.Add(this.memoBackupDetails);
            this.groupDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupDetails.Location = new System.Drawing.Point(0, 0);
            this.groupDetails.Name = "groupDetails";
            this.groupDetails.Size = new System.Drawing.Size(420, 92);
            this.groupDetails.TabIndex = 0;
            this.groupDetails.Text = "تفاصيل النسخة المحددة";
            this.memoBackupDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.memoBackupDetails.Location = new System.Drawing.Point(2, 29);
            this.memoBackupDetails.Name = "memoBackupDetails";
            this.memoBackupDetails.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 8.75F);
            this.memoBackupDetails.Properties.Appearance.Options.UseFont = true;
            this.memoBackupDetails.Properties.ReadOnly = true;
            this.memoBackupDetails.Size = new System.Drawing.Size(416, 61);
            this.memoBackupDetails.TabIndex = 0;
            this.groupHistory.AppearanceCaption.Font = new System.Drawing.Font("Cairo", 9.5F, System.Drawing.FontStyle.Bold);
            this.groupHistory.AppearanceCaption.Options.UseFont = true;
            this.groupHistory.Controls.Add(this.gcHistory);
            this.groupHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupHistory.Location = new System.Drawing.Point(0, 0);
            this.groupHistory.Name = "groupHistory";
            this.groupHistory.Size = new System.Drawing.Size(808, 189);
            this.groupHistory.TabIndex = 0;
            this.groupHistory.Text = "سجل النسخ والاستعادة";
            this.gcHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcHistory.Location = new System.Drawing.Point(2, 29);
            this.gcHistory.MainView = this.gvHistory;
            this.gcHistory.Name = "gcHistory";
            this.gcHistory.Size = new System.Drawing.Size(804, 158);
            this.gcHistory.TabIndex = 0;
            this.gcHistory.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvHistory });
            this.gvHistory.GridControl = this.gcHistory;
            this.gvHistory.Name = "gvHistory";
            this.gvHistory.OptionsBehavior.Editable = false;
            this.gvHistory.OptionsBehavior.ReadOnly = true;
            this.gvHistory.OptionsClipboard.AllowCopy = DevExpress.Utils.DefaultBoolean.True;
            this.gvHistory.OptionsClipboard.CopyColumnHeaders = DevExpress.Utils.DefaultBoolean.False;
            this.gvHistory.OptionsSelection.MultiSelect = true;
            this.gvHistory.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CellSelect;
            this.gvHistory.OptionsView.ShowGroupPanel = false;
            this.groupOperations.AppearanceCaption.Font = new System.Drawing.Font("Cairo", 9.5F, System.Drawing.FontStyle.Bold);
            this.groupOperations.AppearanceCaption.Options.UseFont = true;
            this.groupOperations.Controls.Add(this.gcOperations);
            this.groupOperations.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.groupOperations.Location = new System.Drawing.Point(0, 92);
            this.groupOperations.Name = "groupOperations";
            this.groupOperations.Size = new System.Drawing.Size(420, 97);
            this.groupOperations.TabIndex = 1;
            this.groupOperations.Text = "العمليات الجارية";
            this.gcOperations.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcOperations.Location = new System.Drawing.Point(2, 29);
            this.gcOperations.MainView = this.gvOperations;
            this.gcOperations.Name = "gcOperations";
            this.gcOperations.Size = new System.Drawing.Size(416, 66);
            this.gcOperations.TabIndex = 0;
            this.gcOperations.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvOperations });
            this.gvOperations.GridControl = this.gcOperations;
            this.gvOperations.Name = "gvOperations";
            this.gvOperations.OptionsBehavior.Editable = false;
            this.gvOperations.OptionsBehavior.ReadOnly = true;
            this.gvOperations.OptionsClipboard.AllowCopy = DevExpress.Utils.DefaultBoolean.True;
            this.gvOperations.OptionsClipboard.CopyColumnHeaders = DevExpress.Utils.DefaultBoolean.False;
            this.gvOperations.OptionsSelection.MultiSelect = true;
            this.gvOperations.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.CellSelect;
            this.gvOperations.OptionsView.ShowGroupPanel = false;
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { this.itemHeader, this.itemActions, this.itemInfo, this.itemCleanup, this.itemSplit });
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1276, 706);
            this.Root.TextVisible = false;
            this.itemHeader.Control = this.panelHeader;
            this.itemHeader.Location = new System.Drawing.Point(0, 0);
            this.itemHeader.MaxSize = new System.Drawing.Size(0, 61);
            this.itemHeader.MinSize = new System.Drawing.Size(7, 61);
            this.itemHeader.Name = "itemHeader";
            this.itemHeader.Size = new System.Drawing.Size(1250, 61);
            this.itemHeader.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.itemHeader.TextSize = new System.Drawing.Size(0, 0);
            this.itemHeader.TextVisible = false;
            this.itemActions.Control = this.panelActions;
            this.itemActions.Location = new System.Drawing.Point(0, 61);
            this.itemActions.MaxSize = new System.Drawing.Size(0, 64);
            this.itemActions.MinSize = new System.Drawing.Size(104, 64);
            this.itemActions.Name = "itemActions";
            this.itemActions.Size = new System.Drawing.Size(1250, 64);
            this.itemActions.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.itemActions.TextSize = new System.Drawing.Size(0, 0);
            this.itemActions.TextVisible = false;
            this.itemInfo.Control = this.panelInfo;
            this.itemInfo.Location = new System.Drawing.Point(0, 125);
            this.itemInfo.MaxSize = new System.Drawing.Size(0, 82);
            this.itemInfo.MinSize = new System.Drawing.Size(104, 82);
            this.itemInfo.Name = "itemInfo";
            this.itemInfo.Size = new System.Drawing.Size(1250, 82);
            this.itemInfo.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.itemInfo.TextSize = new System.Drawing.Size(0, 0);
            this.itemInfo.TextVisible = false;
            this.itemCleanup.Control = this.panelCleanup;
            this.itemCleanup.Location = new System.Drawing.Point(0, 207);
            this.itemCleanup.MaxSize = new System.Drawing.Size(0, 52);
            this.itemCleanup.MinSize = new System.Drawing.Size(104, 52);
            this.itemCleanup.Name = "itemCleanup";
            this.itemCleanup.Size = new System.Drawing.Size(1250, 52);
            this.itemCleanup.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.itemCleanup.TextSize = new System.Drawing.Size(0, 0);
            this.itemCleanup.TextVisible = false;
            this.itemSplit.Control = this.splitMain;
            this.itemSplit.Location = new System.Drawing.Point(0, 259);
            this.itemSplit.Name = "itemSplit";
            this.itemSplit.Size = new System.Drawing.Size(1250, 421);
            this.itemSplit.TextSize = new System.Drawing.Size(0, 0);
            this.itemSplit.TextVisible = false;
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1280, 800);
            this.Name = "FrmDatabaseBackupRestoreCenter";
            this.Text = "مركز النسخ الاحتياطي والاستعادة";
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutMain)).EndInit();
            this.layoutMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelHeader)).EndInit();
            this.panelHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelActions)).EndInit();
            this.panelActions.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelInfo)).EndInit();
            this.panelInfo.ResumeLayout(false);
            this.panelInfo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtBackupFolder.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelCleanup)).EndInit();
            this.panelCleanup.ResumeLayout(false);
            this.panelCleanup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbBackupCleanupPeriod.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).EndInit();
            this.splitMain.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).EndInit();
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.groupBackups)).EndInit();
            this.groupBackups.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcBackups)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvBackups)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel1)).EndInit();
            this.splitBottom.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom.Panel2)).EndInit();
            this.splitBottom.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom)).EndInit();
            this.splitBottom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.groupDetails)).EndInit();
            this.groupDetails.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.memoBackupDetails.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupHistory)).EndInit();
            this.groupHistory.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcHistory)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvHistory)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupOperations)).EndInit();
            this.groupOperations.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcOperations)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvOperations)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemHeader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemActions)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemInfo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemCleanup)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.itemSplit)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        
        private void OpenHealthCenter()
        {
            // Always builds a new instance; ShowChildForm decides whether it is shown, reused
            // instead, or disposed.
            ShowChildForm(new FrmDatabaseMaintenanceCenter());
        }

        private void FrmDatabaseBackupRestoreCenter_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Clears Child before disposing the host, then sets the field to null so a second
            // FormClosed call does nothing.
            if (_wpfHost != null)
            {
                _wpfHost.Child = null;
                _wpfHost.Dispose();
                _wpfHost = null;
            }
        }
    }
}
