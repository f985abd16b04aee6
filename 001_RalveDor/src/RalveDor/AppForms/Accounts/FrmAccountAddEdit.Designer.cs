using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;

namespace RalveDor.AppForms.Accounts
{
    public partial class FrmAccountAddEdit : FrmTmp
    {
        private void InitializeAccountForm()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmAccountAddEdit));
            this.gridControl = new DevExpress.XtraGrid.GridControl();
            this.gridView2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.splitContainerControl1 = new DevExpress.XtraEditors.SplitContainerControl();
            this.treeListAccounts = new DevExpress.XtraTreeList.TreeList();
            this.RdMain = new System.Windows.Forms.RadioButton();
            this.RdSub = new System.Windows.Forms.RadioButton();
            this._lblInheritedAccountSummary = new System.Windows.Forms.Label();
            this.panelCurrencyPolicyHost = new DevExpress.XtraEditors.PanelControl();
            this.grpCurrencyPolicy = new DevExpress.XtraEditors.GroupControl();
            this.lcCurrencyPolicy = new DevExpress.XtraLayout.LayoutControl();
            this.cmbCurrencyPolicy = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lkpDefaultCurrency = new DevExpress.XtraEditors.LookUpEdit();
            this.chkIsMonetary = new DevExpress.XtraEditors.CheckEdit();
            this.chkAllowRevaluation = new DevExpress.XtraEditors.CheckEdit();
            this.lgCurrencyPolicyRoot = new DevExpress.XtraLayout.LayoutControlGroup();
            this.lciCurrencyPolicyType = new DevExpress.XtraLayout.LayoutControlItem();
            this.lciDefaultCurrency = new DevExpress.XtraLayout.LayoutControlItem();
            this.lciIsMonetary = new DevExpress.XtraLayout.LayoutControlItem();
            this.lciAllowRevaluation = new DevExpress.XtraLayout.LayoutControlItem();
            this.btnToggleOptionalFields = new DevExpress.XtraEditors.SimpleButton();
            this.panelOptionalFields = new DevExpress.XtraEditors.PanelControl();
            this.layoutControl2 = new DevExpress.XtraLayout.LayoutControl();
            this.TxtContactPerson = new DevExpress.XtraEditors.TextEdit();
            this.ChkIsDefault = new DevExpress.XtraEditors.CheckButton();
            this.TxtEmail = new DevExpress.XtraEditors.TextEdit();
            this.TxtAddress = new DevExpress.XtraEditors.TextEdit();
            this.TxtPhone = new DevExpress.XtraEditors.TextEdit();
            this.LkpDefaultPriceTier = new DevExpress.XtraEditors.LookUpEdit();
            this.layoutControlGroup3 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem12 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem13 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem16 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem17 = new DevExpress.XtraLayout.LayoutControlItem();
            this.LycDefaultPriceTie = new DevExpress.XtraLayout.LayoutControlItem();
            this.TxtCreditLimit = new DevExpress.XtraEditors.SpinEdit();
            this.TxtAccountName = new DevExpress.XtraEditors.TextEdit();
            this.TxtNotes = new DevExpress.XtraEditors.TextEdit();
            this.LookUpParent = new DevExpress.XtraEditors.LookUpEdit();
            this.CmbAccountType = new DevExpress.XtraEditors.ComboBoxEdit();
            this.TxtAccountCode = new DevExpress.XtraEditors.TextEdit();
            this.CmbAccountCat = new DevExpress.XtraEditors.LookUpEdit();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.RdMaden = new System.Windows.Forms.RadioButton();
            this.RdDaen = new System.Windows.Forms.RadioButton();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.LycAccountName1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.LycAccountName = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemNatureUnlock = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem14 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem20 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.LycFeldsAddition = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem19 = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptyCurrencyPolicySpace = new DevExpress.XtraLayout.EmptySpaceItem();
            this.BgwLoad = new System.ComponentModel.BackgroundWorker();
            this.BgwSave = new System.ComponentModel.BackgroundWorker();
            this.BgwEdit = new System.ComponentModel.BackgroundWorker();
            this.barButtonItem1 = new DevExpress.XtraBars.BarButtonItem();
            this.barButtonItem2 = new DevExpress.XtraBars.BarButtonItem();
            this.BtnNw = new DevExpress.XtraBars.BarButtonItem();
            this.BtnFakeSave = new DevExpress.XtraBars.BarButtonItem();
            this.BgwDelete = new System.ComponentModel.BackgroundWorker();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            this.PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel1)).BeginInit();
            this.splitContainerControl1.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel2)).BeginInit();
            this.splitContainerControl1.Panel2.SuspendLayout();
            this.splitContainerControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.treeListAccounts)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelCurrencyPolicyHost)).BeginInit();
            this.panelCurrencyPolicyHost.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grpCurrencyPolicy)).BeginInit();
            this.grpCurrencyPolicy.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lcCurrencyPolicy)).BeginInit();
            this.lcCurrencyPolicy.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbCurrencyPolicy.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpDefaultCurrency.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkIsMonetary.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAllowRevaluation.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lgCurrencyPolicyRoot)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciCurrencyPolicyType)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciDefaultCurrency)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciIsMonetary)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciAllowRevaluation)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelOptionalFields)).BeginInit();
            this.panelOptionalFields.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).BeginInit();
            this.layoutControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TxtContactPerson.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtEmail.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAddress.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtPhone.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpDefaultPriceTier.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem16)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem17)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycDefaultPriceTie)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCreditLimit.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAccountName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtNotes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LookUpParent.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbAccountType.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAccountCode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbAccountCat.Properties)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycAccountName1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycAccountName)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemNatureUnlock)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem20)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycFeldsAddition)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem19)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptyCurrencyPolicySpace)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            this.SuspendLayout();
            // 
            // PnlMain
            // 
            this.PnlMain.Controls.Add(this.layoutControl1);
            this.PnlMain.Location = new System.Drawing.Point(0, 45);
            this.PnlMain.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.PnlMain.Size = new System.Drawing.Size(1834, 976);
            // 
            // gridControl
            // 
            this.gridControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControl.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gridControl.Location = new System.Drawing.Point(0, 0);
            this.gridControl.MainView = this.gridView2;
            this.gridControl.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gridControl.Name = "Gc";
            this.gridControl.Size = new System.Drawing.Size(908, 1016);
            this.gridControl.TabIndex = 2;
            this.gridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView2});
            // 
            // gridView2
            // 
            this.gridView2.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.gridView2.Appearance.HeaderPanel.Options.UseFont = true;
            this.gridView2.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9F);
            this.gridView2.Appearance.Row.Options.UseFont = true;
            this.gridView2.DetailHeight = 431;
            this.gridView2.GridControl = this.gridControl;
            this.gridView2.Name = "Gv";
            this.gridView2.OptionsEditForm.PopupEditFormWidth = 933;
            this.gridView2.OptionsView.RowAutoHeight = true;
            this.gridView2.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.RdMain);
            this.layoutControl1.Controls.Add(this.RdSub);
            this.layoutControl1.Controls.Add(this.splitContainerControl1);
            this.layoutControl1.Controls.Add(this._lblInheritedAccountSummary);
            this.layoutControl1.Controls.Add(this.panelCurrencyPolicyHost);
            this.layoutControl1.Controls.Add(this.btnToggleOptionalFields);
            this.layoutControl1.Controls.Add(this.panelOptionalFields);
            this.layoutControl1.Controls.Add(this.TxtCreditLimit);
            this.layoutControl1.Controls.Add(this.TxtAccountName);
            this.layoutControl1.Controls.Add(this.TxtNotes);
            this.layoutControl1.Controls.Add(this.LookUpParent);
            this.layoutControl1.Controls.Add(this.CmbAccountType);
            this.layoutControl1.Controls.Add(this.TxtAccountCode);
            this.layoutControl1.Controls.Add(this.CmbAccountCat);
            this.layoutControl1.Controls.Add(this.groupBox1);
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
            // splitContainerControl1
            // 
            this.splitContainerControl1.Location = new System.Drawing.Point(23, 6);
            this.splitContainerControl1.Name = "splitContainerControl1";
            this.splitContainerControl1.Panel1.Controls.Add(this.treeListAccounts);
            this.splitContainerControl1.Panel1.Text = "Panel1";
            this.splitContainerControl1.Panel2.Controls.Add(this.gridControl);
            this.splitContainerControl1.Panel2.Text = "Panel2";
            this.splitContainerControl1.Size = new System.Drawing.Size(1387, 1016);
            this.splitContainerControl1.SplitterPosition = 463;
            this.splitContainerControl1.TabIndex = 14;
            // 
            // treeListAccounts
            // 
            this.treeListAccounts.Appearance.BandPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.BandPanel.Options.UseFont = true;
            this.treeListAccounts.Appearance.Caption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.Caption.Options.UseFont = true;
            this.treeListAccounts.Appearance.CustomizationFormHint.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.CustomizationFormHint.Options.UseFont = true;
            this.treeListAccounts.Appearance.Empty.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.Empty.Options.UseFont = true;
            this.treeListAccounts.Appearance.EvenRow.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.EvenRow.Options.UseFont = true;
            this.treeListAccounts.Appearance.FilterPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.FilterPanel.Options.UseFont = true;
            this.treeListAccounts.Appearance.FixedLine.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.FixedLine.Options.UseFont = true;
            this.treeListAccounts.Appearance.FocusedCell.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.FocusedCell.Options.UseFont = true;
            this.treeListAccounts.Appearance.FocusedRow.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.FocusedRow.Options.UseFont = true;
            this.treeListAccounts.Appearance.FooterPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.FooterPanel.Options.UseFont = true;
            this.treeListAccounts.Appearance.GroupButton.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.GroupButton.Options.UseFont = true;
            this.treeListAccounts.Appearance.GroupFooter.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.GroupFooter.Options.UseFont = true;
            this.treeListAccounts.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.HeaderPanel.Options.UseFont = true;
            this.treeListAccounts.Appearance.HeaderPanelBackground.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.HeaderPanelBackground.Options.UseFont = true;
            this.treeListAccounts.Appearance.HideSelectionRow.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.HideSelectionRow.Options.UseFont = true;
            this.treeListAccounts.Appearance.HorzLine.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.HorzLine.Options.UseFont = true;
            this.treeListAccounts.Appearance.HotTrackedRow.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.HotTrackedRow.Options.UseFont = true;
            this.treeListAccounts.Appearance.OddRow.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.OddRow.Options.UseFont = true;
            this.treeListAccounts.Appearance.Preview.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.Preview.Options.UseFont = true;
            this.treeListAccounts.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.Row.Options.UseFont = true;
            this.treeListAccounts.Appearance.SelectedRow.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.SelectedRow.Options.UseFont = true;
            this.treeListAccounts.Appearance.Separator.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.Separator.Options.UseFont = true;
            this.treeListAccounts.Appearance.TopNewRow.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.TopNewRow.Options.UseFont = true;
            this.treeListAccounts.Appearance.TreeLine.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.TreeLine.Options.UseFont = true;
            this.treeListAccounts.Appearance.VertLine.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Appearance.VertLine.Options.UseFont = true;
            this.treeListAccounts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeListAccounts.Font = new System.Drawing.Font("Tahoma", 9F);
            this.treeListAccounts.Location = new System.Drawing.Point(0, 0);
            this.treeListAccounts.Name = "treeListAccounts";
            this.treeListAccounts.OptionsBehavior.ReadOnly = true;
            this.treeListAccounts.Size = new System.Drawing.Size(463, 1016);
            this.treeListAccounts.TabIndex = 0;
            this.treeListAccounts.TreeLevelWidth = 24;
            // 
            // RdMain
            //
            this.RdMain.Font = new System.Drawing.Font("Tahoma", 9F);
            this.RdMain.Location = new System.Drawing.Point(1623, 13);
            this.RdMain.Name = "RdMain";
            this.RdMain.Size = new System.Drawing.Size(194, 25);
            this.RdMain.TabIndex = 1;
            this.RdMain.Text = "حساب رئيسي";
            this.RdMain.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.RdMain.UseVisualStyleBackColor = true;
            // 
            // RdSub
            //
            this.RdSub.Checked = true;
            this.RdSub.Font = new System.Drawing.Font("Tahoma", 9F);
            this.RdSub.Location = new System.Drawing.Point(1423, 13);
            this.RdSub.Name = "RdSub";
            this.RdSub.Padding = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.RdSub.Size = new System.Drawing.Size(194, 25);
            this.RdSub.TabIndex = 1;
            this.RdSub.TabStop = true;
            this.RdSub.Text = "حساب فرعي";
            this.RdSub.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.RdSub.UseVisualStyleBackColor = true;
            // 
            // _lblInheritedAccountSummary
            //
            this._lblInheritedAccountSummary.AutoEllipsis = true;
            this._lblInheritedAccountSummary.BackColor = System.Drawing.Color.Transparent;
            this._lblInheritedAccountSummary.Font = new System.Drawing.Font("Tahoma", 9F);
            this._lblInheritedAccountSummary.ForeColor = System.Drawing.SystemColors.ControlText;
            this._lblInheritedAccountSummary.Location = new System.Drawing.Point(1423, 941);
            this._lblInheritedAccountSummary.Name = "_lblInheritedAccountSummary";
            this._lblInheritedAccountSummary.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this._lblInheritedAccountSummary.Size = new System.Drawing.Size(394, 48);
            this._lblInheritedAccountSummary.TabIndex = 2;
            this._lblInheritedAccountSummary.Text = "";
            this._lblInheritedAccountSummary.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // panelCurrencyPolicyHost
            //
            this.panelCurrencyPolicyHost.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelCurrencyPolicyHost.Controls.Add(this.grpCurrencyPolicy);
            this.panelCurrencyPolicyHost.Location = new System.Drawing.Point(1423, 403);
            this.panelCurrencyPolicyHost.Name = "panelCurrencyPolicyHost";
            this.panelCurrencyPolicyHost.Size = new System.Drawing.Size(394, 188);
            this.panelCurrencyPolicyHost.TabIndex = SUPPLIER_CAT_ID;
            // 
            // grpCurrencyPolicy
            //
            this.grpCurrencyPolicy.AppearanceCaption.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.grpCurrencyPolicy.AppearanceCaption.Options.UseFont = true;
            this.grpCurrencyPolicy.AppearanceCaption.Options.UseTextOptions = true;
            this.grpCurrencyPolicy.AppearanceCaption.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.grpCurrencyPolicy.Controls.Add(this.lcCurrencyPolicy);
            this.grpCurrencyPolicy.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpCurrencyPolicy.Location = new System.Drawing.Point(0, 0);
            this.grpCurrencyPolicy.Name = "grpCurrencyPolicy";
            this.grpCurrencyPolicy.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.grpCurrencyPolicy.Size = new System.Drawing.Size(394, 188);
            this.grpCurrencyPolicy.TabIndex = 0;
            this.grpCurrencyPolicy.Text = "هذه اعدادات اساسية لاي حساب يدخل كعنصر من عناصر مواهر المحتوى أو كأسم مستقل عن طريق إضافة";
            // 
            // lcCurrencyPolicy
            //
            this.lcCurrencyPolicy.Controls.Add(this.cmbCurrencyPolicy);
            this.lcCurrencyPolicy.Controls.Add(this.lkpDefaultCurrency);
            this.lcCurrencyPolicy.Controls.Add(this.chkIsMonetary);
            this.lcCurrencyPolicy.Controls.Add(this.chkAllowRevaluation);
            this.lcCurrencyPolicy.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lcCurrencyPolicy.Location = new System.Drawing.Point(2, 29);
            this.lcCurrencyPolicy.Name = "lcCurrencyPolicy";
            this.lcCurrencyPolicy.OptionsView.RightToLeftMirroringApplied = true;
            this.lcCurrencyPolicy.Root = this.lgCurrencyPolicyRoot;
            this.lcCurrencyPolicy.Size = new System.Drawing.Size(390, 157);
            this.lcCurrencyPolicy.TabIndex = 0;
            this.lcCurrencyPolicy.Text = "lcCurrencyPolicy";
            // 
            // cmbCurrencyPolicy
            //
            this.cmbCurrencyPolicy.Location = new System.Drawing.Point(3, 3);
            this.cmbCurrencyPolicy.Name = "cmbCurrencyPolicy";
            this.cmbCurrencyPolicy.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.cmbCurrencyPolicy.Properties.Appearance.Options.UseFont = true;
            this.cmbCurrencyPolicy.Properties.Appearance.Options.UseTextOptions = true;
            this.cmbCurrencyPolicy.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.cmbCurrencyPolicy.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.cmbCurrencyPolicy.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbCurrencyPolicy.Properties.Items.AddRange(new object[] {
            "معاملة أجنبية",
            "معاملة ثنائية",
            "بدون عملة"});
            this.cmbCurrencyPolicy.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbCurrencyPolicy.Size = new System.Drawing.Size(288, 38);
            this.cmbCurrencyPolicy.StyleController = this.lcCurrencyPolicy;
            this.cmbCurrencyPolicy.TabIndex = 0;
            this.cmbCurrencyPolicy.SelectedIndexChanged += new System.EventHandler(this.OnCurrencyPolicyChanged);
            // 
            // lkpDefaultCurrency
            //
            this.lkpDefaultCurrency.Location = new System.Drawing.Point(3, 47);
            this.lkpDefaultCurrency.Name = "lkpDefaultCurrency";
            this.lkpDefaultCurrency.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.lkpDefaultCurrency.Properties.Appearance.Options.UseFont = true;
            this.lkpDefaultCurrency.Properties.Appearance.Options.UseTextOptions = true;
            this.lkpDefaultCurrency.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.lkpDefaultCurrency.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lkpDefaultCurrency.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpDefaultCurrency.Properties.ImmediatePopup = true;
            this.lkpDefaultCurrency.Properties.NullText = "فضلاً اختر...";
            this.lkpDefaultCurrency.Properties.PopupFilterMode = DevExpress.XtraEditors.PopupFilterMode.Contains;
            this.lkpDefaultCurrency.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoComplete;
            this.lkpDefaultCurrency.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            this.lkpDefaultCurrency.Size = new System.Drawing.Size(288, 38);
            this.lkpDefaultCurrency.StyleController = this.lcCurrencyPolicy;
            this.lkpDefaultCurrency.TabIndex = 1;
            // 
            // chkIsMonetary
            //
            this.chkIsMonetary.Location = new System.Drawing.Point(3, 91);
            this.chkIsMonetary.Name = "chkIsMonetary";
            this.chkIsMonetary.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.chkIsMonetary.Properties.Appearance.Options.UseFont = true;
            this.chkIsMonetary.Properties.Caption = "الحساب نقدي (آلي)";
            this.chkIsMonetary.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.chkIsMonetary.Size = new System.Drawing.Size(384, 27);
            this.chkIsMonetary.StyleController = this.lcCurrencyPolicy;
            this.chkIsMonetary.TabIndex = 2;
            this.chkIsMonetary.CheckedChanged += new System.EventHandler(this.OnIsMonetaryChanged);
            // 
            // chkAllowRevaluation
            //
            this.chkAllowRevaluation.Location = new System.Drawing.Point(3, 131);
            this.chkAllowRevaluation.Name = "chkAllowRevaluation";
            this.chkAllowRevaluation.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.chkAllowRevaluation.Properties.Appearance.Options.UseFont = true;
            this.chkAllowRevaluation.Properties.Caption = "خاضع لإعادة التقييم";
            this.chkAllowRevaluation.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.chkAllowRevaluation.Size = new System.Drawing.Size(384, 27);
            this.chkAllowRevaluation.StyleController = this.lcCurrencyPolicy;
            this.chkAllowRevaluation.TabIndex = 3;
            // 
            // lgCurrencyPolicyRoot
            //
            this.lgCurrencyPolicyRoot.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.lgCurrencyPolicyRoot.GroupBordersVisible = false;
            this.lgCurrencyPolicyRoot.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.lciCurrencyPolicyType,
            this.lciDefaultCurrency,
            this.lciIsMonetary,
            this.lciAllowRevaluation});
            this.lgCurrencyPolicyRoot.Name = "lgCurrencyPolicyRoot";
            this.lgCurrencyPolicyRoot.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
            this.lgCurrencyPolicyRoot.Size = new System.Drawing.Size(390, 157);
            this.lgCurrencyPolicyRoot.TextVisible = false;
            // 
            // lciCurrencyPolicyType
            //
            this.lciCurrencyPolicyType.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.lciCurrencyPolicyType.AppearanceItemCaption.Options.UseFont = true;
            this.lciCurrencyPolicyType.Control = this.cmbCurrencyPolicy;
            this.lciCurrencyPolicyType.Location = new System.Drawing.Point(0, 0);
            this.lciCurrencyPolicyType.Name = "lciCurrencyPolicyType";
            this.lciCurrencyPolicyType.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 8, 3, 3);
            this.lciCurrencyPolicyType.Size = new System.Drawing.Size(390, 44);
            this.lciCurrencyPolicyType.Text = "نوع العملة";
            // 
            // lciDefaultCurrency
            //
            this.lciDefaultCurrency.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.lciDefaultCurrency.AppearanceItemCaption.Options.UseFont = true;
            this.lciDefaultCurrency.Control = this.lkpDefaultCurrency;
            this.lciDefaultCurrency.Location = new System.Drawing.Point(0, 44);
            this.lciDefaultCurrency.Name = "lciDefaultCurrency";
            this.lciDefaultCurrency.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 8, 3, 3);
            this.lciDefaultCurrency.Size = new System.Drawing.Size(390, 44);
            this.lciDefaultCurrency.Text = "العملة الافتراضية";
            // 
            // lciIsMonetary
            //
            this.lciIsMonetary.Control = this.chkIsMonetary;
            this.lciIsMonetary.Location = new System.Drawing.Point(0, 88);
            this.lciIsMonetary.MaxSize = new System.Drawing.Size(0, 40);
            this.lciIsMonetary.MinSize = new System.Drawing.Size(144, 40);
            this.lciIsMonetary.Name = "lciIsMonetary";
            this.lciIsMonetary.Size = new System.Drawing.Size(390, 40);
            this.lciIsMonetary.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.lciIsMonetary.TextVisible = false;
            // 
            // lciAllowRevaluation
            //
            this.lciAllowRevaluation.Control = this.chkAllowRevaluation;
            this.lciAllowRevaluation.Location = new System.Drawing.Point(0, 128);
            this.lciAllowRevaluation.MaxSize = new System.Drawing.Size(0, 28);
            this.lciAllowRevaluation.MinSize = new System.Drawing.Size(144, 28);
            this.lciAllowRevaluation.Name = "lciAllowRevaluation";
            this.lciAllowRevaluation.Size = new System.Drawing.Size(390, 29);
            this.lciAllowRevaluation.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.lciAllowRevaluation.TextVisible = false;
            // 
            // btnToggleOptionalFields
            //
            this.btnToggleOptionalFields.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.btnToggleOptionalFields.Appearance.Options.UseFont = true;
            this.btnToggleOptionalFields.Location = new System.Drawing.Point(1423, 597);
            this.btnToggleOptionalFields.Name = "btnToggleOptionalFields";
            this.btnToggleOptionalFields.Size = new System.Drawing.Size(394, 30);
            this.btnToggleOptionalFields.StyleController = this.layoutControl1;
            this.btnToggleOptionalFields.TabIndex = 16;
            this.btnToggleOptionalFields.Text = "معلومات اضافية";
            this.btnToggleOptionalFields.Click += new System.EventHandler(this.ToggleOptionalFieldsClick);
            // 
            // panelOptionalFields
            //
            this.panelOptionalFields.Controls.Add(this.layoutControl2);
            this.panelOptionalFields.Location = new System.Drawing.Point(1423, 633);
            this.panelOptionalFields.Name = "panelOptionalFields";
            this.panelOptionalFields.Size = new System.Drawing.Size(394, 302);
            this.panelOptionalFields.TabIndex = 17;
            // 
            // layoutControl2
            //
            this.layoutControl2.Controls.Add(this.TxtContactPerson);
            this.layoutControl2.Controls.Add(this.ChkIsDefault);
            this.layoutControl2.Controls.Add(this.TxtEmail);
            this.layoutControl2.Controls.Add(this.TxtAddress);
            this.layoutControl2.Controls.Add(this.TxtPhone);
            this.layoutControl2.Controls.Add(this.LkpDefaultPriceTier);
            this.layoutControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl2.Location = new System.Drawing.Point(2, 2);
            this.layoutControl2.Name = "layoutControl2";
            this.layoutControl2.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl2.Root = this.layoutControlGroup3;
            this.layoutControl2.Size = new System.Drawing.Size(390, 298);
            this.layoutControl2.TabIndex = 0;
            this.layoutControl2.Text = "layoutControl2";
            // 
            // TxtContactPerson
            //
            this.TxtContactPerson.Location = new System.Drawing.Point(3, 223);
            this.TxtContactPerson.Name = "TxtContactPerson";
            this.TxtContactPerson.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtContactPerson.Properties.Appearance.Options.UseFont = true;
            this.TxtContactPerson.Size = new System.Drawing.Size(294, 38);
            this.TxtContactPerson.StyleController = this.layoutControl2;
            this.TxtContactPerson.TabIndex = CUSTOMER_CAT_ID;
            // 
            // ChkIsDefault
            //
            this.ChkIsDefault.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.ChkIsDefault.Appearance.Options.UseFont = true;
            this.ChkIsDefault.Location = new System.Drawing.Point(3, 267);
            this.ChkIsDefault.Name = "ChkIsDefault";
            this.ChkIsDefault.Size = new System.Drawing.Size(384, 28);
            this.ChkIsDefault.StyleController = this.layoutControl2;
            this.ChkIsDefault.TabIndex = 9;
            this.ChkIsDefault.Text = "افتراضي";
            // 
            // TxtEmail
            //
            this.TxtEmail.Location = new System.Drawing.Point(3, 135);
            this.TxtEmail.Name = "TxtEmail";
            this.TxtEmail.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtEmail.Properties.Appearance.Options.UseFont = true;
            this.TxtEmail.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtEmail.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtEmail.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtEmail.Size = new System.Drawing.Size(294, 38);
            this.TxtEmail.StyleController = this.layoutControl2;
            this.TxtEmail.TabIndex = 6;
            // 
            // TxtAddress
            //
            this.TxtAddress.Location = new System.Drawing.Point(3, 91);
            this.TxtAddress.Name = "TxtAddress";
            this.TxtAddress.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtAddress.Properties.Appearance.Options.UseFont = true;
            this.TxtAddress.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtAddress.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtAddress.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtAddress.Size = new System.Drawing.Size(294, 38);
            this.TxtAddress.StyleController = this.layoutControl2;
            this.TxtAddress.TabIndex = 5;
            // 
            // TxtPhone
            //
            this.TxtPhone.Location = new System.Drawing.Point(3, 47);
            this.TxtPhone.Name = "TxtPhone";
            this.TxtPhone.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtPhone.Properties.Appearance.Options.UseFont = true;
            this.TxtPhone.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtPhone.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtPhone.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtPhone.Size = new System.Drawing.Size(294, 38);
            this.TxtPhone.StyleController = this.layoutControl2;
            this.TxtPhone.TabIndex = 4;
            // 
            // LkpDefaultPriceTier
            //
            this.LkpDefaultPriceTier.Location = new System.Drawing.Point(3, 3);
            this.LkpDefaultPriceTier.Name = "LkpDefaultPriceTier";
            this.LkpDefaultPriceTier.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LkpDefaultPriceTier.Properties.Appearance.Options.UseFont = true;
            this.LkpDefaultPriceTier.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LkpDefaultPriceTier.Properties.NullText = "فضلاً اختر...";
            this.LkpDefaultPriceTier.Properties.PopupSizeable = false;
            this.LkpDefaultPriceTier.Size = new System.Drawing.Size(294, 38);
            this.LkpDefaultPriceTier.StyleController = this.layoutControl2;
            this.LkpDefaultPriceTier.TabIndex = EMPLOYEE_CAT_ID;
            // 
            // layoutControlGroup3
            //
            this.layoutControlGroup3.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup3.GroupBordersVisible = false;
            this.layoutControlGroup3.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem11,
            this.layoutControlItem12,
            this.layoutControlItem13,
            this.layoutControlItem16,
            this.layoutControlItem17,
            this.LycDefaultPriceTie});
            this.layoutControlGroup3.Name = "Root";
            this.layoutControlGroup3.Padding = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
            this.layoutControlGroup3.Size = new System.Drawing.Size(390, 298);
            this.layoutControlGroup3.TextVisible = false;
            // 
            // layoutControlItem11
            //
            this.layoutControlItem11.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem11.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem11.Control = this.TxtPhone;
            this.layoutControlItem11.Location = new System.Drawing.Point(0, 44);
            this.layoutControlItem11.Name = "layoutControlItem11";
            this.layoutControlItem11.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 8, 3, 3);
            this.layoutControlItem11.Size = new System.Drawing.Size(390, 44);
            this.layoutControlItem11.Text = "الهاتف";
            // 
            // layoutControlItem12
            //
            this.layoutControlItem12.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem12.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem12.Control = this.TxtAddress;
            this.layoutControlItem12.Location = new System.Drawing.Point(0, 88);
            this.layoutControlItem12.Name = "layoutControlItem12";
            this.layoutControlItem12.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 8, 3, 3);
            this.layoutControlItem12.Size = new System.Drawing.Size(390, 44);
            this.layoutControlItem12.Text = "العنوان";
            // 
            // layoutControlItem13
            //
            this.layoutControlItem13.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem13.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem13.Control = this.TxtEmail;
            this.layoutControlItem13.Location = new System.Drawing.Point(0, 132);
            this.layoutControlItem13.Name = "layoutControlItem13";
            this.layoutControlItem13.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 8, 3, 3);
            this.layoutControlItem13.Size = new System.Drawing.Size(390, 44);
            this.layoutControlItem13.Text = "الأيميل";
            // 
            // layoutControlItem16
            //
            this.layoutControlItem16.Control = this.ChkIsDefault;
            this.layoutControlItem16.Location = new System.Drawing.Point(0, 264);
            this.layoutControlItem16.MaxSize = new System.Drawing.Size(0, 34);
            this.layoutControlItem16.MinSize = new System.Drawing.Size(144, 34);
            this.layoutControlItem16.Name = "layoutControlItem16";
            this.layoutControlItem16.Size = new System.Drawing.Size(390, 34);
            this.layoutControlItem16.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem16.TextVisible = false;
            this.layoutControlItem16.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // layoutControlItem17
            //
            this.layoutControlItem17.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem17.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem17.Control = this.TxtContactPerson;
            this.layoutControlItem17.Location = new System.Drawing.Point(0, 220);
            this.layoutControlItem17.Name = "layoutControlItem17";
            this.layoutControlItem17.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 8, 3, 3);
            this.layoutControlItem17.Size = new System.Drawing.Size(390, 44);
            this.layoutControlItem17.Text = "شخص التواصل";
            // 
            // LycDefaultPriceTie
            //
            this.LycDefaultPriceTie.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LycDefaultPriceTie.AppearanceItemCaption.Options.UseFont = true;
            this.LycDefaultPriceTie.Control = this.LkpDefaultPriceTier;
            this.LycDefaultPriceTie.Location = new System.Drawing.Point(0, 0);
            this.LycDefaultPriceTie.Name = "LycDefaultPriceTie";
            this.LycDefaultPriceTie.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 8, 3, 3);
            this.LycDefaultPriceTie.Size = new System.Drawing.Size(390, 44);
            this.LycDefaultPriceTie.Text = "التسعيرة";
            // 
            // TxtCreditLimit
            //
            this.TxtCreditLimit.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.TxtCreditLimit.Location = new System.Drawing.Point(1422, 318);
            this.TxtCreditLimit.Name = "TxtCreditLimit";
            this.TxtCreditLimit.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtCreditLimit.Properties.Appearance.Options.UseFont = true;
            this.TxtCreditLimit.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtCreditLimit.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtCreditLimit.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtCreditLimit.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.TxtCreditLimit.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Default;
            this.TxtCreditLimit.Size = new System.Drawing.Size(271, 38);
            this.TxtCreditLimit.StyleController = this.layoutControl1;
            this.TxtCreditLimit.TabIndex = 9;
            // 
            // TxtAccountName
            //
            this.TxtAccountName.Location = new System.Drawing.Point(1422, 85);
            this.TxtAccountName.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtAccountName.Name = "TxtAccountName";
            this.TxtAccountName.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtAccountName.Properties.Appearance.Options.UseFont = true;
            this.TxtAccountName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtAccountName.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtAccountName.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtAccountName.Size = new System.Drawing.Size(271, 38);
            this.TxtAccountName.StyleController = this.layoutControl1;
            this.TxtAccountName.TabIndex = 5;
            // 
            // TxtNotes
            //
            this.TxtNotes.Location = new System.Drawing.Point(1422, 360);
            this.TxtNotes.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtNotes.Name = "TxtNotes";
            this.TxtNotes.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtNotes.Properties.Appearance.Options.UseFont = true;
            this.TxtNotes.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtNotes.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtNotes.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtNotes.Size = new System.Drawing.Size(271, 38);
            this.TxtNotes.StyleController = this.layoutControl1;
            this.TxtNotes.TabIndex = 9;
            // 
            // LookUpParent
            //
            this.LookUpParent.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.LookUpParent.Location = new System.Drawing.Point(1422, 127);
            this.LookUpParent.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.LookUpParent.Name = "LookUpParent";
            this.LookUpParent.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.LookUpParent.Properties.Appearance.Options.UseFont = true;
            this.LookUpParent.Properties.Appearance.Options.UseTextOptions = true;
            this.LookUpParent.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.LookUpParent.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.LookUpParent.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.LookUpParent.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Buffered;
            this.LookUpParent.Properties.NullText = "فضلاً اختر...";
            this.LookUpParent.Size = new System.Drawing.Size(271, 38);
            this.LookUpParent.StyleController = this.layoutControl1;
            this.LookUpParent.TabIndex = 6;
            this.LookUpParent.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ClearParentOnBackspace);
            // 
            // CmbAccountType
            //
            this.CmbAccountType.EditValue = "فضلاً اختر...";
            this.CmbAccountType.Location = new System.Drawing.Point(1422, 169);
            this.CmbAccountType.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.CmbAccountType.Name = "CmbAccountType";
            this.CmbAccountType.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.CmbAccountType.Properties.Appearance.Options.UseFont = true;
            this.CmbAccountType.Properties.Appearance.Options.UseTextOptions = true;
            this.CmbAccountType.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.CmbAccountType.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.CmbAccountType.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CmbAccountType.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Buffered;
            this.CmbAccountType.Size = new System.Drawing.Size(271, 38);
            this.CmbAccountType.StyleController = this.layoutControl1;
            this.CmbAccountType.TabIndex = 7;
            this.CmbAccountType.Visible = false;
            // 
            // TxtAccountCode
            //
            this.TxtAccountCode.Enabled = false;
            this.TxtAccountCode.Location = new System.Drawing.Point(1422, 43);
            this.TxtAccountCode.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.TxtAccountCode.Name = "TxtAccountCode";
            this.TxtAccountCode.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.TxtAccountCode.Properties.Appearance.Options.UseFont = true;
            this.TxtAccountCode.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtAccountCode.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtAccountCode.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.TxtAccountCode.Size = new System.Drawing.Size(271, 38);
            this.TxtAccountCode.StyleController = this.layoutControl1;
            this.TxtAccountCode.TabIndex = 3;
            // 
            // CmbAccountCat
            //
            this.CmbAccountCat.Location = new System.Drawing.Point(1422, 211);
            this.CmbAccountCat.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.CmbAccountCat.Name = "CmbAccountCat";
            this.CmbAccountCat.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.CmbAccountCat.Properties.Appearance.Options.UseFont = true;
            this.CmbAccountCat.Properties.Appearance.Options.UseTextOptions = true;
            this.CmbAccountCat.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.CmbAccountCat.Properties.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.CmbAccountCat.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.CmbAccountCat.Properties.NullText = "فضلاً اختر...";
            this.CmbAccountCat.Properties.PopupSizeable = false;
            this.CmbAccountCat.Size = new System.Drawing.Size(271, 38);
            this.CmbAccountCat.StyleController = this.layoutControl1;
            this.CmbAccountCat.TabIndex = 8;
            this.CmbAccountCat.Visible = false;
            // 
            // groupBox1
            //
            this.groupBox1.Controls.Add(this.RdMaden);
            this.groupBox1.Controls.Add(this.RdDaen);
            this.groupBox1.Font = new System.Drawing.Font("Tahoma", 9F);
            this.groupBox1.Location = new System.Drawing.Point(1423, 254);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(CUSTOMER_CAT_ID, 22, CUSTOMER_CAT_ID, 6);
            this.groupBox1.Size = new System.Drawing.Size(394, 59);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "طبيعة الحساب";
            this.groupBox1.Visible = false;
            // 
            // RdMaden
            //
            this.RdMaden.Checked = true;
            this.RdMaden.Font = new System.Drawing.Font("Tahoma", 9F);
            this.RdMaden.Location = new System.Drawing.Point(189, 23);
            this.RdMaden.Name = "RdMaden";
            this.RdMaden.Padding = new System.Windows.Forms.Padding(0, 0, 20, 0);
            this.RdMaden.Size = new System.Drawing.Size(95, 29);
            this.RdMaden.TabIndex = 4;
            this.RdMaden.TabStop = true;
            this.RdMaden.Text = "دائن";
            this.RdMaden.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.RdMaden.UseVisualStyleBackColor = true;
            this.RdMaden.Visible = false;
            // 
            // RdDaen
            //
            this.RdDaen.Font = new System.Drawing.Font("Tahoma", 9F);
            this.RdDaen.Location = new System.Drawing.Point(39, 23);
            this.RdDaen.Name = "RdDaen";
            this.RdDaen.Padding = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.RdDaen.Size = new System.Drawing.Size(95, 29);
            this.RdDaen.TabIndex = 1;
            this.RdDaen.Text = "مدين";
            this.RdDaen.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.RdDaen.UseVisualStyleBackColor = true;
            this.RdDaen.Visible = false;
            // 
            // Root
            //
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlGroup1,
            this.layoutControlItem4});
            this.Root.Name = "Root";
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1813, 1028);
            this.Root.TextVisible = false;
            // 
            // layoutControlGroup1
            //
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.LycAccountName1,
            this.LycAccountName,
            this.layoutControlItem10,
            this.layoutControlItem9,
            this.layoutControlItem3,
            this.layoutControlItemNatureUnlock,
            this.layoutControlItem14,
            this.layoutControlItem6,
            this.layoutControlItem20,
            this.layoutControlItem8,
            this.LycFeldsAddition,
            this.layoutControlItem19,
            this.emptySpaceItem1,
            this.layoutControlItem1,
            this.layoutControlItem2});
            this.layoutControlGroup1.Location = new System.Drawing.Point(1393, 0);
            this.layoutControlGroup1.Name = "LycBtmToDelete";
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.layoutControlGroup1.Size = new System.Drawing.Size(414, 1022);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // LycAccountName1
            //
            this.LycAccountName1.Control = this.TxtAccountCode;
            this.LycAccountName1.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.LycAccountName1.CustomizationFormText = "الاسم";
            this.LycAccountName1.Location = new System.Drawing.Point(0, 31);
            this.LycAccountName1.Name = "LycAccountName1";
            this.LycAccountName1.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 8, 2, 2);
            this.LycAccountName1.Size = new System.Drawing.Size(400, 42);
            this.LycAccountName1.Text = "كود الحساب:";
            // 
            // LycAccountName
            //
            this.LycAccountName.Control = this.TxtAccountName;
            this.LycAccountName.Location = new System.Drawing.Point(0, 73);
            this.LycAccountName.Name = "LycAccountName";
            this.LycAccountName.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 8, 2, 2);
            this.LycAccountName.Size = new System.Drawing.Size(400, 42);
            this.LycAccountName.Text = "الاسم :";
            // 
            // layoutControlItem10
            //
            this.layoutControlItem10.Control = this.LookUpParent;
            this.layoutControlItem10.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem10.Location = new System.Drawing.Point(0, 115);
            this.layoutControlItem10.Name = "layoutControlItem10";
            this.layoutControlItem10.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 8, 2, 2);
            this.layoutControlItem10.Size = new System.Drawing.Size(400, 42);
            this.layoutControlItem10.Text = "رقم الحساب الرئيسي :";
            // 
            // layoutControlItem9
            //
            this.layoutControlItem9.Control = this.CmbAccountType;
            this.layoutControlItem9.Location = new System.Drawing.Point(0, 157);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 8, 2, 2);
            this.layoutControlItem9.Size = new System.Drawing.Size(400, 42);
            this.layoutControlItem9.Text = "نوع الحساب";
            this.layoutControlItem9.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // layoutControlItem3
            //
            this.layoutControlItem3.Control = this.CmbAccountCat;
            this.layoutControlItem3.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem3.CustomizationFormText = "layoutControlItem2";
            this.layoutControlItem3.Location = new System.Drawing.Point(0, 199);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 8, 2, 2);
            this.layoutControlItem3.Size = new System.Drawing.Size(400, 42);
            this.layoutControlItem3.Text = "الفئة :";
            this.layoutControlItem3.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // layoutControlItemNatureUnlock
            //
            this.layoutControlItemNatureUnlock.Control = this.groupBox1;
            this.layoutControlItemNatureUnlock.Location = new System.Drawing.Point(0, 241);
            this.layoutControlItemNatureUnlock.MaxSize = new System.Drawing.Size(0, 65);
            this.layoutControlItemNatureUnlock.MinSize = new System.Drawing.Size(106, 65);
            this.layoutControlItemNatureUnlock.Name = "layoutControlItemNatureUnlock";
            this.layoutControlItemNatureUnlock.Size = new System.Drawing.Size(400, 65);
            this.layoutControlItemNatureUnlock.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItemNatureUnlock.TextVisible = false;
            this.layoutControlItemNatureUnlock.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // layoutControlItem14
            //
            this.layoutControlItem14.Control = this.TxtCreditLimit;
            this.layoutControlItem14.Location = new System.Drawing.Point(0, 306);
            this.layoutControlItem14.MaxSize = new System.Drawing.Size(0, 42);
            this.layoutControlItem14.MinSize = new System.Drawing.Size(196, 42);
            this.layoutControlItem14.Name = "layoutControlItem14";
            this.layoutControlItem14.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 8, 2, 2);
            this.layoutControlItem14.Size = new System.Drawing.Size(400, 42);
            this.layoutControlItem14.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem14.Text = "سقف ناذ مدين";
            this.layoutControlItem14.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // layoutControlItem6
            //
            this.layoutControlItem6.Control = this.TxtNotes;
            this.layoutControlItem6.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem6.CustomizationFormText = "layoutControlItem2";
            this.layoutControlItem6.Location = new System.Drawing.Point(0, 348);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 8, 2, 2);
            this.layoutControlItem6.Size = new System.Drawing.Size(400, 42);
            this.layoutControlItem6.Text = "وصف الحساب :";
            // 
            // layoutControlItem20
            //
            this.layoutControlItem20.Control = this.panelCurrencyPolicyHost;
            this.layoutControlItem20.Location = new System.Drawing.Point(0, 390);
            this.layoutControlItem20.MaxSize = new System.Drawing.Size(0, 194);
            this.layoutControlItem20.MinSize = new System.Drawing.Size(106, 194);
            this.layoutControlItem20.Name = "layoutControlItem20";
            this.layoutControlItem20.Size = new System.Drawing.Size(400, 194);
            this.layoutControlItem20.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem20.TextVisible = false;
            // 
            // layoutControlItem8
            //
            this.layoutControlItem8.Control = this.btnToggleOptionalFields;
            this.layoutControlItem8.Location = new System.Drawing.Point(0, 584);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(400, 36);
            this.layoutControlItem8.TextVisible = false;
            // 
            // LycFeldsAddition
            //
            this.LycFeldsAddition.Control = this.panelOptionalFields;
            this.LycFeldsAddition.Location = new System.Drawing.Point(0, 620);
            this.LycFeldsAddition.Name = "LycFeldsAddition";
            this.LycFeldsAddition.Size = new System.Drawing.Size(400, 308);
            this.LycFeldsAddition.TextVisible = false;
            // 
            // layoutControlItem19
            //
            this.layoutControlItem19.Control = this._lblInheritedAccountSummary;
            this.layoutControlItem19.Location = new System.Drawing.Point(0, 928);
            this.layoutControlItem19.MaxSize = new System.Drawing.Size(0, 54);
            this.layoutControlItem19.MinSize = new System.Drawing.Size(106, 54);
            this.layoutControlItem19.Name = "layoutControlItem19";
            this.layoutControlItem19.Size = new System.Drawing.Size(400, 54);
            this.layoutControlItem19.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutControlItem19.TextVisible = false;
            // 
            // emptySpaceItem1
            //
            this.emptySpaceItem1.Location = new System.Drawing.Point(0, 982);
            this.emptySpaceItem1.MaxSize = new System.Drawing.Size(400, 0);
            this.emptySpaceItem1.MinSize = new System.Drawing.Size(350, 26);
            this.emptySpaceItem1.Name = "emptySpaceItem1";
            this.emptySpaceItem1.Size = new System.Drawing.Size(400, 26);
            this.emptySpaceItem1.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            // 
            // layoutControlItem4
            //
            this.layoutControlItem4.Control = this.splitContainerControl1;
            this.layoutControlItem4.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(1393, 1022);
            this.layoutControlItem4.TextVisible = false;
            // 
            // emptyCurrencyPolicySpace
            //
            this.emptyCurrencyPolicySpace.Location = new System.Drawing.Point(0, 156);
            this.emptyCurrencyPolicySpace.Name = "emptyCurrencyPolicySpace";
            this.emptyCurrencyPolicySpace.Size = new System.Drawing.Size(370, 1);
            // 
            // BgwLoad
            //
            this.BgwLoad.DoWork += new System.ComponentModel.DoWorkEventHandler(this.LoadAccountData);
            this.BgwLoad.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnLoadAccountCompleted);
            // 
            // BgwSave
            //
            this.BgwSave.DoWork += new System.ComponentModel.DoWorkEventHandler(this.SaveAccount);
            this.BgwSave.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnSaveAccountCompleted);
            // 
            // BgwEdit
            //
            this.BgwEdit.DoWork += new System.ComponentModel.DoWorkEventHandler(this.LoadAccountWithId);
            this.BgwEdit.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.ShowAccountDetails);
            // 
            // barButtonItem1
            //
            this.barButtonItem1.Name = "barButtonItem1";
            // 
            // barButtonItem2
            //
            this.barButtonItem2.Caption = "إضافة";
            this.barButtonItem2.Id = CUSTOMER_CAT_ID;
            this.barButtonItem2.Name = "BarBtnAdd";
            // 
            // BtnNw
            //
            this.BtnNw.Caption = "إضافة";
            this.BtnNw.Id = EMPLOYEE_CAT_ID;
            this.BtnNw.Name = "BtnNw";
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
            this.BgwDelete.DoWork += new System.ComponentModel.DoWorkEventHandler(this.DeleteAccount);
            this.BgwDelete.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnDeleteAccountCompleted);
            // 
            // layoutControlItem1
            //
            this.layoutControlItem1.Control = this.RdSub;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(200, 31);
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem2
            //
            this.layoutControlItem2.Control = this.RdMain;
            this.layoutControlItem2.Location = new System.Drawing.Point(200, 0);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(200, 31);
            this.layoutControlItem2.TextVisible = false;
            // 
            // FrmAccountAddEdit
            //
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1834, 1066);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.IconOptions.SvgImage = ((DevExpress.Utils.Svg.SvgImage)(resources.GetObject("FrmAccountAddEdit.IconOptions.SvgImage")));
            this.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.MaximizeBox = false;
            this.Name = "FrmAccountAddEdit";
            this.Text = "إضافة الحساب";
            this.Load += new System.EventHandler(this.ReloadLookupsAndData);
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel1)).EndInit();
            this.splitContainerControl1.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1.Panel2)).EndInit();
            this.splitContainerControl1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).EndInit();
            this.splitContainerControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.treeListAccounts)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelCurrencyPolicyHost)).EndInit();
            this.panelCurrencyPolicyHost.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grpCurrencyPolicy)).EndInit();
            this.grpCurrencyPolicy.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lcCurrencyPolicy)).EndInit();
            this.lcCurrencyPolicy.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.cmbCurrencyPolicy.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpDefaultCurrency.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkIsMonetary.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAllowRevaluation.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lgCurrencyPolicyRoot)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciCurrencyPolicyType)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciDefaultCurrency)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciIsMonetary)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lciAllowRevaluation)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelOptionalFields)).EndInit();
            this.panelOptionalFields.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl2)).EndInit();
            this.layoutControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.TxtContactPerson.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtEmail.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAddress.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtPhone.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LkpDefaultPriceTier.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem13)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem16)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem17)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycDefaultPriceTie)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCreditLimit.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAccountName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtNotes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LookUpParent.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbAccountType.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtAccountCode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.CmbAccountCat.Properties)).EndInit();
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycAccountName1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycAccountName)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemNatureUnlock)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem14)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem20)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycFeldsAddition)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem19)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptyCurrencyPolicySpace)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
