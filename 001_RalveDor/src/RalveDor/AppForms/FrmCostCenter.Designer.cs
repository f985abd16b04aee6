namespace RalveDor.AppForms
{
    /// <summary>
    /// The form's designer part (not in the first commit), written from the controls the form's code
    /// uses: a bar of commands, the center's fields, the project panel and the grid of centers.
    /// Captions are the words the form's code gives these fields, else the control's name.
    /// </summary>
    partial class FrmCostCenter
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.barManager1 = new DevExpress.XtraBars.BarManager(this.components);
            this.bar1 = new DevExpress.XtraBars.Bar();
            this.BtnAdd = new DevExpress.XtraBars.BarButtonItem();
            this.BtnSave = new DevExpress.XtraBars.BarButtonItem();
            this.BtnUpdate = new DevExpress.XtraBars.BarButtonItem();
            this.BtnDelete = new DevExpress.XtraBars.BarButtonItem();
            this.BtnSaerch = new DevExpress.XtraBars.BarButtonItem();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.TxtCode = new DevExpress.XtraEditors.TextEdit();
            this.TxtName = new DevExpress.XtraEditors.TextEdit();
            this.CmbType = new DevExpress.XtraEditors.ComboBoxEdit();
            this.LkpParent = new DevExpress.XtraEditors.LookUpEdit();
            this.ChkActive = new DevExpress.XtraEditors.CheckEdit();
            this.ChkAutoCreateProjectAccount = new DevExpress.XtraEditors.CheckEdit();
            this.LblProjectWipHint = new DevExpress.XtraEditors.LabelControl();
            this.PnlProjectDetails = new DevExpress.XtraEditors.PanelControl();
            this.layoutControlProject = new DevExpress.XtraLayout.LayoutControl();
            this.layoutControlGroupProject = new DevExpress.XtraLayout.LayoutControlGroup();
            this.LkpProjectCustomerAccount = new DevExpress.XtraEditors.GridLookUpEdit();
            this.LkpProjectAdvancesAccount = new DevExpress.XtraEditors.GridLookUpEdit();
            this.LkpProjectRevenueAccount = new DevExpress.XtraEditors.GridLookUpEdit();
            this.TxtContractNo = new DevExpress.XtraEditors.TextEdit();
            this.SpnContractValue = new DevExpress.XtraEditors.SpinEdit();
            this.DtProjectStartDate = new DevExpress.XtraEditors.DateEdit();
            this.DtProjectEndDate = new DevExpress.XtraEditors.DateEdit();
            this.CmbProjectStatus = new DevExpress.XtraEditors.ComboBoxEdit();
            this.SpnCompletionPercent = new DevExpress.XtraEditors.SpinEdit();
            this.TxtProjectManager = new DevExpress.XtraEditors.TextEdit();
            this.TxtProjectLocation = new DevExpress.XtraEditors.TextEdit();
            this.MemoProjectNotes = new DevExpress.XtraEditors.MemoEdit();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControlItemProjectAutoCreate = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemProjectHint = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemProjectDetailsPanel = new DevExpress.XtraLayout.LayoutControlItem();
            this.BgwLoad = new System.ComponentModel.BackgroundWorker();
            this.BgwSave = new System.ComponentModel.BackgroundWorker();
            this.BgwEdit = new System.ComponentModel.BackgroundWorker();
            this.BgwDelete = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.barManager1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlProject)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            this.SuspendLayout();
            // 
            // barManager1
            // 
            this.barManager1.Bars.Add(this.bar1);
            this.barManager1.Form = this;
            this.barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.BtnAdd,
            this.BtnSave,
            this.BtnUpdate,
            this.BtnDelete,
            this.BtnSaerch});
            this.barManager1.MaxItemId = 5;
            // 
            // bar1
            // 
            this.bar1.BarName = "Tools";
            this.bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            this.bar1.LinksPersistInfo.Add(new DevExpress.XtraBars.LinkPersistInfo(this.BtnAdd));
            this.bar1.LinksPersistInfo.Add(new DevExpress.XtraBars.LinkPersistInfo(this.BtnSave));
            this.bar1.LinksPersistInfo.Add(new DevExpress.XtraBars.LinkPersistInfo(this.BtnUpdate));
            this.bar1.LinksPersistInfo.Add(new DevExpress.XtraBars.LinkPersistInfo(this.BtnDelete));
            this.bar1.LinksPersistInfo.Add(new DevExpress.XtraBars.LinkPersistInfo(this.BtnSaerch));
            // 
            // BtnAdd .. BtnSaerch
            // 
            this.BtnAdd.Caption = "BtnAdd";
            this.BtnAdd.Id = 0;
            this.BtnAdd.Name = "BtnAdd";
            this.BtnAdd.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.BtnAdd_ItemClick);
            this.BtnSave.Caption = "BtnSave";
            this.BtnSave.Id = 1;
            this.BtnSave.Name = "BtnSave";
            this.BtnUpdate.Caption = "BtnUpdate";
            this.BtnUpdate.Id = 2;
            this.BtnUpdate.Name = "BtnUpdate";
            this.BtnDelete.Caption = "BtnDelete";
            this.BtnDelete.Id = 3;
            this.BtnDelete.Name = "BtnDelete";
            this.BtnDelete.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.BtnDelete_ItemClick);
            this.BtnSaerch.Caption = "BtnSaerch";
            this.BtnSaerch.Id = 4;
            this.BtnSaerch.Name = "BtnSaerch";
            this.BtnSaerch.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.BtnSaerch_ItemClick);
            // 
            // layoutControl1
            // 
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.TabIndex = 0;
            // 
            // Root
            // 
            this.Root.GroupBordersVisible = false;
            this.Root.Name = "Root";
            this.Root.TextVisible = false;
            this.Root.AddItem("الرقم", this.TxtCode);
            this.Root.AddItem("الاسم", this.TxtName);
            this.Root.AddItem("النوع", this.CmbType);
            this.Root.AddItem("LkpParent", this.LkpParent);
            this.Root.AddItem("نشط", this.ChkActive);
            this.layoutControlItemProjectAutoCreate.Control = this.ChkAutoCreateProjectAccount;
            this.layoutControlItemProjectAutoCreate.Name = "layoutControlItemProjectAutoCreate";
            this.layoutControlItemProjectAutoCreate.Text = "ChkAutoCreateProjectAccount";
            this.layoutControlItemProjectHint.Control = this.LblProjectWipHint;
            this.layoutControlItemProjectHint.Name = "layoutControlItemProjectHint";
            this.layoutControlItemProjectHint.TextVisible = false;
            this.layoutControlItemProjectDetailsPanel.Control = this.PnlProjectDetails;
            this.layoutControlItemProjectDetailsPanel.Name = "layoutControlItemProjectDetailsPanel";
            this.layoutControlItemProjectDetailsPanel.TextVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItemProjectAutoCreate,
            this.layoutControlItemProjectHint,
            this.layoutControlItemProjectDetailsPanel});
            this.Root.AddItem(string.Empty, this.Gc).TextVisible = false;
            // 
            // TxtCode, TxtName, CmbType, LkpParent, ChkActive, ChkAutoCreateProjectAccount, LblProjectWipHint
            // 
            this.TxtCode.Name = "TxtCode";
            this.TxtName.Name = "TxtName";
            this.CmbType.Name = "CmbType";
            this.LkpParent.Name = "LkpParent";
            this.ChkActive.Name = "ChkActive";
            this.ChkAutoCreateProjectAccount.Name = "ChkAutoCreateProjectAccount";
            this.LblProjectWipHint.Name = "LblProjectWipHint";
            this.LblProjectWipHint.Size = new System.Drawing.Size(400, 20);
            // 
            // PnlProjectDetails
            // 
            this.PnlProjectDetails.Controls.Add(this.layoutControlProject);
            this.PnlProjectDetails.Name = "PnlProjectDetails";
            this.PnlProjectDetails.Size = new System.Drawing.Size(600, 380);
            // 
            // layoutControlProject
            // 
            this.layoutControlProject.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControlProject.Name = "layoutControlProject";
            this.layoutControlProject.Root = this.layoutControlGroupProject;
            this.layoutControlGroupProject.GroupBordersVisible = false;
            this.layoutControlGroupProject.Name = "layoutControlGroupProject";
            this.layoutControlGroupProject.TextVisible = false;
            this.layoutControlGroupProject.AddItem("حساب العميل", this.LkpProjectCustomerAccount);
            this.layoutControlGroupProject.AddItem("حساب الدفعات المقدمة", this.LkpProjectAdvancesAccount);
            this.layoutControlGroupProject.AddItem("LkpProjectRevenueAccount", this.LkpProjectRevenueAccount);
            this.layoutControlGroupProject.AddItem("رقم العقد", this.TxtContractNo);
            this.layoutControlGroupProject.AddItem("قيمة العقد", this.SpnContractValue);
            this.layoutControlGroupProject.AddItem("DtProjectStartDate", this.DtProjectStartDate);
            this.layoutControlGroupProject.AddItem("DtProjectEndDate", this.DtProjectEndDate);
            this.layoutControlGroupProject.AddItem("حالة المشروع", this.CmbProjectStatus);
            this.layoutControlGroupProject.AddItem("نسبة الإنجاز", this.SpnCompletionPercent);
            this.layoutControlGroupProject.AddItem("مدير المشروع", this.TxtProjectManager);
            this.layoutControlGroupProject.AddItem("الموقع", this.TxtProjectLocation);
            this.layoutControlGroupProject.AddItem("ملاحظات", this.MemoProjectNotes);
            this.LkpProjectCustomerAccount.Name = "LkpProjectCustomerAccount";
            this.LkpProjectAdvancesAccount.Name = "LkpProjectAdvancesAccount";
            this.LkpProjectRevenueAccount.Name = "LkpProjectRevenueAccount";
            this.TxtContractNo.Name = "TxtContractNo";
            this.SpnContractValue.Name = "SpnContractValue";
            this.DtProjectStartDate.Name = "DtProjectStartDate";
            this.DtProjectEndDate.Name = "DtProjectEndDate";
            this.CmbProjectStatus.Name = "CmbProjectStatus";
            this.SpnCompletionPercent.Name = "SpnCompletionPercent";
            this.TxtProjectManager.Name = "TxtProjectManager";
            this.TxtProjectLocation.Name = "TxtProjectLocation";
            this.MemoProjectNotes.Name = "MemoProjectNotes";
            this.MemoProjectNotes.Size = new System.Drawing.Size(300, 50);
            // 
            // Gc
            // 
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(900, 320);
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            // 
            // BgwEdit, BgwDelete
            // 
            this.BgwEdit.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwEdit_DoWork);
            this.BgwEdit.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwEdit_RunWorkerCompleted);
            this.BgwDelete.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwDelete_DoWork);
            this.BgwDelete.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwDelete_RunWorkerCompleted);
            // 
            // FrmCostCenter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 760);
            this.Controls.Add(this.layoutControl1);
            this.Name = "FrmCostCenter";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;
            ((System.ComponentModel.ISupportInitialize)(this.barManager1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlProject)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar1;
        private DevExpress.XtraBars.BarButtonItem BtnAdd;
        private DevExpress.XtraBars.BarButtonItem BtnSave;
        private DevExpress.XtraBars.BarButtonItem BtnUpdate;
        private DevExpress.XtraBars.BarButtonItem BtnDelete;
        private DevExpress.XtraBars.BarButtonItem BtnSaerch;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraEditors.TextEdit TxtCode;
        private DevExpress.XtraEditors.TextEdit TxtName;
        private DevExpress.XtraEditors.ComboBoxEdit CmbType;
        private DevExpress.XtraEditors.LookUpEdit LkpParent;
        private DevExpress.XtraEditors.CheckEdit ChkActive;
        private DevExpress.XtraEditors.CheckEdit ChkAutoCreateProjectAccount;
        private DevExpress.XtraEditors.LabelControl LblProjectWipHint;
        private DevExpress.XtraEditors.PanelControl PnlProjectDetails;
        private DevExpress.XtraLayout.LayoutControl layoutControlProject;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroupProject;
        private DevExpress.XtraEditors.GridLookUpEdit LkpProjectCustomerAccount;
        private DevExpress.XtraEditors.GridLookUpEdit LkpProjectAdvancesAccount;
        private DevExpress.XtraEditors.GridLookUpEdit LkpProjectRevenueAccount;
        private DevExpress.XtraEditors.TextEdit TxtContractNo;
        private DevExpress.XtraEditors.SpinEdit SpnContractValue;
        private DevExpress.XtraEditors.DateEdit DtProjectStartDate;
        private DevExpress.XtraEditors.DateEdit DtProjectEndDate;
        private DevExpress.XtraEditors.ComboBoxEdit CmbProjectStatus;
        private DevExpress.XtraEditors.SpinEdit SpnCompletionPercent;
        private DevExpress.XtraEditors.TextEdit TxtProjectManager;
        private DevExpress.XtraEditors.TextEdit TxtProjectLocation;
        private DevExpress.XtraEditors.MemoEdit MemoProjectNotes;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemProjectAutoCreate;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemProjectHint;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemProjectDetailsPanel;
        private System.ComponentModel.BackgroundWorker BgwLoad;
        private System.ComponentModel.BackgroundWorker BgwSave;
        private System.ComponentModel.BackgroundWorker BgwEdit;
        private System.ComponentModel.BackgroundWorker BgwDelete;
    }
}
