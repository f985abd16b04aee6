using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd
    {
        // Company and branch of the save worker's unit match; the card has no layout item for them.
        private LookUpEdit CmbCompany, CmbBranch;

        /// <summary>
        /// Designer part: creates the control fields declared in FrmItemsAdd.cs (and the scale
        /// controls, whose code-built tab has no caller) and places them: the old header layout
        /// (layoutControl1) and the modern root panel (layoutControl2 with the tab pages and the
        /// bottom buttons) in PnlMain; each page holds its grid, table or layout. Layout items take
        /// their controls in declaration order. Captions are the control names: the texts are not
        /// in the repo. Sizes, texts and events are set by the pieces that use the controls.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            CmbCompany = new LookUpEdit { Name = "CmbCompany", EditValue = global::App.AppSettings2.Default.CompanyID };
            CmbBranch = new LookUpEdit { Name = "CmbBranch", EditValue = 0 };
            layoutControl1 = new LayoutControl { Name = "layoutControl1" };
            Root = new LayoutControlGroup { Name = "Root" };
            gridView2 = new GridView { Name = "gridView2" };
            gridView3 = new GridView { Name = "gridView3" };
            _repComponentUnitsView = new GridView { Name = "_repComponentUnitsView" };
            _modernRootPanel = new PanelControl { Name = "_modernRootPanel" };
            layoutControl2 = new LayoutControl { Name = "layoutControl2" };
            bottomFlow = new FlowLayoutPanel { Name = "bottomFlow" };
            BtnSaveNew = new SimpleButton { Name = "BtnSaveNew", Text = "BtnSaveNew" };
            BtnItem = new SimpleButton { Name = "BtnItem", Text = "BtnItem" };
            BtnAddItemQuick = new SimpleButton { Name = "BtnAddItemQuick", Text = "BtnAddItemQuick" };
            BtnManageUnitBarcodes = new SimpleButton { Name = "BtnManageUnitBarcodes", Text = "BtnManageUnitBarcodes" };
            BtnPercentSet = new SimpleButton { Name = "BtnPercentSet", Text = "BtnPercentSet" };
            BtnMakeBarcode = new SimpleButton { Name = "BtnMakeBarcode", Text = "BtnMakeBarcode" };
            _pageUnitPrices = new XtraTabPage { Name = "_pageUnitPrices", Text = "_pageUnitPrices" };
            unitPageTable = new TableLayoutPanel { Name = "unitPageTable" };
            pnlUnitHint = new PanelControl { Name = "pnlUnitHint" };
            lblUnitHint = new LabelControl { Name = "lblUnitHint", Text = "lblUnitHint" };
            CkAutoCode = new CheckEdit { Name = "CkAutoCode", Text = "CkAutoCode" };
            _unitSplit = new SplitContainerControl { Name = "_unitSplit" };
            GcUnit = new GridControl { Name = "GcUnit" };
            GvUnit = new GridView { Name = "GvUnit" };
            _unitExtraBarcodesHost = new PanelControl { Name = "_unitExtraBarcodesHost" };
            _lblEmbeddedBarcodeHint = new LabelControl { Name = "_lblEmbeddedBarcodeHint", Text = "_lblEmbeddedBarcodeHint" };
            _pageStoreLimits = new XtraTabPage { Name = "_pageStoreLimits", Text = "_pageStoreLimits" };
            GcStore = new GridControl { Name = "GcStore" };
            GvStore = new GridView { Name = "GvStore" };
            _pagePharmacy = new XtraTabPage { Name = "_pagePharmacy", Text = "_pagePharmacy" };
            _pharmaEnabled = new CheckEdit { Name = "_pharmaEnabled", Text = "_pharmaEnabled" };
            _pharmaPrescriptionRequired = new CheckEdit { Name = "_pharmaPrescriptionRequired", Text = "_pharmaPrescriptionRequired" };
            _pharmaControlled = new CheckEdit { Name = "_pharmaControlled", Text = "_pharmaControlled" };
            _pharmaColdStorage = new CheckEdit { Name = "_pharmaColdStorage", Text = "_pharmaColdStorage" };
            _pharmaScientificName = new TextEdit { Name = "_pharmaScientificName" };
            _pharmaActiveIngredient = new TextEdit { Name = "_pharmaActiveIngredient" };
            _pharmaConcentration = new TextEdit { Name = "_pharmaConcentration" };
            _pharmaAlternatives = new TextEdit { Name = "_pharmaAlternatives" };
            _pageBundles = new XtraTabPage { Name = "_pageBundles", Text = "_pageBundles" };
            lblBundles = new LabelControl { Name = "lblBundles", Text = "lblBundles" };
            _pageRecipes = new XtraTabPage { Name = "_pageRecipes", Text = "_pageRecipes" };
            lblRecipes = new LabelControl { Name = "lblRecipes", Text = "lblRecipes" };
            _pageAccounts = new XtraTabPage { Name = "_pageAccounts", Text = "_pageAccounts" };
            lblAccounts = new LabelControl { Name = "lblAccounts", Text = "lblAccounts" };
            _bundlesDesignerHint = new LabelControl { Name = "_bundlesDesignerHint", Text = "_bundlesDesignerHint" };
            _bundlesDesignerParentUnit = new GridLookUpEdit { Name = "_bundlesDesignerParentUnit" };
            _bundlesDesignerName = new TextEdit { Name = "_bundlesDesignerName" };
            _bundlesDesignerQty = new SpinEdit { Name = "_bundlesDesignerQty" };
            _bundlesDesignerActive = new CheckEdit { Name = "_bundlesDesignerActive", Text = "_bundlesDesignerActive" };
            _bundlesDesignerClear = new CheckEdit { Name = "_bundlesDesignerClear", Text = "_bundlesDesignerClear" };
            _bundlesDesignerNotes = new MemoEdit { Name = "_bundlesDesignerNotes" };
            _bundlesDesignerGrid = new GridControl { Name = "_bundlesDesignerGrid" };
            _bundlesDesignerView = new GridView { Name = "_bundlesDesignerView" };
            _recipesDesignerHint = new LabelControl { Name = "_recipesDesignerHint", Text = "_recipesDesignerHint" };
            _recipesDesignerParentUnit = new GridLookUpEdit { Name = "_recipesDesignerParentUnit" };
            _recipesDesignerName = new TextEdit { Name = "_recipesDesignerName" };
            _recipesDesignerQty = new SpinEdit { Name = "_recipesDesignerQty" };
            _recipesDesignerActive = new CheckEdit { Name = "_recipesDesignerActive", Text = "_recipesDesignerActive" };
            _recipesDesignerClear = new CheckEdit { Name = "_recipesDesignerClear", Text = "_recipesDesignerClear" };
            _recipesDesignerNotes = new MemoEdit { Name = "_recipesDesignerNotes" };
            _recipesDesignerGrid = new GridControl { Name = "_recipesDesignerGrid" };
            _recipesDesignerView = new GridView { Name = "_recipesDesignerView" };
            gridViewScaleProfile = new GridView { Name = "gridViewScaleProfile" };
            TxtSearch = new TextEdit { Name = "TxtSearch" };
            ChkActive = new CheckEdit { Name = "ChkActive", Text = "ChkActive" };
            ChkVatExempt = new CheckEdit { Name = "ChkVatExempt", Text = "ChkVatExempt" };
            SpnVatRate = new SpinEdit { Name = "SpnVatRate" };
            layoutControlItemVatExempt = new LayoutControlItem { Name = "layoutControlItemVatExempt" };
            layoutControlItemVatRate = new LayoutControlItem { Name = "layoutControlItemVatRate" };
            LkpType = new GridLookUpEdit { Name = "LkpType" };
            gridView1 = new GridView { Name = "gridView1" };
            LkpCatItem = new GridLookUpEdit { Name = "LkpCatItem" };
            gridLookUpEdit1View = new GridView { Name = "gridLookUpEdit1View" };
            TxtItemName = new TextEdit { Name = "TxtItemName" };
            TxtItemCode = new TextEdit { Name = "TxtItemCode" };
            layoutControlGroup1 = new LayoutControlGroup { Name = "layoutControlGroup1" };
            layoutControlItem7 = new LayoutControlItem { Name = "layoutControlItem7" };
            layoutControlItem8 = new LayoutControlItem { Name = "layoutControlItem8" };
            layoutControlGroup2 = new LayoutControlGroup { Name = "layoutControlGroup2" };
            layoutControlItem5 = new LayoutControlItem { Name = "layoutControlItem5" };
            layoutControlItem4 = new LayoutControlItem { Name = "layoutControlItem4" };
            layoutControlItem2 = new LayoutControlItem { Name = "layoutControlItem2" };
            layoutControlItem3 = new LayoutControlItem { Name = "layoutControlItem3" };
            layoutControlItem1 = new LayoutControlItem { Name = "layoutControlItem1" };
            layoutControlItem6 = new LayoutControlItem { Name = "layoutControlItem6" };
            gridView4 = new GridView { Name = "gridView4" };
            gridView5 = new GridView { Name = "gridView5" };
            emptySpaceItem1 = new EmptySpaceItem { Name = "emptySpaceItem1" };
            emptySpaceItem3 = new EmptySpaceItem { Name = "emptySpaceItem3" };
            _bundlesDesignerParentUnitView = new GridView { Name = "_bundlesDesignerParentUnitView" };
            _recipesDesignerParentUnitView = new GridView { Name = "_recipesDesignerParentUnitView" };
            layoutControl3 = new LayoutControl { Name = "layoutControl3" };
            layoutControlGroup3 = new LayoutControlGroup { Name = "layoutControlGroup3" };
            layoutControlItem9 = new LayoutControlItem { Name = "layoutControlItem9" };
            emptySpaceItem4 = new EmptySpaceItem { Name = "emptySpaceItem4" };
            layoutControlItem10 = new LayoutControlItem { Name = "layoutControlItem10" };
            layoutControlItem11 = new LayoutControlItem { Name = "layoutControlItem11" };
            layoutControlItem12 = new LayoutControlItem { Name = "layoutControlItem12" };
            layoutControlItem13 = new LayoutControlItem { Name = "layoutControlItem13" };
            layoutControlItem14 = new LayoutControlItem { Name = "layoutControlItem14" };
            layoutControlItem15 = new LayoutControlItem { Name = "layoutControlItem15" };
            layoutControlItem16 = new LayoutControlItem { Name = "layoutControlItem16" };
            layoutControl4 = new LayoutControl { Name = "layoutControl4" };
            layoutControlGroup4 = new LayoutControlGroup { Name = "layoutControlGroup4" };
            layoutControlItem17 = new LayoutControlItem { Name = "layoutControlItem17" };
            emptySpaceItem5 = new EmptySpaceItem { Name = "emptySpaceItem5" };
            layoutControlItem18 = new LayoutControlItem { Name = "layoutControlItem18" };
            layoutControlItem19 = new LayoutControlItem { Name = "layoutControlItem19" };
            layoutControlItem20 = new LayoutControlItem { Name = "layoutControlItem20" };
            layoutControlItem21 = new LayoutControlItem { Name = "layoutControlItem21" };
            layoutControlItem22 = new LayoutControlItem { Name = "layoutControlItem22" };
            layoutControlItem24 = new LayoutControlItem { Name = "layoutControlItem24" };
            layoutControlItem23 = new LayoutControlItem { Name = "layoutControlItem23" };
            labelControl1 = new LabelControl { Name = "labelControl1", Text = "labelControl1" };
            _accountsDesignerHint = new LabelControl { Name = "_accountsDesignerHint", Text = "_accountsDesignerHint" };
            _accountsDesignerRevenue = new GridLookUpEdit { Name = "_accountsDesignerRevenue" };
            _accountsDesignerRevenueView = new GridView { Name = "_accountsDesignerRevenueView" };
            _accountsDesignerExpense = new GridLookUpEdit { Name = "_accountsDesignerExpense" };
            _accountsDesignerExpenseView = new GridView { Name = "_accountsDesignerExpenseView" };
            _accountsDesignerCostCenter = new GridLookUpEdit { Name = "_accountsDesignerCostCenter" };
            _accountsDesignerCostCenterView = new GridView { Name = "_accountsDesignerCostCenterView" };
            _accountsDesignerNotes = new MemoEdit { Name = "_accountsDesignerNotes" };
            _accountsDesignerActive = new CheckEdit { Name = "_accountsDesignerActive", Text = "_accountsDesignerActive" };
            _accountsDesignerClear = new CheckEdit { Name = "_accountsDesignerClear", Text = "_accountsDesignerClear" };
            layoutControl5 = new LayoutControl { Name = "layoutControl5" };
            layoutControlGroup5 = new LayoutControlGroup { Name = "layoutControlGroup5" };
            emptySpaceItem6 = new EmptySpaceItem { Name = "emptySpaceItem6" };
            emptySpaceItem7 = new EmptySpaceItem { Name = "emptySpaceItem7" };
            layoutControlItem25 = new LayoutControlItem { Name = "layoutControlItem25" };
            layoutControlGroup6 = new LayoutControlGroup { Name = "layoutControlGroup6" };
            layoutControlItem26 = new LayoutControlItem { Name = "layoutControlItem26" };
            layoutControlItem27 = new LayoutControlItem { Name = "layoutControlItem27" };
            layoutControlItem28 = new LayoutControlItem { Name = "layoutControlItem28" };
            layoutControlItem31 = new LayoutControlItem { Name = "layoutControlItem31" };
            layoutControlItem29 = new LayoutControlItem { Name = "layoutControlItem29" };
            layoutControlItem30 = new LayoutControlItem { Name = "layoutControlItem30" };
            layoutControl6 = new LayoutControl { Name = "layoutControl6" };
            layoutControlGroup7 = new LayoutControlGroup { Name = "layoutControlGroup7" };
            layoutControlItem32 = new LayoutControlItem { Name = "layoutControlItem32" };
            emptySpaceItem8 = new EmptySpaceItem { Name = "emptySpaceItem8" };
            emptySpaceItem9 = new EmptySpaceItem { Name = "emptySpaceItem9" };
            layoutControlGroup8 = new LayoutControlGroup { Name = "layoutControlGroup8" };
            layoutControlItem33 = new LayoutControlItem { Name = "layoutControlItem33" };
            layoutControlItem34 = new LayoutControlItem { Name = "layoutControlItem34" };
            layoutControlItem35 = new LayoutControlItem { Name = "layoutControlItem35" };
            layoutControlItem36 = new LayoutControlItem { Name = "layoutControlItem36" };
            layoutControlItem41 = new LayoutControlItem { Name = "layoutControlItem41" };
            layoutControlItem37 = new LayoutControlItem { Name = "layoutControlItem37" };
            layoutControlItem39 = new LayoutControlItem { Name = "layoutControlItem39" };
            layoutControlItem38 = new LayoutControlItem { Name = "layoutControlItem38" };
            layoutControlItem40 = new LayoutControlItem { Name = "layoutControlItem40" };
            _btnScaleProfiles = new SimpleButton { Name = "_btnScaleProfiles", Text = "_btnScaleProfiles" };
            layoutControlItem42 = new LayoutControlItem { Name = "layoutControlItem42" };
            _pageImage = new XtraTabPage { Name = "_pageImage", Text = "_pageImage" };
            _itemImageTable = new TableLayoutPanel { Name = "_itemImageTable" };
            _picItemImage = new PictureEdit { Name = "_picItemImage" };
            _itemImageTextPanel = new TableLayoutPanel { Name = "_itemImageTextPanel" };
            _lblItemImageTitle = new LabelControl { Name = "_lblItemImageTitle", Text = "_lblItemImageTitle" };
            _lblItemImageHint = new LabelControl { Name = "_lblItemImageHint", Text = "_lblItemImageHint" };
            _lblItemImageState = new LabelControl { Name = "_lblItemImageState", Text = "_lblItemImageState" };
            _itemImageButtonsPanel = new FlowLayoutPanel { Name = "_itemImageButtonsPanel" };
            _btnChooseItemImage = new SimpleButton { Name = "_btnChooseItemImage", Text = "_btnChooseItemImage" };
            _btnDeleteItemImage = new SimpleButton { Name = "_btnDeleteItemImage", Text = "_btnDeleteItemImage" };
            TxtItemNameLateny = new TextEdit { Name = "TxtItemNameLateny" };
            layoutControlItem43 = new LayoutControlItem { Name = "layoutControlItem43" };
            emptySpaceItem2 = new EmptySpaceItem { Name = "emptySpaceItem2" };
            ChkDefultItemName = new CheckEdit { Name = "ChkDefultItemName", Text = "ChkDefultItemName" };
            layoutControlItem44 = new LayoutControlItem { Name = "layoutControlItem44" };
            emptySpaceItem10 = new EmptySpaceItem { Name = "emptySpaceItem10" };
            layoutControl7 = new LayoutControl { Name = "layoutControl7" };
            layoutControlGroup9 = new LayoutControlGroup { Name = "layoutControlGroup9" };
            layoutControlItem45 = new LayoutControlItem { Name = "layoutControlItem45" };
            emptySpaceItem11 = new EmptySpaceItem { Name = "emptySpaceItem11" };
            layoutControlItem46 = new LayoutControlItem { Name = "layoutControlItem46" };
            layoutControlItem47 = new LayoutControlItem { Name = "layoutControlItem47" };
            layoutControlItem48 = new LayoutControlItem { Name = "layoutControlItem48" };
            _pharmaCategory = new TextEdit { Name = "_pharmaCategory" };
            _pharmaCompany = new TextEdit { Name = "_pharmaCompany" };
            _pharmaStorageConditions = new MemoEdit { Name = "_pharmaStorageConditions" };
            _pharmaDosage = new TextEdit { Name = "_pharmaDosage" };
            _pharmaForm = new TextEdit { Name = "_pharmaForm" };
            _pharmaManufacturer = new TextEdit { Name = "_pharmaManufacturer" };
            layoutControlItem49 = new LayoutControlItem { Name = "layoutControlItem49" };
            layoutControlItem50 = new LayoutControlItem { Name = "layoutControlItem50" };
            layoutControlItem51 = new LayoutControlItem { Name = "layoutControlItem51" };
            layoutControlItem52 = new LayoutControlItem { Name = "layoutControlItem52" };
            layoutControlItem53 = new LayoutControlItem { Name = "layoutControlItem53" };
            layoutControlItem54 = new LayoutControlItem { Name = "layoutControlItem54" };
            layoutControlItem55 = new LayoutControlItem { Name = "layoutControlItem55" };
            layoutControlItem56 = new LayoutControlItem { Name = "layoutControlItem56" };
            layoutControlItem57 = new LayoutControlItem { Name = "layoutControlItem57" };
            layoutControlItem58 = new LayoutControlItem { Name = "layoutControlItem58" };
            _pharmaNotes = new MemoEdit { Name = "_pharmaNotes" };
            _pharmaHint = new LabelControl { Name = "_pharmaHint", Text = "_pharmaHint" };
            layoutControlItem60 = new LayoutControlItem { Name = "layoutControlItem60" };
            layoutControlItem59 = new LayoutControlItem { Name = "layoutControlItem59" };
            emptySpaceItem12 = new EmptySpaceItem { Name = "emptySpaceItem12" };
            _lblScaleUnitHint = new LabelControl { Name = "_lblScaleUnitHint", Text = "_lblScaleUnitHint" };
            _lkpScaleProfile = new GridLookUpEdit { Name = "_lkpScaleProfile" };
            _txtScalePlu = new TextEdit { Name = "_txtScalePlu" };
            _txtScaleLabelName = new TextEdit { Name = "_txtScaleLabelName" };
            _chkScaleAcceptLabel = new CheckEdit { Name = "_chkScaleAcceptLabel", Text = "_chkScaleAcceptLabel" };
            _chkScaleAllowManualSale = new CheckEdit { Name = "_chkScaleAllowManualSale", Text = "_chkScaleAllowManualSale" };
            _lkpScalePriceSource = new LookUpEdit { Name = "_lkpScalePriceSource" };
            _chkScaleActive = new CheckEdit { Name = "_chkScaleActive", Text = "_chkScaleActive" };
            _memScaleNotes = new MemoEdit { Name = "_memScaleNotes" };
            _chkScalePreventMerge = new CheckEdit { Name = "_chkScalePreventMerge", Text = "_chkScalePreventMerge" };
            _pageScale = new XtraTabPage { Name = "_pageScale", Text = "_pageScale" };
            _mainTabs = new XtraTabControl { Name = "_mainTabs" };

            // Grids with their views, lookups with their popup views.
            GcUnit.MainView = GvUnit; GcStore.MainView = GvStore;
            _bundlesDesignerGrid.MainView = _bundlesDesignerView; _recipesDesignerGrid.MainView = _recipesDesignerView;
            LkpType.Properties.PopupView = gridView1; LkpCatItem.Properties.PopupView = gridLookUpEdit1View;
            _bundlesDesignerParentUnit.Properties.PopupView = _bundlesDesignerParentUnitView;
            _recipesDesignerParentUnit.Properties.PopupView = _recipesDesignerParentUnitView;
            _accountsDesignerRevenue.Properties.PopupView = _accountsDesignerRevenueView;
            _accountsDesignerExpense.Properties.PopupView = _accountsDesignerExpenseView;
            _accountsDesignerCostCenter.Properties.PopupView = _accountsDesignerCostCenterView;
            _lkpScaleProfile.Properties.PopupView = gridViewScaleProfile;

            // Header layout (hidden once the modern layout shows).
            layoutControl1.Root = Root;
            Root.Items.AddRange(new BaseLayoutItem[] { layoutControlGroup1, layoutControlGroup2 });
            Put(layoutControlGroup1, layoutControlItem7, TxtSearch); Put(layoutControlGroup1, layoutControlItem8, ChkActive);
            Put(layoutControlGroup2, layoutControlItem5, TxtItemCode); Put(layoutControlGroup2, layoutControlItem4, TxtItemName);
            Put(layoutControlGroup2, layoutControlItem2, LkpCatItem); Put(layoutControlGroup2, layoutControlItem3, LkpType);
            Put(layoutControlGroup2, layoutControlItem1, CkAutoCode); Put(layoutControlGroup2, layoutControlItem6, labelControl1);
            Put(Root, layoutControlItemVatExempt, ChkVatExempt); Put(Root, layoutControlItemVatRate, SpnVatRate);
            Put(Root, layoutControlItem43, TxtItemNameLateny); Put(Root, layoutControlItem44, ChkDefultItemName);
            Root.Items.AddRange(new BaseLayoutItem[] { emptySpaceItem1, emptySpaceItem2, emptySpaceItem3, emptySpaceItem10 });

            // Bundles page layout.
            layoutControl3.Root = layoutControlGroup3;
            Put(layoutControlGroup3, layoutControlItem9, _bundlesDesignerHint); layoutControlGroup3.Items.Add(emptySpaceItem4);
            Put(layoutControlGroup3, layoutControlItem10, _bundlesDesignerParentUnit); Put(layoutControlGroup3, layoutControlItem11, _bundlesDesignerName);
            Put(layoutControlGroup3, layoutControlItem12, _bundlesDesignerQty); Put(layoutControlGroup3, layoutControlItem13, _bundlesDesignerActive);
            Put(layoutControlGroup3, layoutControlItem14, _bundlesDesignerClear); Put(layoutControlGroup3, layoutControlItem15, _bundlesDesignerNotes);
            Put(layoutControlGroup3, layoutControlItem16, _bundlesDesignerGrid);

            // Recipes page layout.
            layoutControl4.Root = layoutControlGroup4;
            Put(layoutControlGroup4, layoutControlItem17, _recipesDesignerHint); layoutControlGroup4.Items.Add(emptySpaceItem5);
            Put(layoutControlGroup4, layoutControlItem18, _recipesDesignerParentUnit); Put(layoutControlGroup4, layoutControlItem19, _recipesDesignerName);
            Put(layoutControlGroup4, layoutControlItem20, _recipesDesignerQty); Put(layoutControlGroup4, layoutControlItem21, _recipesDesignerActive);
            Put(layoutControlGroup4, layoutControlItem22, _recipesDesignerClear); Put(layoutControlGroup4, layoutControlItem24, _recipesDesignerNotes);
            Put(layoutControlGroup4, layoutControlItem23, _recipesDesignerGrid);

            // Accounts page layout.
            layoutControl5.Root = layoutControlGroup5;
            layoutControlGroup5.Items.AddRange(new BaseLayoutItem[] { emptySpaceItem6, emptySpaceItem7 });
            Put(layoutControlGroup5, layoutControlItem25, _accountsDesignerHint); layoutControlGroup5.Items.Add(layoutControlGroup6);
            Put(layoutControlGroup6, layoutControlItem26, _accountsDesignerRevenue); Put(layoutControlGroup6, layoutControlItem27, _accountsDesignerExpense);
            Put(layoutControlGroup6, layoutControlItem28, _accountsDesignerCostCenter); Put(layoutControlGroup6, layoutControlItem31, _accountsDesignerNotes);
            Put(layoutControlGroup6, layoutControlItem29, _accountsDesignerActive); Put(layoutControlGroup6, layoutControlItem30, _accountsDesignerClear);

            // Scale page layout.
            layoutControl6.Root = layoutControlGroup7;
            Put(layoutControlGroup7, layoutControlItem32, _lblScaleUnitHint); Put(layoutControlGroup7, layoutControlItem42, _btnScaleProfiles);
            layoutControlGroup7.Items.AddRange(new BaseLayoutItem[] { emptySpaceItem8, emptySpaceItem9, layoutControlGroup8 });
            Put(layoutControlGroup8, layoutControlItem33, _lkpScaleProfile); Put(layoutControlGroup8, layoutControlItem34, _txtScalePlu);
            Put(layoutControlGroup8, layoutControlItem35, _txtScaleLabelName); Put(layoutControlGroup8, layoutControlItem36, _lkpScalePriceSource);
            Put(layoutControlGroup8, layoutControlItem41, _chkScaleActive); Put(layoutControlGroup8, layoutControlItem37, _chkScaleAcceptLabel);
            Put(layoutControlGroup8, layoutControlItem39, _chkScaleAllowManualSale); Put(layoutControlGroup8, layoutControlItem38, _chkScalePreventMerge);
            Put(layoutControlGroup8, layoutControlItem40, _memScaleNotes);

            // Pharmacy page layout (the expiry-days editor is added by CreatePharmaExpiryEditor).
            layoutControl7.Root = layoutControlGroup9;
            Put(layoutControlGroup9, layoutControlItem45, _pharmaHint); layoutControlGroup9.Items.Add(emptySpaceItem11);
            Put(layoutControlGroup9, layoutControlItem46, _pharmaEnabled); Put(layoutControlGroup9, layoutControlItem47, _pharmaPrescriptionRequired);
            Put(layoutControlGroup9, layoutControlItem48, _pharmaControlled); Put(layoutControlGroup9, layoutControlItem49, _pharmaColdStorage);
            Put(layoutControlGroup9, layoutControlItem50, _pharmaScientificName); Put(layoutControlGroup9, layoutControlItem51, _pharmaActiveIngredient);
            Put(layoutControlGroup9, layoutControlItem52, _pharmaConcentration); Put(layoutControlGroup9, layoutControlItem53, _pharmaAlternatives);
            Put(layoutControlGroup9, layoutControlItem54, _pharmaCategory); Put(layoutControlGroup9, layoutControlItem55, _pharmaCompany);
            Put(layoutControlGroup9, layoutControlItem56, _pharmaStorageConditions); Put(layoutControlGroup9, layoutControlItem57, _pharmaDosage);
            Put(layoutControlGroup9, layoutControlItem58, _pharmaForm); Put(layoutControlGroup9, layoutControlItem60, _pharmaManufacturer);
            Put(layoutControlGroup9, layoutControlItem59, _pharmaNotes); layoutControlGroup9.Items.Add(emptySpaceItem12);

            // Unit prices page: hint bar over the split (units grid | extra barcodes host).
            pnlUnitHint.Controls.Add(lblUnitHint);
            _unitSplit.Panel1.Controls.Add(GcUnit);
            _unitExtraBarcodesHost.Controls.Add(_lblEmbeddedBarcodeHint);
            _unitSplit.Panel2.Controls.Add(_unitExtraBarcodesHost);
            unitPageTable.Controls.Add(pnlUnitHint, 0, 0);
            unitPageTable.Controls.Add(_unitSplit, 0, 1);
            _pageUnitPrices.Controls.Add(unitPageTable);
            _pageStoreLimits.Controls.Add(GcStore);
            _pagePharmacy.Controls.Add(layoutControl7);
            _pageBundles.Controls.AddRange(new Control[] { layoutControl3, lblBundles });
            _pageRecipes.Controls.AddRange(new Control[] { layoutControl4, lblRecipes });
            _pageAccounts.Controls.AddRange(new Control[] { layoutControl5, lblAccounts });
            _pageScale.Controls.Add(layoutControl6);

            // Image page: picture beside its texts and buttons.
            _itemImageButtonsPanel.Controls.AddRange(new Control[] { _btnChooseItemImage, _btnDeleteItemImage });
            _itemImageTextPanel.Controls.AddRange(new Control[] { _lblItemImageTitle, _lblItemImageHint, _lblItemImageState, _itemImageButtonsPanel });
            _itemImageTable.Controls.Add(_picItemImage, 0, 0);
            _itemImageTable.Controls.Add(_itemImageTextPanel, 1, 0);
            _pageImage.Controls.Add(_itemImageTable);
            foreach (Control c in new Control[] { unitPageTable, _unitSplit, GcUnit, GcStore, layoutControl3, layoutControl4, layoutControl5, layoutControl6, layoutControl7, _itemImageTable, _picItemImage, _itemImageTextPanel })
                c.Dock = DockStyle.Fill;
            foreach (Control c in new Control[] { lblBundles, lblRecipes, lblAccounts })
                c.Dock = DockStyle.Top;

            _mainTabs.TabPages.AddRange(new[] { _pageUnitPrices, _pageStoreLimits, _pagePharmacy, _pageBundles, _pageRecipes, _pageAccounts, _pageImage, _pageScale });
            _mainTabs.Dock = DockStyle.Fill;
            bottomFlow.Controls.AddRange(new Control[] { BtnSaveNew, BtnItem, BtnAddItemQuick, BtnManageUnitBarcodes, BtnPercentSet, BtnMakeBarcode });
            bottomFlow.Dock = DockStyle.Bottom;
            layoutControl2.Controls.AddRange(new Control[] { _mainTabs, bottomFlow });
            _modernRootPanel.Controls.Add(layoutControl2);

            SuspendLayout();
            layoutControl1.Dock = DockStyle.Fill;
            PnlMain.Controls.AddRange(new Control[] { layoutControl1, _modernRootPanel });
            Name = nameof(FrmItemsAdd);
            ResumeLayout(false);
        }

        private static void Put(LayoutControlGroup group, LayoutControlItem item, Control control)
        {
            item.Control = control;
            group.Items.Add(item);
        }
    }
}
