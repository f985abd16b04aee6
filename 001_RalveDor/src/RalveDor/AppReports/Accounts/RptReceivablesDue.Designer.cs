namespace RalveDor.AppReports.Accounts
{
    partial class RptReceivablesDue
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

        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            this.TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            this.LkpAcc = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.ChkOnlyOverdue = new DevExpress.XtraEditors.CheckEdit();
            this.SpnDays = new DevExpress.XtraEditors.SpinEdit();
            this.BtnExportPdf = new DevExpress.XtraEditors.SimpleButton();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpAcc.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkOnlyOverdue.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnDays.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.BtnExport);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Controls.Add(this.TxtDateFrom);
            this.layoutControl1.Controls.Add(this.TxtDateTo);
            this.layoutControl1.Controls.Add(this.LkpAcc);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.ChkOnlyOverdue);
            this.layoutControl1.Controls.Add(this.SpnDays);
            this.layoutControl1.Controls.Add(this.BtnExportPdf);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = Localization2.UiStrings.Hr();
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = Localization2.UiStrings.Hr();
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(257, 88);
            this.BtnExport.Name = Localization2.UiStrings.cUA();
            this.BtnExport.Size = new System.Drawing.Size(241, 30);
            this.BtnExport.StyleController = this.layoutControl1;
            this.BtnExport.TabIndex = 37;
            this.BtnExport.Text = Localization2.UiStrings.aLy();
            this.BtnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(504, 88);
            this.BtnPrint.Name = Localization2.UiStrings.cUb();
            this.BtnPrint.Size = new System.Drawing.Size(271, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 7;
            this.BtnPrint.Text = Localization2.UiStrings.ajY();
            this.BtnPrint.Click += new System.EventHandler(this.BtnPrint_Click);
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 152);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = Localization2.UiStrings.cUG();
            this.Gc.Size = new System.Drawing.Size(967, 583);
            this.Gc.TabIndex = 8;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("Cairo", 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font("Cairo", 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = Localization2.UiStrings.cUg();
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new System.Drawing.Point(257, 44);
            this.TxtDateFrom.Name = Localization2.UiStrings.cnR();
            this.TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Size = new System.Drawing.Size(176, 38);
            this.TxtDateFrom.StyleController = this.layoutControl1;
            this.TxtDateFrom.TabIndex = 4;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new System.Drawing.Point(22, 44);
            this.TxtDateTo.Name = Localization2.UiStrings.cnt();
            this.TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Size = new System.Drawing.Size(164, 38);
            this.TxtDateTo.StyleController = this.layoutControl1;
            this.TxtDateTo.TabIndex = 5;
            // 
            // LkpAcc
            // 
            this.LkpAcc.Location = new System.Drawing.Point(781, 44);
            this.LkpAcc.Name = Localization2.UiStrings.Dca();
            this.LkpAcc.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.LkpAcc.Properties.Appearance.Options.UseFont = true;
            this.LkpAcc.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpAcc.Properties.NullText = "اسم الحساب";
            this.LkpAcc.Properties.PopupView = this.gridLookUpEdit1View;
            this.LkpAcc.Size = new System.Drawing.Size(135, 38);
            this.LkpAcc.StyleController = this.layoutControl1;
            this.LkpAcc.TabIndex = 0;
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = Localization2.UiStrings.cUd();
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(781, 88);
            this.BtnLoad.Name = Localization2.UiStrings.cUa();
            this.BtnLoad.Size = new System.Drawing.Size(200, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 6;
            this.BtnLoad.Text = Localization2.UiStrings.cUB();
            this.BtnLoad.Click += new System.EventHandler(this.BtnLoad_Click);
            // 
            // ChkOnlyOverdue
            // 
            this.ChkOnlyOverdue.Location = new System.Drawing.Point(504, 44);
            this.ChkOnlyOverdue.Name = Localization2.UiStrings.dUE();
            this.ChkOnlyOverdue.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.ChkOnlyOverdue.Properties.Appearance.Options.UseFont = true;
            this.ChkOnlyOverdue.Properties.AutoHeight = false;
            this.ChkOnlyOverdue.Properties.Caption = Localization2.UiStrings.dUe();
            this.ChkOnlyOverdue.Size = new System.Drawing.Size(94, 38);
            this.ChkOnlyOverdue.StyleController = this.layoutControl1;
            this.ChkOnlyOverdue.TabIndex = 3;
            // 
            // SpnDays
            // 
            this.SpnDays.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.SpnDays.Location = new System.Drawing.Point(604, 44);
            this.SpnDays.Name = Localization2.UiStrings.dUF();
            this.SpnDays.Properties.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.SpnDays.Properties.Appearance.Options.UseFont = true;
            this.SpnDays.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.SpnDays.Size = new System.Drawing.Size(70, 38);
            this.SpnDays.StyleController = this.layoutControl1;
            this.SpnDays.TabIndex = 2;
            // 
            // BtnExportPdf
            // 
            this.BtnExportPdf.Appearance.Font = new System.Drawing.Font("Cairo", 9F);
            this.BtnExportPdf.Appearance.Options.UseFont = true;
            this.BtnExportPdf.Location = new System.Drawing.Point(22, 88);
            this.BtnExportPdf.Name = Localization2.UiStrings.cZf();
            this.BtnExportPdf.Size = new System.Drawing.Size(229, 30);
            this.BtnExportPdf.StyleController = this.layoutControl1;
            this.BtnExportPdf.TabIndex = 33;
            this.BtnExportPdf.Text = Localization2.UiStrings.cZG();
            this.BtnExportPdf.Click += new System.EventHandler(this.BtnPdf_Click);
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItem7});
            this.Root.Name = Localization2.UiStrings.hb();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font("Cairo", 9F);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font("Cairo", 9F);
            this.layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Light;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem6,
            this.layoutControlItem2,
            this.layoutControlItem3,
            this.layoutControlItem4,
            this.layoutControlItem9,
            this.layoutControlItem5,
            this.layoutControlItem8,
            this.layoutControlItem10});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = Localization2.UiStrings.jH();
            this.layoutControlGroup1.Size = new System.Drawing.Size(997, 134);
            this.layoutControlGroup1.Text = Localization2.UiStrings.cUE();
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.TxtDateFrom;
            this.layoutControlItem1.Location = new System.Drawing.Point(235, 0);
            this.layoutControlItem1.Name = Localization2.UiStrings.hC();
            this.layoutControlItem1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem1.Size = new System.Drawing.Size(247, 44);
            this.layoutControlItem1.Text = Localization2.UiStrings.cUF();
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnLoad;
            this.layoutControlItem6.Location = new System.Drawing.Point(759, 44);
            this.layoutControlItem6.Name = Localization2.UiStrings.hG();
            this.layoutControlItem6.Size = new System.Drawing.Size(206, 36);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.TxtDateTo;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem2.Name = Localization2.UiStrings.hE();
            this.layoutControlItem2.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem2.Size = new System.Drawing.Size(235, 44);
            this.layoutControlItem2.Text = Localization2.UiStrings.cUf();
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.LkpAcc;
            this.layoutControlItem3.Location = new System.Drawing.Point(759, 0);
            this.layoutControlItem3.Name = Localization2.UiStrings.hf();
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem3.Size = new System.Drawing.Size(206, 44);
            this.layoutControlItem3.Text = Localization2.UiStrings.UG();
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.ChkOnlyOverdue;
            this.layoutControlItem4.Location = new System.Drawing.Point(482, 0);
            this.layoutControlItem4.Name = Localization2.UiStrings.he();
            this.layoutControlItem4.Size = new System.Drawing.Size(100, 44);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.SpnDays;
            this.layoutControlItem9.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem9.CustomizationFormText = Localization2.UiStrings.hH();
            this.layoutControlItem9.Location = new System.Drawing.Point(582, 0);
            this.layoutControlItem9.Name = Localization2.UiStrings.hh();
            this.layoutControlItem9.Size = new System.Drawing.Size(177, 44);
            this.layoutControlItem9.Text = Localization2.UiStrings.dUf();
            this.layoutControlItem9.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem9.TextToControlDistance = 16;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.Control = this.BtnExport;
            this.layoutControlItem5.Location = new System.Drawing.Point(235, 44);
            this.layoutControlItem5.Name = Localization2.UiStrings.hc();
            this.layoutControlItem5.Size = new System.Drawing.Size(247, 36);
            this.layoutControlItem5.TextVisible = false;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.BtnPrint;
            this.layoutControlItem8.Location = new System.Drawing.Point(482, 44);
            this.layoutControlItem8.Name = Localization2.UiStrings.hH();
            this.layoutControlItem8.Size = new System.Drawing.Size(277, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.BtnExportPdf;
            this.layoutControlItem10.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem10.CustomizationFormText = Localization2.UiStrings.he();
            this.layoutControlItem10.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem10.Name = Localization2.UiStrings.hD();
            this.layoutControlItem10.Size = new System.Drawing.Size(235, 36);
            this.layoutControlItem10.Text = Localization2.UiStrings.he();
            this.layoutControlItem10.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 134);
            this.layoutControlItem7.Name = Localization2.UiStrings.hg();
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new System.Drawing.Size(997, 613);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptReceivablesDue
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = Localization2.UiStrings.aHU();
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Localization2.UiStrings.dUG();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpAcc.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkOnlyOverdue.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnDays.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }

        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraEditors.GridLookUpEdit LkpAcc;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraEditors.CheckEdit ChkOnlyOverdue;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraEditors.SpinEdit SpnDays;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraEditors.SimpleButton BtnExportPdf;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
    }
}
