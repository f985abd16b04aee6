namespace RalveDor.AppReports.Operations
{
    partial class RptOpsInvoicesByUser
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            PnlTop = new DevExpress.XtraEditors.PanelControl();
            layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            BtnExport = new DevExpress.XtraEditors.SimpleButton();
            LkpPayType = new DevExpress.XtraEditors.GridLookUpEdit();
            gridView2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            LkpUser = new DevExpress.XtraEditors.GridLookUpEdit();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            LkpType = new DevExpress.XtraEditors.GridLookUpEdit();
            gridView3 = new DevExpress.XtraGrid.Views.Grid.GridView();
            TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            layoutControlGroup2 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            Gc = new DevExpress.XtraGrid.GridControl();
            Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            Root = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem15 = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)PnlTop).BeginInit();
            PnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl2).BeginInit();
            layoutControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)LkpPayType.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpUser.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)LkpType.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem9).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem11).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem14).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gc).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Gv).BeginInit();
            ((System.ComponentModel.ISupportInitialize)Root).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem15).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).BeginInit();
            SuspendLayout();

            layoutControl1.Controls.Add(PnlTop);
            layoutControl1.Controls.Add(Gc);
            layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(0, 0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl1.Root = Root;
            layoutControl1.Size = new System.Drawing.Size(1003, 753);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = "layoutControl1";

            PnlTop.Controls.Add(layoutControl2);
            PnlTop.Location = new System.Drawing.Point(6, 6);
            PnlTop.Name = "PnlTop";
            PnlTop.Size = new System.Drawing.Size(991, 138);
            PnlTop.TabIndex = 0;

            layoutControl2.Controls.Add(BtnExport);
            layoutControl2.Controls.Add(LkpPayType);
            layoutControl2.Controls.Add(BtnLoad);
            layoutControl2.Controls.Add(BtnPrint);
            layoutControl2.Controls.Add(LkpUser);
            layoutControl2.Controls.Add(LkpType);
            layoutControl2.Controls.Add(TxtDateFrom);
            layoutControl2.Controls.Add(TxtDateTo);
            layoutControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            layoutControl2.Location = new System.Drawing.Point(2, 2);
            layoutControl2.Name = "layoutControl2";
            layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            layoutControl2.Root = layoutControlGroup2;
            layoutControl2.Size = new System.Drawing.Size(987, 134);
            layoutControl2.TabIndex = 0;
            layoutControl2.Text = "layoutControl2";

            BtnExport.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            BtnExport.Appearance.Options.UseFont = true;
            BtnExport.Location = new System.Drawing.Point(19, 85);
            BtnExport.Name = "BtnExport";
            BtnExport.Size = new System.Drawing.Size(295, 30);
            BtnExport.StyleController = layoutControl2;
            BtnExport.TabIndex = 21;
            BtnExport.Text = "خروجی PDF";
            BtnExport.Click += new System.EventHandler(BtnExport_Click);

            LkpPayType.Location = new System.Drawing.Point(401, 41);
            LkpPayType.Name = "LkpPayType";
            LkpPayType.Properties.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            LkpPayType.Properties.Appearance.Options.UseFont = true;
            LkpPayType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            LkpPayType.Properties.NullText = "";
            LkpPayType.Properties.PopupView = gridView2;
            LkpPayType.Size = new System.Drawing.Size(84, 38);
            LkpPayType.StyleController = layoutControl2;
            LkpPayType.TabIndex = 8;
            LkpPayType.KeyDown += LkpPayType_KeyDown;

            gridView2.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridView2.Name = "gridView2";
            gridView2.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView2.OptionsView.ShowGroupPanel = false;

            BtnLoad.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            BtnLoad.Appearance.Options.UseFont = true;
            BtnLoad.Location = new System.Drawing.Point(653, 85);
            BtnLoad.Name = "BtnLoad";
            BtnLoad.Size = new System.Drawing.Size(315, 30);
            BtnLoad.StyleController = layoutControl2;
            BtnLoad.TabIndex = 7;
            BtnLoad.Text = "فراخوانی اطلاعات";
            BtnLoad.Click += new System.EventHandler(BtnLoad_Click);

            BtnPrint.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            BtnPrint.Appearance.Options.UseFont = true;
            BtnPrint.Location = new System.Drawing.Point(320, 85);
            BtnPrint.Name = "BtnPrint";
            BtnPrint.Size = new System.Drawing.Size(327, 30);
            BtnPrint.StyleController = layoutControl2;
            BtnPrint.TabIndex = 6;
            BtnPrint.Text = "پیش نمایش چاپ";
            BtnPrint.Click += new System.EventHandler(BtnPrint_Click);

            LkpUser.Location = new System.Drawing.Point(19, 41);
            LkpUser.Name = "LkpUser";
            LkpUser.Properties.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            LkpUser.Properties.Appearance.Options.UseFont = true;
            LkpUser.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            LkpUser.Properties.NullText = "";
            LkpUser.Properties.PopupView = gridView1;
            LkpUser.Size = new System.Drawing.Size(187, 38);
            LkpUser.StyleController = layoutControl2;
            LkpUser.TabIndex = 6;

            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridView1.Name = "gridView1";
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = false;

            LkpType.Location = new System.Drawing.Point(266, 41);
            LkpType.Name = "LkpType";
            LkpType.Properties.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            LkpType.Properties.Appearance.Options.UseFont = true;
            LkpType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            LkpType.Properties.NullText = "";
            LkpType.Properties.PopupView = gridView3;
            LkpType.Size = new System.Drawing.Size(100, 38);
            LkpType.StyleController = layoutControl2;
            LkpType.TabIndex = 4;
            LkpType.KeyDown += LkpType_KeyDown;

            gridView3.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridView3.Name = "gridView3";
            gridView3.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView3.OptionsView.ShowGroupPanel = false;

            TxtDateFrom.EditValue = null;
            TxtDateFrom.Location = new System.Drawing.Point(762, 41);
            TxtDateFrom.Name = "TxtDateFrom";
            TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateFrom.Properties.DisplayFormat.FormatString = "";
            TxtDateFrom.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateFrom.Properties.EditFormat.FormatString = "";
            TxtDateFrom.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateFrom.Properties.MaskSettings.Set("mask", "");
            TxtDateFrom.Size = new System.Drawing.Size(160, 38);
            TxtDateFrom.StyleController = layoutControl2;
            TxtDateFrom.TabIndex = 2;

            TxtDateTo.EditValue = null;
            TxtDateTo.Location = new System.Drawing.Point(544, 41);
            TxtDateTo.Name = "TxtDateTo";
            TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font("B Kamran", 9F);
            TxtDateTo.Properties.Appearance.Options.UseFont = true;
            TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            TxtDateTo.Properties.DisplayFormat.FormatString = "";
            TxtDateTo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateTo.Properties.EditFormat.FormatString = "";
            TxtDateTo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            TxtDateTo.Properties.MaskSettings.Set("mask", "");
            TxtDateTo.Size = new System.Drawing.Size(165, 38);
            TxtDateTo.StyleController = layoutControl2;
            TxtDateTo.TabIndex = 2;

            layoutControlGroup2.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup2.GroupBordersVisible = false;
            layoutControlGroup2.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlGroup3 });
            layoutControlGroup2.Name = "Root";
            layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup2.Size = new System.Drawing.Size(987, 134);
            layoutControlGroup2.TextVisible = false;

            layoutControlGroup3.AppearanceGroup.Font = new System.Drawing.Font("B Kamran", 9F);
            layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            layoutControlGroup3.AppearanceItemCaption.Font = new System.Drawing.Font("B Kamran", 9F);
            layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            layoutControlGroup3.GroupStyle = DevExpress.Utils.GroupStyle.Light;
            layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem9, layoutControlItem11, layoutControlItem1, layoutControlItem2, layoutControlItem3, layoutControlItem14, layoutControlItem13, layoutControlItem12 });
            layoutControlGroup3.Location = new System.Drawing.Point(0, 0);
            layoutControlGroup3.Name = "layoutControlGroup1";
            layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            layoutControlGroup3.Size = new System.Drawing.Size(975, 122);
            layoutControlGroup3.Text = "پارامترها";

            layoutControlItem9.Control = LkpType;
            layoutControlItem9.Location = new System.Drawing.Point(247, 0);
            layoutControlItem9.Name = "layoutControlItem4";
            layoutControlItem9.Size = new System.Drawing.Size(135, 44);
            layoutControlItem9.Text = "نوع فاکتور";
            layoutControlItem9.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem9.TextToControlDistance = 5;

            layoutControlItem11.Control = LkpUser;
            layoutControlItem11.Location = new System.Drawing.Point(0, 0);
            layoutControlItem11.Name = "layoutControlItem5";
            layoutControlItem11.Size = new System.Drawing.Size(247, 44);
            layoutControlItem11.Text = "کاربر";
            layoutControlItem11.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem11.TextToControlDistance = 5;

            layoutControlItem1.Control = BtnPrint;
            layoutControlItem1.Location = new System.Drawing.Point(301, 44);
            layoutControlItem1.Name = "layoutControlItem2";
            layoutControlItem1.Size = new System.Drawing.Size(333, 36);
            layoutControlItem1.TextVisible = false;

            layoutControlItem2.Control = LkpPayType;
            layoutControlItem2.Location = new System.Drawing.Point(382, 0);
            layoutControlItem2.Name = "layoutControlItem10";
            layoutControlItem2.Size = new System.Drawing.Size(143, 44);
            layoutControlItem2.Text = "روش پرداخت";

            layoutControlItem3.Control = BtnExport;
            layoutControlItem3.Location = new System.Drawing.Point(0, 44);
            layoutControlItem3.Name = "layoutControlItem3";
            layoutControlItem3.Size = new System.Drawing.Size(301, 36);
            layoutControlItem3.TextVisible = false;

            layoutControlItem14.Control = TxtDateTo;
            layoutControlItem14.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem14.CustomizationFormText = "تا تاریخ";
            layoutControlItem14.Location = new System.Drawing.Point(525, 0);
            layoutControlItem14.Name = "layoutControlItem7";
            layoutControlItem14.Size = new System.Drawing.Size(218, 44);
            layoutControlItem14.Text = "تا تاریخ";
            layoutControlItem14.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem14.TextToControlDistance = 5;

            layoutControlItem13.Control = TxtDateFrom;
            layoutControlItem13.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            layoutControlItem13.CustomizationFormText = "تا تاریخ";
            layoutControlItem13.Location = new System.Drawing.Point(743, 0);
            layoutControlItem13.Name = "layoutControlItem6";
            layoutControlItem13.Size = new System.Drawing.Size(212, 44);
            layoutControlItem13.Text = "تا تاریخ";
            layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            layoutControlItem13.TextToControlDistance = 5;

            layoutControlItem12.Control = BtnLoad;
            layoutControlItem12.Location = new System.Drawing.Point(634, 44);
            layoutControlItem12.Name = "layoutControlItem1";
            layoutControlItem12.Size = new System.Drawing.Size(321, 36);
            layoutControlItem12.TextVisible = false;

            Gc.Location = new System.Drawing.Point(18, 162);
            Gc.MainView = Gv;
            Gc.Name = "Gc";
            Gc.Size = new System.Drawing.Size(967, 573);
            Gc.TabIndex = 2;
            Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { Gv });

            Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font("B Kamran", 9F);
            Gv.Appearance.HeaderPanel.Options.UseFont = true;
            Gv.Appearance.Row.Font = new System.Drawing.Font("B Kamran", 9F);
            Gv.Appearance.Row.Options.UseFont = true;
            Gv.GridControl = Gc;
            Gv.Name = "Gv";
            Gv.OptionsView.ShowGroupPanel = false;

            Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            Root.GroupBordersVisible = false;
            Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem15, layoutControlItem7 });
            Root.Name = "Root";
            Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            Root.Size = new System.Drawing.Size(1003, 753);

            layoutControlItem15.Control = PnlTop;
            layoutControlItem15.Location = new System.Drawing.Point(0, 0);
            layoutControlItem15.Name = "layoutControlItem5";
            layoutControlItem15.Size = new System.Drawing.Size(997, 144);
            layoutControlItem15.TextVisible = false;

            layoutControlItem7.Control = Gc;
            layoutControlItem7.Location = new System.Drawing.Point(0, 144);
            layoutControlItem7.Name = "layoutControlItem1";
            layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            layoutControlItem7.Size = new System.Drawing.Size(997, 603);
            layoutControlItem7.TextVisible = false;

            AcceptButton = BtnLoad;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1003, 753);
            Controls.Add(layoutControl1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "RptOpsInvoicesByUser";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "گزارش فروش به تفکیک کاربر";
            Load += RptOpsInvoicesByUser_Load;
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)PnlTop).EndInit();
            PnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl2).EndInit();
            layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)LkpPayType.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView2).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpUser.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)LkpType.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView3).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateFrom.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)TxtDateTo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem9).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem11).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem2).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem3).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem14).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem13).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem12).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gc).EndInit();
            ((System.ComponentModel.ISupportInitialize)Gv).EndInit();
            ((System.ComponentModel.ISupportInitialize)Root).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem15).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem7).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraEditors.PanelControl PnlTop;
        private DevExpress.XtraLayout.LayoutControl layoutControl2;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraEditors.GridLookUpEdit LkpUser;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpType;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView3;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup2;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpPayType;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
    }
}
