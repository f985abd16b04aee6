namespace RalveDor.AppForms.Items
{
    partial class FrmItemSearch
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
            this.pnlTop = new DevExpress.XtraEditors.PanelControl();
            this.grpInfo = new DevExpress.XtraEditors.GroupControl();
            this.lblItemIDTitle = new DevExpress.XtraEditors.LabelControl();
            this.lblItemCodeTitle = new DevExpress.XtraEditors.LabelControl();
            this.lblItemNameTitle = new DevExpress.XtraEditors.LabelControl();
            this.lblCategoryTitle = new DevExpress.XtraEditors.LabelControl();
            this.lblItemID = new DevExpress.XtraEditors.LabelControl();
            this.lblItemCode = new DevExpress.XtraEditors.LabelControl();
            this.lblItemName = new DevExpress.XtraEditors.LabelControl();
            this.lblCategory = new DevExpress.XtraEditors.LabelControl();
            this.grpSearch = new DevExpress.XtraEditors.GroupControl();
            this.txtBarcode = new DevExpress.XtraEditors.TextEdit();
            this.txtItemCode = new DevExpress.XtraEditors.TextEdit();
            this.btnSearch = new DevExpress.XtraEditors.SimpleButton();
            this.txtItemName = new DevExpress.XtraEditors.TextEdit();
            this.btnClear = new DevExpress.XtraEditors.SimpleButton();
            this.lblCode = new DevExpress.XtraEditors.LabelControl();
            this.lblBarcode = new DevExpress.XtraEditors.LabelControl();
            this.lblName = new DevExpress.XtraEditors.LabelControl();
            this.lblStatus = new DevExpress.XtraEditors.LabelControl();
            this.pbWork = new DevExpress.XtraEditors.ProgressBarControl();
            this.chkHideZero = new DevExpress.XtraEditors.CheckEdit();
            this.splitMain = new DevExpress.XtraEditors.SplitContainerControl();
            this.grpVariants = new DevExpress.XtraEditors.GroupControl();
            this.gcVariants = new DevExpress.XtraGrid.GridControl();
            this.gvVariants = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.grpStores = new DevExpress.XtraEditors.GroupControl();
            this.gcStores = new DevExpress.XtraGrid.GridControl();
            this.gvStores = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.pnlMatches = new DevExpress.XtraEditors.PanelControl();
            this.grpMatches = new DevExpress.XtraEditors.GroupControl();
            this.gcMatches = new DevExpress.XtraGrid.GridControl();
            this.gvMatches = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).BeginInit();
            this.pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpInfo)).BeginInit();
            this.grpInfo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpSearch)).BeginInit();
            this.grpSearch.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtBarcode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtItemCode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtItemName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbWork.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkHideZero.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).BeginInit();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpVariants)).BeginInit();
            this.grpVariants.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcVariants)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvVariants)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpStores)).BeginInit();
            this.grpStores.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcStores)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvStores)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMatches)).BeginInit();
            this.pnlMatches.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpMatches)).BeginInit();
            this.grpMatches.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcMatches)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvMatches)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Controls.Add(this.grpInfo);
            this.pnlTop.Controls.Add(this.grpSearch);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.pnlTop.Name = Localization2.UiStrings.TopPanelName();
            this.pnlTop.Size = new System.Drawing.Size(1493, 215);
            this.pnlTop.TabIndex = 0;
            // 
            // grpInfo
            // 
            this.grpInfo.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.grpInfo.Appearance.Options.UseBackColor = true;
            this.grpInfo.AppearanceCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.grpInfo.AppearanceCaption.Options.UseFont = true;
            this.grpInfo.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.grpInfo.Controls.Add(this.lblItemIDTitle);
            this.grpInfo.Controls.Add(this.lblItemCodeTitle);
            this.grpInfo.Controls.Add(this.lblItemNameTitle);
            this.grpInfo.Controls.Add(this.lblCategoryTitle);
            this.grpInfo.Controls.Add(this.lblItemID);
            this.grpInfo.Controls.Add(this.lblItemCode);
            this.grpInfo.Controls.Add(this.lblItemName);
            this.grpInfo.Controls.Add(this.lblCategory);
            this.grpInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpInfo.Location = new System.Drawing.Point(2, 134);
            this.grpInfo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.grpInfo.Name = Localization2.UiStrings.InfoGroupName();
            this.grpInfo.Size = new System.Drawing.Size(1489, 79);
            this.grpInfo.TabIndex = 1;
            this.grpInfo.Text = Localization2.UiStrings.InfoGroupCaption();
            // 
            // lblItemIDTitle
            // 
            this.lblItemIDTitle.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblItemIDTitle.Appearance.Options.UseFont = true;
            this.lblItemIDTitle.Location = new System.Drawing.Point(46, 41);
            this.lblItemIDTitle.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblItemIDTitle.Name = Localization2.UiStrings.ItemIdTitleName();
            this.lblItemIDTitle.Size = new System.Drawing.Size(14, 23);
            this.lblItemIDTitle.TabIndex = 0;
            this.lblItemIDTitle.Text = Localization2.UiStrings.ItemIdTitleText();
            this.lblItemIDTitle.Visible = false;
            // 
            // lblItemCodeTitle
            // 
            this.lblItemCodeTitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblItemCodeTitle.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblItemCodeTitle.Appearance.Options.UseFont = true;
            this.lblItemCodeTitle.Location = new System.Drawing.Point(648, 41);
            this.lblItemCodeTitle.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblItemCodeTitle.Name = Localization2.UiStrings.ItemCodeTitleName();
            this.lblItemCodeTitle.Size = new System.Drawing.Size(30, 23);
            this.lblItemCodeTitle.TabIndex = 1;
            this.lblItemCodeTitle.Text = Localization2.UiStrings.ItemCodeTitleText();
            // 
            // lblItemNameTitle
            // 
            this.lblItemNameTitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblItemNameTitle.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblItemNameTitle.Appearance.Options.UseFont = true;
            this.lblItemNameTitle.Location = new System.Drawing.Point(1426, 40);
            this.lblItemNameTitle.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblItemNameTitle.Name = Localization2.UiStrings.ItemNameTitleName();
            this.lblItemNameTitle.Size = new System.Drawing.Size(31, 23);
            this.lblItemNameTitle.TabIndex = 2;
            this.lblItemNameTitle.Text = Localization2.UiStrings.ItemNameTitleText();
            // 
            // lblCategoryTitle
            // 
            this.lblCategoryTitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCategoryTitle.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblCategoryTitle.Appearance.Options.UseFont = true;
            this.lblCategoryTitle.Location = new System.Drawing.Point(1001, 41);
            this.lblCategoryTitle.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblCategoryTitle.Name = Localization2.UiStrings.CategoryTitleName();
            this.lblCategoryTitle.Size = new System.Drawing.Size(46, 23);
            this.lblCategoryTitle.TabIndex = 3;
            this.lblCategoryTitle.Text = Localization2.UiStrings.CategoryTitleText();
            // 
            // lblItemID
            // 
            this.lblItemID.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblItemID.Appearance.Options.UseFont = true;
            this.lblItemID.Location = new System.Drawing.Point(77, 41);
            this.lblItemID.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblItemID.Name = Localization2.UiStrings.ItemIdLabelName();
            this.lblItemID.Size = new System.Drawing.Size(14, 23);
            this.lblItemID.TabIndex = 4;
            this.lblItemID.Text = Localization2.UiStrings.UnknownPlaceholder();
            this.lblItemID.Visible = false;
            // 
            // lblItemCode
            // 
            this.lblItemCode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblItemCode.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblItemCode.Appearance.Options.UseFont = true;
            this.lblItemCode.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblItemCode.Location = new System.Drawing.Point(396, 46);
            this.lblItemCode.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblItemCode.Name = Localization2.UiStrings.ItemCodeLabelName();
            this.lblItemCode.Size = new System.Drawing.Size(232, 14);
            this.lblItemCode.TabIndex = 5;
            this.lblItemCode.Text = Localization2.UiStrings.UnknownPlaceholder();
            // 
            // lblItemName
            // 
            this.lblItemName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblItemName.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblItemName.Appearance.Options.UseFont = true;
            this.lblItemName.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblItemName.Location = new System.Drawing.Point(1075, 41);
            this.lblItemName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblItemName.Name = Localization2.UiStrings.ItemNameLabelName();
            this.lblItemName.Size = new System.Drawing.Size(340, 19);
            this.lblItemName.TabIndex = 6;
            this.lblItemName.Text = Localization2.UiStrings.UnknownPlaceholder();
            // 
            // lblCategory
            // 
            this.lblCategory.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCategory.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblCategory.Appearance.Options.UseFont = true;
            this.lblCategory.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblCategory.Location = new System.Drawing.Point(744, 42);
            this.lblCategory.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblCategory.Name = Localization2.UiStrings.CategoryLabelName();
            this.lblCategory.Size = new System.Drawing.Size(232, 23);
            this.lblCategory.TabIndex = 7;
            this.lblCategory.Text = Localization2.UiStrings.UnknownPlaceholder();
            // 
            // grpSearch
            // 
            this.grpSearch.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.grpSearch.Appearance.Options.UseBackColor = true;
            this.grpSearch.AppearanceCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.grpSearch.AppearanceCaption.Options.UseFont = true;
            this.grpSearch.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.grpSearch.Controls.Add(this.txtBarcode);
            this.grpSearch.Controls.Add(this.txtItemCode);
            this.grpSearch.Controls.Add(this.btnSearch);
            this.grpSearch.Controls.Add(this.txtItemName);
            this.grpSearch.Controls.Add(this.btnClear);
            this.grpSearch.Controls.Add(this.lblCode);
            this.grpSearch.Controls.Add(this.lblBarcode);
            this.grpSearch.Controls.Add(this.lblName);
            this.grpSearch.Controls.Add(this.lblStatus);
            this.grpSearch.Controls.Add(this.pbWork);
            this.grpSearch.Controls.Add(this.chkHideZero);
            this.grpSearch.Dock = System.Windows.Forms.DockStyle.Top;
            this.grpSearch.Location = new System.Drawing.Point(2, 2);
            this.grpSearch.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.grpSearch.Name = Localization2.UiStrings.SearchGroupName();
            this.grpSearch.Size = new System.Drawing.Size(1489, 132);
            this.grpSearch.TabIndex = 0;
            this.grpSearch.Text = Localization2.UiStrings.SearchButtonText();
            // 
            // txtBarcode
            // 
            this.txtBarcode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtBarcode.Location = new System.Drawing.Point(1207, 36);
            this.txtBarcode.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.txtBarcode.Name = Localization2.UiStrings.BarcodeEditName();
            this.txtBarcode.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.txtBarcode.Properties.Appearance.Options.UseFont = true;
            this.txtBarcode.Size = new System.Drawing.Size(208, 38);
            this.txtBarcode.TabIndex = 0;
            // 
            // txtItemCode
            // 
            this.txtItemCode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtItemCode.Location = new System.Drawing.Point(911, 36);
            this.txtItemCode.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.txtItemCode.Name = Localization2.UiStrings.ItemCodeEditName();
            this.txtItemCode.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.txtItemCode.Properties.Appearance.Options.UseFont = true;
            this.txtItemCode.Size = new System.Drawing.Size(245, 38);
            this.txtItemCode.TabIndex = 1;
            // 
            // btnSearch
            // 
            this.btnSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSearch.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.btnSearch.Appearance.Options.UseFont = true;
            this.btnSearch.Location = new System.Drawing.Point(305, 36);
            this.btnSearch.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnSearch.Name = Localization2.UiStrings.SearchButtonName();
            this.btnSearch.Size = new System.Drawing.Size(142, 38);
            this.btnSearch.TabIndex = 3;
            this.btnSearch.Text = Localization2.UiStrings.SearchButtonText();
            // 
            // txtItemName
            // 
            this.txtItemName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtItemName.Location = new System.Drawing.Point(455, 36);
            this.txtItemName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.txtItemName.Name = Localization2.UiStrings.ItemNameEditName();
            this.txtItemName.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.txtItemName.Properties.Appearance.Options.UseFont = true;
            this.txtItemName.Size = new System.Drawing.Size(377, 38);
            this.txtItemName.TabIndex = 2;
            // 
            // btnClear
            // 
            this.btnClear.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClear.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.btnClear.Appearance.Options.UseFont = true;
            this.btnClear.Location = new System.Drawing.Point(155, 36);
            this.btnClear.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnClear.Name = Localization2.UiStrings.ClearButtonName();
            this.btnClear.Size = new System.Drawing.Size(142, 38);
            this.btnClear.TabIndex = 4;
            this.btnClear.Text = Localization2.UiStrings.ClearButtonText();
            // 
            // lblCode
            // 
            this.lblCode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCode.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblCode.Appearance.Options.UseFont = true;
            this.lblCode.Location = new System.Drawing.Point(1164, 43);
            this.lblCode.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblCode.Name = Localization2.UiStrings.CodeLabelName();
            this.lblCode.Size = new System.Drawing.Size(23, 23);
            this.lblCode.TabIndex = 4;
            this.lblCode.Text = Localization2.UiStrings.CodeLabelText();
            // 
            // lblBarcode
            // 
            this.lblBarcode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblBarcode.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblBarcode.Appearance.Options.UseFont = true;
            this.lblBarcode.Location = new System.Drawing.Point(1423, 43);
            this.lblBarcode.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblBarcode.Name = Localization2.UiStrings.BarcodeLabelName();
            this.lblBarcode.Size = new System.Drawing.Size(34, 23);
            this.lblBarcode.TabIndex = 3;
            this.lblBarcode.Text = Localization2.UiStrings.BarcodeLabelText();
            // 
            // lblName
            // 
            this.lblName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblName.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblName.Appearance.Options.UseFont = true;
            this.lblName.Location = new System.Drawing.Point(840, 43);
            this.lblName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblName.Name = Localization2.UiStrings.NameLabelName();
            this.lblName.Size = new System.Drawing.Size(51, 23);
            this.lblName.TabIndex = 5;
            this.lblName.Text = Localization2.UiStrings.NameLabelText();
            // 
            // lblStatus
            // 
            this.lblStatus.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.lblStatus.Appearance.Options.UseFont = true;
            this.lblStatus.Location = new System.Drawing.Point(840, 87);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lblStatus.Name = Localization2.UiStrings.StatusLabelName();
            this.lblStatus.Size = new System.Drawing.Size(221, 23);
            this.lblStatus.TabIndex = 8;
            this.lblStatus.Text = Localization2.UiStrings.ReadyForSearch();
            this.lblStatus.Visible = false;
            // 
            // pbWork
            // 
            this.pbWork.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbWork.Location = new System.Drawing.Point(455, 80);
            this.pbWork.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.pbWork.Name = Localization2.UiStrings.ProgressBarName();
            this.pbWork.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.pbWork.Size = new System.Drawing.Size(377, 38);
            this.pbWork.TabIndex = 9;
            this.pbWork.Visible = false;
            // 
            // chkHideZero
            // 
            this.chkHideZero.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.chkHideZero.Location = new System.Drawing.Point(1123, 85);
            this.chkHideZero.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.chkHideZero.Name = Localization2.UiStrings.HideZeroCheckName();
            this.chkHideZero.Properties.Appearance.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.chkHideZero.Properties.Appearance.Options.UseFont = true;
            this.chkHideZero.Properties.Caption = Localization2.UiStrings.HideZeroCheckCaption();
            this.chkHideZero.Size = new System.Drawing.Size(292, 27);
            this.chkHideZero.TabIndex = 8;
            // 
            // splitMain
            // 
            this.splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitMain.Horizontal = false;
            this.splitMain.Location = new System.Drawing.Point(0, 215);
            this.splitMain.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.splitMain.Name = Localization2.UiStrings.MainSplitName();
            // 
            // splitMain.Panel1
            // 
            this.splitMain.Panel1.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.splitMain.Panel1.Appearance.Options.UseBackColor = true;
            this.splitMain.Panel1.Controls.Add(this.grpVariants);
            // 
            // splitMain.Panel2
            // 
            this.splitMain.Panel2.Controls.Add(this.grpStores);
            this.splitMain.Size = new System.Drawing.Size(1003, 508);
            this.splitMain.SplitterPosition = 323;
            this.splitMain.TabIndex = 1;
            // 
            // grpVariants
            // 
            this.grpVariants.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.grpVariants.Appearance.Options.UseBackColor = true;
            this.grpVariants.AppearanceCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.grpVariants.AppearanceCaption.Options.UseFont = true;
            this.grpVariants.Controls.Add(this.gcVariants);
            this.grpVariants.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpVariants.Location = new System.Drawing.Point(0, 0);
            this.grpVariants.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.grpVariants.Name = Localization2.UiStrings.VariantsGroupName();
            this.grpVariants.Size = new System.Drawing.Size(1003, 323);
            this.grpVariants.TabIndex = 0;
            this.grpVariants.Text = Localization2.UiStrings.VariantsGroupCaption();
            // 
            // gcVariants
            // 
            this.gcVariants.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcVariants.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gcVariants.Location = new System.Drawing.Point(2, 29);
            this.gcVariants.MainView = this.gvVariants;
            this.gcVariants.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gcVariants.Name = Localization2.UiStrings.VariantsGridName();
            this.gcVariants.Size = new System.Drawing.Size(999, 292);
            this.gcVariants.TabIndex = 0;
            this.gcVariants.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvVariants});
            // 
            // gvVariants
            // 
            this.gvVariants.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.gvVariants.Appearance.HeaderPanel.Options.UseFont = true;
            this.gvVariants.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.gvVariants.Appearance.Row.Options.UseFont = true;
            this.gvVariants.DetailHeight = 377;
            this.gvVariants.GridControl = this.gcVariants;
            this.gvVariants.Name = Localization2.UiStrings.VariantsViewName();
            this.gvVariants.OptionsEditForm.PopupEditFormWidth = 933;
            this.gvVariants.OptionsView.ShowGroupPanel = false;
            // 
            // grpStores
            // 
            this.grpStores.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.grpStores.Appearance.Options.UseBackColor = true;
            this.grpStores.AppearanceCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.grpStores.AppearanceCaption.Options.UseFont = true;
            this.grpStores.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.grpStores.Controls.Add(this.gcStores);
            this.grpStores.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpStores.Location = new System.Drawing.Point(0, 0);
            this.grpStores.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.grpStores.Name = Localization2.UiStrings.StoresGroupName();
            this.grpStores.Size = new System.Drawing.Size(1003, 169);
            this.grpStores.TabIndex = 0;
            this.grpStores.Text = Localization2.UiStrings.StoresGroupCaption();
            // 
            // gcStores
            // 
            this.gcStores.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcStores.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gcStores.Location = new System.Drawing.Point(2, 29);
            this.gcStores.MainView = this.gvStores;
            this.gcStores.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gcStores.Name = Localization2.UiStrings.StoresGridName();
            this.gcStores.Size = new System.Drawing.Size(999, 138);
            this.gcStores.TabIndex = 0;
            this.gcStores.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvStores});
            // 
            // gvStores
            // 
            this.gvStores.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.gvStores.Appearance.HeaderPanel.Options.UseFont = true;
            this.gvStores.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.gvStores.Appearance.Row.Options.UseFont = true;
            this.gvStores.DetailHeight = 377;
            this.gvStores.GridControl = this.gcStores;
            this.gvStores.Name = Localization2.UiStrings.StoresViewName();
            this.gvStores.OptionsEditForm.PopupEditFormWidth = 933;
            this.gvStores.OptionsView.ShowGroupPanel = false;
            // 
            // pnlMatches
            // 
            this.pnlMatches.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.pnlMatches.Appearance.Options.UseBackColor = true;
            this.pnlMatches.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.Simple;
            this.pnlMatches.Controls.Add(this.grpMatches);
            this.pnlMatches.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlMatches.Location = new System.Drawing.Point(1003, 215);
            this.pnlMatches.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.pnlMatches.Name = Localization2.UiStrings.MatchesPanelName();
            this.pnlMatches.Size = new System.Drawing.Size(490, 508);
            this.pnlMatches.TabIndex = 2;
            // 
            // grpMatches
            // 
            this.grpMatches.Appearance.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
            this.grpMatches.Appearance.Options.UseBackColor = true;
            this.grpMatches.AppearanceCaption.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.grpMatches.AppearanceCaption.Options.UseFont = true;
            this.grpMatches.Controls.Add(this.gcMatches);
            this.grpMatches.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpMatches.Location = new System.Drawing.Point(2, 2);
            this.grpMatches.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.grpMatches.Name = Localization2.UiStrings.MatchesGroupName();
            this.grpMatches.Size = new System.Drawing.Size(486, 504);
            this.grpMatches.TabIndex = 0;
            this.grpMatches.Text = Localization2.UiStrings.MatchesGroupCaption();
            // 
            // gcMatches
            // 
            this.gcMatches.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcMatches.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gcMatches.Location = new System.Drawing.Point(2, 29);
            this.gcMatches.MainView = this.gvMatches;
            this.gcMatches.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gcMatches.Name = Localization2.UiStrings.MatchesGridName();
            this.gcMatches.Size = new System.Drawing.Size(482, 473);
            this.gcMatches.TabIndex = 0;
            this.gcMatches.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvMatches});
            // 
            // gvMatches
            // 
            this.gvMatches.Appearance.HeaderPanel.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.gvMatches.Appearance.HeaderPanel.Options.UseFont = true;
            this.gvMatches.Appearance.Row.Font = new System.Drawing.Font(Localization2.UiStrings.DefaultFontFamily(), 8.999999F);
            this.gvMatches.Appearance.Row.Options.UseFont = true;
            this.gvMatches.DetailHeight = 377;
            this.gvMatches.GridControl = this.gcMatches;
            this.gvMatches.Name = Localization2.UiStrings.MatchesViewName();
            this.gvMatches.OptionsEditForm.PopupEditFormWidth = 933;
            this.gvMatches.OptionsView.ShowGroupPanel = false;
            // 
            // FrmItemSearch
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1493, 723);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.pnlMatches);
            this.Controls.Add(this.pnlTop);
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = Localization2.UiStrings.ItemSearchFormName();
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Localization2.UiStrings.ItemSearchFormTitle();
            this.Load += new System.EventHandler(this.FrmItemSearch_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).EndInit();
            this.pnlTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grpInfo)).EndInit();
            this.grpInfo.ResumeLayout(false);
            this.grpInfo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpSearch)).EndInit();
            this.grpSearch.ResumeLayout(false);
            this.grpSearch.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtBarcode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtItemCode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtItemName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbWork.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkHideZero.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).EndInit();
            this.splitMain.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).EndInit();
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grpVariants)).EndInit();
            this.grpVariants.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcVariants)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvVariants)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpStores)).EndInit();
            this.grpStores.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcStores)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvStores)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pnlMatches)).EndInit();
            this.pnlMatches.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grpMatches)).EndInit();
            this.grpMatches.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcMatches)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvMatches)).EndInit();
            this.ResumeLayout(false);
        }

        private DevExpress.XtraEditors.PanelControl pnlTop;
        private DevExpress.XtraEditors.GroupControl grpSearch;
        private DevExpress.XtraEditors.TextEdit txtBarcode;
        private DevExpress.XtraEditors.TextEdit txtItemCode;
        private DevExpress.XtraEditors.TextEdit txtItemName;
        private DevExpress.XtraEditors.LabelControl lblBarcode;
        private DevExpress.XtraEditors.LabelControl lblCode;
        private DevExpress.XtraEditors.LabelControl lblName;
        private DevExpress.XtraEditors.SimpleButton btnSearch;
        private DevExpress.XtraEditors.SimpleButton btnClear;
        private DevExpress.XtraEditors.ProgressBarControl pbWork;
        private DevExpress.XtraEditors.CheckEdit chkHideZero;
        private DevExpress.XtraEditors.GroupControl grpInfo;
        private DevExpress.XtraEditors.LabelControl lblItemIDTitle;
        private DevExpress.XtraEditors.LabelControl lblItemCodeTitle;
        private DevExpress.XtraEditors.LabelControl lblItemNameTitle;
        private DevExpress.XtraEditors.LabelControl lblCategoryTitle;
        private DevExpress.XtraEditors.LabelControl lblItemID;
        private DevExpress.XtraEditors.LabelControl lblItemCode;
        private DevExpress.XtraEditors.LabelControl lblItemName;
        private DevExpress.XtraEditors.LabelControl lblCategory;
        private DevExpress.XtraEditors.LabelControl lblStatus;
        private DevExpress.XtraEditors.SplitContainerControl splitMain;
        private DevExpress.XtraEditors.GroupControl grpVariants;
        private DevExpress.XtraGrid.GridControl gcVariants;
        private DevExpress.XtraGrid.Views.Grid.GridView gvVariants;
        private DevExpress.XtraEditors.GroupControl grpStores;
        private DevExpress.XtraGrid.GridControl gcStores;
        private DevExpress.XtraGrid.Views.Grid.GridView gvStores;
        private DevExpress.XtraEditors.PanelControl pnlMatches;
        private DevExpress.XtraEditors.GroupControl grpMatches;
        private DevExpress.XtraGrid.GridControl gcMatches;
        private DevExpress.XtraGrid.Views.Grid.GridView gvMatches;
    }
}
