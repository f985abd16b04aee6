using System;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;

namespace RalveDor.AppForms.Partner
{
    partial class FrmStore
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmStore));
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.ChDefultStore = new DevExpress.XtraEditors.CheckEdit();
            this.TxtStoreName = new DevExpress.XtraEditors.TextEdit();
            this.TxtStroeAddress = new DevExpress.XtraEditors.TextEdit();
            this.TxtStorePhone = new DevExpress.XtraEditors.TextEdit();
            this.TxtStoreKeeperName = new DevExpress.XtraEditors.TextEdit();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.LycName = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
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
            ((System.ComponentModel.ISupportInitialize)(this.ChDefultStore.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStoreName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStroeAddress.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStorePhone.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStoreKeeperName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycName)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            this.SuspendLayout();
            // 
            // PnlMain
            // 
            this.PnlMain.Controls.Add(this.layoutControl1);
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.PnlMain.Size = new System.Drawing.Size(1834, 976);
            // 
            // Gc.EmbeddedNavigator
            // 
            this.Gc.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Gc.Location = new System.Drawing.Point(6, 6);
            this.Gc.MainView = this.Gv;
            this.Gc.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(1410, 960);
            this.Gc.TabIndex = 0;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.DetailHeight = 431;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsEditForm.PopupEditFormWidth = 933;
            this.Gv.OptionsView.RowAutoHeight = true;
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.ChDefultStore);
            this.layoutControl1.Controls.Add(this.TxtStoreName);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtStroeAddress);
            this.layoutControl1.Controls.Add(this.TxtStorePhone);
            this.layoutControl1.Controls.Add(this.TxtStoreKeeperName);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(2, 2);
            this.layoutControl1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1830, 972);
            this.layoutControl1.TabIndex = 1;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // ChDefultStore
            // 
            this.ChDefultStore.Location = new System.Drawing.Point(1429, 181);
            this.ChDefultStore.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.ChDefultStore.Name = "ChDefultStore";
            this.ChDefultStore.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.ChDefultStore.Properties.Appearance.Options.UseFont = true;
            this.ChDefultStore.Properties.Caption = "اختيار كمخزن رئيسي";
            this.ChDefultStore.Size = new System.Drawing.Size(388, 27);
            this.ChDefultStore.StyleController = this.layoutControl1;
            this.ChDefultStore.TabIndex = 8;
            // 
            // TxtStoreName
            // 
            this.TxtStoreName.AllowDrop = true;
            this.TxtStoreName.Location = new System.Drawing.Point(1428, 12);
            this.TxtStoreName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtStoreName.Name = "TxtStoreName";
            this.TxtStoreName.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.TxtStoreName.Properties.Appearance.Options.UseFont = true;
            this.TxtStoreName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtStoreName.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtStoreName.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtStoreName.Size = new System.Drawing.Size(295, 38);
            this.TxtStoreName.StyleController = this.layoutControl1;
            this.TxtStoreName.TabIndex = 4;
            this.TxtStoreName.EditValueChanged += new System.EventHandler(this.TxtStoreName_EditValueChanged);
            // 
            // TxtStroeAddress
            // 
            this.TxtStroeAddress.Location = new System.Drawing.Point(1428, 54);
            this.TxtStroeAddress.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtStroeAddress.Name = "TxtStroeAddress";
            this.TxtStroeAddress.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.TxtStroeAddress.Properties.Appearance.Options.UseFont = true;
            this.TxtStroeAddress.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtStroeAddress.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtStroeAddress.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtStroeAddress.Size = new System.Drawing.Size(295, 38);
            this.TxtStroeAddress.StyleController = this.layoutControl1;
            this.TxtStroeAddress.TabIndex = 4;
            // 
            // TxtStorePhone
            // 
            this.TxtStorePhone.Location = new System.Drawing.Point(1428, 138);
            this.TxtStorePhone.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtStorePhone.Name = "TxtStorePhone";
            this.TxtStorePhone.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.TxtStorePhone.Properties.Appearance.Options.UseFont = true;
            this.TxtStorePhone.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtStorePhone.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtStorePhone.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtStorePhone.Size = new System.Drawing.Size(295, 38);
            this.TxtStorePhone.StyleController = this.layoutControl1;
            this.TxtStorePhone.TabIndex = 4;
            // 
            // TxtStoreKeeperName
            // 
            this.TxtStoreKeeperName.Location = new System.Drawing.Point(1428, 96);
            this.TxtStoreKeeperName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtStoreKeeperName.Name = "TxtStoreKeeperName";
            this.TxtStoreKeeperName.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.TxtStoreKeeperName.Properties.Appearance.Options.UseFont = true;
            this.TxtStoreKeeperName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtStoreKeeperName.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtStoreKeeperName.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtStoreKeeperName.Size = new System.Drawing.Size(295, 38);
            this.TxtStoreKeeperName.StyleController = this.layoutControl1;
            this.TxtStoreKeeperName.TabIndex = 4;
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
            this.layoutControlItem1.Size = new System.Drawing.Size(1416, 966);
            this.layoutControlItem1.TextVisible = false;
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.Location = new System.Drawing.Point(1416, 215);
            this.emptySpaceItem1.MaxSize = new System.Drawing.Size(408, 0);
            this.emptySpaceItem1.MinSize = new System.Drawing.Size(408, 13);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(408, 751);
            this.emptySpaceItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.LycName,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem2,
            this.layoutControlItem6});
            this.layoutControlGroup1.Location = new System.Drawing.Point(1416, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.layoutControlGroup1.Size = new System.Drawing.Size(408, 215);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // LycName
            // 
            this.LycName.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.LycName.AppearanceItemCaption.Options.UseFont = true;
            this.LycName.Control = this.TxtStoreName;
            this.LycName.Location = new System.Drawing.Point(0, 0);
            this.LycName.Name = "LycName";
            this.LycName.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.LycName.Size = new System.Drawing.Size(394, 42);
            this.LycName.Text = "إسم المخزن:";
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.layoutControlItem3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem3.Control = this.TxtStroeAddress;
            this.layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = "السعر";
            this.layoutControlItem3.Location = new System.Drawing.Point(0, 42);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.layoutControlItem3.Size = new System.Drawing.Size(394, 42);
            this.layoutControlItem3.Text = "العنوان";
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.layoutControlItem4.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem4.Control = this.TxtStorePhone;
            this.layoutControlItem4.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem4.CustomizationFormText = "السعر";
            this.layoutControlItem4.Location = new System.Drawing.Point(0, 126);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.layoutControlItem4.Size = new System.Drawing.Size(394, 42);
            this.layoutControlItem4.Text = "الهاتف";
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.layoutControlItem2.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem2.Control = this.ChDefultStore;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 168);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(394, 33);
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.layoutControlItem6.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem6.Control = this.TxtStoreKeeperName;
            this.layoutControlItem6.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem6.CustomizationFormText = "السعر";
            this.layoutControlItem6.Location = new System.Drawing.Point(0, 84);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.layoutControlItem6.Size = new System.Drawing.Size(394, 42);
            this.layoutControlItem6.Text = "الصراف:";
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
            this.barButtonItem2.Caption = "فتح شاشة الصرف";
            this.barButtonItem2.Id = 10;
            this.barButtonItem2.Name = "barButtonItem2";
            // 
            // BtnNw
            // 
            this.BtnNw.Caption = "فتح شاشة الصرف";
            this.BtnNw.Id = 11;
            this.BtnNw.ImageOptions.SvgImage = ((DevExpress.Utils.Svg.SvgImage)(resources.GetObject("BtnNw.ImageOptions.SvgImage")));
            this.BtnNw.Name = "BtnNw";
            this.BtnNw.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.BtnNw_ItemClick);
            // 
            // BtnFakeSave
            // 
            this.BtnFakeSave.Caption = "حفظ";
            this.BtnFakeSave.Id = 5;
            this.BtnFakeSave.Name = "BtnFakeSave";
            this.BtnFakeSave.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            // 
            // BgwDelete
            // 
            this.BgwDelete.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BgwDelete_DoWork);
            this.BgwDelete.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BgwDelete_RunWorkerCompleted);
            // 
            // FrmStore
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1834, 1066);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.IconOptions.SvgImage = ((DevExpress.Utils.Svg.SvgImage)(resources.GetObject("FrmStore.IconOptions.SvgImage")));
            this.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.MaximizeBox = false;
            this.Name = "FrmStore";
            this.Text = "المخازن";
            this.Load += new System.EventHandler(this.FrmStore_Load);
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ChDefultStore.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStoreName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStroeAddress.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStorePhone.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtStoreKeeperName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycName)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private GridControl Gc;
        private GridView Gv;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private LayoutControlItem layoutControlItem1;
        private EmptySpaceItem emptySpaceItem1;
        private TextEdit TxtStoreName;
        private LayoutControlItem LycName;
        private TextEdit TxtStroeAddress;
        private TextEdit TxtStorePhone;
        private TextEdit TxtStoreKeeperName;
        private LayoutControlItem layoutControlItem3;
        private LayoutControlItem layoutControlItem4;
        private LayoutControlItem layoutControlItem6;
        private System.ComponentModel.BackgroundWorker BgwLoad;
        private System.ComponentModel.BackgroundWorker BgwSave;
        private LayoutControlGroup layoutControlGroup1;
        private System.ComponentModel.BackgroundWorker BgwEdit;
        private BarButtonItem barButtonItem1;
        private BarButtonItem barButtonItem2;
        private BarButtonItem BtnNw;
        private BarButtonItem BtnFakeSave;
        private System.ComponentModel.BackgroundWorker BgwDelete;
        private CheckEdit ChDefultStore;
        private LayoutControlItem layoutControlItem2;
    }
}
