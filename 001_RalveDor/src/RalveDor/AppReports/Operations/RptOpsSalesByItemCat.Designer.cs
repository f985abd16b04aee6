using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Operations
{
    partial class RptOpsSalesByItemCat
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem7;
        private DevExpress.XtraEditors.SimpleButton BtnPrint;
        private DevExpress.XtraEditors.PanelControl PnlTop;
        private DevExpress.XtraLayout.LayoutControl layoutControl2;
        private DevExpress.XtraEditors.SimpleButton BtnLoad;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup2;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup3;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem12;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem15;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraEditors.GridLookUpEdit LkpStore;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView21;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraEditors.GridLookUpEdit LkpCategory;
        private DevExpress.XtraGrid.Views.Grid.GridView gridLookUpEdit1View;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem10;
        private DevExpress.XtraEditors.DateEdit TxtDateFrom;
        private DevExpress.XtraEditors.DateEdit TxtDateTo;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem8;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem9;
        private DevExpress.XtraEditors.GridLookUpEdit LkpUser;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView11;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraEditors.SimpleButton BtnExport;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem4;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.PnlTop = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            this.BtnLoad = new DevExpress.XtraEditors.SimpleButton();
            this.BtnPrint = new DevExpress.XtraEditors.SimpleButton();
            this.LkpStore = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView21 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.LkpCategory = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridLookUpEdit1View = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.TxtDateFrom = new DevExpress.XtraEditors.DateEdit();
            this.TxtDateTo = new DevExpress.XtraEditors.DateEdit();
            this.LkpUser = new DevExpress.XtraEditors.GridLookUpEdit();
            this.gridView11 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.BtnExport = new DevExpress.XtraEditors.SimpleButton();
            this.layoutControlGroup2 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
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
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView21)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCategory.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpUser.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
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
            this.layoutControl1.Name = UiStrings.NameLayoutControl1();
            this.layoutControl1.OptionsCustomizationForm.DesignTimeCustomizationFormPositionAndSize = new System.Drawing.Rectangle(544, 394, 650, 400);
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1003, 753);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = UiStrings.NameLayoutControl1();
            // 
            // PnlTop
            // 
            this.PnlTop.Controls.Add(this.layoutControl2);
            this.PnlTop.Location = new System.Drawing.Point(6, 6);
            this.PnlTop.Name = UiStrings.NamePnlTop();
            this.PnlTop.Size = new System.Drawing.Size(991, 138);
            this.PnlTop.TabIndex = 0;
            // 
            // layoutControl2
            // 
            this.layoutControl2.Controls.Add(this.BtnLoad);
            this.layoutControl2.Controls.Add(this.BtnPrint);
            this.layoutControl2.Controls.Add(this.LkpStore);
            this.layoutControl2.Controls.Add(this.LkpCategory);
            this.layoutControl2.Controls.Add(this.TxtDateFrom);
            this.layoutControl2.Controls.Add(this.TxtDateTo);
            this.layoutControl2.Controls.Add(this.LkpUser);
            this.layoutControl2.Controls.Add(this.BtnExport);
            this.layoutControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl2.Location = new System.Drawing.Point(2, 2);
            this.layoutControl2.Name = UiStrings.NameLayoutControl2();
            this.layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl2.Root = this.layoutControlGroup2;
            this.layoutControl2.Size = new System.Drawing.Size(987, 134);
            this.layoutControl2.TabIndex = 0;
            this.layoutControl2.Text = UiStrings.NameLayoutControl2();
            // 
            // BtnLoad
            // 
            this.BtnLoad.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.BtnLoad.Appearance.Options.UseFont = true;
            this.BtnLoad.Location = new System.Drawing.Point(636, 85);
            this.BtnLoad.Name = UiStrings.NameBtnLoad();
            this.BtnLoad.Size = new System.Drawing.Size(332, 30);
            this.BtnLoad.StyleController = this.layoutControl2;
            this.BtnLoad.TabIndex = 7;
            this.BtnLoad.Text = UiStrings.TextBtnLoad();
            this.BtnLoad.Click += new System.EventHandler(this.ButtonLoad);
            // 
            // BtnPrint
            // 
            this.BtnPrint.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.BtnPrint.Appearance.Options.UseFont = true;
            this.BtnPrint.Location = new System.Drawing.Point(336, 85);
            this.BtnPrint.Name = UiStrings.NameBtnPrint();
            this.BtnPrint.Size = new System.Drawing.Size(294, 30);
            this.BtnPrint.StyleController = this.layoutControl2;
            this.BtnPrint.TabIndex = 6;
            this.BtnPrint.Text = UiStrings.TextBtnPrint();
            this.BtnPrint.Click += new System.EventHandler(this.ButtonPrint);
            // 
            // LkpStore
            // 
            this.LkpStore.Location = new System.Drawing.Point(217, 41);
            this.LkpStore.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.LkpStore.Name = UiStrings.NameLkpStore();
            this.LkpStore.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.LkpStore.Properties.Appearance.Options.UseFont = true;
            this.LkpStore.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpStore.Properties.NullText = UiStrings.EmptyValueText();
            this.LkpStore.Properties.PopupView = this.gridView21;
            this.LkpStore.Size = new System.Drawing.Size(128, 38);
            this.LkpStore.StyleController = this.layoutControl2;
            this.LkpStore.TabIndex = 18;
            // 
            // gridView21
            // 
            this.gridView21.DetailHeight = 377;
            this.gridView21.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView21.Name = UiStrings.NameGridView21();
            this.gridView21.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridView21.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView21.OptionsView.ShowGroupPanel = false;
            // 
            // LkpCategory
            // 
            this.LkpCategory.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.LkpCategory.Location = new System.Drawing.Point(409, 40);
            this.LkpCategory.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LkpCategory.Name = UiStrings.NameLkpCategory();
            this.LkpCategory.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.LkpCategory.Properties.Appearance.Options.UseFont = true;
            this.LkpCategory.Properties.Appearance.Options.UseTextOptions = true;
            this.LkpCategory.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.LkpCategory.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.LkpCategory.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpCategory.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Buffered;
            this.LkpCategory.Properties.NullText = UiStrings.EmptyValueText();
            this.LkpCategory.Properties.PopupView = this.gridLookUpEdit1View;
            this.LkpCategory.Size = new System.Drawing.Size(129, 38);
            this.LkpCategory.StyleController = this.layoutControl2;
            this.LkpCategory.TabIndex = 7;
            // 
            // gridLookUpEdit1View
            // 
            this.gridLookUpEdit1View.DetailHeight = 377;
            this.gridLookUpEdit1View.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridLookUpEdit1View.Name = UiStrings.NameGridLookUpEdit1View();
            this.gridLookUpEdit1View.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridLookUpEdit1View.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridLookUpEdit1View.OptionsView.ShowGroupPanel = false;
            // 
            // TxtDateFrom
            // 
            this.TxtDateFrom.EditValue = null;
            this.TxtDateFrom.Location = new System.Drawing.Point(792, 41);
            this.TxtDateFrom.Name = UiStrings.NameTxtDateFrom();
            this.TxtDateFrom.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.TxtDateFrom.Properties.Appearance.Options.UseFont = true;
            this.TxtDateFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateFrom.Properties.DisplayFormat.FormatString = UiStrings.EmptyValueText();
            this.TxtDateFrom.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateFrom.Properties.EditFormat.FormatString = UiStrings.EmptyValueText();
            this.TxtDateFrom.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateFrom.Properties.MaskSettings.Set(UiStrings.MaskSettingKey(), UiStrings.EmptyValueText());
            this.TxtDateFrom.Size = new System.Drawing.Size(130, 38);
            this.TxtDateFrom.StyleController = this.layoutControl2;
            this.TxtDateFrom.TabIndex = 2;
            // 
            // TxtDateTo
            // 
            this.TxtDateTo.EditValue = null;
            this.TxtDateTo.Location = new System.Drawing.Point(606, 41);
            this.TxtDateTo.Name = UiStrings.NameTxtDateTo();
            this.TxtDateTo.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.TxtDateTo.Properties.Appearance.Options.UseFont = true;
            this.TxtDateTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtDateTo.Properties.DisplayFormat.FormatString = UiStrings.EmptyValueText();
            this.TxtDateTo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateTo.Properties.EditFormat.FormatString = UiStrings.EmptyValueText();
            this.TxtDateTo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.TxtDateTo.Properties.MaskSettings.Set(UiStrings.MaskSettingKey(), UiStrings.EmptyValueText());
            this.TxtDateTo.Size = new System.Drawing.Size(133, 38);
            this.TxtDateTo.StyleController = this.layoutControl2;
            this.TxtDateTo.TabIndex = 2;
            // 
            // LkpUser
            // 
            this.LkpUser.Location = new System.Drawing.Point(19, 41);
            this.LkpUser.Name = UiStrings.NameLkpUser();
            this.LkpUser.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.LkpUser.Properties.Appearance.Options.UseFont = true;
            this.LkpUser.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpUser.Properties.NullText = UiStrings.EmptyValueText();
            this.LkpUser.Properties.PopupView = this.gridView11;
            this.LkpUser.Size = new System.Drawing.Size(138, 38);
            this.LkpUser.StyleController = this.layoutControl2;
            this.LkpUser.TabIndex = 6;
            // 
            // gridView11
            // 
            this.gridView11.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridView11.Name = UiStrings.NameGridView11();
            this.gridView11.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView11.OptionsView.ShowGroupPanel = false;
            // 
            // BtnExport
            // 
            this.BtnExport.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.BtnExport.Appearance.Options.UseFont = true;
            this.BtnExport.Location = new System.Drawing.Point(19, 85);
            this.BtnExport.Name = UiStrings.NameBtnExport();
            this.BtnExport.Size = new System.Drawing.Size(311, 30);
            this.BtnExport.StyleController = this.layoutControl2;
            this.BtnExport.TabIndex = 19;
            this.BtnExport.Text = UiStrings.TextBtnExport();
            this.BtnExport.Click += new System.EventHandler(this.ButtonExport);
            // 
            // layoutControlGroup2
            // 
            this.layoutControlGroup2.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup2.GroupBordersVisible = false;
            this.layoutControlGroup2.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup3});
            this.layoutControlGroup2.Name = UiStrings.NameRoot();
            this.layoutControlGroup2.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup2.Size = new System.Drawing.Size(987, 134);
            this.layoutControlGroup2.TextVisible = false;
            // 
            // layoutControlGroup3
            // 
            this.layoutControlGroup3.AppearanceGroup.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup3.AppearanceItemCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup3.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup3.GroupStyle = DevExpress.Utils.GroupStyle.Title;
            this.layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem12,
            this.layoutControlItem3,
            this.layoutControlItem10,
            this.layoutControlItem8,
            this.layoutControlItem9,
            this.layoutControlItem2,
            this.layoutControlItem4});
            this.layoutControlGroup3.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup3.Name = UiStrings.NameLayoutControlGroup3();
            this.layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(6, 6, 6, 6);
            this.layoutControlGroup3.Size = new System.Drawing.Size(975, 122);
            this.layoutControlGroup3.Text = UiStrings.TextFilterGroup();
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.BtnPrint;
            this.layoutControlItem1.Location = new System.Drawing.Point(317, 44);
            this.layoutControlItem1.Name = UiStrings.NameLayoutControlItem1();
            this.layoutControlItem1.Size = new System.Drawing.Size(300, 36);
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem12
            // 
            this.layoutControlItem12.Control = this.BtnLoad;
            this.layoutControlItem12.Location = new System.Drawing.Point(617, 44);
            this.layoutControlItem12.Name = UiStrings.NameLayoutControlItem12();
            this.layoutControlItem12.Size = new System.Drawing.Size(338, 36);
            this.layoutControlItem12.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.LkpStore;
            this.layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = UiStrings.StoreCaption();
            this.layoutControlItem3.Location = new System.Drawing.Point(198, 0);
            this.layoutControlItem3.Name = UiStrings.NameLayoutControlItem3();
            this.layoutControlItem3.Size = new System.Drawing.Size(193, 44);
            this.layoutControlItem3.Text = UiStrings.StoreCaption();
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.Control = this.LkpCategory;
            this.layoutControlItem10.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem10.CustomizationFormText = UiStrings.CategoryCustomizationText();
            this.layoutControlItem10.Location = new System.Drawing.Point(391, 0);
            this.layoutControlItem10.Name = UiStrings.NameLayoutControlItem10();
            this.layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 6, 2, 2);
            this.layoutControlItem10.Size = new System.Drawing.Size(196, 44);
            this.layoutControlItem10.Text = UiStrings.CategoryLabel();
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.Control = this.TxtDateFrom;
            this.layoutControlItem8.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem8.CustomizationFormText = UiStrings.DateFromLabel();
            this.layoutControlItem8.Location = new System.Drawing.Point(773, 0);
            this.layoutControlItem8.Name = UiStrings.NameLayoutControlItem8();
            this.layoutControlItem8.Size = new System.Drawing.Size(182, 44);
            this.layoutControlItem8.Text = UiStrings.DateFromLabel();
            this.layoutControlItem8.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem8.TextToControlDistance = 5;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.Control = this.TxtDateTo;
            this.layoutControlItem9.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem9.CustomizationFormText = UiStrings.DateFromLabel();
            this.layoutControlItem9.Location = new System.Drawing.Point(587, 0);
            this.layoutControlItem9.Name = UiStrings.NameLayoutControlItem9();
            this.layoutControlItem9.Size = new System.Drawing.Size(186, 44);
            this.layoutControlItem9.Text = UiStrings.DateToLabel();
            this.layoutControlItem9.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem9.TextToControlDistance = 5;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.LkpUser;
            this.layoutControlItem2.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem2.CustomizationFormText = UiStrings.UserLabel();
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem2.Name = UiStrings.NameLayoutControlItem2();
            this.layoutControlItem2.Size = new System.Drawing.Size(198, 44);
            this.layoutControlItem2.Text = UiStrings.UserLabel();
            this.layoutControlItem2.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.AutoSize;
            this.layoutControlItem2.TextToControlDistance = 5;
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.BtnExport;
            this.layoutControlItem4.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem4.Name = UiStrings.NameLayoutControlItem4();
            this.layoutControlItem4.Size = new System.Drawing.Size(317, 36);
            this.layoutControlItem4.TextVisible = false;
            // 
            // Gc
            // 
            this.Gc.Location = new System.Drawing.Point(18, 162);
            this.Gc.MainView = this.Gv;
            this.Gc.Name = UiStrings.NameGc();
            this.Gc.Size = new System.Drawing.Size(967, 573);
            this.Gc.TabIndex = 2;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = UiStrings.NameGv();
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem15,
            this.layoutControlItem7});
            this.Root.Name = UiStrings.NameRoot();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1003, 753);
            // 
            // layoutControlItem15
            // 
            this.layoutControlItem15.Control = this.PnlTop;
            this.layoutControlItem15.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem15.Name = UiStrings.NameLayoutControlItem15();
            this.layoutControlItem15.Size = new System.Drawing.Size(997, 144);
            this.layoutControlItem15.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.Control = this.Gc;
            this.layoutControlItem7.Location = new System.Drawing.Point(0, 144);
            this.layoutControlItem7.Name = UiStrings.NameLayoutControlItem12();
            this.layoutControlItem7.Padding = new DevExpress.XtraLayout.Utils.Padding(15, 15, 15, 15);
            this.layoutControlItem7.Size = new System.Drawing.Size(997, 603);
            this.layoutControlItem7.TextVisible = false;
            // 
            // RptOpsSalesByItemCat
            // 
            this.AcceptButton = this.BtnLoad;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1003, 753);
            this.Controls.Add(this.layoutControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = UiStrings.RptOpsSalesByItemCat();
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = UiStrings.FormTitle();
            this.Load += new System.EventHandler(this.OnLoad);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.PnlTop)).EndInit();
            this.PnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).EndInit();
            this.layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.LkpStore.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView21)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpCategory.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLookUpEdit1View)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtDateTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpUser.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem15)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
