namespace RalveDor.AppReports.Accounts
{
    partial class RptCashFlowComparison
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.LblReportNote = new DevExpress.XtraEditors.LabelControl();
            this.RdoMethod = new DevExpress.XtraEditors.RadioGroup();
            this.LblReportInfo = new DevExpress.XtraEditors.LabelControl();
            this.BtnExportPdf = new DevExpress.XtraEditors.SimpleButton();
            this.BtnExportExcel = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.GcMain = new DevExpress.XtraGrid.GridControl();
            this.GvMain = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TxtToDate = new DevExpress.XtraEditors.DateEdit();
            this.TxtFromDate = new DevExpress.XtraEditors.DateEdit();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.CboCurrentYear = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.ChkHideZeroRows = new DevExpress.XtraEditors.CheckEdit();
            this.CboPreviousYear = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit2View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpCostCenters = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.RdoMethod.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.GcMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.GvMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtToDate.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtToDate.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtFromDate.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtFromDate.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CboCurrentYear.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkHideZeroRows.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CboPreviousYear.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit2View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.LblReportNote);
            this.layoutControl1.Controls.Add(this.RdoMethod);
            this.layoutControl1.Controls.Add(this.LblReportInfo);
            this.layoutControl1.Controls.Add(this.BtnExportPdf);
            this.layoutControl1.Controls.Add(this.BtnExportExcel);
            this.layoutControl1.Controls.Add(this.BtnPrint);
            this.layoutControl1.Controls.Add(this.GcMain);
            this.layoutControl1.Controls.Add(this.TxtToDate);
            this.layoutControl1.Controls.Add(this.TxtFromDate);
            this.layoutControl1.Controls.Add(this.BtnLoad);
            this.layoutControl1.Controls.Add(this.CboCurrentYear);
            this.layoutControl1.Controls.Add(this.ChkHideZeroRows);
            this.layoutControl1.Controls.Add(this.CboPreviousYear);
            this.layoutControl1.Controls.Add(this.LkpCostCenters);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1450, 800);
            this.layoutControl1.TabIndex = 0;
            // 
            // LblReportNote
            // 
            this.LblReportNote.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblReportNote.Appearance.ForeColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.LblReportNote.Appearance.Options.UseFont = true;
            this.LblReportNote.Appearance.Options.UseForeColor = true;
            this.LblReportNote.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.LblReportNote.Location = new System.Drawing.Point(16, 761);
            this.LblReportNote.Name = "LblReportNote";
            this.LblReportNote.Size = new System.Drawing.Size(1418, 23);
            this.LblReportNote.StyleController = this.layoutControl1;
            this.LblReportNote.TabIndex = 26;
            // 
            // RdoMethod
            // 
            this.RdoMethod.EditValue = 1;
            this.RdoMethod.Location = new System.Drawing.Point(26, 48);
            this.RdoMethod.Name = "RdoMethod";
            this.RdoMethod.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.RdoMethod.Properties.Appearance.Options.UseFont = true;
            this.RdoMethod.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.RdoMethod.Size = new System.Drawing.Size(1398, 31);
            this.RdoMethod.StyleController = this.layoutControl1;
            this.RdoMethod.TabIndex = 21;
            // 
            // LblReportInfo
            // 
            this.LblReportInfo.Appearance.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblReportInfo.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 0, 150);
            this.LblReportInfo.Appearance.Options.UseFont = true;
            this.LblReportInfo.Appearance.Options.UseForeColor = true;
            this.LblReportInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.LblReportInfo.Location = new System.Drawing.Point(16, 175);
            this.LblReportInfo.Name = "LblReportInfo";
            this.LblReportInfo.Size = new System.Drawing.Size(1418, 21);
            this.LblReportInfo.StyleController = this.layoutControl1;
            this.LblReportInfo.TabIndex = 20;
            // 
            // BtnExportPdf
            // 
            this.BtnExportPdf.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.BtnExportPdf.Appearance.Options.UseFont = true;
            this.BtnExportPdf.Location = new System.Drawing.Point(26, 129);
            this.BtnExportPdf.Name = "BtnExportPdf";
            this.BtnExportPdf.Size = new System.Drawing.Size(325, 30);
            this.BtnExportPdf.StyleController = this.layoutControl1;
            this.BtnExportPdf.TabIndex = 8;
            this.BtnExportPdf.Text = "تصدير PDF";
            // 
            // BtnExportExcel
            // 
            this.BtnExportExcel.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.BtnExportExcel.Appearance.Options.UseFont = true;
            this.BtnExportExcel.Location = new System.Drawing.Point(357, 129);
            this.BtnExportExcel.Name = "BtnExportExcel";
            this.BtnExportExcel.Size = new System.Drawing.Size(252, 30);
            this.BtnExportExcel.StyleController = this.layoutControl1;
            this.BtnExportExcel.TabIndex = 7;
            this.BtnExportExcel.Text = "تصدير";
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(615, 129);
            this.BtnPrint.Name = "BtnPrint";
            this.BtnPrint.Size = new System.Drawing.Size(377, 30);
            this.BtnPrint.StyleController = this.layoutControl1;
            this.BtnPrint.TabIndex = 6;
            this.BtnPrint.Text = "طباعة";
            // 
            // GcMain
            // 
            this.GcMain.Location = new System.Drawing.Point(16, 202);
            this.GcMain.MainView = this.GvMain;
            this.GcMain.Name = "GcMain";
            this.GcMain.Size = new System.Drawing.Size(1418, 553);
            this.GcMain.TabIndex = 5;
            this.GcMain.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.GvMain});
            // 
            // GvMain
            // 
            this.GvMain.Appearance.HeaderPanel.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.GvMain.Appearance.HeaderPanel.Options.UseFont = true;
            this.GvMain.Appearance.Row.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.GvMain.Appearance.Row.Options.UseFont = true;
            this.GvMain.GridControl = this.GcMain;
            this.GvMain.Name = "GvMain";
            this.GvMain.OptionsBehavior.ReadOnly = true;
            this.GvMain.OptionsView.ShowGroupPanel = false;
            // 
            // TxtToDate
            // 
            this.TxtToDate.EditValue = null;
            this.TxtToDate.Location = new System.Drawing.Point(615, 85);
            this.TxtToDate.Name = "TxtToDate";
            this.TxtToDate.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.TxtToDate.Properties.Appearance.Options.UseFont = true;
            this.TxtToDate.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtToDate.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtToDate.Properties.MaskSettings.Set("mask", "dd/MM/yyyy");
            this.TxtToDate.Size = new System.Drawing.Size(151, 38);
            this.TxtToDate.StyleController = this.layoutControl1;
            this.TxtToDate.TabIndex = 4;
            // 
            // TxtFromDate
            // 
            this.TxtFromDate.EditValue = null;
            this.TxtFromDate.Location = new System.Drawing.Point(819, 85);
            this.TxtFromDate.Name = "TxtFromDate";
            this.TxtFromDate.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.TxtFromDate.Properties.Appearance.Options.UseFont = true;
            this.TxtFromDate.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtFromDate.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtFromDate.Properties.MaskSettings.Set("mask", "dd/MM/yyyy");
            this.TxtFromDate.Size = new System.Drawing.Size(127, 38);
            this.TxtFromDate.StyleController = this.layoutControl1;
            this.TxtFromDate.TabIndex = 3;
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(998, 129);
            this.BtnLoad.Name = "BtnLoad";
            this.BtnLoad.Size = new System.Drawing.Size(426, 30);
            this.BtnLoad.StyleController = this.layoutControl1;
            this.BtnLoad.TabIndex = 2;
            this.BtnLoad.Text = "عرض التقرير";
            // 
            // CboCurrentYear
            // 
            this.CboCurrentYear.Location = new System.Drawing.Point(1215, 85);
            this.CboCurrentYear.Name = "CboCurrentYear";
            this.CboCurrentYear.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.CboCurrentYear.Properties.Appearance.Options.UseFont = true;
            this.CboCurrentYear.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CboCurrentYear.Properties.NullText = "";
            this.CboCurrentYear.Properties.PopupView = this.gridLookUpEdit1View;
            this.CboCurrentYear.Size = new System.Drawing.Size(142, 38);
            this.CboCurrentYear.StyleController = this.layoutControl1;
            this.CboCurrentYear.TabIndex = 1;
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = "gridLookUpEdit1View";
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // ChkHideZeroRows
            // 
            this.ChkHideZeroRows.Location = new System.Drawing.Point(26, 85);
            this.ChkHideZeroRows.Name = "ChkHideZeroRows";
            this.ChkHideZeroRows.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.ChkHideZeroRows.Properties.Appearance.Options.UseFont = true;
            this.ChkHideZeroRows.Properties.Caption = "إخفاء الصفوف الصفرية";
            this.ChkHideZeroRows.Size = new System.Drawing.Size(325, 27);
            this.ChkHideZeroRows.StyleController = this.layoutControl1;
            this.ChkHideZeroRows.TabIndex = 9;
            // 
            // CboPreviousYear
            // 
            this.CboPreviousYear.Location = new System.Drawing.Point(998, 85);
            this.CboPreviousYear.Name = "CboPreviousYear";
            this.CboPreviousYear.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.CboPreviousYear.Properties.Appearance.Options.UseFont = true;
            this.CboPreviousYear.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CboPreviousYear.Properties.NullText = "";
            this.CboPreviousYear.Properties.PopupView = this.gridLookUpEdit2View;
            this.CboPreviousYear.Size = new System.Drawing.Size(138, 38);
            this.CboPreviousYear.StyleController = this.layoutControl1;
            this.CboPreviousYear.TabIndex = 6;
            // 
            // gridLookUpEdit2View
            // 
            this.gridLookUpEdit2View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit2View.Name = "gridLookUpEdit2View";
            this.gridLookUpEdit2View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit2View.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCostCenters
            // 
            this.LkpCostCenters.Location = new System.Drawing.Point(357, 85);
            this.LkpCostCenters.Name = "LkpCostCenters";
            this.LkpCostCenters.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.LkpCostCenters.Properties.Appearance.Options.UseFont = true;
            this.LkpCostCenters.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCostCenters.Properties.NullText = "";
            this.LkpCostCenters.Properties.PopupSizeable = false;
            this.LkpCostCenters.Properties.PopupView = this.gridView2;
            this.LkpCostCenters.Size = new System.Drawing.Size(187, 38);
            this.LkpCostCenters.StyleController = this.layoutControl1;
            this.LkpCostCenters.TabIndex = 25;
            // 
            // gridView2
            // 
            this.gridView2.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView2.Name = "gridView2";
            this.gridView2.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView2.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItem9,
            this.layoutControlItem11,
            this.layoutControlItem14});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1450, 800);
            this.Root.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup1.GroupStyle = DevExpress.Utils.GroupStyle.Light;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem10,
            this.layoutControlItem2,
            this.layoutControlItem1,
            this.layoutControlItem3,
            this.layoutControlItem8,
            this.layoutControlItem4,
            this.layoutControlItem5,
            this.layoutControlItem6,
            this.layoutControlItem7,
            this.layoutControlItem13,
            this.layoutControlItem12});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup1.Size = new System.Drawing.Size(1424, 159);
            this.layoutControlGroup1.Text = "خيارات التقرير";
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.RdoMethod;
            this.layoutControlItem10.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem10.Name = "layoutControlItem10";
            this.layoutControlItem10.Size = new System.Drawing.Size(1404, 37);
            this.layoutControlItem10.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem10.TextVisible = false;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.CboCurrentYear;
            this.layoutControlItem2.Location = new System.Drawing.Point(1189, 37);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(215, 44);
            this.layoutControlItem2.Text = "السنة الحالية";
            this.layoutControlItem2.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem2.TextToControlDistance = 5;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.TxtFromDate;
            this.layoutControlItem1.Location = new System.Drawing.Point(793, 37);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(179, 44);
            this.layoutControlItem1.Text = "تاريخ البداية";
            this.layoutControlItem1.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem1.TextToControlDistance = 5;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.TxtToDate;
            this.layoutControlItem3.Location = new System.Drawing.Point(589, 37);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Size = new System.Drawing.Size(204, 44);
            this.layoutControlItem3.Text = "تاريخ النهاية";
            this.layoutControlItem3.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem3.TextToControlDistance = 5;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.ChkHideZeroRows;
            this.layoutControlItem8.Location = new System.Drawing.Point(0, 37);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(331, 44);
            this.layoutControlItem8.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem8.TextVisible = false;
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.BtnLoad;
            this.layoutControlItem4.Location = new System.Drawing.Point(972, 81);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(432, 36);
            this.layoutControlItem4.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.Control = this.BtnPrint;
            this.layoutControlItem5.Location = new System.Drawing.Point(589, 81);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Size = new System.Drawing.Size(383, 36);
            this.layoutControlItem5.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem5.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.BtnExportExcel;
            this.layoutControlItem6.Location = new System.Drawing.Point(331, 81);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new System.Drawing.Size(258, 36);
            this.layoutControlItem6.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.BtnExportPdf;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 81);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Size = new System.Drawing.Size(331, 36);
            this.layoutControlItem7.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem7.TextVisible = false;
            // 
            // layoutControlItem13
            // 
            this.layoutControlItem13.Control = this.LkpCostCenters;
            this.layoutControlItem13.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem13.CustomizationFormText = "مركز التكلفة";
            this.layoutControlItem13.Location = new System.Drawing.Point(331, 37);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Size = new System.Drawing.Size(258, 44);
            this.layoutControlItem13.Text = "مركز التكلفة";
            this.layoutControlItem13.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem13.TextToControlDistance = 5;
            // 
            // layoutControlItem12
            // 
            this.layoutControlItem12.Control = this.CboPreviousYear;
            this.layoutControlItem12.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem12.CustomizationFormText = "السنة المقارنة";
            this.layoutControlItem12.Location = new System.Drawing.Point(972, 37);
            this.layoutControlItem12.Name = "layoutControlItem12";
            this.layoutControlItem12.Size = new System.Drawing.Size(217, 44);
            this.layoutControlItem12.Text = "السنة المقارنة";
            this.layoutControlItem12.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem12.TextToControlDistance = 5;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.LblReportInfo;
            this.layoutControlItem9.Location = new System.Drawing.Point(0, 159);
            this.layoutControlItem9.MaxSize = new System.Drawing.Size(0, 27);
            this.layoutControlItem9.MinSize = new System.Drawing.Size(20, 27);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new System.Drawing.Size(1424, 27);
            this.layoutControlItem9.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem9.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.GcMain;
            this.layoutControlItem11.Location = new System.Drawing.Point(0, 186);
            this.layoutControlItem11.Name = "layoutControlItem11";
            this.layoutControlItem11.Size = new System.Drawing.Size(1424, 559);
            this.layoutControlItem11.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem14
            // 
            this.layoutControlItem14.Control = this.LblReportNote;
            this.layoutControlItem14.Location = new System.Drawing.Point(0, 745);
            this.layoutControlItem14.MaxSize = new System.Drawing.Size(0, 29);
            this.layoutControlItem14.MinSize = new System.Drawing.Size(20, 29);
            this.layoutControlItem14.Name = "layoutControlItem14";
            this.layoutControlItem14.Size = new System.Drawing.Size(1424, 29);
            this.layoutControlItem14.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem14.TextVisible = false;
            // 
            // RptCashFlowComparison
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1450, 800);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "RptCashFlowComparison";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "تحليل التدفقات النقدية";
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.RdoMethod.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.GcMain)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.GvMain)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtToDate.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtToDate.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtFromDate.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtFromDate.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CboCurrentYear.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChkHideZeroRows.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CboPreviousYear.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit2View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCostCenters.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).EndInit();
            this.ResumeLayout(false);
        }

        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraEditors.RadioGroup RdoMethod;
        private DevExpress.XtraEditors.LabelControl LblReportInfo;
        private DevExpress.XtraEditors.SimpleButton BtnExportPdf;
        private DevExpress.XtraEditors.SimpleButton BtnExportExcel;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraGrid.GridControl GcMain;
        private DevExpress.XtraGrid.Views.Grid.GridView GvMain;
        private DevExpress.XtraEditors.DateEdit TxtToDate;
        private DevExpress.XtraEditors.DateEdit TxtFromDate;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraEditors.GridLookUpEdit CboCurrentYear;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraEditors.CheckEdit ChkHideZeroRows;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem5;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem6;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem11;
        private DevExpress.XtraEditors.GridLookUpEdit CboPreviousYear;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit2View;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCostCenters;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem13;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraEditors.LabelControl LblReportNote;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem14;
    }
}
