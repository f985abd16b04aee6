using System;
using DevExpress.XtraBars;
namespace RalveDor.AppForms.Partner
{
    partial class FrmUnits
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmUnits));
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.TxtUnitName = new DevExpress.XtraEditors.TextEdit();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.LycName = new DevExpress.XtraLayout.LayoutControlItem();
            this.BgwLoad = new System.ComponentModel.BackgroundWorker();
            this.BgwSave = new System.ComponentModel.BackgroundWorker();
            this.BgwEdit = new System.ComponentModel.BackgroundWorker();
            this.barButtonItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItem2 = new DevExpress.XtraBars.BarButtonItem();
            this.BtnNw = new DevExpress.XtraBars.BarButtonItem();
            this.BtnFakeSave = new DevExpress.XtraBars.BarButtonItem();
            this.BgwDelete = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            this.PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TxtUnitName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycName)).BeginInit();
            this.SuspendLayout();
            // 
            // PnlMain
            // 
            this.PnlMain.Controls.Add(this.layoutControl1);
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.PnlMain.Size = new System.Drawing.Size(1834, 976);
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(6, 6);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(1468, 960);
            this.Gc.TabIndex = 0;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.DetailHeight = 400;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.RowAutoHeight = true;
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.TxtUnitName);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(2, 2);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1830, 972);
            this.layoutControl1.TabIndex = 1;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // TxtUnitName
            // 
            this.TxtUnitName.Location = new System.Drawing.Point(1486, 12);
            this.TxtUnitName.Name = "TxtUnitName";
            this.TxtUnitName.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtUnitName.Properties.Appearance.Options.UseFont = true;
            this.TxtUnitName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtUnitName.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtUnitName.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtUnitName.Size = new System.Drawing.Size(226, 38);
            this.TxtUnitName.StyleController = this.layoutControl1;
            this.TxtUnitName.TabIndex = 4;
            this.TxtUnitName.EditValueChanged += new System.EventHandler(this.TxtUnitName_EditValueChanged);
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.emptySpaceItem1,
            this.layoutControlGroup1});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1830, 972);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.Gc;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(1474, 966);
            this.layoutControlItem1.TextVisible = false;
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.Location = new System.Drawing.Point(1474, 56);
            this.emptySpaceItem1.MaxSize = new System.Drawing.Size(350, 0);
            this.emptySpaceItem1.MinSize = new System.Drawing.Size(350, 11);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(350, 910);
            this.emptySpaceItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.LycName});
            this.layoutControlGroup1.Location = new System.Drawing.Point(1474, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.layoutControlGroup1.Size = new System.Drawing.Size(350, 56);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // LycName
            // 
            this.LycName.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LycName.AppearanceItemCaption.Options.UseFont = true;
            this.LycName.Control = this.TxtUnitName;
            this.LycName.Location = new System.Drawing.Point(0, 0);
            this.LycName.Name = "LycName";
            this.LycName.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.LycName.Size = new System.Drawing.Size(336, 42);
            this.LycName.Text = "اسم الوحدة";
            // 
            // BgwLoad
            // 
            this.BgwLoad.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwLoad_DoWork);
            this.BgwLoad.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwLoad_RunWorkerCompleted);
            // 
            // BgwSave
            // 
            this.BgwSave.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwSave_DoWork);
            this.BgwSave.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwSave_RunWorkerCompleted);
            // 
            // BgwEdit
            // 
            this.BgwEdit.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwEdit_DoWork);
            this.BgwEdit.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwEdit_RunWorkerCompleted);
            // 
            // barButtonItem1
            // 
            this.barButtonItem1.Name = "barButtonItem1";
            // 
            // barButtonItem2
            // 
            this.barButtonItem2.Caption = "الجديد";
            this.barButtonItem2.Id = 10;
            this.barButtonItem2.Name = "barButtonItem2";
            // 
            // BtnNw
            // 
            this.BtnNw.Caption = "الجديد";
            this.BtnNw.Id = 11;
            this.BtnNw.ImageOptions.SvgImage = ((DevExpress.Utils.Svg.SvgImage)(resources.GetObject("BtnNw.ImageOptions.SvgImage")));
            this.BtnNw.Name = "BtnNw";
            this.BtnNw.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.BtnNw_ItemClick);
            // 
            // BtnFakeSave
            // 
            this.BtnFakeSave.Caption = "تحديث";
            this.BtnFakeSave.Id = 5;
            this.BtnFakeSave.Name = "BtnFakeSave";
            this.BtnFakeSave.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            // 
            // BgwDelete
            // 
            this.BgwDelete.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwDelete_DoWork);
            this.BgwDelete.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwDelete_RunWorkerCompleted);
            // 
            // FrmUnits
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1834, 1066);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.IconOptions.SvgImage = ((DevExpress.Utils.Svg.SvgImage)(resources.GetObject("FrmUnits.IconOptions.SvgImage")));
            this.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.MaximizeBox = false;
            this.Name = "FrmUnits";
            this.Text = "FrmUnits";
            this.Load += new System.EventHandler(this.FrmUnits_Load);
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.TxtUnitName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycName)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
        private DevExpress.XtraEditors.TextEdit TxtUnitName;
        private DevExpress.XtraLayout.LayoutControlItem LycName;
        private System.ComponentModel.BackgroundWorker BgwLoad;
        private System.ComponentModel.BackgroundWorker BgwSave;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private System.ComponentModel.BackgroundWorker BgwEdit;
        private BarButtonItem barButtonItem1;
        private BarButtonItem barButtonItem2;
        private BarButtonItem BtnNw;
        private BarButtonItem BtnFakeSave;
        private System.ComponentModel.BackgroundWorker BgwDelete;
    }
}
