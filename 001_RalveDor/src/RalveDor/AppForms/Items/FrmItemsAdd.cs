/*
 * Keeps the item-entry form's lookup data and advanced item configuration in step with the
 * editors. Category, store and unit tables come from ItemLookupRefreshService whenever
 * MelroliaLookupCacheService reports a dirty group, and opening the category popup repeats that
 * check. The first refresh hooks the popup handler once. Advanced settings live in an
 * AdvancedConfigData set of tables that is built lazily and repaired on every access.
 * CaptureAdvancedGridrows copies the bundle or recipe editors into a header row keyed by parent
 * item unit, filling blank display columns from the _advLookupAllItemUnits table or from numbered
 * placeholders.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using RalveDor.Classes;
using RalveDor.Permission;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        private const string ThisForm = "FrmItemsAdd";
        private PermissionRecord _pr;
        /// <summary>
        /// Set by RequestItemsAddLookupRefreshRequests before it attaches the popup handler, so the
        /// handler is hooked at most once per form instance even though every lookup refresh calls
        /// that method again.
        /// </summary>
        private bool _itemsAddLookupRefreshEventsAttached;
        private DataTable _advLookupRevenueAccounts;
        private DataTable _advLookupExpenseAccounts;
        private decimal _percentSale1;
        private decimal _percentSale2;
        private decimal _percentSale3;
        private decimal _percentSale4;
        private int errType;
        private bool hasValidationError;
        private int currentItemIndex;
        private int? pendingItemIdToLoad;
        private bool _initialItemsAddLoadCompleted;
        private bool _isSearchPopupVisible;
        private bool _suppressSearchTextChanged;
        private string _lastQuickAddedUnit;
        private bool _unitQuickAddBusy;
        private RepositoryItemLookUpEdit _repUnitLookup;
        private string _lastQuickAddedCategory;
        private bool _isUnitAutoCalc;
        private bool _isGridDeleteInProgress;
        private bool _modernUiReady;
        private FrmItemUnitBarcodes _embeddedUnitBarcodesFrm;
        private DataTable _advLookupCostCenters;
        /// <summary>
        /// Item-unit rows searched by ItemUnitId for parent display names and category names; when
        /// it is null or has no ItemUnitId column those searches return an empty string and callers
        /// fall back to numbered placeholders.
        /// </summary>
        private DataTable _advLookupAllItemUnits;
        private DataTable _advLookupCurrentUnits;
        private bool _designedAdvancedUiConfigured;
        private bool _designedAdvancedUiEventsWired;
        private CheckEdit _chkClearAccountData;
        private RepositoryItemGridLookUpEdit _repComponentUnits;
        private DataTable _itemScaleSettings;
        private LabelControl _lblScaleUnitHint;
        private GridLookUpEdit _lkpScaleProfile;
        private TextEdit _txtScaleLabelName;
        private CheckEdit _chkScaleAcceptLabel;
        private CheckEdit _chkScaleAllowManualSale;
        private CheckEdit _chkScalePreventMerge;
        private LookUpEdit _lkpScalePriceSource;
        private CheckEdit _chkScaleActive;
        private MemoEdit _memScaleNotes;
        private bool _pendingDeleteItemImage;
        private IContainer components;
        private LayoutControl layoutControl1;
        private LayoutControlGroup Root;
        private GridView gridView2;
        private GridView gridView3;
        private GridView _repComponentUnitsView;
        private PanelControl _modernRootPanel;
        private LayoutControl layoutControl2;
        private FlowLayoutPanel bottomFlow;
        private SimpleButton BtnSaveNew;
        private SimpleButton BtnItem;
        private SimpleButton BtnAddItemQuick;
        private SimpleButton BtnManageUnitBarcodes;
        private SimpleButton BtnPercentSet;
        private SimpleButton BtnMakeBarcode;
        private XtraTabPage _pageUnitPrices;
        private TableLayoutPanel unitPageTable;
        private PanelControl pnlUnitHint;
        private LabelControl lblUnitHint;
        private CheckEdit CkAutoCode;
        private SplitContainerControl _unitSplit;
        private GridControl GcUnit;
        private GridView GvUnit;
        private PanelControl _unitExtraBarcodesHost;
        private LabelControl _lblEmbeddedBarcodeHint;
        private XtraTabPage _pageStoreLimits;
        private GridControl GcStore;
        private GridView GvStore;
        private XtraTabPage _pagePharmacy;
        private CheckEdit _pharmaEnabled;
        private CheckEdit _pharmaPrescriptionRequired;
        private CheckEdit _pharmaControlled;
        private CheckEdit _pharmaColdStorage;
        private TextEdit _pharmaScientificName;
        private TextEdit _pharmaActiveIngredient;
        private TextEdit _pharmaConcentration;
        private TextEdit _pharmaAlternatives;
        private XtraTabPage _pageBundles;
        private LabelControl lblBundles;
        private XtraTabPage _pageRecipes;
        private LabelControl lblRecipes;
        private XtraTabPage _pageAccounts;
        private LabelControl lblAccounts;
        private LabelControl _bundlesDesignerHint;
        private GridLookUpEdit _bundlesDesignerParentUnit;
        private TextEdit _bundlesDesignerName;
        private SpinEdit _bundlesDesignerQty;
        private CheckEdit _bundlesDesignerActive;
        private CheckEdit _bundlesDesignerClear;
        private MemoEdit _bundlesDesignerNotes;
        private GridControl _bundlesDesignerGrid;
        private GridView _bundlesDesignerView;
        private LabelControl _recipesDesignerHint;
        private GridLookUpEdit _recipesDesignerParentUnit;
        private TextEdit _recipesDesignerName;
        private SpinEdit _recipesDesignerQty;
        private CheckEdit _recipesDesignerActive;
        private CheckEdit _recipesDesignerClear;
        private MemoEdit _recipesDesignerNotes;
        private GridControl _recipesDesignerGrid;
        private GridView _recipesDesignerView;
        private GridView gridViewScaleProfile;
        private TextEdit TxtSearch;
        private CheckEdit ChkActive;
        private CheckEdit ChkVatExempt;
        private SpinEdit SpnVatRate;
        private LayoutControlItem layoutControlItemVatExempt;
        private LayoutControlItem layoutControlItemVatRate;
        private GridLookUpEdit LkpType;
        private GridView gridView1;
        private GridLookUpEdit LkpCatItem;
        private GridView gridLookUpEdit1View;
        private TextEdit TxtItemName;
        private TextEdit TxtItemCode;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem layoutControlItem7;
        private LayoutControlItem layoutControlItem8;
        private LayoutControlGroup layoutControlGroup2;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem4;
        private LayoutControlItem layoutControlItem2;
        private LayoutControlItem layoutControlItem3;
        private LayoutControlItem layoutControlItem1;
        private LayoutControlItem layoutControlItem6;
        private GridView gridView4;
        private GridView gridView5;
        private EmptySpaceItem emptySpaceItem1;
        private EmptySpaceItem emptySpaceItem3;
        private GridView _bundlesDesignerParentUnitView;
        private GridView _recipesDesignerParentUnitView;
        private LayoutControl layoutControl3;
        private LayoutControlGroup layoutControlGroup3;
        private LayoutControlItem layoutControlItem9;
        private EmptySpaceItem emptySpaceItem4;
        private LayoutControlItem layoutControlItem10;
        private LayoutControlItem layoutControlItem11;
        private LayoutControlItem layoutControlItem12;
        private LayoutControlItem layoutControlItem13;
        private LayoutControlItem layoutControlItem14;
        private LayoutControlItem layoutControlItem15;
        private LayoutControlItem layoutControlItem16;
        private LayoutControl layoutControl4;
        private LayoutControlGroup layoutControlGroup4;
        private LayoutControlItem layoutControlItem17;
        private EmptySpaceItem emptySpaceItem5;
        private LayoutControlItem layoutControlItem18;
        private LayoutControlItem layoutControlItem19;
        private LayoutControlItem layoutControlItem20;
        private LayoutControlItem layoutControlItem21;
        private LayoutControlItem layoutControlItem22;
        private LayoutControlItem layoutControlItem24;
        private LayoutControlItem layoutControlItem23;
        private LabelControl labelControl1;
        private LabelControl _accountsDesignerHint;
        private GridLookUpEdit _accountsDesignerRevenue;
        private GridView _accountsDesignerRevenueView;
        private GridLookUpEdit _accountsDesignerExpense;
        private GridView _accountsDesignerExpenseView;
        private GridLookUpEdit _accountsDesignerCostCenter;
        private GridView _accountsDesignerCostCenterView;
        private MemoEdit _accountsDesignerNotes;
        private CheckEdit _accountsDesignerActive;
        private CheckEdit _accountsDesignerClear;
        private LayoutControl layoutControl5;
        private LayoutControlGroup layoutControlGroup5;
        private EmptySpaceItem emptySpaceItem6;
        private EmptySpaceItem emptySpaceItem7;
        private LayoutControlItem layoutControlItem25;
        private LayoutControlGroup layoutControlGroup6;
        private LayoutControlItem layoutControlItem26;
        private LayoutControlItem layoutControlItem27;
        private LayoutControlItem layoutControlItem28;
        private LayoutControlItem layoutControlItem31;
        private LayoutControlItem layoutControlItem29;
        private LayoutControlItem layoutControlItem30;
        private LayoutControl layoutControl6;
        private LayoutControlGroup layoutControlGroup7;
        private LayoutControlItem layoutControlItem32;
        private EmptySpaceItem emptySpaceItem8;
        private EmptySpaceItem emptySpaceItem9;
        private LayoutControlGroup layoutControlGroup8;
        private LayoutControlItem layoutControlItem33;
        private LayoutControlItem layoutControlItem34;
        private LayoutControlItem layoutControlItem35;
        private LayoutControlItem layoutControlItem36;
        private LayoutControlItem layoutControlItem41;
        private LayoutControlItem layoutControlItem37;
        private LayoutControlItem layoutControlItem39;
        private LayoutControlItem layoutControlItem38;
        private LayoutControlItem layoutControlItem40;
        private SimpleButton _btnScaleProfiles;
        private LayoutControlItem layoutControlItem42;
        private XtraTabPage _pageImage;
        private TableLayoutPanel _itemImageTable;
        private PictureEdit _picItemImage;
        private TableLayoutPanel _itemImageTextPanel;
        private LabelControl _lblItemImageTitle;
        private LabelControl _lblItemImageHint;
        private LabelControl _lblItemImageState;
        private FlowLayoutPanel _itemImageButtonsPanel;
        private SimpleButton _btnChooseItemImage;
        private SimpleButton _btnDeleteItemImage;
        private TextEdit TxtItemNameLateny;
        private LayoutControlItem layoutControlItem43;
        private EmptySpaceItem emptySpaceItem2;
        private CheckEdit ChkDefultItemName;
        private LayoutControlItem layoutControlItem44;

        // Advanced pages (accounts, bundles, recipes, scale) the other pieces share; their designer
        // counterparts above are assigned to these when the pages are built.
        private AdvancedConfigData _advancedConfigData;
        /// <summary>
        /// While true, CaptureAdvancedGridrows returns at once, so nothing from the bundle or
        /// recipe editors is written into the composition rows.
        /// </summary>
        private bool _advancedUiBinding;
        private XtraTabControl _mainTabs;
        private XtraTabPage _pageScale;
        private GridLookUpEdit _lkpDefaultRevenueAcc, _lkpDefaultExpenseAcc, _lkpDefaultCostCenter, _lkpBundleParentUnit, _lkpRecipeParentUnit;
        private TextEdit _txtBundleName, _txtRecipeName, _txtScalePlu;
        private SpinEdit _spnBundleOutputQty, _spnRecipeOutputQty;
        private CheckEdit _chkAccountActive, _chkBundleActive, _chkRecipeActive, _chkClearBundleData, _chkClearRecipeData;
        private MemoEdit _memAccountNotes, _memBundleNotes, _memRecipeNotes;
        private GridControl _gcBundleLines, _gcRecipeLines;
        private GridView _gvBundleLines, _gvRecipeLines;
        private DataTable _scaleProfilesLookup;
        private int _currentScaleItemUnitIdBound;
        private decimal xItemStock;
        // Navigation alerts (hidden texts: each is its own name).
        private const string msgStart = nameof(msgStart), msgEnd = nameof(msgEnd), msgNoItems = nameof(msgNoItems);
        private EmptySpaceItem emptySpaceItem10;
        private LayoutControl layoutControl7;
        private LayoutControlGroup layoutControlGroup9;
        private LayoutControlItem layoutControlItem45;
        private EmptySpaceItem emptySpaceItem11;
        private LayoutControlItem layoutControlItem46;
        private LayoutControlItem layoutControlItem47;
        private LayoutControlItem layoutControlItem48;
        private TextEdit _pharmaCategory;
        private TextEdit _pharmaCompany;
        private MemoEdit _pharmaStorageConditions;
        private TextEdit _pharmaDosage;
        private TextEdit _pharmaForm;
        private TextEdit _pharmaManufacturer;
        private LayoutControlItem layoutControlItem49;
        private LayoutControlItem layoutControlItem50;
        private LayoutControlItem layoutControlItem51;
        private LayoutControlItem layoutControlItem52;
        private LayoutControlItem layoutControlItem53;
        private LayoutControlItem layoutControlItem54;
        private LayoutControlItem layoutControlItem55;
        private LayoutControlItem layoutControlItem56;
        private LayoutControlItem layoutControlItem57;
        private LayoutControlItem layoutControlItem58;
        private MemoEdit _pharmaNotes;
        private LabelControl _pharmaHint;
        private LayoutControlItem layoutControlItem60;
        private LayoutControlItem layoutControlItem59;
        private EmptySpaceItem emptySpaceItem12;
        private SpinEdit _pharmaDefaultExpiryAlertDays;
        private LayoutControlItem _pharmaDefaultExpiryAlertDaysItem;

        /// <summary>
        /// Reloads categories, stores and units into the shared lookup holders, rebinds the
        /// category editor, then makes sure the popup handler is attached; it runs both directly
        /// and from OnCategoryLookupQueryPopUp.
        /// </summary>
        private void RefreshItemsAddLookups()
        {
            try
            {
                // A dirty mark on any one of the four groups turns the flag on; with no group
                // dirty it stays false and is passed as false to every fetch below.
                bool shouldReloadCategories = MelroliaLookupCacheService.HasDirtyGroups(new[]
                {
                    MelroliaLookupCacheService.GroupItemCategories,
                    MelroliaLookupCacheService.GroupStores,
                    MelroliaLookupCacheService.GroupUnits,
                    MelroliaLookupCacheService.GroupAccounts
                });

                // The reloads and the rebind run inside a scope named ItemsAdd.RefreshLookups,
                // which ends when the using block exits, including when an exception leaves it.
                using (MelroliaPerformanceScope.Begin("ItemsAdd.RefreshLookups", 700))
                {
                    // One flag drives all three fetches, so a dirty store group also reloads
                    // categories and units, and a dirty category group also reloads stores and
                    // units.
                    xItem.Dt_Categories = ItemLookupRefreshService.GetItemCategories(shouldReloadCategories);
                    xStores.Dt_Get_Lkp = ItemLookupRefreshService.GetStores(shouldReloadCategories);
                    xUnits.Dt_Get_Lkp = ItemLookupRefreshService.GetUnits(shouldReloadCategories);

                    // When the category editor is null the rebind is skipped, but the three tables
                    // above have still been replaced.
                    if (LkpCatItem != null)
                    {
                        // Binds the fresh category table to the editor, with pName_One as the
                        // shown text and pId as the value.
                        BindLookUpWithColumns(LkpCatItem, xItem.Dt_Categories, "pName_One", "pId");
                    }

                    // Called on every refresh; after the first call it returns at once because of
                    // the attach flag.
                    RequestItemsAddLookupRefreshRequests();
                }
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException("ItemsAdd.RefreshLookups", ex);
            }
        }

        /// <summary>
        /// Hooks OnCategoryLookupQueryPopUp to the category editor's QueryPopUp, so a stale
        /// category list is reloaded when the user opens it.
        /// </summary>
        private void RequestItemsAddLookupRefreshRequests()
        {
            if (_itemsAddLookupRefreshEventsAttached) return;
            // The flag is set before the try, so an attach that throws is logged once and not
            // retried on later refreshes.
            _itemsAddLookupRefreshEventsAttached = true;
            try
            {
                if (LkpCatItem != null && LkpCatItem.Properties != null)
                {
                    // Removing before adding keeps a single subscription even if the handler was
                    // attached some other way.
                    LkpCatItem.Properties.QueryPopUp -= OnCategoryLookupQueryPopUp;
                    LkpCatItem.Properties.QueryPopUp += OnCategoryLookupQueryPopUp;
                }
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException("ItemsAdd.RequestLookupRefreshRequests", ex);
            }
        }

        private void OnCategoryLookupQueryPopUp(object sender, CancelEventArgs e)
        {
            // Only the category group is checked here; when it is dirty the full refresh sees the
            // flag as true and reloads stores and units as well, and the editor is rebound before
            // its list opens.
            if (MelroliaLookupCacheService.HasDirtyGroups(new[] { MelroliaLookupCacheService.GroupItemCategories }))
                RefreshItemsAddLookups();
        }

        /// <summary>
        /// Applies the form-wide performance profile and then the fast grid defaults to the unit
        /// and store grids; any failure is logged and the form continues with its current settings.
        /// </summary>
        private void ApplyItemsAddPerformanceProfiles()
        {
            try
            {
                MelroliaUiPerformanceHelper.ApplyFormPerformanceProfile(this, true);

                // Each grid is skipped when it is null, so the form profile still applies if a
                // grid is not built.
                if (GvUnit != null)
                    MelroliaUiPerformanceHelper.ApplyFastGridDefaults(GvUnit);

                if (GvStore != null)
                    MelroliaUiPerformanceHelper.ApplyFastGridDefaults(GvStore);
            }
            catch (Exception ex)
            {
                MelroliaPerformanceScope.LogException("ItemsAdd.ApplyPerformanceProfiles", ex);
            }
        }
        /// <summary>
        /// Copies one bundle or recipe header from its editors into the composition table; values
        /// are written straight into the row, so the table always holds the latest editor state for
        /// that parent unit.
        /// </summary>
        private void CaptureAdvancedGridrows(int compositionType)
        {
            if (_advancedUiBinding) return;
            // Makes sure the tables exist and the account row is seeded before any composition row
            // is read or added.
            EnsureAdvancedConfigData();
            // compositionType selects the section: 1 means bundle, and any other value means recipe. With the
            // clear box ticked, the header is reset and the editor values are not captured at all.
            var deletedGrid = compositionType == 1 ? _chkClearBundleData : _chkClearRecipeData;
            if (deletedGrid != null && deletedGrid.Checked)
            {
                ResetBundleOrRecipe(compositionType, true);
                return;
            }
            var parentUnitEditor = compositionType == 1 ? _lkpBundleParentUnit : _lkpRecipeParentUnit;
            var nameEditor = compositionType == 1 ? _txtBundleName : _txtRecipeName;
            var qtyEditor = compositionType == 1 ? _spnBundleOutputQty : _spnRecipeOutputQty;
            var activeEditor = compositionType == 1 ? _chkBundleActive : _chkRecipeActive;
            var notesEditor = compositionType == 1 ? _memBundleNotes : _memRecipeNotes;
            // A parent unit id of 0 means no parent is chosen, and the method returns without
            // creating a row.
            var parentUnitId = GetLookupId(parentUnitEditor);
            if (parentUnitId == 0) return;
            // The row is found or created by type and parent unit id; every assignment below
            // overwrites that row in place.
            var row = GetOrAddComposition(compositionType, parentUnitId);
            // A blank or whitespace-only name is stored as an empty string, so "   " becomes ""
            // while "Gift Box" is kept as typed.
            var compositionName = string.IsNullOrWhiteSpace(Convert.ToString(nameEditor.EditValue)) ? string.Empty : Convert.ToString(nameEditor.EditValue);
            row["CompositionName"] = compositionName;
            // The three display columns are only filled while they are blank, so once set they
            // keep their first value even if the name editor changes on a later capture.
            row["ParentItemName"] = string.IsNullOrWhiteSpace(ToStringOrEmpty(row["ParentItemName"])) ? ResolveAdvancedCompositionDisplayName(parentUnitId, compositionType, compositionName) : ToStringOrEmpty(row["ParentItemName"]);
            row["ParentCategoryName"] = string.IsNullOrWhiteSpace(ToStringOrEmpty(row["ParentCategoryName"])) ? ResolveAdvancedCompositionCategoryName(parentUnitId, compositionType) : ToStringOrEmpty(row["ParentCategoryName"]);
            row["PriceSourceName"] = string.IsNullOrWhiteSpace(ToStringOrEmpty(row["PriceSourceName"])) ? BuildAdvancedCompositionDisplayName(parentUnitId, compositionType) : ToStringOrEmpty(row["PriceSourceName"]);
            // Quantities that are zero, negative or do not parse become 1: 0 gives 1, -2 gives 1
            // and 3.5 stays 3.5.
            row["OutputQty"] = ParseDecimalOrDefault(qtyEditor.EditValue, 1m) <= 0m ? 1m : ParseDecimalOrDefault(qtyEditor.EditValue, 1m);
            row["IsActive"] = activeEditor.Checked;
            // Notes never hold null; a missing value becomes an empty string.
            row["Notes"] = Convert.ToString(notesEditor.EditValue) ?? string.Empty;
        }
        /// <summary>
        /// Builds the price-source label from the unit label, or a numbered placeholder when that
        /// label is blank, followed by " - " and the type word picked by compositionType (1 for
        /// bundle, anything else recipe).
        /// </summary>
        private string BuildAdvancedCompositionDisplayName(int parentUnitId, int compositionType)
        {
            var displayName = GetItemUnitLabel(parentUnitId);
            // The placeholder includes the unit id, so unit 15 with no label still yields a
            // distinct text ending in 15.
            if (string.IsNullOrWhiteSpace(displayName)) displayName = $"الصنف رقم {parentUnitId}";
            var typeSuffix = compositionType == 1 ? "باقة" : "وصفة";
            return displayName + " - " + typeSuffix;
        }
        /// <summary>
        /// Finds the display name for an item unit in _advLookupAllItemUnits, returning an empty
        /// string for a null table, a non-positive id, a missing ItemUnitId column or no match.
        /// </summary>
        private string GetParentUnitDisplayName(int itemUnitId)
        {
            if (_advLookupAllItemUnits == null || itemUnitId <= 0) return string.Empty;
            if (!_advLookupAllItemUnits.Columns.Contains("ItemUnitId")) return string.Empty;
            // A linear scan that takes the first row whose ItemUnitId equals the id.
            var row = _advLookupAllItemUnits.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r["ItemUnitId"]) == itemUnitId);
            if (row == null) return string.Empty;
            // When the table has a FullUnitDisplay column that value wins, even if it is empty for
            // this row; item and unit names are only used when the column is absent.
            if (row.Table.Columns.Contains("FullUnitDisplay")) return Convert.ToString(row["FullUnitDisplay"]) ?? string.Empty;
            var itemName = row.Table.Columns.Contains("ItemName") ? Convert.ToString(row["ItemName"]) ?? string.Empty : string.Empty;
            var unitName = row.Table.Columns.Contains("UnitName") ? Convert.ToString(row["UnitName"]) ?? string.Empty : string.Empty;
            // With item name Rice and unit name Bag the result is "Rice - Bag"; with no unit name
            // only the trimmed item name is returned, which is empty when both are blank.
            if (!string.IsNullOrWhiteSpace(itemName) && !string.IsNullOrWhiteSpace(unitName)) return itemName.Trim() + " - " + unitName.Trim();
            return itemName.Trim();
        }
        /// <summary>
        /// Picks the parent item name for a header: a typed composition name wins (trimmed), then
        /// the parent unit's display name, then a new-bundle or new-recipe placeholder chosen by
        /// compositionType.
        /// </summary>
        private string ResolveAdvancedCompositionDisplayName(int parentUnitId, int compositionType, string compositionName)
        {
            var parentUnitDisplay = string.IsNullOrWhiteSpace(compositionName) ? GetParentUnitDisplayName(parentUnitId) : compositionName.Trim();
            if (string.IsNullOrWhiteSpace(parentUnitDisplay)) parentUnitDisplay = compositionType == 1 ? "باقة جديدة" : "وصفة جديدة";
            return parentUnitDisplay;
        }
        /// <summary>
        /// Builds the category label as the unit's category, or a placeholder numbered with the
        /// unit id, then " - " and the bundle or recipe word; the suffix is always added.
        /// </summary>
        private string ResolveAdvancedCompositionCategoryName(int parentUnitId, int compositionType)
        {
            var categoryName = GetItemCategoryByUnitId(parentUnitId);
            if (string.IsNullOrWhiteSpace(categoryName)) categoryName = string.Format("صنف رقم {0}", parentUnitId);
            var suffix = compositionType == 1 ? "باقة" : "وصفة";
            return categoryName + " - " + suffix;
        }
        /// <summary>
        /// Looks up the CategoryName of an item unit with the same guards as
        /// GetParentUnitDisplayName, returning an empty string when the table or column is missing
        /// or no row matches.
        /// </summary>
        private string GetItemCategoryByUnitId(int itemUnitId)
        {
            if (_advLookupAllItemUnits == null || itemUnitId <= 0) return string.Empty;
            if (!_advLookupAllItemUnits.Columns.Contains("ItemUnitId")) return string.Empty;
            var row = _advLookupAllItemUnits.AsEnumerable().FirstOrDefault(r => Convert.ToInt32(r["ItemUnitId"]) == itemUnitId);
            if (row == null) return string.Empty;
            if (row.Table.Columns.Contains("CategoryName")) return Convert.ToString(row["CategoryName"]) ?? string.Empty;
            return string.Empty;
        }
        /// <summary>
        /// Safe to call repeatedly: the config set is built only on the first call, while every
        /// call repairs null tables and reseeds an empty account table.
        /// </summary>
        private void EnsureAdvancedConfigData()
        {
            if (_advancedConfigData == null) _advancedConfigData = GetAdvancedConfigData();
            BindAdvancedConfigData(_advancedConfigData);
        }
        /// <summary>
        /// Returns a new set with empty account, composition and line tables;
        /// BindAdvancedConfigData then adds the single account row.
        /// </summary>
        private AdvancedConfigData GetAdvancedConfigData()
        {
            return new AdvancedConfigData
            {
                AccountSettings = BuildAdvancedAccountsTable(),
                Compositions = BuildAdvancedCompositionsTable(),
                CompositionLines = CreateCompositionLineTable()
            };
        }
        /// <summary>
        /// Fills in whichever tables of configData are null, then ensures the account table has
        /// its row.
        /// </summary>
        private void BindAdvancedConfigData(AdvancedConfigData configData)
        {
            if (configData.AccountSettings == null) configData.AccountSettings = BuildAdvancedAccountsTable();
            if (configData.Compositions == null) configData.Compositions = BuildAdvancedCompositionsTable();
            if (configData.CompositionLines == null) configData.CompositionLines = CreateCompositionLineTable();
            // The account table is treated as one settings row; only an empty table gets seeded,
            // with zero ids and factor, empty notes and both flags off, so an existing row is
            // never overwritten.
            if (configData.AccountSettings.Rows.Count == 0)
            {
                var row = configData.AccountSettings.NewRow();
                row["DefaultRevenueAccId"] = 0;
                row["DefaultExpenseAccId"] = 0;
                row["DefaultCostCenterId"] = 0;
                row["DefaultReceiptUnitFactor"] = 0;
                row["Notes"] = string.Empty;
                row["IsActive"] = false;
                row["ClearAccountData"] = false;
                configData.AccountSettings.Rows.Add(row);
                // Accepting changes marks the seeded row as unchanged, so change tracking does not
                // report it as an added row unless the user edits it.
                configData.AccountSettings.AcceptChanges();
            }
        }
        /// <summary>
        /// Column layout of the single account-settings row that BindAdvancedConfigData seeds; the
        /// seeding code writes all seven columns by name, so a renamed column there or here makes
        /// the DataRow indexer throw.
        /// </summary>
        private DataTable BuildAdvancedAccountsTable()
        {
            return new DataTable("ItemDefaultAccountRows")
            {
                Columns =
                {
                    {"DefaultRevenueAccId", typeof(int)},
                    {"DefaultExpenseAccId", typeof(int)},
                    {"DefaultCostCenterId", typeof(int)},
                    {"DefaultReceiptUnitFactor", typeof(int)},
                    {"Notes", typeof(string)},
                    {"IsActive", typeof(bool)},
                    {"ClearAccountData", typeof(bool)}
                }
            };
        }
        /// <summary>
        /// One row holds one bundle or recipe header. CompositionType uses 1 for bundle, matching
        /// the compositionType selector of CaptureAdvancedGridrows, and OutputQty is kept above zero by that method.
        /// </summary>
        private DataTable BuildAdvancedCompositionsTable()
        {
            // Column names here must match those written by CaptureAdvancedGridrows, since
            // assigning to an unknown column through the DataRow indexer throws.
            return new DataTable("ItemComponents")
            {
                Columns =
                {
                    {"ItemComponentId", typeof(int)},
                    {"ParentItemUnitId", typeof(int)},
                    {"CompositionType", typeof(int)},
                    {"CompositionName", typeof(string)},
                    {"ParentItemName", typeof(string)},
                    {"ParentCategoryName", typeof(string)},
                    {"PriceSourceName", typeof(string)},
                    {"OutputQty", typeof(decimal)},
                    {"IsActive", typeof(bool)},
                    {"ClearAccountData", typeof(bool)},
                    {"Notes", typeof(string)}
                }
            };
        }
    }
}
