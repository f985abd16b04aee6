using Localization2;
using Messages;

namespace RalveDor.AppForms.Settings
{
    partial class FrmCurrencies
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmCurrencies));
            this.Gc = new DevExpress.XtraGrid.GridControl();
            this.Gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.TxtCurrencyCode = new DevExpress.XtraEditors.TextEdit();
            this.TxtCurrencyName = new DevExpress.XtraEditors.TextEdit();
            this.TxtMinorUnitName = new DevExpress.XtraEditors.TextEdit();
            this.TxtSymbol = new DevExpress.XtraEditors.TextEdit();
            this.SpnDecimalPlaces = new DevExpress.XtraEditors.SpinEdit();
            this.SpnRateToBase = new DevExpress.XtraEditors.SpinEdit();
            this.SpnDisplayOrder = new DevExpress.XtraEditors.SpinEdit();
            this.ChIsBase = new DevExpress.XtraEditors.CheckEdit();
            this.ChIsActive = new DevExpress.XtraEditors.CheckEdit();
            this.ChIsOperational = new DevExpress.XtraEditors.CheckEdit();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItemGrid = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.LycCurrencyCode = new DevExpress.XtraLayout.LayoutControlItem();
            this.LycCurrencyName = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemMinorUnitName = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemSymbol = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemDecimalPlaces = new DevExpress.XtraLayout.LayoutControlItem();
            this.LycRate = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemDisplayOrder = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemBase = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemActive = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItemOperational = new DevExpress.XtraLayout.LayoutControlItem();
            this.emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).BeginInit();
            this.PnlMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCurrencyCode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCurrencyName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtMinorUnitName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtSymbol.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnDecimalPlaces.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnRateToBase.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnDisplayOrder.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChIsBase.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChIsActive.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChIsOperational.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycCurrencyCode)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycCurrencyName)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemMinorUnitName)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemSymbol)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDecimalPlaces)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDisplayOrder)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemBase)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemActive)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemOperational)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).BeginInit();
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
            this.Gc.Name = UiStrings.GridControlName();
            this.Gc.Size = new System.Drawing.Size(1398, 960);
            this.Gc.TabIndex = 0;
            this.Gc.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.Gv});
            // 
            // Gv
            // 
            this.Gv.Appearance.HeaderPanel.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.HeaderPanel.Options.UseFont = true;
            this.Gv.Appearance.Row.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.Gv.Appearance.Row.Options.UseFont = true;
            this.Gv.DetailHeight = 400;
            this.Gv.GridControl = this.Gc;
            this.Gv.Name = UiStrings.GridViewName();
            this.Gv.OptionsView.RowAutoHeight = true;
            this.Gv.OptionsView.ShowGroupPanel = false;
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.TxtCurrencyCode);
            this.layoutControl1.Controls.Add(this.TxtCurrencyName);
            this.layoutControl1.Controls.Add(this.TxtMinorUnitName);
            this.layoutControl1.Controls.Add(this.TxtSymbol);
            this.layoutControl1.Controls.Add(this.SpnDecimalPlaces);
            this.layoutControl1.Controls.Add(this.SpnRateToBase);
            this.layoutControl1.Controls.Add(this.SpnDisplayOrder);
            this.layoutControl1.Controls.Add(this.ChIsBase);
            this.layoutControl1.Controls.Add(this.ChIsActive);
            this.layoutControl1.Controls.Add(this.ChIsOperational);
            this.layoutControl1.Controls.Add(this.Gc);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(2, 2);
            this.layoutControl1.Name = UiStrings.LayoutControlName();
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1830, 972);
            this.layoutControl1.TabIndex = 1;
            this.layoutControl1.Text = UiStrings.LayoutControlName();
            // 
            // TxtCurrencyCode
            // 
            this.TxtCurrencyCode.Location = new System.Drawing.Point(1416, 12);
            this.TxtCurrencyCode.Name = MessageTexts.TxtCurrencyCodeName();
            this.TxtCurrencyCode.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.TxtCurrencyCode.Properties.Appearance.Options.UseFont = true;
            this.TxtCurrencyCode.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtCurrencyCode.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtCurrencyCode.Size = new System.Drawing.Size(309, 38);
            this.TxtCurrencyCode.StyleController = this.layoutControl1;
            this.TxtCurrencyCode.TabIndex = 4;
            // 
            // TxtCurrencyName
            // 
            this.TxtCurrencyName.Location = new System.Drawing.Point(1416, 54);
            this.TxtCurrencyName.Name = MessageTexts.TxtCurrencyNameName();
            this.TxtCurrencyName.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.TxtCurrencyName.Properties.Appearance.Options.UseFont = true;
            this.TxtCurrencyName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtCurrencyName.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtCurrencyName.Size = new System.Drawing.Size(309, 38);
            this.TxtCurrencyName.StyleController = this.layoutControl1;
            this.TxtCurrencyName.TabIndex = 5;
            // 
            // TxtMinorUnitName
            // 
            this.TxtMinorUnitName.Location = new System.Drawing.Point(1416, 96);
            this.TxtMinorUnitName.Name = MessageTexts.TxtMinorUnitNameName();
            this.TxtMinorUnitName.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.TxtMinorUnitName.Properties.Appearance.Options.UseFont = true;
            this.TxtMinorUnitName.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtMinorUnitName.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtMinorUnitName.Properties.NullValuePrompt = MessageTexts.MinorUnitNamePrompt();
            this.TxtMinorUnitName.Size = new System.Drawing.Size(309, 38);
            this.TxtMinorUnitName.StyleController = this.layoutControl1;
            this.TxtMinorUnitName.TabIndex = 6;
            // 
            // TxtSymbol
            // 
            this.TxtSymbol.Location = new System.Drawing.Point(1416, 138);
            this.TxtSymbol.Name = MessageTexts.TxtSymbolName();
            this.TxtSymbol.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.TxtSymbol.Properties.Appearance.Options.UseFont = true;
            this.TxtSymbol.Properties.Appearance.Options.UseTextOptions = true;
            this.TxtSymbol.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.TxtSymbol.Size = new System.Drawing.Size(309, 38);
            this.TxtSymbol.StyleController = this.layoutControl1;
            this.TxtSymbol.TabIndex = 7;
            // 
            // SpnDecimalPlaces
            // 
            this.SpnDecimalPlaces.EditValue = 2m;
            this.SpnDecimalPlaces.Location = new System.Drawing.Point(1416, 180);
            this.SpnDecimalPlaces.Name = MessageTexts.SpnDecimalPlacesName();
            this.SpnDecimalPlaces.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.SpnDecimalPlaces.Properties.Appearance.Options.UseFont = true;
            this.SpnDecimalPlaces.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.SpnDecimalPlaces.Properties.IsFloatValue = false;
            this.SpnDecimalPlaces.Properties.MaskSettings.Set(UiStrings.MaskSettingKey(), MessageTexts.IntegerMask());
            this.SpnDecimalPlaces.Properties.MaxValue = 6m;
            this.SpnDecimalPlaces.Size = new System.Drawing.Size(309, 38);
            this.SpnDecimalPlaces.StyleController = this.layoutControl1;
            this.SpnDecimalPlaces.TabIndex = 8;
            // 
            // SpnRateToBase
            // 
            this.SpnRateToBase.EditValue = 1m;
            this.SpnRateToBase.Location = new System.Drawing.Point(1416, 222);
            this.SpnRateToBase.Name = MessageTexts.SpnRateToBaseName();
            this.SpnRateToBase.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.SpnRateToBase.Properties.Appearance.Options.UseFont = true;
            this.SpnRateToBase.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.SpnRateToBase.Properties.MaskSettings.Set(UiStrings.MaskSettingKey(), UiStrings.RateMask());
            this.SpnRateToBase.Properties.MaxValue = 999999999m;
            this.SpnRateToBase.Properties.MinValue = 0.0001m;
            this.SpnRateToBase.Size = new System.Drawing.Size(309, 38);
            this.SpnRateToBase.StyleController = this.layoutControl1;
            this.SpnRateToBase.TabIndex = 9;
            // 
            // SpnDisplayOrder
            // 
            this.SpnDisplayOrder.EditValue = 0m;
            this.SpnDisplayOrder.Location = new System.Drawing.Point(1416, 264);
            this.SpnDisplayOrder.Name = MessageTexts.SpnDisplayOrderName();
            this.SpnDisplayOrder.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.SpnDisplayOrder.Properties.Appearance.Options.UseFont = true;
            this.SpnDisplayOrder.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.SpnDisplayOrder.Properties.IsFloatValue = false;
            this.SpnDisplayOrder.Properties.MaskSettings.Set(UiStrings.MaskSettingKey(), MessageTexts.IntegerMask());
            this.SpnDisplayOrder.Size = new System.Drawing.Size(309, 38);
            this.SpnDisplayOrder.StyleController = this.layoutControl1;
            this.SpnDisplayOrder.TabIndex = 10;
            // 
            // ChIsBase
            // 
            this.ChIsBase.Location = new System.Drawing.Point(1417, 307);
            this.ChIsBase.Name = MessageTexts.ChIsBaseName();
            this.ChIsBase.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.ChIsBase.Properties.Appearance.Options.UseFont = true;
            this.ChIsBase.Properties.Caption = MessageTexts.IsBaseCaption();
            this.ChIsBase.Size = new System.Drawing.Size(400, 27);
            this.ChIsBase.StyleController = this.layoutControl1;
            this.ChIsBase.TabIndex = 11;
            // 
            // ChIsActive
            // 
            this.ChIsActive.EditValue = true;
            this.ChIsActive.Location = new System.Drawing.Point(1417, 340);
            this.ChIsActive.Name = MessageTexts.ChIsActiveName();
            this.ChIsActive.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.ChIsActive.Properties.Appearance.Options.UseFont = true;
            this.ChIsActive.Properties.Caption = MessageTexts.IsActiveCaption();
            this.ChIsActive.Size = new System.Drawing.Size(400, 27);
            this.ChIsActive.StyleController = this.layoutControl1;
            this.ChIsActive.TabIndex = 12;
            // 
            // ChIsOperational
            // 
            this.ChIsOperational.EditValue = true;
            this.ChIsOperational.Location = new System.Drawing.Point(1417, 373);
            this.ChIsOperational.Name = MessageTexts.ChIsOperationalName();
            this.ChIsOperational.Properties.Appearance.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.ChIsOperational.Properties.Appearance.Options.UseFont = true;
            this.ChIsOperational.Properties.Caption = MessageTexts.IsOperationalCaption();
            this.ChIsOperational.Size = new System.Drawing.Size(400, 27);
            this.ChIsOperational.StyleController = this.layoutControl1;
            this.ChIsOperational.TabIndex = 13;
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItemGrid,
            this.layoutControlGroup1,
            this.emptySpaceItem1});
            this.Root.Name = UiStrings.RootGroupName();
            this.Root.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.Root.Size = new System.Drawing.Size(1830, 972);
            this.Root.TextVisible = false;
            // 
            // layoutControlItemGrid
            // 
            this.layoutControlItemGrid.Control = this.Gc;
            this.layoutControlItemGrid.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItemGrid.Name = UiStrings.GridLayoutItemName();
            this.layoutControlItemGrid.Size = new System.Drawing.Size(1404, 966);
            this.layoutControlItemGrid.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.AppearanceGroup.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup1.AppearanceGroup.Options.UseFont = true;
            this.layoutControlGroup1.AppearanceItemCaption.Font = new System.Drawing.Font(UiStrings.DefaultFontFamily(), 9F);
            this.layoutControlGroup1.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.LycCurrencyCode,
            this.LycCurrencyName,
            this.layoutControlItemMinorUnitName,
            this.layoutControlItemSymbol,
            this.layoutControlItemDecimalPlaces,
            this.LycRate,
            this.layoutControlItemDisplayOrder,
            this.layoutControlItemBase,
            this.layoutControlItemActive,
            this.layoutControlItemOperational});
            this.layoutControlGroup1.Location = new System.Drawing.Point(1404, 0);
            this.layoutControlGroup1.Name = UiStrings.LayoutGroupName();
            this.layoutControlGroup1.Padding = new DevExpress.XtraLayout.Utils.Padding(3, 3, 3, 3);
            this.layoutControlGroup1.Size = new System.Drawing.Size(420, 407);
            this.layoutControlGroup1.TextVisible = false;
            // 
            // LycCurrencyCode
            // 
            this.LycCurrencyCode.Control = this.TxtCurrencyCode;
            this.LycCurrencyCode.Location = new System.Drawing.Point(0, 0);
            this.LycCurrencyCode.Name = MessageTexts.LycCurrencyCodeName();
            this.LycCurrencyCode.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.LycCurrencyCode.Size = new System.Drawing.Size(406, 42);
            this.LycCurrencyCode.Text = UiStrings.CurrencyCodeCaption();
            // 
            // LycCurrencyName
            // 
            this.LycCurrencyName.Control = this.TxtCurrencyName;
            this.LycCurrencyName.Location = new System.Drawing.Point(0, 42);
            this.LycCurrencyName.Name = MessageTexts.LycCurrencyNameName();
            this.LycCurrencyName.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.LycCurrencyName.Size = new System.Drawing.Size(406, 42);
            this.LycCurrencyName.Text = MessageCatalog.Currencies.CurrencyName;
            // 
            // layoutControlItemMinorUnitName
            // 
            this.layoutControlItemMinorUnitName.Control = this.TxtMinorUnitName;
            this.layoutControlItemMinorUnitName.Location = new System.Drawing.Point(0, 84);
            this.layoutControlItemMinorUnitName.Name = MessageTexts.MinorUnitItemName();
            this.layoutControlItemMinorUnitName.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.layoutControlItemMinorUnitName.Size = new System.Drawing.Size(406, 42);
            this.layoutControlItemMinorUnitName.Text = CommonCatalog.CurrencyForm.MinorUnitName;
            // 
            // layoutControlItemSymbol
            // 
            this.layoutControlItemSymbol.Control = this.TxtSymbol;
            this.layoutControlItemSymbol.Location = new System.Drawing.Point(0, 126);
            this.layoutControlItemSymbol.Name = MessageTexts.SymbolItemName();
            this.layoutControlItemSymbol.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.layoutControlItemSymbol.Size = new System.Drawing.Size(406, 42);
            this.layoutControlItemSymbol.Text = CommonCatalog.CurrencyForm.SymbolColumn;
            // 
            // layoutControlItemDecimalPlaces
            // 
            this.layoutControlItemDecimalPlaces.Control = this.SpnDecimalPlaces;
            this.layoutControlItemDecimalPlaces.Location = new System.Drawing.Point(0, 168);
            this.layoutControlItemDecimalPlaces.Name = MessageTexts.DecimalPlacesItemName();
            this.layoutControlItemDecimalPlaces.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.layoutControlItemDecimalPlaces.Size = new System.Drawing.Size(406, 42);
            this.layoutControlItemDecimalPlaces.Text = MessageTexts.DecimalPlacesCaption();
            // 
            // LycRate
            // 
            this.LycRate.Control = this.SpnRateToBase;
            this.LycRate.Location = new System.Drawing.Point(0, 210);
            this.LycRate.Name = MessageTexts.LycRateName();
            this.LycRate.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.LycRate.Size = new System.Drawing.Size(406, 42);
            this.LycRate.Text = MessageTexts.RateCaption();
            // 
            // layoutControlItemDisplayOrder
            // 
            this.layoutControlItemDisplayOrder.Control = this.SpnDisplayOrder;
            this.layoutControlItemDisplayOrder.Location = new System.Drawing.Point(0, 252);
            this.layoutControlItemDisplayOrder.Name = MessageTexts.DisplayOrderItemName();
            this.layoutControlItemDisplayOrder.Padding = new DevExpress.XtraLayout.Utils.Padding(2, 5, 2, 2);
            this.layoutControlItemDisplayOrder.Size = new System.Drawing.Size(406, 42);
            this.layoutControlItemDisplayOrder.Text = UiStrings.DisplayOrderCaption();
            this.layoutControlItemDisplayOrder.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // layoutControlItemBase
            // 
            this.layoutControlItemBase.Control = this.ChIsBase;
            this.layoutControlItemBase.Location = new System.Drawing.Point(0, 294);
            this.layoutControlItemBase.Name = MessageTexts.BaseItemName();
            this.layoutControlItemBase.Size = new System.Drawing.Size(406, 33);
            this.layoutControlItemBase.TextVisible = false;
            // 
            // layoutControlItemActive
            // 
            this.layoutControlItemActive.Control = this.ChIsActive;
            this.layoutControlItemActive.Location = new System.Drawing.Point(0, 327);
            this.layoutControlItemActive.Name = MessageTexts.ActiveItemName();
            this.layoutControlItemActive.Size = new System.Drawing.Size(406, 33);
            this.layoutControlItemActive.TextVisible = false;
            // 
            // layoutControlItemOperational
            // 
            this.layoutControlItemOperational.Control = this.ChIsOperational;
            this.layoutControlItemOperational.Location = new System.Drawing.Point(0, 360);
            this.layoutControlItemOperational.Name = MessageTexts.OperationalItemName();
            this.layoutControlItemOperational.Size = new System.Drawing.Size(406, 33);
            this.layoutControlItemOperational.TextVisible = false;
            this.layoutControlItemOperational.Visibility = DevExpress.XtraLayout.Utils.LayoutVisibility.Never;
            // 
            // emptySpaceItem1
            // 
            this.emptySpaceItem1.Location = new System.Drawing.Point(1404, 407);
            this.emptySpaceItem1.Name = UiStrings.EmptySpaceItemName();
            this.emptySpaceItem1.Size = new System.Drawing.Size(420, 559);
            // 
            // FrmCurrencies
            // 
            this.Appearance.Options.UseFont = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1834, 1066);
            this.IconOptions.SvgImage = ((DevExpress.Utils.Svg.SvgImage)(resources.GetObject(MessageTexts.IconResourceKey())));
            this.Margin = new System.Windows.Forms.Padding(2, 5, 2, 5);
            this.Name = CommonCatalog.Ui.ErrorDialogTitle;
            this.Text = CommonCatalog.Ui.ErrorDialogTitle;
            this.Load += new System.EventHandler(this.FrmCurrencies_Load);
            ((System.ComponentModel.ISupportInitialize)(this.PnlMain)).EndInit();
            this.PnlMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.Gc)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Gv)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.TxtCurrencyCode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtCurrencyName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtMinorUnitName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TxtSymbol.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnDecimalPlaces.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnRateToBase.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SpnDisplayOrder.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChIsBase.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChIsActive.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ChIsOperational.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycCurrencyCode)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycCurrencyName)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemMinorUnitName)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemSymbol)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDecimalPlaces)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LycRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemDisplayOrder)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemBase)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemActive)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemOperational)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.emptySpaceItem1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private DevExpress.XtraGrid.GridControl Gc;
        private DevExpress.XtraGrid.Views.Grid.GridView Gv;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.TextEdit TxtCurrencyCode;
        private DevExpress.XtraEditors.TextEdit TxtCurrencyName;
        private DevExpress.XtraEditors.TextEdit TxtMinorUnitName;
        private DevExpress.XtraEditors.TextEdit TxtSymbol;
        private DevExpress.XtraEditors.SpinEdit SpnDecimalPlaces;
        private DevExpress.XtraEditors.SpinEdit SpnRateToBase;
        private DevExpress.XtraEditors.SpinEdit SpnDisplayOrder;
        private DevExpress.XtraEditors.CheckEdit ChIsBase;
        private DevExpress.XtraEditors.CheckEdit ChIsActive;
        private DevExpress.XtraEditors.CheckEdit ChIsOperational;
        private DevExpress.XtraLayout.LayoutControlGroup Root;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemGrid;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem LycCurrencyCode;
        private DevExpress.XtraLayout.LayoutControlItem LycCurrencyName;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemMinorUnitName;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemSymbol;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemDecimalPlaces;
        private DevExpress.XtraLayout.LayoutControlItem LycRate;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemDisplayOrder;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemBase;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemActive;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemOperational;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
    }
}
