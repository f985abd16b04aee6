namespace RalveDor.AppReports.Operations
{
    partial class RptOpsCashVouchers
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
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.PnlTop = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.ChkDetails = new DevExpress.XtraEditors.CheckEdit();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.LkpAcc = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpUser = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpType = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView3 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            this.TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            this.LkpCashBox = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControlGroup2 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem15 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PnlTop)).BeginInit();
            this.PnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).BeginInit();
            this.layoutControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ChkDetails.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpAcc.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpUser.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpType.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCashBox.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.PnlTop);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // PnlTop
            // 
            this.PnlTop.Controls.Add(this.layoutControl2);
            this.PnlTop.Location = new System.Drawing.Point(6, 6);
            this.PnlTop.Name = "PnlTop";
            this.PnlTop.Size = new System.Drawing.Size(991, 138);
            this.PnlTop.TabIndex = 0;
            // 
            // layoutControl2
            // 
            this.layoutControl2.Controls.Add(this.BtnExport);
            this.layoutControl2.Controls.Add(this.ChkDetails);
            this.layoutControl2.Controls.Add(this.BtnLoad);
            this.layoutControl2.Controls.Add(this.BtnPrint);
            this.layoutControl2.Controls.Add(this.LkpAcc);
            this.layoutControl2.Controls.Add(this.LkpUser);
            this.layoutControl2.Controls.Add(this.LkpType);
            this.layoutControl2.Controls.Add(this.TxtDateFrom);
            this.layoutControl2.Controls.Add(this.TxtDateTo);
            this.layoutControl2.Controls.Add(this.LkpCashBox);
            this.layoutControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl2.Location = new System.Drawing.Point(2, 2);
            this.layoutControl2.Name = "layoutControl2";
            this.layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl2.Root = this.layoutControlGroup2;
            this.layoutControl2.Size = new System.Drawing.Size(987, 134);
            this.layoutControl2.TabIndex = 0;
            this.layoutControl2.Text = "layoutControl2";
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(19, 85);
            this.BtnExport.Name = "BtnExport";
            this.BtnExport.Size = new System.Drawing.Size(272, 30);
            this.BtnExport.StyleController = this.layoutControl2;
            this.BtnExport.TabIndex = 19;
            this.BtnExport.Text = RalveDor.AppReports.UI.QuNameOf.LANG_EXPORT_PDF;
            this.BtnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // ChkDetails
            // 
            this.ChkDetails.Location = new System.Drawing.Point(819, 41);
            this.ChkDetails.Name = "ChkDetails";
            this.ChkDetails.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.ChkDetails.Properties.Appearance.Options.UseFont = true;
            this.ChkDetails.Properties.AutoHeight = false;
            this.ChkDetails.Properties.Caption = RalveDor.AppReports.UI.QuNameOf.LANG_SHOW_DETAILS;
            this.ChkDetails.Size = new System.Drawing.Size(149, 38);
            this.ChkDetails.StyleController = this.layoutControl2;
            this.ChkDetails.TabIndex = 8;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(625, 85);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new System.Drawing.Size(343, 30);
            this.BtnLoad.StyleController = this.layoutControl2;
            this.BtnLoad.TabIndex = 7;
            this.BtnLoad.Text = RalveDor.AppReports.UI.QuNameOf.LANG_VIEW;
            this.BtnLoad.Click += new System.EventHandler(this.BtnLoad_Click);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(297, 85);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new System.Drawing.Size(322, 30);
            this.BtnPrint.StyleController = this.layoutControl2;
            this.BtnPrint.TabIndex = 6;
            this.BtnPrint.Text = RalveDor.AppReports.UI.QuNameOf.LANG_PRINT;
            this.BtnPrint.Click += new System.EventHandler(this.BtnPrint_Click);
            // 
            // LkpAcc
            // 
            this.LkpAcc.Location = new System.Drawing.Point(457, 41);
            this.LkpAcc.Name = "LkpAcc";
            this.LkpAcc.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpAcc.Properties.Appearance.Options.UseFont = true;
            this.LkpAcc.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpAcc.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpAcc.Properties.PopupView = this.gridLookUpEdit1View;
            this.LkpAcc.Size = new System.Drawing.Size(75, 38);
            this.LkpAcc.StyleController = this.layoutControl2;
            this.LkpAcc.TabIndex = 3;
            this.LkpAcc.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LkpAcc_KeyDown);
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = "gridLookUpEdit1View";
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // LkpUser
            // 
            this.LkpUser.Location = new System.Drawing.Point(19, 41);
            this.LkpUser.Name = "LkpUser";
            this.LkpUser.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpUser.Properties.Appearance.Options.UseFont = true;
            this.LkpUser.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpUser.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpUser.Properties.PopupView = this.gridView1;
            this.LkpUser.Size = new System.Drawing.Size(145, 38);
            this.LkpUser.StyleController = this.layoutControl2;
            this.LkpUser.TabIndex = 6;
            // 
            // gridView1
            // 
            this.gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            // 
            // LkpType
            // 
            this.LkpType.Location = new System.Drawing.Point(224, 41);
            this.LkpType.Name = "LkpType";
            this.LkpType.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpType.Properties.Appearance.Options.UseFont = true;
            this.LkpType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpType.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpType.Properties.PopupView = this.gridView3;
            this.LkpType.Size = new System.Drawing.Size(67, 38);
            this.LkpType.StyleController = this.layoutControl2;
            this.LkpType.TabIndex = 4;
            // 
            // gridView3
            // 
            this.gridView3.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView3.Name = "gridView3";
            this.gridView3.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView3.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new System.Drawing.Point(700, 41);
            this.TxtDateFrom.Name = "TxtDateFrom";
            this.TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.DisplayFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateFrom.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateFrom.Properties.EditFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateFrom.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateFrom.Properties.MaskSettings.Set("mask", Localization2.UiStrings.EmptyValueText());
            this.TxtDateFrom.Size = new System.Drawing.Size(67, 38);
            this.TxtDateFrom.StyleController = this.layoutControl2;
            this.TxtDateFrom.TabIndex = 2;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new System.Drawing.Point(578, 41);
            this.TxtDateTo.Name = "TxtDateTo";
            this.TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.DisplayFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateTo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateTo.Properties.EditFormat.FormatString = Localization2.UiStrings.EmptyValueText();
            this.TxtDateTo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateTo.Properties.MaskSettings.Set("mask", Localization2.UiStrings.EmptyValueText());
            this.TxtDateTo.Size = new System.Drawing.Size(69, 38);
            this.TxtDateTo.StyleController = this.layoutControl2;
            this.TxtDateTo.TabIndex = 2;
            // 
            // LkpCashBox
            // 
            this.LkpCashBox.Location = new System.Drawing.Point(326, 41);
            this.LkpCashBox.Name = "LkpCashBox";
            this.LkpCashBox.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.LkpCashBox.Properties.Appearance.Options.UseFont = true;
            this.LkpCashBox.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCashBox.Properties.NullText = Localization2.UiStrings.EmptyValueText();
            this.LkpCashBox.Properties.PopupView = this.gridLookUpEdit1View2;
            this.LkpCashBox.Size = new System.Drawing.Size(67, 38);
            this.LkpCashBox.StyleController = this.layoutControl2;
            this.LkpCashBox.TabIndex = 3;
            this.LkpCashBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LkpCashBox_KeyDown);
            // 
            // gridLookUpEdit1View2
            // 
            this.gridLookUpEdit1View2.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View2.Name = "gridLookUpEdit1View2";
            this.gridLookUpEdit1View2.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View2.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControlGroup2
            // 
            this.layoutControlGroup2.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup2.GroupBordersVisible = false;
            this.layoutControlGroup2.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup3});
            this.layoutControlGroup2.Name = "Root";
            this.layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup2.Size = new System.Drawing.Size(987, 134);
            this.layoutControlGroup2.TextVisible = false;
            // 
            // layoutControlGroup3
            // 
            this.layoutControlGroup3.AppearanceGroup.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup3.AppearanceItemCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup3.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            this.layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem9,
            this.layoutControlItem11,
            this.layoutControlItem13,
            this.layoutControlItem1,
            this.layoutControlItem12,
            this.layoutControlItem4,
            this.layoutControlItem14,
            this.layoutControlItem5,
            this.layoutControlItem2,
            this.layoutControlItem3});
            this.layoutControlGroup3.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup3.Name = "layoutControlGroup3";
            this.layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup3.Size = new System.Drawing.Size(975, 122);
            this.layoutControlGroup3.Text = RalveDor.AppReports.UI.QuNameOf.LANG_SEARCH_CRITERIA;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.LkpType;
            this.layoutControlItem9.Location = new System.Drawing.Point(205, 0);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new System.Drawing.Size(102, 44);
            this.layoutControlItem9.Text = RalveDor.AppReports.UI.QuNameOf.LANG_REC_OR_PAY;
            this.layoutControlItem9.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem9.TextToControlDistance = 5;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.LkpUser;
            this.layoutControlItem11.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem11.Name = "layoutControlItem11";
            this.layoutControlItem11.Size = new System.Drawing.Size(205, 44);
            this.layoutControlItem11.Text = RalveDor.AppReports.UI.QuNameOf.LANG_USER_28;
            this.layoutControlItem11.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem11.TextToControlDistance = 5;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.Control = this.TxtDateFrom;
            this.layoutControlItem13.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem13.CustomizationFormText = RalveDor.AppReports.UI.QuNameOf.LANG_FROM_DATE;
            this.layoutControlItem13.Location = new System.Drawing.Point(681, 0);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Size = new System.Drawing.Size(119, 44);
            this.layoutControlItem13.Text = RalveDor.AppReports.UI.QuNameOf.LANG_FROM_DATE;
            this.layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem13.TextToControlDistance = 5;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.BtnPrint;
            this.layoutControlItem1.Location = new System.Drawing.Point(278, 44);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(328, 36);
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem12
            // 
            this.layoutControlItem12.Control = this.BtnLoad;
            this.layoutControlItem12.Location = new System.Drawing.Point(606, 44);
            this.layoutControlItem12.Name = "layoutControlItem12";
            this.layoutControlItem12.Size = new System.Drawing.Size(349, 36);
            this.layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.LkpAcc;
            this.layoutControlItem4.Location = new System.Drawing.Point(438, 0);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(121, 44);
            this.layoutControlItem4.Text = RalveDor.AppReports.UI.QuNameOf.LANG_ACCOUNT;
            this.layoutControlItem4.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem4.TextToControlDistance = 5;
            // 
            // layoutControlItem14
            // 
            this.layoutControlItem14.Control = this.TxtDateTo;
            this.layoutControlItem14.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem14.CustomizationFormText = RalveDor.AppReports.UI.QuNameOf.LANG_FROM_DATE;
            this.layoutControlItem14.Location = new System.Drawing.Point(559, 0);
            this.layoutControlItem14.Name = "layoutControlItem14";
            this.layoutControlItem14.Size = new System.Drawing.Size(122, 44);
            this.layoutControlItem14.Text = RalveDor.AppReports.UI.QuNameOf.LANG_TO_DATE;
            this.layoutControlItem14.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem14.TextToControlDistance = 5;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.Control = this.LkpCashBox;
            this.layoutControlItem5.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem5.CustomizationFormText = RalveDor.AppReports.UI.QuNameOf.LANG_ACCOUNT;
            this.layoutControlItem5.Location = new System.Drawing.Point(307, 0);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 10, 3, 3);
            this.layoutControlItem5.Size = new System.Drawing.Size(131, 44);
            this.layoutControlItem5.Text = RalveDor.AppReports.UI.QuNameOf.LANG_CASHBOX;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.ChkDetails;
            this.layoutControlItem2.Location = new System.Drawing.Point(800, 0);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(155, 44);
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.BtnExport;
            this.layoutControlItem3.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Size = new System.Drawing.Size(278, 36);
            this.layoutControlItem3.TextVisible = false;
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 162);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = "Gc";
            this.Gc.Size = new System.Drawing.Size(967, 573);
            this.Gc.TabIndex = 2;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = "Gv";
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem15,
            this.layoutControlItem7});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlItem15
            // 
            this.layoutControlItem15.Control = this.PnlTop;
            this.layoutControlItem15.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem15.Name = "layoutControlItem15";
            this.layoutControlItem15.Size = new System.Drawing.Size(997, 144);
            this.layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 144);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new System.Drawing.Size(997, 603);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptOpsCashVouchers
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "RptOpsCashVouchers";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = RalveDor.AppReports.UI.QuNameOf.LANG_CASH_VOUCHERS;
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.PnlTop)).EndInit();
            this.PnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).EndInit();
            this.layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ChkDetails.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpAcc.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpUser.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpType.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCashBox.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);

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
        private DevExpress.XtraEditors.GridLookUpEdit LkpAcc;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraEditors.GridLookUpEdit LkpUser;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpType;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView3;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup2;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCashBox;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraEditors.CheckEdit ChkDetails;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
    }
}
